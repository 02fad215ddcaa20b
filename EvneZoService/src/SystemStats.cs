/*
 * Holds CPU, memory and GPU usage as strings, each null until a caller sets it.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;


namespace EvneZoService
{
    public class SystemStats
    {
        public string CPUUsage {set; get; }

        public string MemoryUsage {set; get; }

        public string GPUUsage { set; get; }

        public  SystemStats()
        {
            CPUUsage = null;
            MemoryUsage = null;
            GPUUsage = null;


        }

    }
}
