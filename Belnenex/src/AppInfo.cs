/*
 * Defines the JSON payloads that describe a device (AppInfo) and its live readings
 * (SystemMetrics), with Newtonsoft.Json writing each property under the key given in its
 * JsonProperty attribute.
 */
using System;
using Newtonsoft.Json;

namespace Belnenex
{
    public partial class AppInfo
    {
        /// <summary>
        /// The attribute fixes the JSON key, so renaming a property here leaves the key unchanged;
        /// changing the key string changes what the server receives.
        /// </summary>
        [JsonProperty("Version")]
        public string? Version { get; set; }

        [JsonProperty("LatestVersion")]
        public string? LatestVersion { get; set; }


        [JsonProperty("GPU")]
        public string? GPU { get; set; }

        [JsonProperty("OS")]
        public string? OS { get; set; }

        /// <summary>
        /// RAM, Disk, Machine, IPs, MACAddresses and SystemConfig have no initializer, so they stay
        /// null until set, and Newtonsoft's default settings write them as JSON null.
        /// </summary>
        [JsonProperty("RAM")]
        public string RAM { get; set; }

        [JsonProperty("Disk")]
        public string Disk { get; set; }

        [JsonProperty("Machine")]
        public string Machine { get; set; }

        [JsonProperty("IPs")]
        public string IPs { get; set; }

        [JsonProperty("MACAddresses")]
        public string MACAddresses { get; set; }

        [JsonProperty("Extra1")]
        public string? Extra1 { get; set; }

        [JsonProperty("Extra2")]
        public string? Extra2 { get; set; }

        [JsonProperty("Extra3")]
        public string? Extra3 { get; set; }

        [JsonProperty("Extra4")]
        public string? Extra4 { get; set; }

        [JsonProperty("SystemConfig")]
        public string SystemConfig { get; set; }
    }
    /// <summary>
    /// Every reading is a string rather than a number and starts as "0.0", so a SystemMetrics
    /// object that was never filled in still serializes with a value under every key.
    /// </summary>
    public class SystemMetrics
    {
        [JsonProperty("CPUPercent")]
        public string? CPUPercent { get; set; } = "0.0";

        [JsonProperty("MemPercent")]
        public string? MemPercent { get; set; } = "0.0";

        [JsonProperty("GPUPercent")]
        public string? GPUPercent { get; set; } = "0.0";

        [JsonProperty("DiskPercent")]
        public string? DiskPercent { get; set; } = "0.0";

        [JsonProperty("VRAMPercent")]
        public string? VRAMPercent { get; set; } = "0.0";

        [JsonProperty("MemTemp")]
        public string? MemTemp { get; set; } = "0.0";

        /// <summary>
        /// The key is taken verbatim from the attribute, so the server must expect exactly this
        /// spelling.
        /// </summary>
        [JsonProperty("MemTemeMax")]
        public string? MemTemeMax { get; set; } = "0.0";

        [JsonProperty("FanSpeed")]
        public string? FanSpeed { get; set; } = "0.0";

        [JsonProperty("CPUTemp")]
        public string? CPUTemp { get; set; } = "0.0";

        [JsonProperty("CPUTempMax")]
        public string? CPUTempMax { get; set; } = "0.0";

        [JsonProperty("GPUTemp")]
        public string? GPUTemp { get; set; } = "0.0";

        [JsonProperty("GPUTempMax")]
        public string? GPUTempMax { get; set; } = "0.0";

        [JsonProperty("NetUp")]
        public string? NetUp { get; set; } = "0.0";
        [JsonProperty("NetUpMax")]
        public string? NetUpMax { get; set; } = "0.0";

        [JsonProperty("NetDown")]
        public string? NetDown { get; set; } = "0.0";
        [JsonProperty("NetDownMax")]
        public string? NetDownMax { get; set; } = "0.0";

        /// <summary>
        /// TimeStamp and Encryption default to an empty string rather than "0.0".
        /// </summary>
        [JsonProperty("TimeStamp")]
        public string? TimeStamp { get; set; } = "";

        [JsonProperty("Encryption")]
        public string? Encryption { get; set; } = "";

    }
}
