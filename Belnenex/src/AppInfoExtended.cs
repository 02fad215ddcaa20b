/*
 * Extends AppInfo with the latest readings and status flags for one tracked process, and merges
 * and summarises such records. AddData folds a sample record into this one. It sums totals
 * together with their sample counts, replaces snapshot counts with the latest positive value, and
 * takes current readings from the incoming sample. GetMatchSystemMetricsNum gathers raw averages
 * from the base-class getters. GetMatchSystemMetrics turns those averages into display strings and
 * adds the elapsed running time if the process is still running. Two helpers turn an
 * available-memory reading into a percent used, and the two copy constructors duplicate a record,
 * one from an extended record and one from a plain AppInfo.
 */
using Microsoft.Diagnostics.Tracing.Session;

namespace Belnenex {
    public class AppInfoExtended : AppInfo
    {
        public double CPUCurrent { get; set; }

        public double InitCPUCounter { get; set; }
        public double MemoryCurrent { get; set; }
        /// <summary>
        /// Read by both memory helpers as the unused part of the TotalMemory argument, in the same
        /// unit as that argument.
        /// </summary>
        public double TotalMemoryCurrent { get; set; }

        public Int32 BytesSentCurrent { get; set; }
        public Int32 BytesReceivedCurrent { get; set; }

        public int FPSCurrent { get; set; }

        public double GPUCurrent { get; set; }

        public int LatencyCurrent { get; set; }
        public int SignalCurrent { get; set; }    
        
        public bool bNotified { get; set; }
        public bool bForeground { get; set; }
        public bool bInMatch { get; set; }
        public bool bSupportedGame { get; set; }

        public string matchID { get; set; }

        public string? GPU { get; set; }

        public AppInfoExtended()
        {
            CPUCurrent = 0;
            FPSCurrent = 0;
            MemoryCurrent = 0;
            BytesSentCurrent = 0;
            BytesReceivedCurrent = 0;
            bNotified = false;
            bForeground = false;
            bInMatch = false;
        }


        /// <summary>
        /// Treats TotalMemoryCurrent as the free part of TotalMemory and returns the used share as
        /// a percent. For example, with 4096 free of 16384, 4096 / 16384 = 0.25 and (1 - 0.25) *
        /// 100 = 75.
        /// </summary>
        public float GetMemoryUsedCurrent(int TotalMemory)
        {
            float percentMemUsed;
            float percentMem;

            // With a TotalMemory of 0 the float division does not throw. A positive reading gives
            // infinity, which the check below turns into 90. A zero reading gives NaN, which fails
            // the check and is returned unchanged.
            percentMem = (float)TotalMemoryCurrent / TotalMemory;

            //Convert to count used memory
            percentMemUsed = (1.0f - percentMem) * 100;
            // A negative result means the reading was larger than TotalMemory. For example, 20000
            // of 16384 gives about -22, and such values are reported as 90.
            if(percentMemUsed < 0)
            {
                percentMemUsed = 90;
            }

            return percentMemUsed;
        }

