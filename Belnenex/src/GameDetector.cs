using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belnenex
{
    /// <summary>
    /// Tells the UI once when a supported game's process starts. The process is named as the
    /// sampling pass names it (the known-games lists, then the supported-games catalog); its window
    /// is the one of the catalog's window class, where the catalog gives one.
    /// </summary>
    internal static class GameDetector
    {
        private static Timer timer;
        // The processes already looked at; processes running when the program starts are no game start.
        private static readonly HashSet<int> seen = new HashSet<int>();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public static void Start()
        {
            seen.UnionWith(Process.GetProcesses().Select(p => p.Id));
            timer = new Timer(_ => CheckProcesses(), null, 1000, 1000);
        }

        private static void CheckProcesses()
        {
            try
            {
                Process[] running = Process.GetProcesses();
                lock (seen)
                {
                    seen.IntersectWith(running.Select(p => p.Id));
                    foreach (Process process in running.Where(p => seen.Add(p.Id)))
                    {
                        string name = process.ProcessName;
                        if (!ProcessUtils.IsKnownGame(name, process.Id))
                            continue;
                        string label = ProcessUtils.GetFriendlyName(name) ?? name;
                        if (ProcessUtils.IsKnownNotGame(name, label) || !UIClient.IsGameSupported(label))
                            continue;
                        int width = 0, height = 0;
                        nint? window = null;
                        string windowClass = UIClient.GetGameWindowClass(label);
                        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(windowClass))
                        {
                            IntPtr found = FindWindow(windowClass, null);
                            if (found != IntPtr.Zero && GetWindowRect(found, out RECT rect))
                            {
                                window = found;
                                width = rect.Right - rect.Left;
                                height = rect.Bottom - rect.Top;
                            }
                        }
                        Logger.Log("GameDetector: " + label + " started, process " + process.Id);
                        UIClient.NotifyNewGame(label, false, width, height, window);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GameDetector Error: " + ex.Message);
            }
        }

        public static void Close()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
