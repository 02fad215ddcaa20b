using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Management;
using System.ServiceProcess;
using System.Net.NetworkInformation;

namespace Belnenex
{
    /// <summary>
    /// Per-process sample record: the total fields are running sums, each divided by its own sample
    /// count when averaged.
    /// </summary>
    public partial class AppInfo
    {
        public int Id { get; set; }
        public string? GUID { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string? Name { get; set; } // not necessarily the dependency id, just one definer
        public string? FriendlyName { get; set; }   
        public int FPS { get; set; }            // Current FPS
        public int Signal { get; set; }         // Current Signal
        public double Memory { get; set; }      // Current Memory
        public double CPU { get; set; }         // Current CPU
        public int totalProcesses { get; set; } // Total number of system processes
        public int totalServices { get; set; }  // Total number of system services
        public int totalAppsInstalled { get; set; } // Total number of system installed and accessible
        public long totalTempFileSize { get; set; } // Size of temporary files on the system
        public int OnBatteryCount { get; set; } // Times sampled while on battery
        public int OnBatterySamples { get; set; } // Total Times sampled

        public int AudioActiveCount { get; set; }

        public double totalCPU { get; set; }    // Total CPU time, sum over time
        public double totalMemory { get; set; } // Total Memory used, sum over time
        public double totalGPU { get; set; } // Total GPU usage, sum over time

        public string? GPUName1 { get; set; }   //  Name of Primary GPU
        public double GPU1 { get; set; }        //  Primary GPU usage, sum over time

        public string? GPUName2 { get; set; }   //  Name of Secondary GPU
        public double GPU2 { get; set; }        //  Secondary GPU usage, sum over time

        public int Samples { get; set; }        // Times this app was sampled
        public int FPSSamples { get; set; }     // Times this FPS Gathered
        public int LatencySamples { get; set; } // Times this Latency Gathered
        public int SignalSamples { get; set; }  // Times This Signal Gathered
        public DateTime Starttime { get; set; } // Start Time of App for this Instance
        public DateTime Endtime { get; set; }   // End Time of App
        public int Duration { get; set; }       // Duration of  this Instance
        public int SessionID { get; set; }      // Session ID (if we should see this app again)
        public int ProcessID { get; set; }      // Local Process ID
        public int Latency { get; set; }        // Network Latency
        public int BytesSent { get; set; }      // Network Bytes Sent
        public int BytesReceived { get; set; }  // Network Bytes Received

        public bool IsRunning { get; set; }
        public string? Path { get; set; }
        public string? FileName { get; set; }
        public bool Touched { get; set; }                       // The culler uses this variable to mark for deletion in the next 30 sec

        public int SampleRate { get; set; }     // Used to store the sample rate at the end of the update()

        public bool bIsGame { get; set; }
        public bool bAudioApp { get; set; }
        public bool bGameSupportApp { get; set; }
        public bool bActiveWhileGaming { get; set; }

        /// <summary>
        /// FPS -1 and Latency -2 are starting values that differ from a real reading of 0.
        /// </summary>
        public AppInfo()
        {
            GUID = "00000000000000000000";
            Name = "None";
            FriendlyName = "None";
            Path = "None";
            FileName = "None";
            Samples = 0;
            FPSSamples = 0;
            TimeStamp = DateTime.Now;
            LatencySamples = 0;
            SignalSamples = 0;
            Signal = 0;
            totalCPU = 0.0;
            totalGPU = 0.0;
            OnBatteryCount = 0;
            OnBatterySamples = 0;
            IsRunning = false;
            Touched = false;
            BytesSent = 0;
            BytesReceived = 0;
            FPS = -1;
            GPUName1 = "None";
            GPU1 = 0.0;
            GPUName2 = "None";
            GPU2 = 0.0;
            Latency = -2;
            bIsGame = false;
            AudioActiveCount = 0;
            bAudioApp = false;
            bGameSupportApp = false;
            bActiveWhileGaming = false;
        }


        /// <summary>
        /// Returns 100 minus the average share of TotalMemory, e.g. totalMemory 4000 over 4 samples
        /// with TotalMemory 2000 gives 0.5, so 50.
        /// </summary>
        public float GetMemoryUsed(int TotalMemory)
        {

            float avgmemory = 0;
            float percentmemory = 0;
            if (Samples > 1)
            {
                // Dividing by Samples happens only when Samples > 1; otherwise the total is
                // scaled by TotalMemory alone.
                avgmemory = (float)totalMemory / (float)Samples / (float)TotalMemory;
            }
            else
            {
                avgmemory = (float)totalMemory / (float)TotalMemory;
            }
            percentmemory = ((1 - avgmemory) * 100);
            // Negative results are replaced with 90.
            if (percentmemory < 0.0)
            {
                percentmemory = (float)90.0;
            }
            return percentmemory;
        }

        /// <summary>
        /// Percent of samples taken on battery, e.g. 3 of 12 gives 25; with one sample or none it
        /// returns 0.
        /// </summary>
        public float GetTimeOnBattery()
        {
            float avgbattery = 0;
            try
            {
                if (OnBatterySamples > 1)
                {
                    avgbattery = (float)OnBatteryCount / (float)OnBatterySamples * 100;
                }
                return avgbattery;
            }
            catch (Exception ex)
            {
                Belnenex.Logger.Log("GetTimeOnBattery: " + ex.Message);
                return 0;
            }

        }

        /// <summary>
        /// Average per sample; with one sample or none, the raw total is returned.
        /// </summary>
        public float GetAvgCPU()
        {

            float avg = 0;
            if (Samples > 1)
            {
                avg = (float)totalCPU / (float)Samples;
            }
            else
            {
                avg = (float)totalCPU;
            }
            return avg;
        }
        public bool IsGame()
        {
            if (bIsGame)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        public float GetAvgGPU()
        {

            float avg = 0;
            if (Samples > 1)
            {
                avg = (float)totalGPU / (float)Samples;
            }
            else
            {
                avg = (float)totalGPU;
            }
            return avg;
        }
        /// <summary>
        /// Integer division truncates, e.g. 125 over 2 samples gives 62; the Signal and Latency
        /// getters behave the same.
        /// </summary>
        public int GetFPS()
        {
            int fpsavg = 0;
            try
            {
                if (FPSSamples > 1)
                {
                    fpsavg = FPS / FPSSamples;
                }
                else
                {
                    fpsavg = FPS;
                }
            }
            catch (Exception ex)
            {
                Belnenex.Logger.Log("GetFPS: " + ex.Message);
            }
            return fpsavg;
        }
        public int GetSignal()
        {
            int signal = 0;
            try
            {
                if (SignalSamples > 1)
                {
                    signal = Signal / SignalSamples;
                }
                else
                {
                    signal = Signal;
                }
            }
            catch (Exception ex)
            {
                Belnenex.Logger.Log("GetSignal: " + ex.Message);
            }
            return signal;
        }

        public int GetLatency()
        {
            int latency = 0;
            try
            {
                if (LatencySamples > 1)
                {
                    latency = Latency / LatencySamples;
                }
                else
                {
                    latency = Latency;
                }
            }
            catch (Exception ex)
            {
                Belnenex.Logger.Log("GetLatency: " + ex.Message);
            }
            return latency;
        }

        /// <summary>
        /// Copy constructor; bAudioApp and the other flags come over too.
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
            totalCPU = other.totalCPU;                              // Total CPU time, sum over time
            totalMemory = other.totalMemory;                        // Total Memory used, sum over time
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

}