        /// <summary>
        /// Copies the base fields and most current readings from another extended record.
        /// InitCPUCounter, TotalMemoryCurrent, GPU and bSupportedGame are not assigned here, so
        /// they stay at their C# defaults.
        /// </summary>
        public AppInfoExtended(AppInfoExtended other)
        {
            //Everythin except Counters
            this.Id = other.Id;
            this.GUID = other.GUID;
            this.TimeStamp = other.TimeStamp;
            this.Name = other.Name;
            this.FriendlyName = other.FriendlyName;
            this.FPS = other.FPS;
            this.Memory = other.Memory;
            this.CPU = other.CPU;
            this.totalCPU = other.totalCPU;
            this.totalMemory = other.totalMemory;
            this.totalGPU = other.totalGPU;
            this.GPUName1 = other.GPUName1;
            this.GPU1 = other.GPU1;
            this.GPUName2 = other.GPUName2;
            this.GPU2 = other.GPU2;
            this.FPSCurrent = other.FPSCurrent;
            this.Samples = other.Samples;
            this.FPSSamples = other.FPSSamples;
            this.LatencySamples = other.LatencySamples;
            this.Starttime = other.Starttime;
            this.Endtime = other.Endtime;
            this.Duration = other.Duration;
            this.SessionID = other.SessionID;
            this.ProcessID = other.ProcessID;
            this.Latency = other.Latency;
            this.BytesSent = other.BytesSent;
            this.BytesReceived = other.BytesReceived;
            this.IsRunning = other.IsRunning;
            this.Path = other.Path;
            this.FileName = other.FileName;
            this.Touched = other.Touched;
            this.SampleRate = other.SampleRate;
            this.bIsGame = other.bIsGame;
            this.totalProcesses = other.totalProcesses;
            this.totalServices = other.totalServices;
            this.totalAppsInstalled = other.totalAppsInstalled;
            this.totalTempFileSize = other.totalTempFileSize;
            this.OnBatteryCount = other.OnBatteryCount;
            this.OnBatterySamples = other.OnBatterySamples;
            this.AudioActiveCount = other.AudioActiveCount;
            this.Signal = other.Signal;
            this.SignalSamples = other.SignalSamples;
            this.bAudioApp = other.bAudioApp;
            this.bGameSupportApp = other.bGameSupportApp;
            this.bActiveWhileGaming = other.bActiveWhileGaming;
            this.CPUCurrent = other.CPUCurrent;
            this.MemoryCurrent = other.MemoryCurrent;
            this.BytesSentCurrent = other.BytesSentCurrent;
            this.BytesReceivedCurrent = other.BytesReceivedCurrent;
            this.GPUCurrent = other.GPUCurrent;
            this.LatencyCurrent = other.LatencyCurrent;
            this.SignalCurrent = other.SignalCurrent;
            this.matchID = other.matchID;
            this.bNotified = other.bNotified;
            this.bForeground = other.bForeground;
            this.bInMatch = other.bInMatch;
        }
        /// <summary>
        /// Merges one sample record into this aggregate and returns true. If any step throws, it
        /// logs and returns false, and the steps already applied before the exception stay applied
        /// because nothing is rolled back.
        /// </summary>
        public bool AddData(AppInfoExtended appinfo)
        {
            bool bRetVal = false;

            try
            {
                CPU += appinfo.CPU;
                // FPS and its sample count are added together, and only when the sample has a
                // positive FPS, so zero readings add to neither the total nor the count.
                if (appinfo.FPS > 0)
                {
                    FPS += appinfo.FPS;
                    FPSSamples += appinfo.FPSSamples;
                }

                //Copy current fps and CPU
                CPUCurrent = appinfo.CPUCurrent;

                //Save the current stats
                if (appinfo.IsRunning)
                {
                    // CPUCurrent above is taken from every sample, but FPSCurrent and IsRunning
                    // only from running ones. A stopped sample therefore leaves the last running
                    // FPS in place and never sets IsRunning back to false.
                    FPSCurrent = appinfo.FPSCurrent;
                    IsRunning = true;

                    //We want to include the duration of this running session as part of the duration up to the last saved session
                    TimeSpan interval = DateTime.Now - appinfo.Starttime;
                    //Add the current interval for this running session. The end time will be set when this process terminates or if the user
                    //logs out while still running
                    Duration += (Int32)(Math.Round(interval.TotalSeconds));
                }
                else
                { 
                    // A stopped sample contributes its stored Duration. For example, an aggregate
                    // at 600 seconds reaches 690 after merging a running sample started 90.4
                    // seconds ago, or 900 after merging a stopped sample with Duration 300.
                    Duration += appinfo.Duration;
                }
                
                // Latency and Signal follow the FPS rule: each sum and its sample count grow
                // together, and only for positive readings.
                if (appinfo.Latency > 0)
                {
                    Latency += appinfo.Latency;
                    LatencySamples += appinfo.LatencySamples;
                }

                if (appinfo.Signal > 0)
                {
                    Signal += appinfo.Signal;
                    SignalSamples += appinfo.SignalSamples;
                }

                if (appinfo.AudioActiveCount > 0)
                {
                    AudioActiveCount += appinfo.AudioActiveCount;
                }

                // This pair is gated on the sample count rather than the count itself, so a sample
                // with zero battery hits still adds its samples.
                if (appinfo.OnBatterySamples > 0)
                {
                    OnBatteryCount += appinfo.OnBatteryCount;
                    OnBatterySamples += appinfo.OnBatterySamples;
                }

                // These four totals are replaced rather than added. Each positive incoming value
                // overwrites the stored one, and a zero leaves it alone.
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
                    
                if(appinfo.totalTempFileSize > 0)
                {
                    totalTempFileSize = appinfo.totalTempFileSize;
                }

                // FriendlyName changes only for a usable name; null, empty, "unknown" and "File
                // not found" keep the current one.
                if(appinfo.FriendlyName != null  && appinfo.FriendlyName.Length>0&&
                    appinfo.FriendlyName != "unknown" && appinfo.FriendlyName != "File not found")
                {
                    FriendlyName = appinfo.FriendlyName;
                }


                // These sums are added with no check, so a zero in the sample simply adds nothing.
                Memory += appinfo.Memory;
                totalMemory += appinfo.totalMemory;
                Samples += appinfo.Samples;
                totalGPU += appinfo.totalGPU;
                totalCPU += appinfo.totalCPU;

                BytesSent += appinfo.BytesSent;
                BytesReceived += appinfo.BytesReceived;
                
                // The three type flags only ever switch on: a true in any merged sample sets them,
                // and a false never clears them. bActiveWhileGaming is not merged at all.
                if(appinfo.bIsGame)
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
            }
            catch (Exception e)
            {
                Logger.Log("AddData: " + e.Message);
            }
            return bRetVal;
        }

