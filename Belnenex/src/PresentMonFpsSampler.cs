using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Belnenex
{
    /// <summary>
    /// Runs PresentMon with its CSV output on standard output and counts the presented frames
    /// of each application ("name.exe") between two snapshots.
    /// </summary>
    internal class PresentMonFpsSampler : IDisposable
    {
        private readonly string presentMonExePath;
        private readonly object countLock = new object();
        private Dictionary<string, int> frameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private DateTime windowStart = DateTime.UtcNow;
        private Process process;
        private int applicationColumn = -1;

        public PresentMonFpsSampler(string presentMonExePath)
        {
            this.presentMonExePath = presentMonExePath;
        }

        public void Start(string extraArgs)
        {
            string exe = File.Exists(presentMonExePath) ? presentMonExePath : presentMonExePath + ".exe";
            if (!File.Exists(exe))
            {
                Logger.Log("PresentMonFpsSampler: not found: " + presentMonExePath);
                return;
            }
            try
            {
                var psi = new ProcessStartInfo(exe, "-output_stdout -no_top " + extraArgs)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                process = new Process { StartInfo = psi };
                process.OutputDataReceived += (s, e) => OnLine(e.Data);
                process.Start();
                process.BeginOutputReadLine();
                windowStart = DateTime.UtcNow;
                Logger.Log("PresentMonFpsSampler: started " + exe);
            }
            catch (Exception ex)
            {
                Logger.Log("PresentMonFpsSampler: start failed: " + ex.Message);
                process = null;
            }
        }

        /// <summary>
        /// The first line is the CSV header; every later line is one presented frame.
        /// </summary>
        private void OnLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return;
            string[] fields = line.Split(',');
            if (applicationColumn < 0)
            {
                applicationColumn = Array.IndexOf(fields, "Application");
                return;
            }
            if (fields.Length <= applicationColumn)
                return;
            lock (countLock)
            {
                frameCounts.TryGetValue(fields[applicationColumn], out int count);
                frameCounts[fields[applicationColumn]] = count + 1;
            }
        }

        /// <summary>
        /// Frames per second of each application since the last snapshot, and starts a new window.
        /// Null when PresentMon is not running.
        /// </summary>
        public Dictionary<string, int> SnapshotAndReset()
        {
            if (process == null)
                return null;
            Dictionary<string, int> counts;
            double seconds;
            lock (countLock)
            {
                // A window shorter than a second gives no sample; its frames count in the next one.
                seconds = (DateTime.UtcNow - windowStart).TotalSeconds;
                if (seconds < 1)
                    return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                counts = frameCounts;
                frameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                windowStart = DateTime.UtcNow;
            }
            var fps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in counts)
                fps[entry.Key] = (int)Math.Round(entry.Value / seconds);
            return fps;
        }

        public void Dispose()
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch (Exception ex)
            {
                Logger.Log("PresentMonFpsSampler: stop failed: " + ex.Message);
            }
            process?.Dispose();
            process = null;
        }
    }
}
