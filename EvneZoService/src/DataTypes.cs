/*
 * Defines records for per-application performance samples and for a machine's hardware profile.
 * AppInfo keeps running sums beside their sample counts. GetFPS, GetSignal, GetLatency, GetAvgCPU
 * and GetAvgGPU divide a sum by its count once there are two or more samples, and otherwise return
 * the raw value. AppInfoExtended adds the latest readings and AddData, which folds another
 * snapshot's sums and counts into this one, so those getters then average across both. The copy
 * constructors carry every AppInfo property across; the remaining classes are plain holders for
 * hardware, display, audio, summary, command and averaged figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace EvneZoService
{
    /// <summary>
    /// Per-application record in which several fields are running sums that their sample counts
    /// turn into averages. New instances start with FPS at -1 and Latency at -2; AddData's
    /// positive-only checks keep a default incoming record from adding anything to those two sums.
    /// </summary>
    public class AppInfo
    {
        public int Id { get; set; }

        public string GUID { get; set; }

        public DateTime? TimeStamp { get; set; }

        public string Name { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>
        /// Sum of frame-rate readings, which GetFPS divides by FPSSamples.
        /// </summary>
        public int FPS { get; set; }

        /// <summary>
        /// Sum of signal readings, which GetSignal divides by SignalSamples.
        /// </summary>
        public int Signal { get; set; }

        /// <summary>
        /// AddData adds incoming values to Memory and CPU, but no method here averages them.
        /// </summary>
        public double Memory { get; set; }

        public double CPU { get; set; }

        /// <summary>
        /// AddData replaces these counts, and totalTempFileSize, with the latest positive value
        /// instead of adding to them, so an incoming 0 leaves the old value.
        /// </summary>
        public int totalProcesses { get; set; }

        public int totalServices { get; set; }

        public int totalAppsInstalled { get; set; }

        public Int64 totalTempFileSize { get; set; }

        public int OnBatteryCount { get; set; }   // if battery is present, the count of time spent on battery

        public int OnBatterySamples {  get; set; }  // # of samples when asking if battery state.

        public int AudioActiveCount { get; set; }   // # of samples when audible audio present.

        /// <summary>
        /// Sum of CPU readings, which GetAvgCPU divides by Samples.
        /// </summary>
        public double totalCPU { get; set; }

        /// <summary>
        /// Sum that GetMemoryUsed divides by Samples and then by the TotalMemory it is given.
        /// </summary>
        public double totalMemory { get; set; }

        /// <summary>
        /// Sum of GPU readings, which GetAvgGPU divides by Samples.
        /// </summary>
        public double totalGPU { get; set; }

        public string GPUName1 { get; set; }

        public double GPU1 { get; set; }

        public string GPUName2 { get; set; }

        public double GPU2 { get; set; }

        public int Samples { get; set; }    // # of samples taken for current profile

        public int FPSSamples { get; set; }    // # of fps samples taken

        public int LatencySamples { get; set; }  // # of latency samples taken

        public int SignalSamples { get; set; }  // # of signal samples taken



        /// <summary>
        /// AddData measures a running record's duration from this time to now, so it must be set
        /// before a running record is merged.
        /// </summary>
        public DateTime Starttime { get; set; }

        public DateTime Endtime { get; set; }

        /// <summary>
        /// Whole seconds, as AddData accumulates them: rounded elapsed seconds from Starttime for a
        /// running record, or the stored Duration otherwise.
        /// </summary>
        public int Duration { get; set; }

        public int SessionID { get; set; }

        public int ProcessID { get; set; }

        /// <summary>
        /// Sum of latency readings, which GetLatency divides by LatencySamples; it starts at -2.
        /// </summary>
        public int Latency { get; set; }

        public int BytesSent { get; set; }

        public int BytesReceived { get; set; }

        /// <summary>
        /// Decides whether AddData adds elapsed time since Starttime or this record's stored
        /// Duration.
        /// </summary>
        public bool IsRunning { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }

        public bool Touched { get; set; }

        public int SampleRate { get; set; }

        /// <summary>
        /// AddData copies these flags only when they are true, so once a flag is set on a merged
        /// record it stays set.
        /// </summary>
        public bool bIsGame { get; set; }

        public bool bAudioApp { get; set; }

        public bool bGameSupportApp { get; set; }

        public bool bActiveWhileGaming { get; set; }


        /// <summary>
        /// Zeroes the sample counters and sums, stamps TimeStamp with the current time, and sets
        /// the FPS and Latency defaults. Id, Name, Path, FileName and the start and end times keep
        /// their type defaults.
        /// </summary>
        public AppInfo()
        {
            Samples = 0;
            FPSSamples = 0;
            TimeStamp = DateTime.Now;
            LatencySamples = 0;
            SignalSamples = 0;
            Signal = 0;
            totalCPU = 0;
            totalGPU = 0; ;
            OnBatteryCount = 0;
            OnBatterySamples = 0;
            IsRunning = false;
            Touched = false;
            BytesSent = 0;
            BytesReceived = 0;
            FPS = -1;
            GPUName1 = "None";
            GPU1 = 0;
            GPUName2 = "None";
            GPU2 = 0;
            Latency = -2;
            bIsGame = false;
            AudioActiveCount = 0;
            bAudioApp = false;
            bGameSupportApp = false;
            bActiveWhileGaming = false;

        }

        

        /// <summary>
        /// Averages totalMemory over Samples, divides the result by TotalMemory, and returns 100
        /// times one minus that fraction. Example: totalMemory 12000 over 4 samples with
        /// TotalMemory 8000 gives 3000/8000 = 0.375 and a result of 62.5.
        /// </summary>
        public float GetMemoryUsed(int TotalMemory)
        {
            float RetVal = 0;
            float Memory = 0;

            // With one sample or fewer, totalMemory is not divided by Samples.
            if (Samples > 1)
            {
                Memory = (float)totalMemory / Samples / TotalMemory;
            }
            else
            {
                Memory = (float)totalMemory / TotalMemory;
            }

            RetVal = (1 - Memory) * 100;

            // A fraction above 1 makes the result negative, and it is replaced by 90. A
            // TotalMemory of 0 with a positive sum gives an infinite fraction and also ends at 90.
            if (RetVal < 0)
                RetVal = 90;
            return RetVal;


        }

        /// <summary>
        /// Percentage of battery-state samples that were on battery; for example, 3 of 12 gives 25.
        /// With one sample or none, it returns 0.
        /// </summary>
        public float GetTimeOnBattery()
        {
            float RetVal = 0;
            if (OnBatterySamples > 1)
            {
                RetVal = ((float)OnBatteryCount / (float)OnBatterySamples) * 100;
            }
            return RetVal;
        }



        /// <summary>
        /// Mean CPU over Samples; for example, totalCPU 90 over 3 samples gives 30. With one sample
        /// or none, the raw sum is returned.
        /// </summary>
        public float GetAvgCPU()
        {
            float RetVal = 0;
            if (Samples > 1)
            {
                RetVal = (float)totalCPU / (float)Samples;
            }
            else
            {
                RetVal = (float)totalCPU;
            }
            return RetVal;
        }

        /// <summary>
        /// Needs both the game flag and an average frame rate above 8. A flagged app whose FPS is
        /// still at its -1 default, or averages 8 or less, does not count.
        /// </summary>
        public bool IsGame()
        {
            if (bIsGame && GetFPS() > 8)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Same averaging as GetAvgCPU, applied to totalGPU.
        /// </summary>
        public float GetAvgGPU()
        {
            float RetVal = 0;
            if (Samples > 1)
            {
                RetVal = (float)totalGPU / (float)Samples;
            }
            else
            {
                RetVal = (float)totalGPU;
            }
            return RetVal;
        }

      

        /// <summary>
        /// Integer average of FPS over FPSSamples, truncated toward zero, so 299 over 10 samples
        /// gives 29. At one sample or fewer the raw FPS is returned, so an untouched record gives
        /// -1.
        /// </summary>
        public int GetFPS()
        {
            int RetVal = 0;
            try
            {
                if (FPSSamples > 1)
                {
                    RetVal = FPS / FPSSamples;
                }
                else
                {
                    RetVal = FPS;
                }
            } catch (Exception e)
            {
                Logger.Log("GetFPS: " + e.Message);
            }
            return RetVal;
            
        }

        /// <summary>
        /// Integer average of Signal over SignalSamples, with the same one-sample fallback as
        /// GetFPS.
        /// </summary>
        public int GetSignal()
        {
            int RetVal = 0;
            try
            {
                if (SignalSamples > 1)
                {
                    RetVal = Signal / SignalSamples;
                }
                else
                {
                    RetVal = Signal;
                }
            } catch (Exception e)
            {
                Logger.Log("GetSignal: " + e.Message);
            }
            return RetVal;

        }

       /// <summary>
       /// Integer average of Latency over LatencySamples; an untouched record returns its -2
       /// default.
       /// </summary>
       public int GetLatency()
        {
            int RetVal = 0;
            try
            {

                if (LatencySamples > 1)
                {
                    RetVal = Latency / LatencySamples;
                }
                else
                {
                    RetVal = Latency;
                }

            } catch (Exception e)
            {
                Logger.Log("GetLatency: " + e.Message);
            }
            return RetVal;
        }

        /// <summary>
        /// Copies every property value from other, with strings sharing the same references. A null
        /// other throws.
        /// </summary>
        public AppInfo(AppInfo other)
        {
            Id = other.Id;
            GUID = other.GUID;
            TimeStamp = other.TimeStamp;
            Name = other.Name;
            FriendlyName = other.FriendlyName;
            FPS = other.FPS;
            Memory = other.Memory;
            CPU = other.CPU;
            totalCPU = other.totalCPU;
            totalMemory = other.totalMemory;
            totalGPU = other.totalGPU;
            GPUName1 = other.GPUName1;
            GPU1 = other.GPU1;
            GPUName2 = other.GPUName2;
            GPU2 = other.GPU2;
            Signal = other.Signal;
            SignalSamples = other.SignalSamples;
            Samples = other.Samples;
            FPSSamples = other.FPSSamples;
            LatencySamples = other.LatencySamples;
            Starttime = other.Starttime;
            Endtime = other.Endtime;
            Duration = other.Duration;
            SessionID = other.SessionID;
            ProcessID = other.ProcessID;
            Latency = other.Latency;
            BytesSent = other.BytesSent;
            BytesReceived = other.BytesReceived;
            IsRunning = other.IsRunning;
            Path = other.Path;
            FileName = other.FileName;
            Touched = other.Touched;
            SampleRate = other.SampleRate;
            bIsGame = other.bIsGame;
            totalProcesses = other.totalProcesses;
            totalServices = other.totalServices;
            totalAppsInstalled = other.totalAppsInstalled;
            totalTempFileSize = other.totalTempFileSize;
            OnBatteryCount = other.OnBatteryCount;
            OnBatterySamples = other.OnBatterySamples;
            AudioActiveCount = other.AudioActiveCount;
            Signal = other.Signal;
            SignalSamples = other.SignalSamples;
            bAudioApp = other.bAudioApp;
            bGameSupportApp = other.bGameSupportApp;
            bActiveWhileGaming = other.bActiveWhileGaming;
        }
    }

    /// <summary>
    /// Adds the most recent readings to AppInfo, and merges other snapshots into this one through
    /// AddData.
    /// </summary>
    public class AppInfoExtended : AppInfo
    {
        /// <summary>
        /// Latest reading, which AddData overwrites rather than sums.
        /// </summary>
        public double CPUCurrent { get; set; }

        public double InitCPUCounter { get; set; }

        public double MemoryCurrent { get; set; }

        public int BytesSentCurrent { get; set; }

        public int BytesReceivedCurrent { get; set; }

        public int FPSCurrent { get; set; }

        /// <summary>
        /// The base constructor runs first, so the AppInfo defaults apply; the current readings
        /// start at 0.
        /// </summary>
        public AppInfoExtended()
        {
            CPUCurrent = 0;
            FPSCurrent = 0;
            MemoryCurrent = 0;
            BytesSentCurrent = 0;
            BytesReceivedCurrent = 0;

        }

        /// <summary>
        /// Copies every AppInfo property from other. The current readings and InitCPUCounter are
        /// not copied, so they stay 0.
        /// </summary>
        public AppInfoExtended(AppInfoExtended other)
        {
            Id = other.Id;
            GUID = other.GUID;
            TimeStamp = other.TimeStamp;
            Name = other.Name;
            FriendlyName = other.FriendlyName;
            FPS = other.FPS;
            Memory = other.Memory;
            CPU = other.CPU;
            totalCPU = other.totalCPU;
            totalMemory = other.totalMemory;
            totalGPU = other.totalGPU;
            GPUName1 = other.GPUName1;
            GPU1 = other.GPU1;
            GPUName2 = other.GPUName2;
            GPU2 = other.GPU2;
            Samples = other.Samples;
            FPSSamples = other.FPSSamples;
            LatencySamples = other.LatencySamples;
            Starttime = other.Starttime;
            Endtime = other.Endtime;
            Duration = other.Duration;
            SessionID = other.SessionID;
            ProcessID = other.ProcessID;
            Latency = other.Latency;
            BytesSent = other.BytesSent;
            BytesReceived = other.BytesReceived;
            IsRunning = other.IsRunning;
            Path = other.Path;
            FileName = other.FileName;
            Touched = other.Touched;
            SampleRate = other.SampleRate;
            bIsGame = other.bIsGame;
            totalProcesses = other.totalProcesses;
            totalServices = other.totalServices;
            totalAppsInstalled = other.totalAppsInstalled;
            totalTempFileSize = other.totalTempFileSize;
            OnBatteryCount = other.OnBatteryCount;
            OnBatterySamples = other.OnBatterySamples;
            AudioActiveCount = other.AudioActiveCount;
            Signal = other.Signal;
            SignalSamples = other.SignalSamples;
            bAudioApp = other.bAudioApp;
            bGameSupportApp = other.bGameSupportApp;
            bActiveWhileGaming = other.bActiveWhileGaming;
        }

        /// <summary>
        /// Folds another snapshot into this one. Sample-based metrics add both their sum and their
        /// count, latest-only values are overwritten, and flags can only turn on. Returns true once
        /// every step has run; a null appinfo throws inside the try and gives false after logging.
        /// </summary>
        public bool AddData(AppInfoExtended appinfo)
        {
            bool bRetVal = false;

            try
            {
                // CPU is added with no check, unlike the per-metric sums below that need a
                // positive incoming value.
                CPU += appinfo.CPU;

                // Only a positive FPS is merged, which keeps the -1 default of an unsampled record
                // out of the sum. Its FPSSamples are skipped with it, so the sum and count stay
                // paired.
                if (appinfo.FPS > 0)
                {
                    FPS += appinfo.FPS;
                    FPSSamples += appinfo.FPSSamples;
                }

                // The latest CPU reading replaces the stored one whether or not the app is
                // running.
                CPUCurrent = appinfo.CPUCurrent;
             
                if (appinfo.IsRunning)
                {
                    FPSCurrent = appinfo.FPSCurrent;
                    IsRunning = true;
                    // For a running app, the time from its Starttime to now is added, rounded to
                    // whole seconds; an app started 90.6 seconds ago adds 91.
                    TimeSpan ts = DateTime.Now - appinfo.Starttime;
                    Duration += (int)Math.Round(ts.TotalSeconds);
                }
                else
                {
                    Duration += appinfo.Duration;
                }

                // As with FPS, the positive check keeps the -2 latency default out of the sum and
                // the count.
                if (appinfo.Latency > 0)
                {
                    Latency += appinfo.Latency;
                    LatencySamples += appinfo.LatencySamples;
                }

                // Signal and its count are merged only when the incoming signal is positive.
                if (appinfo.Signal > 0)
                {
                    Signal += appinfo.Signal;
                    SignalSamples += appinfo.SignalSamples;
                }

                if (appinfo.AudioActiveCount > 0 )
                {
                    AudioActiveCount += appinfo.AudioActiveCount;
                 }

                // Battery counts are merged only when the incoming record took battery samples,
                // which keeps the count and samples paired for GetTimeOnBattery.
                if (appinfo.OnBatterySamples > 0) 
                {
                    OnBatteryCount += appinfo.OnBatteryCount;
                    OnBatterySamples += appinfo.OnBatterySamples;
                }

                if (appinfo.totalAppsInstalled > 0)
                {
                    totalAppsInstalled = appinfo.totalAppsInstalled;
                }

                if (appinfo.totalProcesses > 0)
                {
                    totalProcesses = appinfo.totalProcesses;
                }

                if (appinfo.totalServices > 0)
                {
                    totalServices = appinfo.totalServices;
                }

                if (appinfo.totalTempFileSize > 0)
                {
                    totalTempFileSize = appinfo.totalTempFileSize;
                }


                // The name is replaced only by a non-empty value other than the two texts checked
                // here, so those texts cannot overwrite a name already stored.
                if (appinfo.FriendlyName != null && appinfo.FriendlyName.Length > 0 && appinfo.FriendlyName != "unknown" && appinfo.FriendlyName != "File not found")
                {
                    FriendlyName = appinfo.FriendlyName;
                }

                // These sums and Samples are added with no positive check, which keeps totalCPU,
                // totalGPU and totalMemory paired with Samples for the averaging getters.
                Memory += appinfo.Memory;
                totalMemory += appinfo.totalMemory;
                Samples += appinfo.Samples;
                totalGPU += appinfo.totalGPU;  
                totalCPU += appinfo.totalCPU;

               
                
                BytesSent += appinfo.BytesSent;
                BytesReceived += appinfo.BytesReceived;

                // Flags are copied only when true, so merging a record whose flag is false never
                // clears one that is already set.
                if (appinfo.bIsGame)
                {
                    bIsGame = appinfo.bIsGame;
                }

                if (appinfo.bAudioApp)
                {
                    bAudioApp = appinfo.bAudioApp;
                }

                if (appinfo.bGameSupportApp)
                {
                    bGameSupportApp = appinfo.bGameSupportApp;    
                }

             

                bRetVal = true;

            } catch (Exception e)
            {
                Logger.Log("AddData: " + e.Message);
            }

            return bRetVal;

         

        }

        /// <summary>
        /// Builds an extended record from a plain AppInfo by copying every base property; the
        /// current readings start at 0.
        /// </summary>
        public AppInfoExtended(AppInfo other)
        {
            Id = other.Id;
            GUID = other.GUID;
            TimeStamp = other.TimeStamp;
            Name = other.Name;
            FriendlyName = other.FriendlyName;
            FPS = other.FPS;
            Memory = other.Memory;
            CPU = other.CPU;
            totalCPU = other.totalCPU;
            totalMemory = other.totalMemory;
            totalGPU = other.totalGPU;
            GPUName1 = other.GPUName1;
            GPU1 = other.GPU1;
            GPUName2 = other.GPUName2;
            GPU2 = other.GPU2;
            Samples = other.Samples;
            FPSSamples = other.FPSSamples;
            LatencySamples = other.LatencySamples;
            Starttime = other.Starttime;
            Endtime = other.Endtime;
            Duration = other.Duration;
            SessionID = other.SessionID;
            ProcessID = other.ProcessID;
            Latency = other.Latency;
            BytesSent = other.BytesSent;
            BytesReceived = other.BytesReceived;
            IsRunning = other.IsRunning;
            Path = other.Path;
            FileName = other.FileName;
            Touched = other.Touched;
            SampleRate = other.SampleRate;
            bIsGame = other.bIsGame;
            totalProcesses = other.totalProcesses;
            totalServices = other.totalServices;
            totalAppsInstalled = other.totalAppsInstalled;
            totalTempFileSize = other.totalTempFileSize;
            OnBatteryCount = other.OnBatteryCount;
            OnBatterySamples = other.OnBatterySamples;
            AudioActiveCount = other.AudioActiveCount;
            Signal = other.Signal;
            SignalSamples = other.SignalSamples;
            bAudioApp = other.bAudioApp;
            bGameSupportApp = other.bGameSupportApp;
            bActiveWhileGaming = other.bActiveWhileGaming;
        }
    }



    /// <summary>
    /// Groups four PerformanceCounter instances, all null until assigned; this class neither
    /// creates nor disposes them.
    /// </summary>
    public class AppInfoExCounters
    { 
        public PerformanceCounter CPUCounter { get; set; }
        public PerformanceCounter MemoryCounter { get; set; }
        public PerformanceCounter BytesSentCounter { get; set; }
        public PerformanceCounter BytesReceivedCounter { get; set; }

        public AppInfoExCounters()
        {
        }


    }


    // Used for various queiries..
    public class KeySystemMetricsBase
    {
        public int Id { get; set; }

        public string GUID { get; set; }

        public DateTime? TimeStamp { get; set; }

        public string Region { get; set; }

        public string OSName { get; set; }

        public string OSVersion { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }


        public string ProcessorName { get; set; }

        public string ProcessorModel { get; set; }

        /// <summary>
        /// Hardware values are held as text, so any numeric use needs parsing, as ConvertMemoryToMB
        /// does.
        /// </summary>
        public string MaxClockSpeed { get; set; }

        public string NumberOfCores { get; set; }

        public string NumberOfThreads { get; set; }

        public string L2CacheSize { get; set; }

        public string L3CacheSize { get; set; }

        public string TotalPhysicalMemory { get; set; }

        public string MemorySpeed { get; set; }

        public string MemoryGeneration { get; set; }

        public string LANSpeed { get; set; }

        public string WifiGeneration { get; set; }

        public string DiskSize { get; set; }

        public string DiskSpace { get; set; }

        public string DiskWriteSpeed { get; set; }

        public string DiskReadSpeed { get; set; }

        public string Monitor1Name { get; set; }

        public string Monitor2Name { get; set; }

        public string PrimaryMonitorResolution { get; set; }

        public string SecondaryMonitorResolution { get; set; }

        public string PrimaryMonitorRefreshRate { get; set; }

        public string SecondaryMonitorRefreshRate { get; set; }

        /// <summary>
        /// Only the monitor names and resolutions get placeholder text. The other strings,
        /// including TotalPhysicalMemory and the refresh rates, start null.
        /// </summary>
        public KeySystemMetricsBase()
        {
            Id = 0;
            TimeStamp = DateTime.Now;
            Monitor1Name = "None";
            Monitor2Name = "None";
            PrimaryMonitorResolution = "N/A";
            SecondaryMonitorResolution = "N/A";

        }

        /// <summary>
        /// Keeps only the digits of TotalPhysicalMemory and multiplies by 1024 when the text
        /// contains "GB". For example, "16 GB" gives 16 and then 16384, while "8192 MB" gives 8192.
        /// </summary>
        public int ConvertMemoryToMB()
        {
            int Retval = 0;


            // A null value throws, and text with no digits makes int.Parse throw a
            // FormatException. Neither is caught here, so the caller receives the exception.
            Retval = int.Parse(new string(TotalPhysicalMemory.Where(char.IsDigit).ToArray()));    

            // The check is case-sensitive, and the multiplication runs unchecked, so a value above
            // int.MaxValue / 1024 wraps.
            if (TotalPhysicalMemory.Contains("GB"))
            { 
                // It was in GB.. convert to MB for consistency

                Retval = Retval * 1024;
            }

            return Retval;
        }

        /// <summary>
        /// Copies every property of objSysMet, null ones included, so a copy of a default instance
        /// keeps its placeholders and nulls.
        /// </summary>
        public KeySystemMetricsBase(KeySystemMetricsBase objSysMet)
        {

            Id = objSysMet.Id;
            GUID = objSysMet.GUID;
            TimeStamp = objSysMet.TimeStamp;
            Region = objSysMet.Region;
            OSName = objSysMet.OSName;
            OSVersion = objSysMet.OSVersion;
            Manufacturer = objSysMet.Manufacturer;
            Model = objSysMet.Model;
            ProcessorName = objSysMet.ProcessorName;
            ProcessorModel = objSysMet.ProcessorModel;
            MaxClockSpeed = objSysMet.MaxClockSpeed;
            NumberOfCores = objSysMet.NumberOfCores;
            NumberOfThreads = objSysMet.NumberOfThreads;
            L2CacheSize = objSysMet.L2CacheSize;
            L3CacheSize = objSysMet.L3CacheSize;
            TotalPhysicalMemory = objSysMet.TotalPhysicalMemory;
            MemorySpeed = objSysMet.MemorySpeed;
            MemoryGeneration = objSysMet.MemoryGeneration;
            LANSpeed = objSysMet.LANSpeed;
            WifiGeneration = objSysMet.WifiGeneration;
            DiskSize = objSysMet.DiskSize;
            DiskSpace = objSysMet.DiskSpace;
            DiskWriteSpeed = objSysMet.DiskWriteSpeed;
            DiskReadSpeed = objSysMet.DiskReadSpeed;
            Monitor1Name = objSysMet.Monitor1Name;
            Monitor2Name = objSysMet.Monitor2Name;
            PrimaryMonitorResolution = objSysMet.PrimaryMonitorResolution;
            SecondaryMonitorResolution = objSysMet.SecondaryMonitorResolution;
            PrimaryMonitorRefreshRate = objSysMet.PrimaryMonitorRefreshRate;
            SecondaryMonitorRefreshRate = objSysMet.SecondaryMonitorRefreshRate;
        }

    }

    // More extensive version of above.

    public class KeySystemMetrics : KeySystemMetricsBase
    { 

        /// <summary>
        /// The constructor creates these lists empty, so callers can add entries straight away.
        /// </summary>
        public List<GPUInfo> GPUInfoList;
        public List<DispInfo> DispInfoList;
        public List<AudioInfo> AudioInfoList;
        
    

        public KeySystemMetrics()
        { 
            GPUInfoList = new List<GPUInfo>();
            DispInfoList = new List<DispInfo>();
            AudioInfoList = new List<AudioInfo>();

        }

    }

    /// <summary>
    /// Plain holder of GPU details as text; every field starts null.
    /// </summary>
    public class GPUInfo
    {
        public string GPUName;

        public string GPUManufacturer;

        public string GPUVideoMemory;

        public string GPUVideoResolution;

        public string GPURefreshRate;

        public GPUInfo()
        {
            
        }
    }


    /// <summary>
    /// Plain holder of a display's maximum and current modes as text; every field starts null.
    /// </summary>
    public class DispInfo
    {
        public string Name;

        public string MaxResolution;

        public string MaxRefreshRate;

        public string CurrentResolution;

        public string CurrentRefreshRate;

        public DispInfo()
        {

        }
    }


    //
    // Summary of all the performance profiles for a specific machine
    //

    public class AppSummary
    {
        public string Name; 

        public string FriendlyName;

        public int DurationToday;

        public int Duration30Day;

        public int Sessions;

        public List<int> FPS;

        public List<int> Latency;

        public List<int> Memory;

        public List<int> CPU;

        public List<int> GPU;

        public List<int> Signal;

        /// <summary>
        /// Counters start at 0, both names at "None" and each metric list empty, so no field of a
        /// new summary is null.
        /// </summary>
        public AppSummary()
        {

            Name = "None";
            FriendlyName = "None";
            DurationToday = 0;
            Duration30Day = 0;
            Sessions = 0;

            FPS = new List<int>();
            Latency = new List<int>();
            Memory = new List<int>();
            CPU = new List<int>();
            GPU = new List<int>();
            Signal = new List<int>();
        }

    }

    /// <summary>
    /// Holds two strings, both null until set.
    /// </summary>
    public class AudioInfo
    {
        public string Name;

        public string Manufacturer;

        public AudioInfo()
        {

        }
    }




    /// <summary>
    /// Request, Data and Guid all start non-null.
    /// </summary>
    public class CommandInfo
    {

        public string Guid { get; set; }

        public string Request { get; set; }

        public string Data { get; set; }

        public CommandInfo()
        {
            Request = "";
            Data = "";
            Guid = "00000000000000000000";

        }
    }

    /// <summary>
    /// All numeric fields start at 0 and Name at an empty string.
    /// </summary>
    public class AverageGameStats
    {
        public int id {  get; set; }
        public string Name { get; set; }
        public double AverageFPS { get; set; }
        public double AverageCPU { get; set; }
        public double AverageGPU { get; set; }
        public double AverageLatency { get; set; }
        public double AverageSignal { get; set; }
        public double AverageMemory {  get; set; }
        public int AverageDuration { get; set; }

        public AverageGameStats()
        {
            Name = "";
            AverageFPS = 0;
            AverageCPU = 0;
            AverageGPU = 0;
            AverageLatency = 0;
            AverageSignal = 0;
            AverageMemory = 0;
            AverageDuration = 0;

        }
    }

    
  



}