        /// <summary>
        /// Uses the same percent-used formula as GetMemoryUsedCurrent, except that a
        /// TotalMemoryCurrent of 0 or below counts as a fraction of 1. In that case it skips the
        /// division and returns (1 - 1) * 100 = 0.
        /// </summary>
        public float GetCurrentMemoryUsed(int TotalMemory)
        {
            float percentMemUsed;
            float percentMem=0;

            if (TotalMemoryCurrent > 0)
            {
                percentMem = (float)TotalMemoryCurrent / TotalMemory;
            }
            else
            {
                percentMem = 1;
            }
            
            //Convert to count used memory
            percentMemUsed = (1.0f - percentMem) * 100;
            if (percentMemUsed < 0)
            {
                percentMemUsed = 90;
            }

            if (percentMem >= 100)
            {
                //This shouldn;t ever happen on modern computers
                Logger.Log("Memory: " + TotalMemoryCurrent.ToString() + " Total: " + TotalMemory.ToString() + " Percent: " + percentMemUsed.ToString());
            }

                return percentMemUsed;
        }

        /// <summary>
        /// Builds an extended record from a plain AppInfo by copying the base fields only. Every
        /// current reading, flag and matchID declared in this class is left at its C# default of 0,
        /// false or null.
        /// </summary>
        public AppInfoExtended(AppInfo other)
        {
            //Everythin except Counters
            this.Id = other.Id;
            this.GUID = other.GUID;
            this.TimeStamp = other.TimeStamp;
            this.Name = other.Name;
            this.FriendlyName = other.FriendlyName;
            this.FPS = other.FPS;
            this.Memory = other.Memory;
            this.CPU = other.CPU;
            this.totalCPU = other.totalCPU;
            this.totalMemory = other.totalMemory;
            this.totalGPU = other.totalGPU;
            this.GPUName1 = other.GPUName1;
            this.GPU1 = other.GPU1;
            this.GPUName2 = other.GPUName2;
            this.GPU2 = other.GPU2;
            this.Samples = other.Samples;
            this.FPSSamples = other.FPSSamples;
            this.LatencySamples = other.LatencySamples;
            this.Starttime = other.Starttime;
            this.Endtime = other.Endtime;
            this.Duration = other.Duration;
            this.SessionID = other.SessionID;
            this.ProcessID = other.ProcessID;
            this.Latency = other.Latency;
            this.BytesSent = other.BytesSent;
            this.BytesReceived = other.BytesReceived;
            this.IsRunning = other.IsRunning;
            this.Path = other.Path;
            this.FileName = other.FileName;
            this.Touched = other.Touched;
            this.SampleRate = other.SampleRate;
            this.bIsGame = other.bIsGame;
            this.totalProcesses = other.totalProcesses;
            this.totalServices = other.totalServices;
            this.totalAppsInstalled = other.totalAppsInstalled;
            this.totalTempFileSize = other.totalTempFileSize;
            this.OnBatteryCount = other.OnBatteryCount;
            this.OnBatterySamples = other.OnBatterySamples;
            this.AudioActiveCount = other.AudioActiveCount;
            this.Signal = other.Signal;
            this.SignalSamples = other.SignalSamples;
            this.bAudioApp = other.bAudioApp;
            this.bGameSupportApp = other.bGameSupportApp;
            this.bActiveWhileGaming = other.bActiveWhileGaming;
        }

