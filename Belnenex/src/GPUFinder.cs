using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vortice.DXGI;

namespace Belnenex
{
    /// <summary>
    /// Lists the hardware graphics adapters: DXGI on Windows, the kernel's DRM devices elsewhere.
    /// </summary>
    internal static class GPUFinder
    {
        public class InstalledGpu
        {
            public string Name { get; set; }
            public ulong AdapterRam { get; set; }
        }

        public static List<InstalledGpu> GetInstalledGPUs()
        {
            var gpus = new List<InstalledGpu>();
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                    for (uint i = 0; factory.EnumAdapters1(i, out IDXGIAdapter1 adapter).Success; i++)
                    {
                        using (adapter)
                        {
                            AdapterDescription1 desc = adapter.Description1;
                            if ((desc.Flags & AdapterFlags.Software) == 0)
                                gpus.Add(new InstalledGpu { Name = desc.Description, AdapterRam = (ulong)desc.DedicatedVideoMemory });
                        }
                    }
                }
                else if (Directory.Exists("/sys/class/drm"))
                {
                    foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*").Where(d => !Path.GetFileName(d).Contains('-')))
                    {
                        string vendorFile = Path.Combine(card, "device", "vendor");
                        if (!File.Exists(vendorFile))
                            continue;
                        string vendor = File.ReadAllText(vendorFile).Trim() switch
                        {
                            "0x10de" => "NVIDIA",
                            "0x1002" => "AMD",
                            "0x8086" => "Intel",
                            string other => other,
                        };
                        string deviceFile = Path.Combine(card, "device", "device");
                        string device = File.Exists(deviceFile) ? File.ReadAllText(deviceFile).Trim() : "";
                        string vramFile = Path.Combine(card, "device", "mem_info_vram_total");
                        ulong vram = File.Exists(vramFile) && ulong.TryParse(File.ReadAllText(vramFile).Trim(), out ulong v) ? v : 0;
                        gpus.Add(new InstalledGpu { Name = (vendor + " " + device).Trim(), AdapterRam = vram });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetInstalledGPUs Error: " + ex.Message);
            }
            return gpus;
        }

        /// <summary>
        /// The adapter a game renders on: the one with the most dedicated memory, which is where
        /// the system places games by default; "unknown" when no adapter is found.
        /// </summary>
        public static string GetActiveGPUForProcessByName(string processName)
        {
            return GetInstalledGPUs().OrderByDescending(g => g.AdapterRam).FirstOrDefault()?.Name ?? "unknown";
        }
    }
}
