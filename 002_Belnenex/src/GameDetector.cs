using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Belnenex
{
    /// <summary>
    /// Watches which window has focus and tells the UI when a supported game's window (its
    /// window class in the supported-games catalog) takes it.
    /// </summary>
    internal static class GameDetector
    {
        private static Timer timer;
        private static IntPtr lastWindow = IntPtr.Zero;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public static void Start()
        {
            timer = new Timer(_ => CheckForeground(), null, 1000, 1000);
        }

        private static void CheckForeground()
        {
            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero || window == lastWindow)
                    return;
                lastWindow = window;
                var className = new StringBuilder(256);
                GetClassName(window, className, className.Capacity);
                foreach (SupportedGame game in new SupportedGame().ReadSupportedGames())
                {
                    if (!string.IsNullOrEmpty(game.windowclass) && game.windowclass == className.ToString())
                    {
                        GetWindowRect(window, out RECT rect);
                        Logger.Log("GameDetector: " + game.label + " has focus");
                        UIClient.NotifyNewGame(game.label, false, rect.Right - rect.Left, rect.Bottom - rect.Top, window);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // No window system to ask (user32 is missing): there is nothing to watch.
                Logger.Log("GameDetector stopped: " + ex.Message);
                Close();
            }
        }

        public static void Close()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
