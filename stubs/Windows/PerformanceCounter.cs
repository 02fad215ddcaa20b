// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter), compiled in
// off Windows where the real class throws PlatformNotSupportedException. It reads /proc and /sys
// for the counters the program opens: total processor use, available memory, a process's working
// set, and GPU engine use; any other counter is refused as Windows refuses an unknown one.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        public string CategoryName { get; }
        public string CounterName { get; }
        public string InstanceName { get; }

        private ulong lastBusy, lastTotal;

        public PerformanceCounter(string categoryName, string counterName) : this(categoryName, counterName, "")
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName;
            switch (categoryName + "|" + counterName)
            {
                // As on Windows, an instance is looked for only when the counter is read.
                case "Processor Information|% Processor Utility":
                case "Memory|Available MBytes":
                case "GPU Engine|Utilization Percentage":
                case "Process|Working Set":
                    break;
                default:
                    throw new InvalidOperationException($"Counter '{counterName}' in category '{categoryName}' does not exist.");
            }
        }

        public long RawValue => (long)NextValue();

        /// <summary>
        /// Processor use is measured since the previous call (0 on the first, as on Windows).
        /// </summary>
        public float NextValue()
        {
            switch (CategoryName)
            {
                case "Processor Information":
                    ReadCpuTimes(out ulong busy, out ulong total);
                    float percent = lastTotal > 0 && total > lastTotal ? 100f * (busy - lastBusy) / (total - lastTotal) : 0f;
                    lastBusy = busy;
                    lastTotal = total;
                    return percent;
                case "Memory":
                    string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
                    return long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024f;
                case "Process":
                    Process[] processes = Process.GetProcessesByName(InstanceName);
                    if (processes.Length == 0)
                        throw new InvalidOperationException($"Instance '{InstanceName}' does not exist in the specified Category.");
                    return processes[0].WorkingSet64;
                default:
                    return float.Parse(File.ReadAllText(PerformanceCounterCategory.GpuBusyFile(InstanceName)).Trim());
            }
        }

        /// <summary>
        /// The first line of /proc/stat: user nice system idle iowait irq softirq steal.
        /// </summary>
        private static void ReadCpuTimes(out ulong busy, out ulong total)
        {
            ulong[] times = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(ulong.Parse).ToArray();
            total = times.Aggregate(0UL, (a, b) => a + b);
            busy = total - times[3] - times[4];
        }

        public void Dispose()
        {
        }
    }

    public class PerformanceCounterCategory
    {
        private readonly string categoryName;

        public PerformanceCounterCategory(string categoryName)
        {
            this.categoryName = categoryName;
        }

        /// <summary>
        /// GPU Engine instances are the DRM cards that report a busy percentage (card0_engtype_3D).
        /// </summary>
        public string[] GetInstanceNames()
        {
            if (categoryName != "GPU Engine")
                throw new InvalidOperationException($"Category '{categoryName}' does not exist.");
            if (!Directory.Exists("/sys/class/drm"))
                return Array.Empty<string>();
            return Directory.GetDirectories("/sys/class/drm", "card*")
                .Where(d => File.Exists(Path.Combine(d, "device", "gpu_busy_percent")))
                .Select(d => Path.GetFileName(d) + "_engtype_3D").ToArray();
        }

        public PerformanceCounter[] GetCounters(string instanceName)
        {
            return new[] { new PerformanceCounter(categoryName, "Utilization Percentage", instanceName) };
        }

        internal static string GpuBusyFile(string instanceName)
        {
            return Path.Combine("/sys/class/drm", instanceName.Replace("_engtype_3D", ""), "device", "gpu_busy_percent");
        }
    }
}
