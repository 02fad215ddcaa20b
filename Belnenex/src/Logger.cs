using System;
using System.IO;

namespace Belnenex
{
    /// <summary>
    /// How much detail a log line carries. Every level is written.
    /// </summary>
    public enum LogDetailLevel
    {
        Essential,
        Verbose
    }

    /// <summary>
    /// Whether a log line reports an error.
    /// </summary>
    public enum ExceptionLevel
    {
        NoError,
        General
    }

    /// <summary>
    /// Appends one timestamped line per call to a log file in the program's data folder
    /// (%APPDATA%\Next Level Labs). Shared by the service library, the program and the installer.
    /// </summary>
    public static class Logger
    {
        public const string DefaultLogFile = "Belnenex.log";
        private static readonly object logLock = new object();

        public static void Log(string message)
        {
            Log(message, (string)null);
        }

        public static void Log(string message, LogDetailLevel level)
        {
            Log(message, (string)null);
        }

        public static void Log(string message, ExceptionLevel level)
        {
            Log(level == ExceptionLevel.NoError ? message : "ERROR: " + message, (string)null);
        }

        /// <summary>
        /// A null logFile writes to the program's own log file; a name such as "querylog.log"
        /// writes to that file in the same folder.
        /// </summary>
        public static void Log(string message, string logFile)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Next Level Labs");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, string.IsNullOrEmpty(logFile) ? DefaultLogFile : logFile);
                lock (logLock)
                {
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // Logging never stops the caller.
            }
        }
    }
}
