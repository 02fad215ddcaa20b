/*
 * Groups CPU, memory and GPU usage as strings. All three start null, so readers must handle a
 * missing reading.
 */
namespace Belnenex
{
    public class SystemStats
    {
        public string? CPUUsage { get; set; }
        public string? MemoryUsage { get; set; }
        public string? GPUUsage { get; set; }

        public SystemStats()
        {
            CPUUsage = null;
            MemoryUsage = null;
            GPUUsage = null;
        }
    }
}
