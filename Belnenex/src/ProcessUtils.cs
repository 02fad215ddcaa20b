using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Belnenex
{
    /// <summary>
    /// File locations, the game lists that classify processes, the UI launch and the few machine
    /// readings (window size, Wi-Fi, refresh rate, power) the program needs.
    /// </summary>
    internal static class ProcessUtils
    {
        public const string DataFolderName = "Next Level Labs";

        // Process name (without .exe) to game name; every key is a known game.
        private const string KnownGamesFile = "KnownGames.json";
        // Process names that are never games, whatever their frame rate.
        private const string KnownNotGamesFile = "KnownNotGames.json";
        // Game processes that are scanned even without a main window.
        private const string WhiteListGamesFile = "WhiteListGames.json";

        private static Dictionary<string, string> knownGames;
        private static List<string> knownNotGames;
        private static List<string> whiteListGames;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();
        [DllImport("user32.dll")]
        private static extern int ChangeDisplaySettings(ref DataGrabber.DEVMODE devMode, int flags);

        /// <summary>
        /// bAppData true: the file in the data folder (%APPDATA%\Next Level Labs, created when
        /// missing); false: the file in the program's own folder.
        /// </summary>
        public static string GetFullyQualifiedFileName(string fileName, bool bAppData = false)
        {
            if (bAppData)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), DataFolderName);
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, fileName);
            }
            return Path.Combine(AppContext.BaseDirectory, fileName);
        }

        /// <summary>
        /// The primary screen's size and DPI; zeros where the system has no screen to ask.
        /// </summary>
        public static WindowSize GetWindowSize()
        {
            var size = new WindowSize();
            try
            {
                size.width = GetSystemMetrics(0);
                size.height = GetSystemMetrics(1);
                size.dpi = (int)GetDpiForSystem();
            }
            catch (Exception ex)
            {
                Logger.Log("GetWindowSize: " + ex.Message);
            }
            return size;
        }

        /// <summary>
        /// Reads the connected Wi-Fi interface: netsh on Windows, /proc/net/wireless elsewhere.
        /// False when no Wi-Fi interface is connected.
        /// </summary>
        public static bool GetWiFiInterfaceStats(out WiFiInterfaceStats stats)
        {
            stats = new WiFiInterfaceStats();
            try
            {
                if (OperatingSystem.IsWindows())
                    return ParseNetshInterfaces(RunAndRead("netsh", "wlan show interfaces"), stats);

                // Linux: "wlan0: 0000   60.  -50.  -256 ..." — link quality out of 70 and the level in dBm.
                foreach (string line in File.ReadLines("/proc/net/wireless").Skip(2))
                {
                    string[] parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 4)
                        continue;
                    if (double.TryParse(parts[2].TrimEnd('.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double quality))
                    {
                        stats.SignalStrength = (int)Math.Min(100, quality * 100 / 70);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetWiFiInterfaceStats: " + ex.Message);
            }
            return false;
        }

        private static bool ParseNetshInterfaces(string output, WiFiInterfaceStats stats)
        {
            bool connected = false;
            foreach (string line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "State": connected = value.Equals("connected", StringComparison.OrdinalIgnoreCase); break;
                    case "Band": stats.Band = value; break;
                    case "Channel": stats.Channel = value; break;
                    case "Signal": stats.SignalStrength = ParseLeadingInt(value); break;
                    case "Receive rate (Mbps)": stats.ReceiveRate = ParseLeadingInt(value); break;
                    case "Transmit rate (Mbps)": stats.TransmitRate = ParseLeadingInt(value); break;
                }
            }
            return connected;
        }

        private static int ParseLeadingInt(string value)
        {
            string digits = new string(value.TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out int result) ? result : 0;
        }

        private static string RunAndRead(string fileName, string arguments)
        {
            var psi = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(psi);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static string Normalize(string processName)
        {
            string name = (processName ?? "").Trim();
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        private static Dictionary<string, string> KnownGames
        {
            get
            {
                if (knownGames == null)
                {
                    var games = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        string path = GetFullyQualifiedFileName(KnownGamesFile, false);
                        if (File.Exists(path))
                            games = new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(AppFile.ReadAllText(path)) ?? games, StringComparer.OrdinalIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("KnownGames: " + ex.Message);
                    }
                    knownGames = games;
                }
                return knownGames;
            }
        }

        private static bool InList(ref List<string> list, string fileName, string name)
        {
            if (list == null)
            {
                ReadList.GetList(fileName, out List<string> read);
                list = read ?? new List<string>();
            }
            string key = Normalize(name);
            return list.Any(x => Normalize(x).Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsKnownGame(string processName, int pid)
        {
            return KnownGames.ContainsKey(Normalize(processName));
        }

        /// <summary>
        /// A process is known not to be a game when its process name or its friendly name is on
        /// the not-game list.
        /// </summary>
        public static bool IsKnownNotGame(string processName, string friendlyName)
        {
            return InList(ref knownNotGames, KnownNotGamesFile, processName)
                || (!string.IsNullOrEmpty(friendlyName) && InList(ref knownNotGames, KnownNotGamesFile, friendlyName));
        }

        public static bool IsWhiteListGame(string processName)
        {
            return InList(ref whiteListGames, WhiteListGamesFile, processName);
        }

        /// <summary>
        /// The game name from the known-games list, else the description of the running
        /// program's file; null when neither is known.
        /// </summary>
        public static string GetFriendlyName(string processName)
        {
            string name = GetFriendlyNameFromDictionary(processName);
            if (name != null)
                return name;
            try
            {
                foreach (Process process in Process.GetProcessesByName(Normalize(processName)))
                {
                    string description = process.MainModule?.FileVersionInfo.FileDescription;
                    if (!string.IsNullOrWhiteSpace(description))
                        return description.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetFriendlyName: " + processName + " " + ex.Message);
            }
            return null;
        }

        public static string GetFriendlyNameFromDictionary(string processName)
        {
            return KnownGames.TryGetValue(Normalize(processName), out string name) ? name : null;
        }

        /// <summary>
        /// Removes control and format characters (zero-width marks and the like) from a name.
        /// </summary>
        public static string RemoveHiddenCharacters(string text)
        {
            if (text == null)
                return null;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                var category = char.GetUnicodeCategory(c);
                if (!char.IsControl(c) && category != System.Globalization.UnicodeCategory.Format)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deletes the stored game history: the app records, every game's matches and system
        /// stats, and the events not yet read.
        /// </summary>
        public static void ClearGameData()
        {
            string folder = Path.GetDirectoryName(GetFullyQualifiedFileName("AppStats.json", true));
            var patterns = new[] { "AppStats.json*", "*matches.json", "*_GameSystemStats.json" };
            var files = patterns.SelectMany(p => Directory.GetFiles(folder, p)).ToList();
            foreach (SupportedGame game in new SupportedGame().ReadSupportedGames())
                files.Add(GetFullyQualifiedFileName(game.gameid + ".json", true));
            foreach (string file in files.Distinct())
            {
                lock (CodeLocks.GetFileLock(file))
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
            }
            Logger.Log("ClearGameData: game history deleted");
        }

        /// <summary>
        /// Starts the UI with the given flags, elevated where the system has elevation, unless a
        /// copy of it already runs.
        /// </summary>
        public static void EnsureEvneZoRunsAsAdmin(string flags, string electronExePath)
        {
            string exePath = electronExePath.Replace('\\', Path.DirectorySeparatorChar);
            string name = Path.GetFileNameWithoutExtension(exePath);
            if (Process.GetProcesses().Any(p => Path.GetFileNameWithoutExtension(p.ProcessName).Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Log("EnsureEvneZoRunsAsAdmin: " + name + " already runs");
                return;
            }
            if (!File.Exists(exePath))
            {
                Logger.Log("EnsureEvneZoRunsAsAdmin: UI not found: " + exePath);
                return;
            }
            var psi = new ProcessStartInfo(Path.GetFullPath(exePath), flags ?? "")
            {
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath)),
                UseShellExecute = OperatingSystem.IsWindows(),
            };
            if (OperatingSystem.IsWindows())
                psi.Verb = "runas";
            Process.Start(psi);
            Logger.Log("EnsureEvneZoRunsAsAdmin: started " + exePath + " " + flags);
        }

        private static IEnumerable<DataGrabber.DEVMODE> DisplayModes(int modeNum)
        {
            var mode = new DataGrabber.DEVMODE();
            mode.dmSize = (ushort)Marshal.SizeOf(typeof(DataGrabber.DEVMODE));
            for (int i = modeNum; DataGrabber.EnumDisplaySettings(null, i, ref mode); i++)
            {
                yield return mode;
                if (modeNum < 0)
                    yield break;
            }
        }

        /// <summary>
        /// The highest refresh rate the primary display offers; 0 when it cannot be read.
        /// </summary>
        public static int GetHighestMonitorRefreshRate()
        {
            try { return DisplayModes(0).Select(m => (int)m.dmDisplayFrequency).DefaultIfEmpty(0).Max(); }
            catch (Exception ex) { Logger.Log("GetHighestMonitorRefreshRate: " + ex.Message); return 0; }
        }

        public static int GetCurrentMonitorRefreshRate()
        {
            try { return DisplayModes(ENUM_CURRENT_SETTINGS).Select(m => (int)m.dmDisplayFrequency).FirstOrDefault(); }
            catch (Exception ex) { Logger.Log("GetCurrentMonitorRefreshRate: " + ex.Message); return 0; }
        }

        private const int ENUM_CURRENT_SETTINGS = -1;

        public static void SetMonitorRefreshRate(int hz)
        {
            try
            {
                DataGrabber.DEVMODE mode = DisplayModes(ENUM_CURRENT_SETTINGS).First();
                mode.dmDisplayFrequency = (uint)hz;
                mode.dmFields = 0x400000; // DM_DISPLAYFREQUENCY
                int result = ChangeDisplaySettings(ref mode, 0);
                Logger.Log("SetMonitorRefreshRate: " + hz + " Hz, result " + result);
            }
            catch (Exception ex)
            {
                Logger.Log("SetMonitorRefreshRate: " + ex.Message);
            }
        }

        /// <summary>
        /// True when the machine runs on mains power (or has no battery).
        /// </summary>
        public static bool IsPluggedIn()
        {
            return !GeneralCompInfo.IsOnBattery();
        }
    }
}
