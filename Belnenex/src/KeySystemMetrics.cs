/*
 * Defines the data shapes that describe a machine and report match results. KeySystemMetricsBase
 * holds descriptive fields, nearly all of them nullable strings, with a copy constructor and a
 * helper that turns the memory text into megabytes. KeySystemMetrics adds lists of GPU, display
 * and audio entries. MatchSystemMetricsNum carries raw match averages. MatchSystemMetrics and
 * AvgMatchSystemMetrics both hold those averages as display strings with the same scaling, and
 * AvgMatchSystemMetrics also serialises itself to JSON.
 */
using System.Text.Json.Serialization;

namespace Belnenex
{
    /// <summary>
    /// Summarizes current metrics
    /// </summary>
    public class KeySystemMetricsBase
    {
        public Int32 Id { get; set; }
        // For reading table rows
        public string? GUID { get; set; }

        public DateTime? TimeStamp { get; set; }
        public string? Region { get; set; }
        public string? OSName { get; set; }
        public string? OSVersion { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? ProcessorName { get; set; }
        public string? ProcessorModel { get; set; }
        public string? MaxClockSpeed { get; set; }
        public string? NumberOfCores { get; set; }
        public string? NumberOfThreads { get; set; }
        public string? L2CacheSize { get; set; }
        public string? L3CacheSize { get; set; }
        public string? TotalPhysicalMemory { get; set; }
        public string? MemorySpeed { get; set; }
        public string? MemoryGeneration { get; set; }
        public string? LANSpeed { get; set; }
        public string? WifiGeneration { get; set; }
        public string? GPUName1 { get; set; }

        public string? GPUVideoMemory1 { get; set; }
        public string? GPUName2 { get; set; }

        public string? GPUVideoMemory2 { get; set; }

        public string? DiskType { get; set; }

        public string? DiskSize { get; set; }

        public string? DiskSpace { get; set; }
        public string? DiskWriteSpeed { get; set; }
        public string? DiskReadSpeed { get; set; }

        public string? Monitor1Name { get; set; }
        public string? Monitor2Name { get; set; }

        public string? PrimaryMonitorResolution { get; set; }
        public string? SecondaryMonitorResolution { get; set; }

        public string? PrimaryMonitorRefreshRate { get; set; }
        public string? SecondaryMonitorRefreshRate { get; set; }
        /// <summary>
        /// Only Id, TimeStamp and the monitor name and resolution fields get defaults here; every
        /// other property starts as null.
        /// </summary>
        public KeySystemMetricsBase()
        {
            Id = 0;
            TimeStamp = DateTime.Now;
            Monitor1Name = "None";
            Monitor2Name = "None";
            PrimaryMonitorResolution = "N/A";
            SecondaryMonitorResolution ="N/A";
        }

        /// <summary>
        /// Collects the digits of TotalPhysicalMemory and reads them as megabytes unless the text
        /// contains "GB". For example, "16 GB" gives 16 * 1024 = 16384, while "8192 MB" stays 8192.
        /// The check is case-sensitive, so "16 gb" returns 16. Null returns 0, and text with no
        /// digits makes int.Parse throw a FormatException that is not caught here.
        /// </summary>
        public int ConvertMemoryToMB()
        {
            if (TotalPhysicalMemory == null)
                return 0;

            // Remove all non-digit characters from the string
            int MemoryInMB = int.Parse(new string((TotalPhysicalMemory ?? string.Empty).Where(char.IsDigit).ToArray()));

            // Check if the unit is GB and convert to MB accordingly
            if (TotalPhysicalMemory.Contains("GB"))
            {
                MemoryInMB *= 1024;
            }

            return MemoryInMB;
        }

        /// <summary>
        /// A null source leaves every property at its C# default of null or 0. The "None" and "N/A"
        /// defaults are not applied because the parameterless constructor is not chained.
        /// </summary>
        public KeySystemMetricsBase(KeySystemMetricsBase objSysMet)
        {
            if (objSysMet != null)
            {
                this.Id = objSysMet.Id;
                this.GUID = objSysMet.GUID;
                this.TimeStamp = objSysMet.TimeStamp;
                this.Region = objSysMet.Region;
                this.OSName = objSysMet.OSName;
                this.OSVersion = objSysMet.OSVersion;
                this.Manufacturer = objSysMet.Manufacturer;
                this.Model = objSysMet.Model;
                this.ProcessorName = objSysMet.ProcessorName;
                this.ProcessorModel = objSysMet.ProcessorModel;
                this.MaxClockSpeed = objSysMet.MaxClockSpeed;
                this.NumberOfCores = objSysMet.NumberOfCores;
                this.NumberOfThreads = objSysMet.NumberOfThreads;
                this.L2CacheSize = objSysMet.L2CacheSize;
                this.L3CacheSize = objSysMet.L3CacheSize;
                this.TotalPhysicalMemory = objSysMet.TotalPhysicalMemory;
                this.MemorySpeed = objSysMet.MemorySpeed;
                this.MemoryGeneration = objSysMet.MemoryGeneration;
                this.LANSpeed = objSysMet.LANSpeed;
                this.WifiGeneration = objSysMet.WifiGeneration;
                this.GPUName1 = objSysMet.GPUName1;
                this.GPUVideoMemory1 = objSysMet.GPUVideoMemory1;
                this.GPUName2 = objSysMet.GPUName2;
                this.GPUVideoMemory2 = objSysMet.GPUVideoMemory2;
                this.DiskType = objSysMet.DiskType;
                this.DiskSize = objSysMet.DiskSize;
                this.DiskSpace = objSysMet.DiskSpace;
                this.DiskWriteSpeed = objSysMet.DiskWriteSpeed;
                this.DiskReadSpeed = objSysMet.DiskReadSpeed;
                this.Monitor1Name = objSysMet.Monitor1Name;
                this.Monitor2Name = objSysMet.Monitor2Name;
                this.PrimaryMonitorResolution = objSysMet.PrimaryMonitorResolution;
                this.SecondaryMonitorResolution = objSysMet.SecondaryMonitorResolution;
                this.PrimaryMonitorRefreshRate = objSysMet.PrimaryMonitorRefreshRate;
                this.SecondaryMonitorRefreshRate = objSysMet.SecondaryMonitorRefreshRate;
            }
        }
    }

