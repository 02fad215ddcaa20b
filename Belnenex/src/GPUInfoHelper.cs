using System;
using System.Collections.Generic;
using System.Management;

namespace Belnenex
{
    /// <summary>
    /// Reads the display adapters from WMI (Win32_VideoController).
    /// </summary>
    internal static class GPUInfoHelper
    {
        public static void GetGPUInfo(List<GPUInfo> gpuList)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject gpu in searcher.Get())
                {
                    string name = gpu["Name"]?.ToString() ?? "unknown";
                    gpuList.Add(new GPUInfo
                    {
                        GPUName = name,
                        GPUManufacturer = gpu["AdapterCompatibility"]?.ToString() ?? "Unknown",
                        GPUVideoMemory = FormatBytes(Convert.ToUInt64(gpu["AdapterRAM"] ?? 0UL)),
                        GPUVideoResolution = $"{gpu["CurrentHorizontalResolution"]} x {gpu["CurrentVerticalResolution"]}",
                        GPURefreshRate = gpu["CurrentRefreshRate"]?.ToString() ?? "",
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetGPUInfo Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 8589934592 gives "8 GB"; sizes under 1 KB stay in bytes.
        /// </summary>
        public static string FormatBytes(ulong bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{Math.Round(size, 1)} {units[unit]}";
        }
    }
}
