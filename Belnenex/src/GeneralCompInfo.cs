using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Belnenex
{
    /// <summary>
    /// Machine-wide figures recorded with each app sample: process, service and installed-app
    /// counts, the size of the temporary files, and whether the machine runs on battery.
    /// </summary>
    internal static class GeneralCompInfo
    {
        private static int totalProcesses;
        private static int totalServices;
        private static int totalAppsInstalled;
        private static long totalTempFileSize;

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        /// <summary>
        /// Reads the counts again; called once per sampling pass.
        /// </summary>
        public static void RefreshCompInfo()
        {
            try { totalProcesses = Process.GetProcesses().Length; } catch (Exception ex) { Logger.Log("RefreshCompInfo processes: " + ex.Message); }
            try { totalServices = CountServices(); } catch (Exception ex) { Logger.Log("RefreshCompInfo services: " + ex.Message); }
            try { totalAppsInstalled = CountInstalledApps(); } catch (Exception ex) { Logger.Log("RefreshCompInfo apps: " + ex.Message); }
            try
            {
                totalTempFileSize = new DirectoryInfo(Path.GetTempPath()).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Sum(f => f.Length);
            }
            catch (Exception ex) { Logger.Log("RefreshCompInfo temp: " + ex.Message); }
        }

        private static int CountServices()
        {
            if (OperatingSystem.IsWindows())
                return System.ServiceProcess.ServiceController.GetServices().Length;
            // systemd lists each loaded service unit under /run/systemd/units; fall back to SysV scripts.
            string dir = Directory.Exists("/run/systemd/units") ? "/run/systemd/units" : "/etc/init.d";
            return Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir).Length : 0;
        }

        private static int CountInstalledApps()
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                return key?.SubKeyCount ?? 0;
            }
            const string dpkgStatus = "/var/lib/dpkg/status";
            return File.Exists(dpkgStatus) ? File.ReadLines(dpkgStatus).Count(l => l.StartsWith("Package: ")) : 0;
        }

        public static void UpdateCompInfo(AppInfoExtended appinfo)
        {
            appinfo.totalProcesses = totalProcesses;
            appinfo.totalServices = totalServices;
            appinfo.totalAppsInstalled = totalAppsInstalled;
            appinfo.totalTempFileSize = totalTempFileSize;
        }

        /// <summary>
        /// Counts one more sample for the app, and one more on battery when the machine runs on it.
        /// </summary>
        public static void UpdateBatteryStatus(AppInfoExtended appinfo)
        {
            appinfo.OnBatterySamples++;
            if (IsOnBattery())
                appinfo.OnBatteryCount++;
        }

        /// <summary>
        /// True when a battery is discharging: the Windows power status, or the kernel's
        /// power-supply data elsewhere.
        /// </summary>
        public static bool IsOnBattery()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                    return GetSystemPowerStatus(out SYSTEM_POWER_STATUS status) && status.ACLineStatus == 0;

                const string supplies = "/sys/class/power_supply";
                if (!Directory.Exists(supplies))
                    return false;
                foreach (string supply in Directory.GetDirectories(supplies))
                {
                    string type = Path.Combine(supply, "type"), status = Path.Combine(supply, "status");
                    if (File.Exists(type) && File.ReadAllText(type).Trim() == "Battery"
                        && File.Exists(status) && File.ReadAllText(status).Trim() == "Discharging")
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("IsOnBattery: " + ex.Message);
            }
            return false;
        }
    }
}