    /// <summary>
    /// For reporting match results
    /// </summary>
    public class MatchSystemMetrics
    {
        public string Name;
        public DateTime TimeStamp;
        public string ProcessName;
        public string MatchID;
        public string AverageFPS;
        public string AverageCPU;
        public string AverageGPU;
        public string AverageLatency;
        public string AverageSignalStrength;
        public string AverageMemoryUsed;
        /// <summary>
        /// A number of seconds, kept numeric rather than formatted like the other fields.
        /// </summary>
        public Int32 Duration;

        public MatchSystemMetrics() { }
    }



    /// <summary>
    /// The raw form of a match result. As filled by AppInfoExtended, CPU, GPU and signal are
    /// fractions of 1 while memory used is a percent from 0 to 100, which is why the string
    /// formatters divide only memory by 100.
    /// </summary>
    public class MatchSystemMetricsNum
    {
        public float AverageFPS;
        public float AverageCPU;
        public float AverageGPU;
        public float AverageLatency;
        public float AverageSignalStrength;
        public float AverageMemoryUsed;
        public Int32 Duration;

        public MatchSystemMetricsNum() { }
    }
    public class AvgMatchSystemMetrics
    {
        public string AverageFPS;
        public string AverageCPU;
        public string AverageGPU;
        public string AverageLatency;
        public string AverageSignalStrength;
        public string AverageMemoryUsed;
        public string Duration;

        /// <summary>
        /// An overload rather than an override of object.ToString, because it takes a parameter. It
        /// overwrites this instance's fields from matchStats and then serialises the instance with
        /// Newtonsoft.Json, so the fields keep the formatted values afterwards. For example, a
        /// Duration of 540 becomes "540 seconds".
        /// </summary>
        public string ToString(MatchSystemMetricsNum matchStats) 
        {
            AverageFPS = matchStats.AverageFPS.ToString("0.0"); 
            AverageCPU = matchStats.AverageCPU.ToString("0.0 %");
            AverageLatency = matchStats.AverageLatency.ToString("0.0");
            AverageGPU = matchStats.AverageGPU.ToString("0.0 %");
            AverageMemoryUsed = (matchStats.AverageMemoryUsed / 100).ToString("0.0 %");
            AverageSignalStrength = matchStats.AverageSignalStrength.ToString("0.0 %");
            Duration = matchStats.Duration.ToString() + " seconds";

            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

    }

    /// <summary>
    /// Used by UI to show computer sample
    /// </summary>
    public class KeySystemMetrics : KeySystemMetricsBase
    {
        public List<GPUInfo> GPUInfoList;
        public List<DispInfo> DispInfoList;

        public List<AudioInfo> AudioInfoList;
        /// <summary>
        /// The lists start empty so callers can add entries without null checks.
        /// </summary>
        public KeySystemMetrics() 
        {
            GPUInfoList = new List<GPUInfo>();
            DispInfoList = new List<DispInfo>();
            AudioInfoList = new List<AudioInfo>();
        }
    }

    public class GPUInfo
    {
        public string GPUName;
        public string GPUManufacturer;
        public string GPUVideoMemory;
        public string GPUVideoResolution;
        public string GPURefreshRate;
    }

    public class DispInfo
    {
        public string Name;
        public string MaxResolution;
        public string MaxRefreshRate;
        public string CurrentResolution;
        public string CurrentRefreshRate;
    }




}