        /// <summary>
        /// Formats the averages from GetMatchSystemMetricsNum for display and fills in the
        /// duration. On an exception it logs and sets the out value to null.
        /// </summary>
        public bool GetMatchSystemMetrics(Int32 memoryinstalled, out MatchSystemMetrics matchSystemMetrics)
        {
            bool bRetVal = false;
            try
            {
                matchSystemMetrics = new MatchSystemMetrics();
                MatchSystemMetricsNum num;

                GetMatchSystemMetricsNum(memoryinstalled, out num);
                // num is null only when GetMatchSystemMetricsNum threw. In that case the text
                // fields stay unset, while Duration below is still filled in.
                if (num != null)
                {
                    matchSystemMetrics.Name = this.FriendlyName;
                    matchSystemMetrics.TimeStamp = this.Endtime;
                    matchSystemMetrics.ProcessName = this.Name;
                    matchSystemMetrics.MatchID = this.matchID;
                    matchSystemMetrics.AverageFPS = num.AverageFPS.ToString("0.0");
                    // The "0.0 %" format multiplies by 100, so CPU, GPU and signal arrive here as
                    // fractions. For example, 0.45 is shown as 45.0 %.
                    matchSystemMetrics.AverageCPU = num.AverageCPU.ToString("0.0 %");
                    matchSystemMetrics.AverageLatency = num.AverageLatency.ToString("0.0");
                    matchSystemMetrics.AverageGPU = num.AverageGPU.ToString("0.0 %");
                    // AverageMemoryUsed is not divided in GetMatchSystemMetricsNum, so it is
                    // scaled here: 75 becomes 0.75 and is shown as 75.0 %.
                    matchSystemMetrics.AverageMemoryUsed = (num.AverageMemoryUsed / 100).ToString("0.0 %"); ;
                    matchSystemMetrics.AverageSignalStrength = num.AverageSignalStrength.ToString("0.0 %"); ;
                }

                // A running process gets the seconds since Starttime, rounded to whole seconds,
                // added on top of Duration, in the same way AddData counts running samples.
                if (this.IsRunning)
                {
                    TimeSpan interval = DateTime.Now - this.Starttime;

                    matchSystemMetrics.Duration = this.Duration + (Int32)Math.Round(interval.TotalSeconds);
                }
                else
                {
                        matchSystemMetrics.Duration = this.Duration;
                }
            }
            catch(Exception e)
            {
                Logger.Log("GetMatchSystemMetrics Error: " + e.Message);
                matchSystemMetrics = null;
            }
            return bRetVal;
        }

        /// <summary>
        /// Collects raw averages from the base-class getters. CPU, GPU and signal are divided by
        /// 100 into fractions, while FPS, latency and memory keep their own scale. Duration is not
        /// set and stays 0. On an exception it logs and sets the out value to null.
        /// </summary>
        public bool GetMatchSystemMetricsNum(Int32 memoryinstalled, out MatchSystemMetricsNum matchSystemMetricsNum)
        {
            bool bRetVal = false;
            try
            {
                matchSystemMetricsNum = new MatchSystemMetricsNum();


                matchSystemMetricsNum.AverageFPS = GetFPS();
                matchSystemMetricsNum.AverageCPU = (GetAvgCPU() / 100);
                matchSystemMetricsNum.AverageLatency = GetLatency();
                matchSystemMetricsNum.AverageGPU = (GetAvgGPU() / 100);
                matchSystemMetricsNum.AverageMemoryUsed = GetMemoryUsed(memoryinstalled);
                matchSystemMetricsNum.AverageSignalStrength = GetSignal() / 100;

            }
            catch (Exception e)
            {
                Logger.Log("GetMatchSystemMetrics Error: " + e.Message);
                matchSystemMetricsNum = null;
            }
            return bRetVal;
        }

    }

}
