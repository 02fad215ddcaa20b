/*
 * Collects hardware details, per-application usage and frame-rate samples on Windows, keeps them
 * in memory, stores them in local JSON and CSV files, and exchanges them with the cloud server and
 * the UI. The constructor loads stored data, starts the FPS sampler, runs one synchronous
 * UpdateData pass and then starts a 30-second timer. Each timer tick starts a worker thread that
 * runs UpdateData, unless the previous worker is still busy. UpdateData samples system-wide
 * counters first, then, under _appStateLock, updates, closes, adds and saves application runs
 * before refreshing the UI. Several public wrappers forward account, comment, upgrade and
 * comparison requests to the server and report errors as "failure" or ("Error", message), while
 * AppClosing stops the timer, waits for the worker and writes the final snapshot.
 */
using System;
using System.Management;
using System.Timers;
using System.Collections.Generic;
using System.Diagnostics;
 
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Threading;
using System.ServiceProcess;

namespace Belnenex
{
    /// <summary>
    /// Samples the machine's hardware and the use of windowed or whitelisted processes, and keeps
    /// one AppInfoExtended entry per observed run in appList. The counters, the FPS sampler, the
    /// mutex, the busy flag and the metrics object are static, so every instance of the class
    /// shares them.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class DataGrabber
    {
        /// <summary>
        /// Unnamed, process-local mutex that works together with bProtected. A Mutex belongs to the
        /// thread that acquired it, so every WaitOne in this class is released on the same thread,
        /// within the same method, on every branch.
        /// </summary>
        private static Mutex mut = new Mutex();
        /// <summary>
        /// Raises OnTimedEvent every SampleRate milliseconds. It is created last in the
        /// constructor, and AppClosing stops it, disposes it and sets it to null, which is why
        /// OnTimedEvent checks it for null.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Incremented once for each process that UpdateData decides to add.
        /// </summary>
        private int sessionID;
        /// <summary>
        /// CSV dump written by WriteSystemConfig and removed by CLearSystemConfig; the constructor
        /// resolves it to DumpfilePath.
        /// </summary>
        const string DumpFileName = "SystemConfig.csv";
        private string DumpfilePath;
        const string FileName = "StoredConfig.json";
        private string filePath;
        /// <summary>
        /// Local copy of the KeySystemMetricsBase JSON. SendandSaveData compares new text against
        /// it to decide whether the system description has changed.
        /// </summary>
        const string SysMetFileName = "SysMet.json";
        private string SysMetFilePath;
        private string GuidStringFilePath;
        /// <summary>
        /// History file of game runs: ReadAppInfo reads it, and StoreAppInfo rewrites it through a
        /// .tmp/.bak swap. Both resolve the path on each call instead of caching it in a field.
        /// </summary>
        const string AppInfoFileName = "AppStats.json";
        /// <summary>
        /// Cache of comparison metrics. SerializeCloudCompData reuses the cached list only while
        /// the file's last-write time is under seven days old.
        /// </summary>
        const string CompGameMetricstName = "CompGameMetrics.json";

        //old collectors

        static PerformanceCounter cpuCounter;
        /// <summary>
        /// Reads the Memory "Available MBytes" counter, so memoryUsage and every app's
        /// TotalMemoryCurrent hold the machine's free megabytes, not a percentage or a per-process
        /// figure.
        /// </summary>
        static PerformanceCounter memoryCounter;
        /// <summary>
        /// Rebuilt on every GetGPUUsage call, so 3D engine instances that appeared since the
        /// previous sample are picked up.
        /// </summary>
        static List<PerformanceCounter> gpuCounters;
        /// <summary>
        /// Latest system-wide samples written by UpdateData and copied into each running app by
        /// GetProcessData. Because these fields are static, every app sampled in the same pass gets
        /// the same numbers.
        /// </summary>
        static float gpuUsage=0;
        static float cpuUsage =0;
        static float memoryUsage =0;
        /// <summary>
        /// The most recent worker thread started by OnTimedEvent. AppClosing joins it so that the
        /// final save does not race a running UpdateData.
        /// </summary>
        private Thread taskThread;
        /// <summary>
        /// Stays null when the NVIDIASettings constructor throws during DataGrabber's constructor;
        /// CloseApp checks for null before reading settings.
        /// </summary>
        private NVIDIASettings nvidiaSettings = null;
        /// <summary>
        /// Secondary FPS source started in the constructor. UpdateData asks it only when FPSCalc
        /// returns no data, and AppClosing disposes it and sets it to null.
        /// </summary>
        private static PresentMonFpsSampler fpsSampler;

        // Set once the application is closing so the worker stops sampling.
        private volatile bool _shutdownRequested = false;

        // Indicates if the Task is running
        public static bool isTaskRunning = false;

        /// <summary>
        /// Holds every observed run. Running entries are updated on each pass; closed entries stay
        /// in the list with IsRunning false and Touched true until the list is reloaded or reset.
        /// UpdateData changes the list only while holding _appStateLock.
        /// </summary>
        public List<AppInfoExtended> appList = new List<AppInfoExtended>();

        /// <summary>
        /// Win32 MonitorFromPoint returns the handle of the monitor that contains pt; flags choose
        /// what is returned when no monitor contains the point. System.Drawing.Point marshals as
        /// the two-int POINT the API expects.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        public static extern IntPtr MonitorFromPoint(Point pt, int flags);

        /// <summary>
        /// Win32 EnumDisplaySettings fills devMode for a display device and a mode index. The API
        /// requires dmSize to be set to the struct size before the call, and the index -1
        /// (ENUM_CURRENT_SETTINGS) asks for the current mode.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettings")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Values of DEVMODE.dmDisplayOrientation, one for each 90-degree step from the default
        /// orientation.
        /// </summary>
        public enum ScreenOrientation : int
        {
            Angle0 = 0,
            Angle90 = 1,
            Angle180 = 2,
            Angle270 = 3,
        }

        /// <summary>
        /// Managed layout of the Win32 DEVMODE for display devices. CharSet.Auto makes the two
        /// fixed strings wide on Windows, so each takes 32 UTF-16 characters. Fields must keep this
        /// order and size, or the API writes into the wrong members.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEVMODE
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;

            /// <summary>
            /// These four fields fill the slot that the native struct shares, as a union, with the
            /// printer-only fields. Both variants are 16 bytes; only the display variant is
            /// declared here.
            /// </summary>
            public int dmPositionX;
            public int dmPositionY;
            public ScreenOrientation dmDisplayOrientation;
            public int dmDisplayFixedOutput;


            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            /// <summary>
            /// The layout ends here. When dmSize is set to this struct's marshalled size, the API
            /// fills fields only up to this one.
            /// </summary>
            public uint dmDisplayFrequency;
        }

        /// <summary>
        /// Collects the "Utilization Percentage" counter of every GPU Engine instance whose name
        /// ends in engtype_3D. A failing instance is logged and skipped. A missing category yields
        /// an empty list, never null.
        /// </summary>
        public static List<PerformanceCounter> GetGPUCounters()
        {
            var counters = new List<PerformanceCounter>();
            try
            {
                var category = new PerformanceCounterCategory("GPU Engine");
                foreach (var instanceName in category.GetInstanceNames())
                {
                    // Instance names end with the engine type, so this test keeps 3D engines and
                    // leaves copy, video and compute engines out.
                    if (instanceName.EndsWith("engtype_3D"))
                    {
                        try
                        {
                            foreach (var counter in category.GetCounters(instanceName))
                            {
                                if (counter.CounterName == "Utilization Percentage")
                                {
                                    counters.Add(counter);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("GetGPUCounters - Error: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetGPUCounters - No counters created Error: " + ex.Message);
            }
            return counters;
        }

        /// <summary>
        /// Returns the sum of the utilization of all 3D engine instances, measured over a
        /// one-second window, and blocks the calling thread for that second. Rate counters report 0
        /// on their first NextValue, so each counter is read once as a baseline and again after the
        /// sleep. The sum can exceed 100; UpdateData caps it, so engines at 40 and 70 give 110,
        /// which is stored as 100. On failure the method returns whatever had been summed, or 0 if
        /// nothing had.
        /// </summary>
        public static float GetGPUUsage()
        {
            var totalCalue = 0f;
            try
            {
                // Get the list of GPU counters
                try
                {
                    gpuCounters = GetGPUCounters();
                    // Baseline read; its value is discarded.
                    gpuCounters.ForEach(x => { x.NextValue(); });
                }
                catch (Exception ex1)
                {
                    // Second attempt with freshly built counters. If this also throws, the outer
                    // catch logs the error and the method returns 0.
                    gpuCounters = GetGPUCounters();
                    gpuCounters.ForEach(x => { x.NextValue(); });
                    Logger.Log("GetGPUUsage Recreating GPU counters Error: " + ex1.Message);
                    
                }
                // Wait a moment for the next sample
                Thread.Sleep(1000);

                // Sum up the values from all GPU engines
                foreach (var counter in gpuCounters)
                {
                    // Second read: this engine's average utilization since the baseline read one
                    // second earlier.
                    totalCalue += counter.NextValue();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetGPUUsage - Error: " + ex.Message);
            }
            // Return the total usage
             return totalCalue;
        }

        /// <summary>
        /// Timer period in milliseconds (30 s). It is also copied into each new
        /// AppInfoExtended.SampleRate, so stored samples record how far apart they were taken.
        /// </summary>
        readonly int SampleRate = 30000;
        /// <summary>
        /// Age limit in days for stored runs; ReadAppInfo drops older runs when it loads the file.
        /// </summary>
        private const int MaxDays = 90;
        /// <summary>
        /// Primary FPS source; whenever GetAllFPS returns a non-null table, that table is used
        /// instead of the sampler's.
        /// </summary>
        private FPSCalc objFPSCalc = new FPSCalc();

        private static int fpsLatencyCounter = 0;
        private bool success = true;

        /// <summary>
        /// Machine identifier from NLGuid, set in the constructor. Its 32-hex-digit "N" form (no
        /// hyphens) is stamped on account requests, comments, UI events, app records and system
        /// metrics.
        /// </summary>
        private static Guid sysGUID = Guid.Empty;

        /// <summary>
        /// Busy flag that is checked and set while mut is held. UpdateKeySystemMetrics and
        /// SerializeAppDataEx wait for it to clear, while UpdateMaxClockSpeed gives up when it is
        /// set. It is cleared once the guarded work ends; AddApp also clears it on its error paths.
        /// </summary>
        private static bool bProtected = false;
        private string GuidStringFileName = "GUID.txt";
        /// <summary>
        /// Refreshed once per UpdateData pass before any app is checked, then asked for each
        /// process whether its speaker or audio is active.
        /// </summary>
        private AudioDetection audioDetection = new AudioDetection();
        private GameSupport gameSupport = new GameSupport();

        // Serializes updates of appList against snapshots taken from it.
        private readonly object _appStateLock = new object();

        /// <summary>
        /// One "Process\Working Set" counter per PID. AddApp creates it and overwrites the entry
        /// when a PID is reused; ResetData clears the dictionary.
        /// </summary>
        private Dictionary<int, AppInfoExCounters>  dictAppInfoCounters = new Dictionary<int, AppInfoExCounters>();

        /// <summary>
        /// Shared hardware description. LoadKeySystemMetrics replaces it from SysMet.json,
        /// GetKeySystemMetrics refreshes it in place, and it is serialized through
        /// KeySystemMetricsBase for saving and sending.
        /// </summary>
        private static KeySystemMetrics objKeySystemMetrics = new KeySystemMetrics();
        private static bool bClosing = false;

        /// <summary>
        /// The order of steps matters. Counters and file paths come first, then the machine GUID,
        /// which NVIDIASettings, startup data and app records use. LoadAllData(true) runs before
        /// SendStartupData, which needs Manufacturer and Model. One synchronous UpdateData follows,
        /// blocking for about two seconds of sampling. The timer starts last, so no tick can start
        /// a worker while the constructor is still updating.
        /// </summary>
        public DataGrabber()
        { 
            Logger.Log("DataGrabber Constructor");
            // initialize performance counters for CPU and GPU usage
            cpuCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            // Get the list of GPU counters
            gpuCounters = GetGPUCounters();
            filePath = ProcessUtils.GetFullyQualifiedFileName(FileName, true);
            DumpfilePath = ProcessUtils.GetFullyQualifiedFileName(DumpFileName, true);
            GuidStringFilePath = ProcessUtils.GetFullyQualifiedFileName(GuidStringFileName, true);
            SysMetFilePath = ProcessUtils.GetFullyQualifiedFileName(SysMetFileName, true);
            sysGUID = NLGuid.GetSystemGuid();
            Logger.Log ("System GUID: " + sysGUID.ToString("N"));

            Logger.Log("Getting Key System Metrics");

            

            // The settings object is optional: if construction fails, nvidiaSettings stays null
            // and CloseApp skips the settings read.
            try { 
                nvidiaSettings = new NVIDIASettings(sysGUID.ToString("N"));
            }
            catch (Exception ex)
            {
                Logger.Log("NVIDIASettings Error: " + ex.Message);  
            }

            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            // Started before the first UpdateData pass, which may ask it for a snapshot. The
            // executable is located through ProcessUtils.
            fpsSampler = new PresentMonFpsSampler(
                ProcessUtils.GetFullyQualifiedFileName("presentmon-dev-x64")
            );
            fpsSampler.Start("-stop_existing_session");


            Logger.Log("Got NVidia Settings");


            // With bInitialize set to true, LoadAllData returns as soon as the UI has received the
            // loaded list.
            LoadAllData(true);

            // Depends on the Manufacturer and Model that the LoadAllData call above fills in.
            SendStartupData();

            // Do a quick update
            UpdateData();
            // Prompt files are prepared in the background. The task result is discarded, so
            // exceptions from it are not observed here.
            _ = Task.Run(async () =>
            {
                await PromptFileManager.InitializePromptFilesAsync();
            });

            // AutoReset keeps the timer firing every 30 s. System.Timers raises Elapsed on a
            // thread-pool thread, so OnTimedEvent never runs on the constructor's thread.
            timer = new System.Timers.Timer(SampleRate);
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = true;
            timer.Enabled = true;
            Logger.Log("DataGrabber Constructor Complete");
        }

        /// <summary>
        /// Stops the timer if it still exists; AppClosing normally has already disposed it and set
        /// the field to null.
        /// </summary>
        ~DataGrabber()
        {
            try
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("DataGrabber Destructor Error: " + ex.Message);
                
            }
        }

        /// <summary>
        /// Reloads stored metrics, refreshes them from the hardware, then saves and sends them. It
        /// then reloads the app history into appList, loads comparison data and gives both to the
        /// UI. Stored metrics are read before the hardware query because GetKeySystemMetrics only
        /// reformats MaxClockSpeed, so that value comes from the file. Returns false only when an
        /// exception escapes these steps.
        /// </summary>
        public bool LoadAllData(bool bInitialize = false)
        {

            bool bresult = false;
            // load basic system info
            
            try
            {
                // LoadKeySystemMetrics replaces the object only on success, so this keeps a usable
                // instance when SysMet.json is missing or unreadable.
                if (objKeySystemMetrics == null)
                {
                    objKeySystemMetrics = new KeySystemMetrics();
                }
                LoadKeySystemMetrics();
                Logger.Log("-----Load Key System Metrics");
                GetKeySystemMetrics(objKeySystemMetrics);
                Logger.Log("-----Got Key System Metrics");

                SaveKeySystemMetrics();
                Logger.Log("----Save and send data");


                Logger.Log("LoadAllData: Waiting for  Mutex");
                // ReadAppInfo clears and refills appList in place while mut is held. The mutex is
                // released on this thread right afterwards, even when ReadAppInfo throws.
                mut.WaitOne();
                try
                {
                    Logger.Log("LoadAllData: Got Mutex");
                    ReadAppInfo(appList);
                }
                catch (Exception ex)
                {
                    Logger.Log("ReadAppInfo Error: " + ex.Message);
                }
                Logger.Log("LoadAllData: Release Mutex");
                mut.ReleaseMutex();
                Logger.Log("LoadAllData: Got Mutex");
                Logger.Log("----Have App Data info");
                // Loads or fetches comparison data and hands it to the UI; the JSON it returns is
                // not used here.
                SerializeCloudCompData();
                Logger.Log("----Have CloudComp Data");

                // Create the UI
                UIClient.UpdateUI(appList, objKeySystemMetrics.ConvertMemoryToMB());
                Logger.Log("---Data Grabber initialization Complete");

                if (bInitialize == true)
                {
                    return true;
                }


                Logger.Log("First Update Data");


                Logger.Log("Process Data Updated");
                Logger.Log("Data Grabber initialization Complete");

                bresult = true;
            }
            catch (Exception ex)
            {
                Logger.Log("LoadAllData Error: " + ex.Message);
            }
            return bresult;
        }

        /// <summary>
        /// Deletes stored game data through ProcessUtils.ClearGameData; returns true unless that
        /// call throws.
        /// </summary>
        public bool DeleteSavedData()
        {
            bool bresult = false;
            try
            {
                ProcessUtils.ClearGameData();
                bresult = true;
            }
            catch (Exception ex)
            {
                Logger.Log("DeleteSavedData Error: " + ex.Message);
            }
            return bresult;
        }

        /// <summary>
        /// Starts over: empties appList and the per-PID counters, deletes stored game data and
        /// replaces the metrics object. It then runs LoadAllData, which rebuilds everything from
        /// the hardware and from whatever files remain. appList is replaced with a new list object
        /// rather than cleared, so code holding the old reference keeps the old entries.
        /// </summary>
        public bool ResetData()
        {

            bool bresult = false;
            try
            {

                // clear the app infos
                appList = new List<AppInfoExtended>();
                dictAppInfoCounters.Clear();
                DeleteSavedData();

                // clear the key system metrics
                objKeySystemMetrics = new KeySystemMetrics();
                LoadAllData();
                bresult = true;
            }
            catch (Exception ex)
            {
                Logger.Log("ResetData Error: " + ex.Message);
            }
            return bresult;
        }

        /// <summary>
        /// Generates eight placeholder comparison entries, once with the region that CreateFakeData
        /// sets and once with World. In each region there is the game CreateFakeData names, two
        /// more named games and All Games. The entries are written to the cache file and returned.
        /// ReadCompList rejects lists shorter than ten, so a cache holding only these entries is
        /// not reused, and the next SerializeCloudCompData call asks the server again.
        /// </summary>
        private List<CompGameMetrics> CreateFakeCompData()
        {
            List<CompGameMetrics> Lstcompgames = new List<CompGameMetrics>();

            CompGameMetrics compGameMetrics = new CompGameMetrics();
            compGameMetrics.CreateFakeData();
            Lstcompgames.Add(compGameMetrics);

            var compGameMetrics2 = new CompGameMetrics();
            compGameMetrics2.CreateFakeData();
            compGameMetrics2.GameName = "RocketLeague";
            Lstcompgames.Add(compGameMetrics2);

            var compGameMetrics3 = new CompGameMetrics();
            compGameMetrics3.CreateFakeData();
            compGameMetrics3.GameName = "FlightSimulator";
            Lstcompgames.Add(compGameMetrics3);

            var compGameMetrics4 = new CompGameMetrics();
            compGameMetrics4.CreateFakeData();
            compGameMetrics4.GameName = "All Games";
            Lstcompgames.Add(compGameMetrics4);



            var compGameMetrics1 = new CompGameMetrics();
            compGameMetrics1.CreateFakeData();
            compGameMetrics1.Region = "World";
            Lstcompgames.Add(compGameMetrics1);

            var compGameMetrics5 = new CompGameMetrics();
            compGameMetrics5.CreateFakeData();
            compGameMetrics5.Region = "World";
            compGameMetrics5.GameName = "RocketLeague";
            Lstcompgames.Add(compGameMetrics5);

            var compGameMetrics6 = new CompGameMetrics();
            compGameMetrics6.CreateFakeData();
            compGameMetrics6.Region = "World";
            compGameMetrics6.GameName = "FlightSimulator";
            Lstcompgames.Add(compGameMetrics6);

            var compGameMetrics7 = new CompGameMetrics();
            compGameMetrics7.CreateFakeData();
            compGameMetrics7.Region = "World";
            compGameMetrics7.GameName = "All Games";
            Lstcompgames.Add(compGameMetrics7);

            WriteCompList(Lstcompgames);


            return Lstcompgames;

        }

        /// <summary>
        /// Serializes the list and overwrites the cache file. Returns false only when serialization
        /// fails; a write error is not caught here and reaches the caller.
        /// </summary>
        private bool WriteCompList(List<CompGameMetrics> CompGameMetricsList)
        {
            string currentsystemconfig = null;
            try
            {
                currentsystemconfig = JsonConvert.SerializeObject(CompGameMetricsList);
            }
            catch (Exception ex)
            {
                Logger.Log("Error serializing Competitve Game Metrics List file: " + ex.Message);
                return false;
            }
            AppFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName(CompGameMetricstName, true), currentsystemconfig);
            return true;   

        }
        /// <summary>
        /// Succeeds only if the cache file exists, parses to a list and holds at least ten entries.
        /// When the file exists, ListDate is set before parsing, so it carries the write time even
        /// when the method then returns false. A list that is too short is still left in
        /// CompGameMetricsList.
        /// </summary>
        private bool ReadCompList(out List<CompGameMetrics> CompGameMetricsList, out DateTime ListDate)
        {
            var bresult = false;
            string jsonresponse = null;
            CompGameMetricsList = null;
            ListDate = DateTime.MinValue;
            try
            {
                if (File.Exists(ProcessUtils.GetFullyQualifiedFileName(CompGameMetricstName, true)))
                {
                    ListDate = System.IO.File.GetLastWriteTime(ProcessUtils.GetFullyQualifiedFileName(CompGameMetricstName, true));
                    jsonresponse = AppFile.ReadAllText(ProcessUtils.GetFullyQualifiedFileName(CompGameMetricstName, true));
                    CompGameMetricsList = JsonConvert.DeserializeObject<List<CompGameMetrics>>(jsonresponse);
                    if (CompGameMetricsList == null)
                    {
                        throw new Exception("Deserialization Failed: No CompGameMetricsList");
                    }
                    else { 
                        if(CompGameMetricsList.Count < 10)
                        {
                            throw new Exception("Deserialization Failed: CompGameMetricsList count is less than 10");
                        }
                        else
                        {
                            bresult = true;
                        }
                    }
                }
                else
                {
                    Logger.Log("No Comp Game List found");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ReadCompList Error: " + ex.Message);
                
            }
            
            return bresult;
        }

        /// <summary>
        /// Projects the metrics through KeySystemMetricsBase, the same form that
        /// SerializeSystemMetrics returns, and lets SendandSaveData store and send the result.
        /// </summary>
        private bool SaveKeySystemMetrics()
        {
            var currentsystemconfig = JsonConvert.SerializeObject(new KeySystemMetricsBase(objKeySystemMetrics));
            return SendandSaveData(currentsystemconfig, SysMetFilePath,MetricsDataType.KeySystemMetricsBase);
            
            
        }

        /// <summary>
        /// Replaces the shared object with the one stored in SysMet.json; a missing or malformed
        /// file leaves it unchanged and returns false. It runs before GetKeySystemMetrics, so
        /// fields the hardware query does not set keep their stored values.
        /// </summary>
        private bool LoadKeySystemMetrics()
        {
            bool bresult = false;
            try
            {
                objKeySystemMetrics = JsonConvert.DeserializeObject<KeySystemMetrics>(AppFile.ReadAllText(SysMetFilePath));
                bresult = true;
            }
            catch (Exception ex)
            {
                //if the file does not exist, log a warning and return false
                Logger.Log("LoadKeyStsyemMetrics Error: " + ex.Message);
                
            }
            return bresult;
        }

        /// <summary>
        /// Stores metric JSON in LocalFilePath and forwards it to the server according to its type.
        /// New or changed text is written and sent for both KeySystemMetricsBase and SystemData.
        /// Unchanged text is sent again only for KeySystemMetricsBase, so system metrics reach the
        /// server on every call, while attribute lists go out only when they differ from the stored
        /// copy. Other types are written but not sent.
        /// </summary>
        private bool SendandSaveData(string currentsystemconfig,string LocalFilePath,MetricsDataType metricType)
        {
            Logger.Log($"Inside SendandSaveData {metricType}");
            var bresult = false;
            try
            {
                Logger.Log($"Inside SendandSaveData {metricType}: {currentsystemconfig}");
                // "failure" is the error marker used throughout the class, so that text is never
                // saved or sent.
                if (currentsystemconfig != "failure")
                {
                   

                    if (File.Exists(LocalFilePath))
                    {
                        Logger.Log("SendandSaveData File Exists");
                        // read the file and compare to see if we need to update
                        if (AppFile.ReadAllText(LocalFilePath) != currentsystemconfig)
                        {
                            Logger.Log("SendandSaveData File Exists and not equal");
                            File.Delete(LocalFilePath);
                            AppFile.WriteAllText(LocalFilePath, currentsystemconfig);

                            if (metricType == MetricsDataType.KeySystemMetricsBase)
                            {
                                CloudServer.SendSystemMetrics(currentsystemconfig);
                                Logger.Log("SendandSaveData KeySystemMetricsBase Success");
                            }
                            else if (metricType == MetricsDataType.SystemData)
                            {
                                CloudServer.SendAttributeList(currentsystemconfig);
                                Logger.Log("SendandSaveData SystemData Success");
                            }
                            else
                            {
                                Logger.Log("SendandSaveData MetricType Failure");
                            }

                        }
                        else
                        {
                            Logger.Log("SendandSaveData File Exists and equal");
                            if (metricType == MetricsDataType.KeySystemMetricsBase)
                            {
                                CloudServer.SendSystemMetrics(currentsystemconfig);
                                Logger.Log("SendandSaveData KeySystemMetricsBase Success config equal");
                            }
                            else
                            {
                                Logger.Log("SendandSaveData MetricDataType not KeySystemMetricsBase");
                            }
                            bresult = true;
                        }

                    }
                    else
                    {
                        Logger.Log("SendandSaveData File Does Not Exist");

                        AppFile.WriteAllText(LocalFilePath, currentsystemconfig);

                        if (metricType == MetricsDataType.KeySystemMetricsBase)
                        {
                            CloudServer.SendSystemMetrics(currentsystemconfig);
                            Logger.Log("SendandSaveData KeySystemMetricsBase Success 2");
                        }
                        else if (metricType == MetricsDataType.SystemData)
                        {
                            CloudServer.SendAttributeList(currentsystemconfig);
                            Logger.Log("SendandSaveData SystemData Success 2");
                        }
                        else
                        {
                            Logger.Log("SendandSaveData SystemData WTF 2");
                        }

                    }

                }
                else
                {
                    Logger.Log("SaveandSendData Failure");
                }


            }
            catch (Exception ex)
            {
                Logger.Log("SaveandSendData Error: " + ex.Message);
            }
            Logger.Log("Data Grabber System Metics Written");

           return bresult;
            

        }

        /// <summary>
        /// Sends a one-off StartupData record, built from Manufacturer and Model, under the
        /// StartupData command when StartupData.bAllowedToSend permits it. Missing metrics or a
        /// refusal skip the send. The server's reply is discarded, and send errors are only logged.
        /// </summary>
        private bool SendStartupData() {

            bool bresult = false;
            Logger.Log ("Inside SendStartupData");
            try
                {
                if (objKeySystemMetrics == null || objKeySystemMetrics.Manufacturer == null || objKeySystemMetrics.Model == null)
                {
                    return false;
                }
                StartupData startupdata = new StartupData(objKeySystemMetrics.Manufacturer,objKeySystemMetrics.Model);
                if (!startupdata.bAllowedToSend)
                {
                    return bresult;
                }
                    var currentsystemconfig = JsonConvert.SerializeObject(startupdata);
                    var command = "StartupData";
                    var sysguid = sysGUID.ToString("N");
                    try {

                        var (jsonresponse, response) = CloudServer.SendGenericRequest(sysguid, command, currentsystemconfig);


                    }
                    catch (Exception ex)
                    {
                        Logger.Log("SendGenericRequest Error: " + ex.Message);
                    }

            }
            catch (Exception ex)
                {
                    Logger.Log("SaveandSendData Error: " + ex.Message);
                }
                Logger.Log("Data Grabber System Metics Written");

                return bresult;


        }
        private bool GetSystemData()
        {
            // This is stubbed out to send all system data to the cloud 
            // once we collect it

            return success;
        }

        /// <summary>
        /// Parses the UI's account JSON, stamps the machine GUID and sends a create command. The
        /// account is saved locally only when the server status is exactly "success". Returns the
        /// server's (status, message), or ("Error", exception text) on any failure, including input
        /// that cannot be parsed.
        /// </summary>
        public (string, string) CreateUserAccount(string struseraccount)
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside CreateUserAccount");
            try
            {
                    var listobjUserAccount = JsonConvert.DeserializeObject<UserAccount>(struseraccount);
                    if (listobjUserAccount == null)
                        throw new Exception("bad user account");
                    listobjUserAccount.GUID = sysGUID.ToString("N");
                    var senddata = JsonConvert.SerializeObject(listobjUserAccount);
                    (status, message) = CloudServer.SendAccountCommand("create", senddata);
                    if (status == "success")
                    {
                        listobjUserAccount.SaveUserAccount();
                    }
            }
            catch (Exception ex)
            {
                Logger.Log("CreateUserAccount Error: " + ex.Message);
                message = ex.Message;
            }
            Logger.Log("Data Grabber System Metics Written");

            return (status, message);


        }

        /// <summary>
        /// A null or empty argument falls back to the locally saved account. In both cases a Token
        /// is required; without one the call fails with the not-logged-in message before anything
        /// is sent.
        /// </summary>
        public (string, string) ChangeUserAccountPassword(string struserAccount)
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside ChangeUserAccount");
            try
            {
                UserAccount listobjUserAccount;
                if (string.IsNullOrEmpty(struserAccount))
                {
                    listobjUserAccount = UserAccount.GetUserAccount();
                }
                else
                {
                    listobjUserAccount = JsonConvert.DeserializeObject<UserAccount>(struserAccount);
                }
                if (listobjUserAccount == null || listobjUserAccount.Token == null)
                {
                    throw new Exception("User is not loggerd in.");
                }
                listobjUserAccount.GUID = sysGUID.ToString("N");
                var senddata = JsonConvert.SerializeObject(listobjUserAccount);
                
                (status, message) = CloudServer.SendAccountCommand("reset-password", senddata);
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateUserAccountPassword Error: " + ex.Message);
                message = ex.Message;
            }
            return (status, message);
        }

        
        /// <summary>
        /// Asks the server for a referral link for this machine and the installed build's branch.
        /// The link is returned as the message, with status "success".
        /// </summary>
        public (string, string) GetReferralLink()
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside GetReferralLink");
            try
            {
                VersionInfo versionInfo = new VersionInfo();
                message = CloudServer.GenerateReferralLink(sysGUID.ToString("N"), versionInfo.Branch);
                status = "success";
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateUserAccountPassword Error: " + ex.Message);
                message = ex.Message;
            }
            return (status, message);
        }

        /// <summary>
        /// Forwards the UI's login payload unchanged, without adding the machine GUID, and returns
        /// the server's (status, message).
        /// </summary>
        public (string, string) GoogleLoginUserAccount(string data)
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside GoogleLoginUserAccount");
            try
            {
                (status, message) = CloudServer.SendAccountCommand("googlelogin", data);
            }
            catch (Exception ex)
            {
                Logger.Log("GoogleLoginUserAccount Error: " + ex.Message);
                message = ex.Message;
            }
            return (status, message);
        }

        /// <summary>
        /// Copies only Email and ProfilePicture from the incoming JSON onto the locally saved
        /// account and sends that account. The incoming data must carry a Token, but the account
        /// that is sent carries whatever token was saved locally.
        /// </summary>
        public (string, string) UpdateUser(string data)
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside UpdateUser");
            try
            {
                var userAccount = JsonConvert.DeserializeObject<UserAccount>(data);
                UserAccount listobjUserAccount = UserAccount.GetUserAccount();
                if(listobjUserAccount == null)
                {
                    throw new Exception("No user account exists.");
                }
                if (userAccount == null || userAccount.Token == null)
                {
                    throw new Exception("User is not loggerd in.");
                }
                listobjUserAccount.Email = userAccount.Email;
                listobjUserAccount.ProfilePicture = userAccount.ProfilePicture;
                var senddata = JsonConvert.SerializeObject(listobjUserAccount);
                (status, message) = CloudServer.SendAccountCommand("updateuser", senddata);
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateUser Error: " + ex.Message);
                message = ex.Message;
            }
            return (status, message);
        }

        /// <summary>
        /// Only a null argument falls back to the saved account. An empty string is passed to the
        /// parser instead, unlike ChangeUserAccountPassword, which treats empty as absent.
        /// </summary>
        public (string, string) LoginUserAccount(string struserAccount)
        {
            string status = "Error";
            string message = "";
            Logger.Log("Inside LoginUserAccount");
            try
            {
                UserAccount listobjUserAccount;
                if (struserAccount == null)
                {
                    listobjUserAccount = UserAccount.GetUserAccount();
                }
                else
                {
                    listobjUserAccount = JsonConvert.DeserializeObject<UserAccount>(struserAccount);

                }
                if(listobjUserAccount == null)
                {
                    throw new Exception("No user account exists.");
                }
                listobjUserAccount.GUID = sysGUID.ToString("N");
                var senddata = JsonConvert.SerializeObject(listobjUserAccount);
                (status, message) = CloudServer.SendAccountCommand("login", senddata);
            }
            catch (Exception ex)
            {
                Logger.Log("LoginUserAccount Error: " + ex.Message);
                message = ex.Message;
            }
            return (status, message);


        }
        /// <summary>
        /// Builds two test attributes and returns them as a JSON array of strings, each element a
        /// serialized PropAttributes. This is the second input form that DeSerializeSystemData
        /// accepts. LstSystemInfo is filled but not returned.
        /// </summary>
        private string MakeFakeList()
        {
            List<PropAttributes> LstSystemInfo = new List<PropAttributes>();
            List<string> attrlist = new List<string>();
            //BiosInfo
            PropAttributes objPropAttrib = new PropAttributes();
            objPropAttrib.Guid = "fake";
            objPropAttrib.ClassName = "Test Class";
            objPropAttrib.Name = "Test Name 1";
            objPropAttrib.Value = "Test Value";
            objPropAttrib.SectionID = 1;
            LstSystemInfo.Add(objPropAttrib);
            var jsonpropattrib = JsonConvert.SerializeObject(objPropAttrib);
            attrlist.Add(jsonpropattrib);
            PropAttributes objPropAttrib1 = new PropAttributes();
            //BiosInfo
            objPropAttrib.Guid = "fake";
            objPropAttrib1.ClassName = "Test Class";
            objPropAttrib1.Name = "Caption";
            objPropAttrib1.Value = "Test Value";
            objPropAttrib1.SectionID = 1;
            LstSystemInfo.Add(objPropAttrib1);
            var jsonpropattrib1 = JsonConvert.SerializeObject(objPropAttrib1);
            attrlist.Add(jsonpropattrib1);


           return (JsonConvert.SerializeObject(attrlist));
        }


        /// <summary>
        /// Returns comparison metrics as JSON and pushes the same list to the UI. A valid cache
        /// under seven days old is used first. Otherwise the server's per-game averages are
        /// fetched, an All Games row is derived from them and the result is cached. Any failure on
        /// the server path falls back to placeholder data.
        /// </summary>
        public string SerializeCloudCompData()
        {
            var jsonresponse = "failure";
            try
            {
                var result = ReadCompList(out List<CompGameMetrics> CompGameMetricsList,out var ListDate);
                if (result)
                {
                    
                    // ReadCompList returns true only with a non-null list, so this is a second
                    // guard.
                    if (CompGameMetricsList == null)
                        {
                            Logger.Log("SerializeCloudCompData: No local Comp Data");
                            return jsonresponse;
                        }
                        // Age is measured from the file's last-write time: a cache written 6.5
                        // days ago is used, while one written 7.0 or more days ago is fetched
                        // again.
                        TimeSpan timespan = DateTime.Now - ListDate;    
                        if (timespan.TotalDays < 7)
                        {
                            Logger.Log("SerializeCloudCompData: Using local Comp Data - " + timespan.TotalDays.ToString() + " days old");
                            UIClient.UpdateCompData(CompGameMetricsList);
                            jsonresponse = JsonConvert.SerializeObject(CompGameMetricsList);
                            return jsonresponse;
                        }

                }
                var wsresult = "failure";

                List<AverageGameStats> avgcompinfo = new List<AverageGameStats>();

                Logger.Log("SerializeCloudCompData: GetGameCompInfo sending getgamecompinfo");
                (wsresult, jsonresponse) = SendRequest("getgamecompinfo");
                // SendRequest reports errors by returning "failure" rather than throwing; turning
                // that marker into an exception sends this path to the placeholder fallback.
                if (wsresult == "failure")
                {
                    throw new Exception("GetGameCompInfo Failed");
                }
                avgcompinfo = JsonConvert.DeserializeObject<List<AverageGameStats>>(jsonresponse);
                if (avgcompinfo == null)
                {
                    throw new Exception("Deserialization Failed: No AverageGameStatsList");
                }

                // For the All Games row, CPU, GPU, Memory and Signal are summed only from games
                // whose value is at most 100, but every average divides by the full game count.
                // For example, CPU values 50, 150 and 30 sum to 80, and dividing by 3 gives about
                // 26.7. FPS, latency and duration are averaged over all games.
                AverageGameStats avgstats = new AverageGameStats();
                avgstats.Name = "All Games";

                for(int i = 0; i < avgcompinfo.Count; i++)
                {
                    // clean these up
                    if (avgcompinfo[i].AverageCPU <= 100)
                        avgstats.AverageCPU += avgcompinfo[i].AverageCPU;
                    if (avgcompinfo[i].AverageGPU <= 100)
                        avgstats.AverageGPU += avgcompinfo[i].AverageGPU;
                    if (avgcompinfo[i].AverageMemory <= 100)
                        avgstats.AverageMemory += avgcompinfo[i].AverageMemory;
                    avgstats.AverageFPS += avgcompinfo[i].AverageFPS;
                    avgstats.AverageLatency += avgcompinfo[i].AverageLatency;
                    avgstats.AverageDuration += avgcompinfo[i].AverageDuration;
                    if (avgcompinfo[i].AverageSignal <= 100)
                        avgstats.AverageSignal += avgcompinfo[i].AverageSignal;
                }
                avgstats.AverageCPU = avgstats.AverageCPU / avgcompinfo.Count;
                avgstats.AverageGPU = avgstats.AverageGPU / avgcompinfo.Count;
                avgstats.AverageMemory = avgstats.AverageMemory / avgcompinfo.Count;
                avgstats.AverageFPS = avgstats.AverageFPS / avgcompinfo.Count;
                avgstats.AverageLatency = avgstats.AverageLatency / avgcompinfo.Count;
                avgstats.AverageDuration = avgstats.AverageDuration / avgcompinfo.Count;
                avgstats.AverageSignal = avgstats.AverageSignal / avgcompinfo.Count;
                // The derived row is appended after the server rows, so the cache holds one entry
                // more than the server returned. The server must return at least nine games for
                // the cache to reach the ten entries that ReadCompList requires.
                avgcompinfo.Add(avgstats);


                CompGameMetricsList = new List<CompGameMetrics>();
                foreach (AverageGameStats compgame in avgcompinfo)
                {
                    CompGameMetrics metrics = new CompGameMetrics();
                    metrics.GameName = compgame.Name;
                    metrics.CPU = compgame.AverageCPU;
                    metrics.GPU = compgame.AverageGPU;
                    metrics.Memory = compgame.AverageMemory;
                    // The int casts drop any fraction, so 59.8 FPS becomes 59. CPU, GPU, Memory
                    // and duration are copied without a cast.
                    metrics.FPS = (int)compgame.AverageFPS;
                    metrics.Latency = (int)compgame.AverageLatency;
                    metrics.Signal = (int)compgame.AverageSignal;
                    metrics.AllGamesTime = compgame.AverageDuration;
                    CompGameMetricsList.Add(metrics);
                }


                UIClient.UpdateCompData(CompGameMetricsList);

                jsonresponse = JsonConvert.SerializeObject(CompGameMetricsList);

                WriteCompList(CompGameMetricsList);

            }
            catch (Exception ex)
            {
                Logger.Log("SerializeCloudCompData Error: " + ex.Message);
                // Any failure falls back to generated data, which is also written to the cache
                // file and handed to the UI as the cached data would be.
                List<CompGameMetrics> fakeCompData = CreateFakeCompData();
                UIClient.UpdateCompData(fakeCompData);
                jsonresponse = JsonConvert.SerializeObject(fakeCompData);


            }

            return jsonresponse;
        }

        /// <summary>
        /// Uploads each entry under its Region and skips entries without one. Returns the last
        /// upload's response, or "failure" if nothing was sent or the reply was null. An exception
        /// stops the loop and keeps whatever the previous upload returned.
        /// </summary>
        public string SendCloudCompData(List<CompGameMetrics> CompGameMetricsList)
        {

            var jsonresponse = "failure";
            try
            {
                foreach (var compGameMetrics in CompGameMetricsList)
                {
                    var senddata = JsonConvert.SerializeObject(compGameMetrics);
                    if (compGameMetrics != null && compGameMetrics.Region != null && senddata != null) { 
                        (jsonresponse, _) = CloudServer.SetCompData(compGameMetrics.Region, senddata);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log("SendCloudCompData Error: " + ex.Message);
            }
            if (jsonresponse == null)
            {
                jsonresponse = "failure";
            }
            return jsonresponse;
        }

        /// <summary>
        /// Parses the UI's comment, stamps it with the machine GUID and the running version, and
        /// returns the server's reply. Input that parses to null returns "failure".
        /// </summary>
        public string SendComment(string commentstring)
        {

            var jsonresponse = "failure";
            try
            {
                VersionInfo versionInfo = new VersionInfo();
                var comment = JsonConvert.DeserializeObject<BetaComment>(commentstring);
                if (comment == null)
                {
                    return jsonresponse;
                }

               comment.Guid = sysGUID.ToString("N");
               comment.Version = versionInfo.ToString();
               (jsonresponse, _) = CloudServer.SendCommentCloud(comment);


            }
            catch (Exception ex)
            {
                Logger.Log("SendCloudCompData Error: " + ex.Message);
            }
            return jsonresponse;
        }

        /// <summary>
        /// Forwards a UI event under the given command name, with GUID and current local time
        /// overwritten, and does not wait for a reply (wait is false). Returns false only when data
        /// parses to null; send errors are logged and the method still returns true.
        /// </summary>
        public bool SendUIEvent(string request, string data = "")
        {
            try
            {
               var uiEventData = JsonConvert.DeserializeObject<UIEventData>(data);
                if (uiEventData == null)
                {
                    return false;
                }
                uiEventData.GUID = sysGUID.ToString("N");
                uiEventData.TimeStamp = DateTime.Now;
                var senddata = JsonConvert.SerializeObject(uiEventData);
                var (jsonresponse, response) = CloudServer.SendGenericRequest(sysGUID.ToString("N"), request, senddata,false);
            }
            catch (Exception ex)
            {
                Logger.Log("SendUIEvent Error: " + ex.Message);
            }
            return true;


        }

        /// <summary>
        /// Thin wrapper over CloudServer.SendGenericRequest for this machine. Exceptions become
        /// ("failure", "failure"), so callers test for that marker instead of catching.
        /// </summary>
        public (string,string) SendRequest(string request, string data = "",bool wait=true)
        {

            var jsonresponse = "failure";
            var response = "failure";
            try
            {
                (jsonresponse, response) = CloudServer.SendGenericRequest(sysGUID.ToString("N"), request, data,wait);
               
               
            }
            catch (Exception ex)
            {
                Logger.Log("SendGenericRequest Error: " + ex.Message);
            }
            return (jsonresponse, response);
        }

        /// <summary>
        /// A null branch is passed to the server unchanged. Null or empty replies and exceptions
        /// both return "failure".
        /// </summary>
        public string GetUpgradeInfo(string branch = null)
        {

            var jsonresponse = "failure";

            try
            {
                jsonresponse = CloudServer.GetUpgradeURL(sysGUID.ToString("N"), branch);
                if (jsonresponse == null || jsonresponse == "")
                {
                    jsonresponse = "failure";
                }

            }
            catch (Exception ex)
            {   
                Logger.Log("GetUpgradeInfo Error: " + ex.Message);
            }
            return jsonresponse;
            
        }
        


        /// <summary>
        /// Nothing is caught here: an exception from the server call reaches the caller, unlike
        /// with SendRequest.
        /// </summary>
        public string SerializeCloudSystemData()
        {
            
            var jsonresponse = "failure";
            var jsonresult = CloudServer.GetSystemConfig(sysGUID.ToString("N"));
            jsonresponse = jsonresult.Item1;

            return (jsonresponse);

        }

       

        public string SendGameStats(string gmae, string stats)
        {

            var sysguid = sysGUID.ToString("N");

            return ("success");

        }
        /// <summary>
        /// Blocks on the async server call. GetAwaiter().GetResult() rethrows the task's own
        /// exception rather than an AggregateException, and nothing here catches it.
        /// </summary>
        public string SerializeCloudAppData()
        {
            return CloudServer.GetAppInfo(sysGUID.ToString("N")).GetAwaiter().GetResult().Item1;
        }



        /// <summary>
        /// Returns true only when a dump file existed and was deleted. A missing file returns
        /// false, and a delete error reaches the caller.
        /// </summary>
        public bool CLearSystemConfig()
        {
            var bresult = false;

            if (File.Exists(DumpfilePath))
            {
                File.Delete(DumpfilePath);
                bresult = true;
            }
            return bresult;
        }
        /// <summary>
        /// Rewrites the CSV dump from an attribute list in either JSON form that
        /// DeSerializeSystemData accepts. The old file is deleted before parsing, so a list that
        /// parses to null leaves no file at all and returns false.
        /// </summary>
        public bool WriteSystemConfig(string serializedsysteminfolist)
        {
            CLearSystemConfig();

            List<PropAttributes> LstSystemInfo = DeSerializeSystemData(serializedsysteminfolist);
            var bresult = false;   


            try 
            {
                if (LstSystemInfo == null)
                    return false;
                // AppendText on the path just deleted starts a fresh file.
                using (StreamWriter dsFile = File.AppendText(DumpfilePath))
                {

                    dsFile.WriteLine("ClassName,Name,Value");

                    var currentclassname = "";
                    foreach (PropAttributes objPropAttrib in LstSystemInfo)
                    {
                        // A marker row (the class name twice, then the fixed filler value) is
                        // written whenever the class differs from the previous entry, so classes
                        // are grouped only by consecutive runs. For example, Bios/Caption/X
                        // followed by Bios/Version/Y writes one Bios marker row and then
                        // "Bios,Caption,X" and "Bios,Version,Y". An order of A, B, A writes A's
                        // marker row twice.
                        if (objPropAttrib.ClassName != currentclassname)
                        {
                            currentclassname = objPropAttrib.ClassName;
                            dsFile.WriteLine(currentclassname + "," + currentclassname + ",XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        }

                        dsFile.WriteLine(currentclassname + "," + objPropAttrib.Name + "," + objPropAttrib.Value);


                    }
                    bresult = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("WriteSystemConfig Error: " + ex.Message);
            }
            return bresult;


            
        }

        /// <summary>
        /// Accepts either a JSON array of PropAttributes or a JSON array of strings, each holding
        /// one serialized PropAttributes. In the second form, strings that parse to null are
        /// skipped, and if an element fails to parse, the entries gathered so far are returned.
        /// Null comes back when the input deserializes to null, for example the JSON literal null.
        /// </summary>
        private List<PropAttributes> DeSerializeSystemData(string jsonResponse)
        {
            List<PropAttributes> LstSystemInfo = new List<PropAttributes>();
            try
            { 
                LstSystemInfo = JsonConvert.DeserializeObject<List<PropAttributes>>(jsonResponse);
            }
            catch (Exception ex)
            {
                Logger.Log("DeSerializeSystemData Error: " + ex.Message);
                try { 
                    var listofobjects = new List<String>();
                    listofobjects = JsonConvert.DeserializeObject<List<String>>(jsonResponse);
                    if (listofobjects == null)
                    {
                        return null;
                    }
                    if (LstSystemInfo == null)
                    {
                        return null;
                    }
                    foreach (var attr in listofobjects)
                    {
                        PropAttributes objPropAttrib = new PropAttributes();
                        objPropAttrib = JsonConvert.DeserializeObject<PropAttributes>(attr);
                        if (objPropAttrib != null)
                        {
                            LstSystemInfo.Add(objPropAttrib);
                        }
                    }
                    
                }
                catch (Exception ex1)
                {
                    Logger.Log("DeSerializeSystemData Error: " + ex1.Message);
                    return LstSystemInfo;
                }
            }



            return LstSystemInfo;

        }

        

        /// <summary>
        /// Timer tick. It restores Interval if the value no longer matches SampleRate, then starts
        /// a new worker thread for UpdateData unless the previous worker is still running, in which
        /// case this tick is only logged. The shutdown flag is tested first because System.Timers
        /// can still deliver an Elapsed event that was already queued when AppClosing stopped the
        /// timer.
        /// </summary>
        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            try { 
            if (_shutdownRequested)
            {
                return;
            }
            Logger.Log("DataGrabber.OnTimed event called");
            if (timer == null)
            {
                return;
            }
            // Restores the period if anything has changed it.
            if (SampleRate != timer.Interval)
            {
                timer.Interval = SampleRate;
            }
                if (isTaskRunning == false)
                {
                    Logger.Log("OnTimedEvent: Task is not running, starting task...");


                    // Set before the thread starts and cleared only in PerformTask's finally
                    // block, whether UpdateData succeeded or threw.
                    isTaskRunning = true;
                    taskThread = new Thread(() => PerformTask(this));
                    taskThread.Start();
                }
                else
                {
                    Logger.Log("Task is hung, ...");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("OnTimedEvent Error: " + ex.Message);
                
            }
        }

        /// <summary>
        /// Static entry point of the worker thread. Exceptions are logged here because an unhandled
        /// exception on a plain Thread ends the process.
        /// </summary>
        private static void PerformTask(DataGrabber objDataGrabber)
        {
            try { 
            Logger.Log("PerformTask started");
                objDataGrabber.UpdateData();
                
                Logger.Log($"PerformTask completed bProtected = {bProtected}");
            }
            catch (Exception ex)
            {
                Logger.Log("PerformTask Error: " + ex.Message);
                
            }
            finally
            {
                isTaskRunning = false;
            }

        }

        /// <summary>
        /// Shutdown sequence, in which the order matters. Setting the flag first makes UpdateData
        /// and OnTimedEvent return at their next check. GameDetector, the UI client and pending LLM
        /// requests are closed before waiting, and the worker is joined for up to 10 s so the final
        /// save sees its last changes. The join is skipped when AppClosing runs on that worker
        /// itself, because a thread joining itself would wait forever. Returns StoreAppInfo's
        /// result, or false if any step threw.
        /// </summary>
        public bool AppClosing(String data)
        {
            bool ret;

            try
            {
                _shutdownRequested = true;
                GameDetector.Close();

                // Stop timer so OnTimedEvent won't try to use disposed objects
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }

                if(bClosing == false)
                {
                    bClosing = true;
                }
                UIClient.Shutdown();
                LLMObject.CancelAllPending();
                Thread activeTask = taskThread;
                if (activeTask != null &&
                    activeTask.IsAlive &&
                    !ReferenceEquals(activeTask, Thread.CurrentThread))
                {
                    Logger.Log("AppClosing: waiting for taskThread to finish");
                    if (!activeTask.Join(10000))
                    {
                        Logger.Log("AppClosing: taskThread did not finish within timeout");
                    }
                }

                // Stop PresentMon before taking the final snapshot of appList.
                if (fpsSampler != null)
                {
                    // Dispose errors are ignored so that they cannot prevent the final save.
                    try { fpsSampler.Dispose(); } catch { }
                    fpsSampler = null;
                }

                List<AppInfoExtended> snapshot;
                // Copying under the lock keeps a late UpdateData pass, one still running after the
                // join timed out, from changing entries during the copy.
                lock (_appStateLock)
                {
                    snapshot = appList
                        .Select(x => new AppInfoExtended(x))
                        .ToList();
                }

                ret = StoreAppInfo(snapshot);
            }
            catch (Exception ex)
            {
                Logger.Log("DataGrabber closing: " + ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Stops the named Windows service if it is running and waits, with no timeout, until it
        /// reports Stopped. Returns true only in that case. A service that is already stopped, does
        /// not exist (InvalidOperationException) or cannot be stopped, for example for lack of
        /// rights (Win32Exception), gives false.
        /// </summary>
        public bool StopEvnezoService()
        {
            bool result = false;
            try
            {
                ServiceController sc = new ServiceController("EvnezoService");

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    Logger.Log("Waiting for service to stop");
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    result = true;
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.Log("StopEvneZoService Error: Could not find the service. Please ensure the service name is correct. " + ex.Message);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Logger.Log("StopEvneZoService Error: Access is denied. " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("StopEvneZoService An unexpected error occurred." + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Replaces the contents of the caller's list with the runs in the history file that are
        /// not older than MaxDays, and reclassifies each with the current game lists. The list is
        /// cleared only after the file has been parsed, so an unreadable or malformed file leaves
        /// it unchanged, while a file holding null clears it and returns false.
        /// </summary>
        public static bool ReadAppInfo(List<AppInfoExtended> appinfolist)
        {
            var bresult = false;
            List<AppInfoExtended> jsonresponse = null;

            int totalrecords = 0;
            int prunedRecords = 0;
            // The MaxDays window. For example, loading on the 100th day of the
            // year drops records that ended before about the 10th.
            DateTime completecutoffDate = DateTime.Now.AddDays(-MaxDays);


            var filePath = ProcessUtils.GetFullyQualifiedFileName(AppInfoFileName, true);
            try { 
                jsonresponse = JsonConvert.DeserializeObject<List<AppInfoExtended>>(AppFile.ReadAllText(filePath));
                appinfolist.Clear();  
                if (jsonresponse == null)
                { 
                    return false;
                }
                foreach (var appinfo in jsonresponse)
                {
                    totalrecords++;
                    var name = appinfo.Name; // just for debugging
                    // Remove appinfo records that are older than 90 days
                    var EndDate = appinfo.Endtime > DateTime.MinValue ? appinfo.Endtime : appinfo.TimeStamp ?? DateTime.MinValue;
                    
                    // A run's age comes from Endtime when set, otherwise from TimeStamp. A record
                    // with neither gets MinValue and is always pruned.
                    if (EndDate < completecutoffDate)
                    {
                        prunedRecords++;
                        continue;
                    }
                    var newappinfo = new AppInfoExtended(appinfo);
                    
                    // A known non-game takes precedence over the game list, and a name on neither
                    // list keeps the bIsGame value it was stored with. IsKnownGame receives
                    // process id 0 because no live process is involved.
                    if (ProcessUtils.IsKnownNotGame(newappinfo.Name, newappinfo.FriendlyName))
                    {
                        newappinfo.bIsGame = false;
                    }
                    else if (ProcessUtils.IsKnownGame(newappinfo.Name, 0))
                    {
                        newappinfo.bIsGame = true;
                        newappinfo.FriendlyName = ProcessUtils.GetFriendlyNameFromDictionary(newappinfo.Name) ?? newappinfo.FriendlyName;
                        newappinfo.bSupportedGame = DataGrabber.IsSupportedGame(newappinfo.FriendlyName);
                    }

                    appinfolist.Add(newappinfo);
                }
                bresult = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading AppInfo file: " + ex.Message);
            }
            if (prunedRecords > 0)
                Logger.Log("ReadAppInfo: Pruned old records: " + prunedRecords.ToString());

            Logger.Log("ReadAppInfo: Total Records Read: " + totalrecords.ToString() + " Total records in file list: " + (jsonresponse == null ? "0" : jsonresponse.Count.ToString()) + " Total records in new App list: " + appinfolist.Count.ToString());

            return bresult;
        }

        /// <summary>
        /// Writes only games to the history file, as copies. A run still in progress is closed in
        /// the copy at the current time: a run started at 10:00:00 and saved at 10:05:30 gets
        /// Duration 330. Because non-games are dropped here, ReadAppInfo later brings back only
        /// games.
        /// </summary>
        public bool StoreAppInfo(List<AppInfoExtended> appinfolist)
        {
            var outFile = ProcessUtils.GetFullyQualifiedFileName(AppInfoFileName, true);
            var tmpFile = outFile + ".tmp";
            var bakFile = outFile + ".bak";

            try
            {
                // Build a sanitized copy without touching the shared UI list.
                var sanitized = new List<AppInfoExtended>();

                foreach (var appinfo in appinfolist)
                {
                    var appinfocopy = new AppInfoExtended(appinfo);

                    // Never persist "running" state to disk
                    if (appinfocopy.IsRunning)
                    {
                        appinfocopy.Endtime = DateTime.Now;
                        appinfocopy.Duration = (int)Math.Round((appinfocopy.Endtime - appinfocopy.Starttime).TotalSeconds);
                        appinfocopy.IsRunning = false;
                    }
                    if (appinfocopy.bIsGame)
                    {
                        sanitized.Add(appinfocopy);
                    }
                    
                }

                var jsonresponse = JsonConvert.SerializeObject(sanitized, Formatting.Indented);

                // One lock object per file path, so the worker's periodic save and AppClosing's
                // final save cannot interleave their temp-file swaps.
                var lockObj = CodeLocks.GetFileLock(outFile);
                lock (lockObj)
                {
                    // Write to temp first
                    AppFile.WriteAllText(tmpFile, jsonresponse);

                    // Replace safely (ideal)
                    if (File.Exists(outFile))
                    {
                        // File.Replace swaps the new file in and keeps the previous one as .bak;
                        // passing true ignores metadata merge errors. The full text is already in
                        // the .tmp file before the live file is touched.
                        File.Replace(tmpFile, outFile, bakFile, true);
                    }
                    else
                    {
                        // First save: there is nothing to replace, so the temp file is simply
                        // renamed.
                        File.Move(tmpFile, outFile);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("StoreAppInfo Error: " + ex.Message);
                // A leftover .tmp file is removed on failure, and errors while removing it are
                // ignored.
                try
                {
                    if (File.Exists(tmpFile))
                        File.Delete(tmpFile);
                }
                catch { /* ignore */ }
                return false;
            }
        }

        /// <summary>
        /// Adds one FPS sample and one latency sample to an app when the FPS table has an entry for
        /// it, and returns true if either was recorded. The speaker flag is only logged. A null
        /// table leaves the app unchanged and returns false.
        /// </summary>
        public bool GetFPSandLatency(AppInfoExtended appinfo, int Latency, Dictionary<string, int> FPSData, bool bSpeakerActive)
        {
            bool retValue = false;

            // have FPS data
            if (FPSData != null)
            {
                // Table keys are lower-case executable names, so the lookup key is built the same
                // way: a process named MyGame is looked up as mygame.exe.
                string idx = appinfo.Name.ToLower() + ".exe";
                try
                {
                    if (idx.Contains("aces"))
                    {
                        Logger.Log ("aces");
                    }
                    if (appinfo.FriendlyName == "Sample Studio")
                    {
                        Logger.Log("Sample Studio FPSCalc");
                    }
                    // if appinfo name is "msteams"
                    if (appinfo.Name == "msteams")
                    {
                        Logger.Log("Sample Studio FPSCalc");
                    }
                    if (appinfo.FriendlyName.Contains("Task Manager"))
                    {
                        Logger.Log("Sample Studio FPSCalc");
                    }
                    if (appinfo.FriendlyName.Contains("Valorant"))
                    {
                        Logger.Log("Getting FPS for Valoran.  Here are the FPS values:");
                        // iterate through the dictionary and log the values
                        foreach (var kvp in FPSData)
                        {
                            Logger.Log($"Valorant FPS Data:   {kvp.Key} = {kvp.Value}");
                        }
                    }

                    if (FPSData.ContainsKey(idx))
                    {
                        Logger.Log("Update Data: FPS for: " + idx + "   Frames: " + FPSData[idx].ToString()+ "      bSpeaker Active : " + bSpeakerActive.ToString() + " FPS = "+ appinfo.FPS.ToString() + "  FPS Samples = " + appinfo.FPSSamples.ToString());

                        // Frame rates outside 6 to 999 are not recorded: 5 and 1000 are rejected,
                        // while 6 and 999 are kept. FPS is a running sum and FPSSamples its count,
                        // so samples of 60 and then 90 leave FPS at 150 over 2 samples, an average
                        // of 75.
                        if ((FPSData[idx] > 5)&&(FPSData[idx] < 1000))
                        {
                            retValue = true;
                            appinfo.FPS += FPSData[idx];
                            appinfo.FPSCurrent = FPSData[idx];
                            appinfo.FPSSamples++;
                            if (appinfo.bIsGame == true)
                            {
                                Logger.Log(idx + " is marked as a game, FPS = " + FPSData[idx].ToString() + " AppName : " + appinfo.Name + " Appinfo Friendly Name: " + appinfo.FriendlyName);
                            }
                            
                            // A process not on the game list becomes a game as soon as one
                            // accepted sample reaches 55 FPS, unless it is a known non-game.
                            // Nothing here reverses that promotion.
                            if ((appinfo.bIsGame == false) && (FPSData[idx] >= 55) && (ProcessUtils.IsKnownNotGame(appinfo.Name, appinfo.FriendlyName)== false))
                            {
                                Logger.Log(idx + " is now marked as a game, FPS = " + FPSData[idx].ToString() + " AppName : " + appinfo.Name + " Appinfo Friendly Name: " + appinfo.FriendlyName);
                                appinfo.bIsGame = true;
                            }
                        }
                        // Latency is recorded here only for apps found in the FPS table.
                        if (Latency > 0)
                        {
                            retValue = true;
                            appinfo.LatencyCurrent = Latency;
                            appinfo.Latency += Latency;
                            appinfo.LatencySamples++;
                        }
                    }
                    else
                    {
                        Logger.Log("Update Data: No FPS for: " + idx);
                    }
                }
                catch (Exception ex)
                {
                    
                    Logger.Log("Update Data: FPS for: " + idx + " Error: " + ex.Message);
                }
            }
            return retValue;
        }

        /// <summary>
        /// Alternative CPU reading from WMI's formatted _Total processor data. The last returned
        /// object wins, and any error gives 0.
        /// </summary>
        public float GetAltCPU()
        {
            try { 
            float perfvalue = 0;
            var mcWin32Class = new ManagementObjectSearcher(@"SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");

            foreach (ManagementObject mo in mcWin32Class.Get())
                {
                    perfvalue = Convert.ToSingle(mo["PercentProcessorTime"]);
                }
                return perfvalue;
            }
            catch (Exception ex)
            {
                Logger.Log("GetAltCPU Error: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns signal strength as a percentage: 100 whenever an Ethernet interface is up,
        /// otherwise the Wi-Fi interface's reported strength. It also returns 100 when no Wi-Fi
        /// statistics can be read.
        /// </summary>
        public int GetSignalStrength()
        {
            int SignalStrength = 100;
            if (IsEthernetConnected())
            {
                return 100; // assuming 100% signal strength if Ethernet is connected
            }
            {
                WiFiInterfaceStats wifiStats;


                if (ProcessUtils.GetWiFiInterfaceStats(out wifiStats))
                {
                    SignalStrength = wifiStats.SignalStrength;
                }
            }
            return SignalStrength;
        }
        /// <summary>
        /// Returns true as soon as one interface of type Ethernet is Up. Wi-Fi adapters report a
        /// different interface type and are not counted.
        /// </summary>
        private bool IsEthernetConnected()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                    nic.OperationalStatus == OperationalStatus.Up)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a sample only for positive strengths; Signal is a running sum over SignalSamples,
        /// like FPS and latency.
        /// </summary>
        public bool UpdateSignalStrength(AppInfoExtended appinfo, int SignalStrength)
        {
            bool retValue = false;
            if (SignalStrength > 0)
            {
                appinfo.SignalCurrent = SignalStrength;
                appinfo.Signal += SignalStrength;
                appinfo.SignalSamples++;
                retValue = true;
            }
            return retValue;
        }
        
        /// <summary>
        /// One sampling pass, run by the constructor and by each timer worker. Phase one, outside
        /// any lock, refreshes audio detection and reads FPS, internet latency, signal, GPU, CPU
        /// and free memory; it takes about two seconds because GPU and CPU each need a one-second
        /// window, and an error ends the pass. Phase two, under _appStateLock, updates running
        /// apps, closes vanished ones, adds new processes, saves when needed, handles match changes
        /// and refreshes the UI. The shutdown flag is checked again between costly steps so that
        /// AppClosing's join ends quickly.
        /// </summary>
        public void UpdateData(bool bGameUpdated=false)
        {
            Logger.Log("Inside Update Data!");
            if (_shutdownRequested)
            {
                Logger.Log("Update Data: shutdown requested, leaving.");
                return;
            }

            bool FPSAvailable = false;
            Dictionary<string, int>? FPSInfo = null;
            var InternetLatency = 0;
            var SignalStrength = 0;
            bool gameRunning = false;
            try
            {
                Logger.Log("Update Data: sampling detection/FPS/latency/system metrics");
                fpsLatencyCounter = fpsLatencyCounter + 1;
                if (_shutdownRequested)
                {
                    Logger.Log("Update Data: shutdown requested before detection update.");
                    return;
                }
                audioDetection.UpdateDetectionList();
                {
                    fpsLatencyCounter = 0;
                    // FPSCalc is preferred; the sampler's snapshot is used only when FPSCalc
                    // returns null.
                    FPSInfo = objFPSCalc.GetAllFPS();
                    if (FPSInfo == null && fpsSampler != null)
                    {
                        FPSInfo = fpsSampler.SnapshotAndReset();
                    }
                    if (FPSInfo != null)
                    {
                        FPSAvailable = true;
                        foreach (var entry in FPSInfo)
                        {
                            Logger.Log("FPS Table: App: " + entry.Key + " Frame: " + entry.Value);
                        }
                    }
                    else
                    {
                        Logger.Log("Update Data: No FPS data.");
                    }
                    if (_shutdownRequested)
                    {
                        Logger.Log("Update Data: shutdown requested before latency/system sampling.");
                        return;
                    }
                    // These values are measured once per pass and shared by every app updated
                    // below, including apps added in this pass.
                    InternetLatency = LatencyChecker.GetInternetLatency();
                    SignalStrength = GetSignalStrength();
                    gpuUsage = GetGPUUsage();
                    // GPU usage is a sum over engines and can exceed 100, so it is capped.
                    if (gpuUsage > 100)
                        gpuUsage = 100;

                    // The first CPU read sets a baseline for the rate counter; the read after the
                    // sleep below is the value kept.
                    if (cpuCounter != null)
                        cpuUsage = cpuCounter.NextValue();

                    // Available MBytes is an instantaneous value, so one read is enough.
                    if (memoryCounter != null)
                        memoryUsage = memoryCounter.NextValue();

                    Thread.Sleep(1000);
                    if (_shutdownRequested)
                    {
                        Logger.Log("Update Data: shutdown requested after sleep.");
                        return;
                    }
                    // Average processor utility over the one-second sleep. This counter can exceed
                    // 100 when cores run above base clock, so it is capped.
                    if (cpuCounter != null)
                        cpuUsage = cpuCounter.NextValue();
                    
                    if (cpuUsage > 100)
                        cpuUsage = 100;
                    Logger.Log("Update Data: Have CPU Usage " + cpuUsage.ToString() + " GPU Usage " + gpuUsage.ToString());
                   
                }
                

            }
            catch (Exception ex)
            {
                Logger.Log("Update Data Error 1: " + ex.Message);
                return;
            }
            
            try
            {
                // lock around mutating appList so snapshot never sees half-updated state
                lock (_appStateLock)
                {
                    // Checked again after the lock is taken, because AppClosing may have started
                    // while this thread waited for the lock.
                    if (_shutdownRequested)
                    {
                        Logger.Log("Update Data: shutdown requested after lock acquisition.");
                        return;
                    }
                    // Loop through appinfo and check if the games is running
                    if (appList.Find(x => x.IsRunning && x.bIsGame) != null)
                    {
                        // Decided before the loop, so every app gets bActiveWhileGaming from the
                        // state at the start of the pass. It also forces a save further down.
                        gameRunning = true;
                        Logger.Log("UpdateData: Setting bGameRunning to true.");
                    }

                    

                    foreach (var ap in appList)
                    {
                        if (ap.IsRunning)
                        {
                             // do active stuff here
                            Logger.Log("Update Data: Updating data for: " + ap.Name + " With friendly name: "+ ap.FriendlyName + " PID: " + ap.ProcessID + " SessionID: " + ap.SessionID + " IsRunning: " + ap.IsRunning + " bIsGame: "+ap.bIsGame + " bInMatch: " + ap.bInMatch + " FPS: " + ap.FPS + " FPSSamples: " + ap.FPSSamples + " Latency: " + ap.Latency + " LatencySamples: " + ap.LatencySamples + " Signal: " + ap.Signal + " SignalSamples: " + ap.SignalSamples);
                            
                            ap.bActiveWhileGaming = gameRunning;
                            
                            GeneralCompInfo.UpdateBatteryStatus(ap);

                            bool bspeaker = false;
                            if (audioDetection != null)
                            {
                                bspeaker = audioDetection.IsSpeakerActive(ap.ProcessID);
                            }

                            if (bspeaker)
                            {
                                ap.AudioActiveCount++;
                                Logger.Log("Update Data: Speaker is active for: " + ap.Name + " With friendly name: " + ap.FriendlyName);
                            }
                            
                            if (FPSAvailable)
                            {
                                GetFPSandLatency(ap, InternetLatency, FPSInfo, bspeaker);


                            }
                            // Every running app gets this pass's latency whenever it is positive,
                            // whether or not FPS data exists for the app.
                            if (InternetLatency > 0)
                            {
                                ap.LatencyCurrent = InternetLatency;
                                ap.Latency += InternetLatency;
                                ap.LatencySamples++;
                            }

                            UpdateSignalStrength(ap, SignalStrength);


                            // Speaker activity and, for voice apps, audio activity both raise
                            // AudioActiveCount, so a voice app showing both gains two counts in
                            // one pass.
                            if (ap.bAudioApp && audioDetection != null && audioDetection.IsAudioActive(ap.ProcessID))
                            {
                                ap.AudioActiveCount++;
                            }
                            Process appProcess;
                            try { 
                                // Throws when the PID no longer exists; null then marks the app as
                                // gone.
                                appProcess = Process.GetProcessById(ap.ProcessID);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Update Data: Process not found for: " + ex.Message);
                                appProcess = null;
                            }

                            // The name comparison guards against PID reuse: if the PID now belongs
                            // to another program, the entry is closed instead of receiving that
                            // program's samples.
                            if ((appProcess != null) && (ap.Name == appProcess.ProcessName) && (ap.Touched == false))
                            {
                                Logger.Log("Update Data: Getting process data for : " + appProcess.ProcessName);
                                // GetProcessData copies the system-wide CPU, GPU and free-memory
                                // values just sampled; nothing is read from the process itself.
                                GetProcessData(appProcess, ap);
                                if (ap.bIsGame == true)
                                {
                                    bGameUpdated = true;
                                }
                                Logger.Log("Update Data: ProcessData Complete for: " + ap.Name);
                            }
                            else if ((appProcess == null) || (appProcess.ProcessName != ap.Name))
                            {
                                if (ap.Touched == false)
                                {
                                    Logger.Log("Update Data: Closing info on: " + ap.Name);
                                    CloseApp(ap, bGameUpdated);
                                }
                            }
                            else
                            {
                                if (ap.Touched == false)
                                {
                                    Logger.Log("Update Data: Impossible location: " + ap.Name);
                                    // This should never happen
                                }
                            }
                            
                        }
                    }

                    {
                        Logger.Log("Update Data: Adding new processes");
                        // Only processes with a main window, or on the whitelist, are considered,
                        // excluding this process and the one named by the literal below. A process
                        // counts as new unless a running entry has the same PID and name.
                        Process[] processlist = Process.GetProcesses();
                        Process currentProcess = Process.GetCurrentProcess();
                        bool needtosave = false;
                        GeneralCompInfo.RefreshCompInfo();
                        foreach (Process process in processlist)
                        {
                            // Leaving the scan early still lets the save and UI steps below see
                            // the flag.
                            if (_shutdownRequested)
                            {
                                Logger.Log("Update Data: shutdown requested while scanning processes.");
                                break;
                            }
                            if ((process.MainWindowHandle != 0) || (ProcessUtils.IsWhiteListGame(process.ProcessName)))
                            {
                                if ((process.ProcessName != currentProcess.ProcessName) && (process.ProcessName != "evnezo"))
                                {
                                    if (appList.Find(x => (x.ProcessID == process.Id) && (x.Name == process.ProcessName) && (x.IsRunning)) == null) // if the process is not already in the list
                                    {
                                        Logger.Log("Update Data: Adding new process: " + process.ProcessName);
                                        // add new process to list to monitor
                                        sessionID++;
                                        try
                                        {
                                            // AddApp returns true only for games, so only a newly
                                            // seen game forces a save.
                                            if (AddApp(process, SampleRate, FPSInfo, InternetLatency, SignalStrength))
                                            {
                                                needtosave = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Log("Update Data: Error adding new process: " + process.ProcessName + " Error: " + ex.Message);
                                            continue;
                                        }
                                        
                                    }
                                }
                            }
                        }
                        // The list is copied before StoreAppInfo, which also makes its own
                        // sanitized copies. The save is skipped once shutdown starts, because
                        // AppClosing writes the final file.
                        if ((gameRunning || needtosave)&&!_shutdownRequested)
                        {
                            List<AppInfoExtended> snapshot = appList
                                .Select(x => new AppInfoExtended(x))
                                .ToList();
                            StoreAppInfo(snapshot);
                        }
                        // Games are first gathered into a separate list because the match handling
                        // below calls AddApp, which appends to appList, and adding to a list while
                        // enumerating it throws.
                        List<AppInfoExtended> ActiveGames = new List<AppInfoExtended>();
                        foreach (var ap1 in appList)
                        {

                            try
                            {
                                if (ap1.IsRunning && ap1.bIsGame)
                                {
                                    ActiveGames.Add(ap1);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Update Data: Error getting active games: " + ex.Message);
                                continue;
                            }


                        }

                        Logger.Log("Update Data: Active Games Count: " + ActiveGames.Count);
                        // Update match state for the active games.
                        foreach (var game in ActiveGames)
                        {
                            if (_shutdownRequested)
                            {
                                Logger.Log("Update Data: shutdown requested while checking matches.");
                                break;
                            }
                            // Match state comes from SpecificGameInfo by friendly name; errors
                            // count as no match.
                            var bMatched = IsMatchActive(game.FriendlyName, out var matchid);
                            Process? game_process = null;
                            try
                            {
                                game_process = Process.GetProcessById(game.ProcessID);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Update Data: Error getting process for active game: " + ex.Message);
                            }
                            Logger.Log("Active game: " + game.FriendlyName + " bInMatch: " + bMatched.ToString() + " IsRunning: " + game.IsRunning.ToString()+ " MatchID: " + matchid);
                            if (game.bInMatch)
                            {
                                Logger.Log("Datagrabber : Match is currently active for: " + game.FriendlyName + " MatchID: " + matchid + " bInMatch: " + bMatched.ToString());
                            }
                            else
                            {
                                Logger.Log("Datagrabber : Match is currently inactive for: " + game.FriendlyName + " MatchID: " + matchid + " bInMatch: " + bMatched.ToString());
                            }
                            if (game_process != null)
                            {
                                // Match boundaries split a game's run. Entering a match closes the
                                // current entry and opens a new one tagged with the match id.
                                // Leaving the match, or a change of id, closes the match entry and
                                // opens a new one with whatever id was returned; an empty id
                                // leaves bInMatch false.
                                if (game.bInMatch == false)
                                {
                                    if (bMatched == true)
                                    {
                                        // Game is in match, add the game with match id. Don't track stats while in a match
                                        CloseApp(game, bGameUpdated);
                                        AddApp(game_process, SampleRate, FPSInfo, InternetLatency, SignalStrength, matchid);
                                        Logger.Log("Datagrabber : Match started for: " + game.FriendlyName + " MatchID: " + matchid);
                                    }
                                }
                                else
                                {
                                    if (bMatched == false || (game.matchID != matchid))
                                    {
                                        Logger.Log("Datagrabber : Match ended for: " + game.FriendlyName + " MatchID: " + matchid);
                                        // Game is not in a match anymore, close it so we can start tracking stats again
                                        CloseApp(game, bGameUpdated);
                                        // Get the new process info, which will also start stat tracking again
                                        AddApp(game_process, SampleRate, FPSInfo, InternetLatency, SignalStrength, matchid);

                                    }
                                }

                            }

                        }

                        if (!_shutdownRequested)
                        {
                            Logger.Log("Update Data: Updating UI with new game info");
                            // The UI receives the live list, not a copy, together with the memory
                            // size in MB.
                            if (objKeySystemMetrics != null)
                            {
                                UIClient.UpdateUI(appList, objKeySystemMetrics.ConvertMemoryToMB());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Update Data Error 2/3: " + ex.Message);
                return;
            }

            Logger.Log("Update Data: Leaving UpdateData");

            

        }
        
        /// <summary>
        /// Creates a running entry for a process and appends it to appList. The callers in
        /// UpdateData hold _appStateLock, which any new caller needs as well. Before returning it
        /// sets up classification, first FPS/latency and signal samples, voice and game-support
        /// flags, a working-set counter and a first GetProcessData sample. Returns true only for a
        /// known game, and false for non-games and on errors.
        /// </summary>
        private bool AddApp(Process process, int SampleRate, Dictionary<string, int>? FPSData, int InternetLatency, int SignalStrength,string matchid = null)
        {
            bool retval = false;
            string path = "";
            string filename = "unknown";
            string name = "unknown";
            int processid = 0;
                DateTime startTime = DateTime.Now;
                
                try { 
            
                    
                    name = process.ProcessName;
                     
                    processid = process.Id;
                    // Reading MainModule can throw for protected or differently elevated
                    // processes. Name and id are already set by then, so the entry is kept with an
                    // empty path and file name "unknown".
                    if (process.MainModule != null)
                    { 
                        filename = process.MainModule.ModuleName;
                        path = process.MainModule.FileName;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Log("Update Data: Error getting path for " + process.ProcessName + ": " + ex.Message);
                }
            AppInfoExtended appinfo = null;
            try
            { 
                appinfo = new AppInfoExtended
               {
                    Id = 0,
                    GUID = sysGUID.ToString("N"),
                    Name = name,
                    ProcessID = processid,
                    Starttime = startTime,
                    Path = path,
                    FileName = filename,
                    IsRunning = true,
                    Touched = false,
                    SampleRate = SampleRate,
                    bIsGame = false,
                    bSupportedGame = false
                };
                
            }
            catch (Exception ex)
            {
                    Logger.Log("Update Data: Error creating new process:" + ex.Message);
                    bProtected = false;
                    return false;
            }
            // A non-empty match id tags the entry as a run inside that match.
            if (!string.IsNullOrEmpty(matchid))
            {
                appinfo.bInMatch = true;
                appinfo.matchID = matchid;
            }
            try { 
                // Falls back to the process name when no friendly name is known.
                appinfo.FriendlyName = ProcessUtils.GetFriendlyName(appinfo.Name) ?? appinfo.Name;

                    Logger.Log("Update Data: Adding new process A:" + process.ProcessName);
                    GeneralCompInfo.UpdateCompInfo(appinfo);
                    // Battery info at start doesn not mean a lot.  
                    GeneralCompInfo.UpdateBatteryStatus(appinfo);

                    if (ProcessUtils.IsKnownGame(appinfo.Name, process.Id))
                    {
                        appinfo.bIsGame = true;
                        appinfo.bSupportedGame = DataGrabber.IsSupportedGame(appinfo.FriendlyName);
                        
                    }
                    Logger.Log("Update Data: Adding new process B:" + process.ProcessName +" bIsGame: "+ appinfo.bIsGame.ToString());
                    GetFPSandLatency(appinfo, InternetLatency, FPSData, audioDetection.IsSpeakerActive(appinfo.ProcessID));

                    UpdateSignalStrength(appinfo, SignalStrength);

                    // Voice and game-support flags are determined only for non-games; CloseApp
                    // uses them to decide whether the run is sent to the server.
                    if (appinfo.bIsGame == false)
                    {
                        appinfo.bAudioApp = audioDetection.IsVoiceApp(appinfo.Name, appinfo.FriendlyName);  
                        appinfo.bGameSupportApp = gameSupport.IsGameSupportApp(appinfo.Name, appinfo.FriendlyName);
                        
                    }
                    AppInfoExCounters appinfoex = new AppInfoExCounters();

                    Logger.Log("Update Data: Adding new :" + process.ProcessName + "With GPU Name " + appinfo.GPU);
                    // Process counter instances are named by process name, so the counter is
                    // created from the name, while the dictionary key is the PID.
                    appinfoex.MemoryCounter = new PerformanceCounter("Process", "Working Set", process.ProcessName);

                    if (dictAppInfoCounters.ContainsKey(process.Id))
                    {
                        dictAppInfoCounters[process.Id] = appinfoex;
                    }
                    else
                    {
                        dictAppInfoCounters.Add(process.Id, appinfoex);
                    }

                    // Endtime and Duration are set at creation, so an entry saved right away
                    // already has a near-zero duration; later updates and CloseApp move them
                    // forward.
                    appinfo.Endtime = DateTime.Now;
                    appinfo.Duration = (int)Math.Round((appinfo.Endtime - appinfo.Starttime).TotalSeconds);
                    // Add it to the list to track it
                    appList.Add(appinfo);

                    // Get the data for the first time.  Have to wait a bit before new data will appear anyway
                    GetProcessData(process, appinfo);
                    if (appinfo.bIsGame == true)
                    {
                        retval = true;
                    }
                

            }
            catch (Exception ex)
            {
                Logger.Log("Update Data: Error adding new process:" + ex.Message);
                bProtected = false;
                return retval;
            }
            Logger.Log("Update Data: Adding process complete 5:" + process.ProcessName);
            return retval;
        }

        /// <summary>
        /// Wraps SpecificGameInfo.IsMatchActive so that errors are logged and count as no match.
        /// </summary>
        private bool IsMatchActive(string friendlyname,out string matchid)
        {
            var bMatched = false;
            matchid = "";
            try
            {
                bMatched = SpecificGameInfo.IsMatchActive(friendlyname, out matchid);
            }
             
            catch (Exception ex)
            {
                Logger.Log("Update Data: Error getting match info: " + ex.Message);
               
            }

            return bMatched;
        }

        /// <summary>
        /// Wraps SpecificGameInfo.IsSupportedGame so that errors are logged and count as
        /// unsupported.
        /// </summary>
        private static bool IsSupportedGame(string friendlyname)
        {

            bool bsupported = false;    
            try
            {
                bsupported = SpecificGameInfo.IsSupportedGame(friendlyname);
            }

            catch (Exception ex)
            {
                Logger.Log("Update Data: Error getting match info: " + ex.Message);

            }

            return bsupported;
        }

        /// <summary>
        /// Ends a run: marks it Touched, not running and not in a match, fixes Endtime and
        /// Duration, and clears the friendly name of non-games. Games, voice apps and game-support
        /// apps are sent to the server. For games, settings are read globally and for the game's
        /// executable, and a run tagged with a match id also sends match system information.
        /// Returns false only if one of these steps throws.
        /// </summary>
        private bool CloseApp(AppInfoExtended appinfo, bool bGameUpdated = false)
        {
            var bresult = false;
            try
            {
                Logger.Log("Update Data: Closing info on: " + appinfo.Name);
                appinfo.Touched = true;
                appinfo.bInMatch = false;
                appinfo.IsRunning = false;
                appinfo.Endtime = DateTime.Now;
                // Rounded to whole seconds: a run from 20:15:00 to 20:47:12.6 lasts 1932.6 s and
                // is stored as 1933.
                appinfo.Duration = (int)Math.Round((appinfo.Endtime - appinfo.Starttime).TotalSeconds);
                // Zero out details if not a game
                if (appinfo.bIsGame == false)
                {
                    // Cleared before sending, so the record for a non-game voice or support app
                    // goes out with an empty friendly name.
                    appinfo.FriendlyName = "";

                }

                if ((appinfo.bAudioApp == true)||(appinfo.bGameSupportApp)||(appinfo.bIsGame))
                {
                    CloudServer.SendAppInfo(appinfo);
                }


                if (appinfo.bIsGame == true)
                {
                    bGameUpdated = true;
                    if (nvidiaSettings != null)
                    {
                        nvidiaSettings.GetNvidiaSettings();
                        nvidiaSettings.GetNvidiaSettings(appinfo.Name);
                    }
                    
                   
                    Logger.Log("Update Data: Closing Game: " + appinfo.Name+"With MatcID:"+appinfo.matchID);
                    if (!string.IsNullOrEmpty(appinfo.matchID) && (objKeySystemMetrics != null))
                    {
                        GameSystemStats.SendMatchSystemInfo(appinfo, objKeySystemMetrics.ConvertMemoryToMB());
                    }

                    
                }

                bresult = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Update Data: Error closing app: " + ex.Message);
            }
            return bresult;
            
        }

        /// <summary>
        /// Refreshes the shared metrics from the hardware while bProtected is held. It waits
        /// without a timeout for mut and then, still holding mut, polls every 100 ms until
        /// bProtected clears, so other users of mut wait behind it. Returns true once the refresh
        /// has run, even if GetKeySystemMetrics failed; nothing is saved or sent here.
        /// </summary>
        public bool UpdateKeySystemMetrics()
        {
            Logger.Log("Inside Update Key System Metrics");
            Logger.Log("UpdateKeySystemMetrics: Waiting for mutex");
            if (mut.WaitOne())
            {
                Logger.Log("UpdateKeySystemMetrics: Got Mutex");
                while (bProtected)
                {
                    Thread.Sleep(100);
                }
                if (!bProtected)
                {
                    bProtected = true;
                    mut.ReleaseMutex();
                    Logger.Log("UpdateKeySystemMetrics: Release mutex 1");
                    try
                    {
                        GetKeySystemMetrics(objKeySystemMetrics);

                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Update Key System Metrics Error: " + ex.Message);
                    }
                    bProtected = false;
                    return true;
                }
                else
                {
                    mut.ReleaseMutex();
                    Logger.Log("Unable to get bProtected");
                    Logger.Log("UpdateKeySystemMetrics: Release mutex 2");
                }
            }
            else
            {
                Logger.Log("UpdateKeySystemMetrics: Unable to get mutex");
            }


            return false;
        }

        /// <summary>
        /// Non-blocking variant: WaitOne(0) gives up at once if mut is held, and a set bProtected
        /// also ends the call with false. Otherwise MaxClockSpeed is reformatted through
        /// GetMaxClockSpeed, and true means the metrics object exists, whether or not it had a
        /// clock speed.
        /// </summary>
        public bool UpdateMaxClockSpeed()
        {
            bool bResult = false;
            Logger.Log("Inside Update Max Clock Speed");

            // Have to lock it though for UpdateProcess Data.  
            Logger.Log("UpdateMaxClockSpeed: Waiting for mutex");
            
            if (mut.WaitOne(0))
            {
                Logger.Log("UpdateMaxClockSpeed: Got Mutex");
                if (!bProtected)
                {
                    bProtected = true;
                    mut.ReleaseMutex();
                    Logger.Log("UpdateMaxClockSpeed: Released Mutex");
                    try
                    {

                        if (objKeySystemMetrics != null)
                        { 
                            if (objKeySystemMetrics.MaxClockSpeed != null)
                            {
                                objKeySystemMetrics.MaxClockSpeed = GetMaxClockSpeed(objKeySystemMetrics.MaxClockSpeed);
                            }
                            bResult = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Update Max Clock Speed Error: " + ex.Message);
                    }
                    bProtected = false;

                }
                else
                {
                    mut.ReleaseMutex();
                    Logger.Log("UpdateMaxClockSpeed: Could not get bProtected mutex");
                }
            }
            else
            {
                Logger.Log("UpdateMaxClockSpeed: Could not get mutex");
            }

            Logger.Log($"UpdateMaxClockSpeed: Leaving with result - {bResult}");
            return bResult;
        }

        /// <summary>
        /// Reformats clock-speed text to two decimals plus GHz by parsing the first space-separated
        /// token: "3.6 GHz" and "3.60 GHz" both give "3.60 GHz", so the result can be passed back
        /// in unchanged. Null, or a first token that is not a number, gives "0.00 GHz". Parsing and
        /// formatting use the current culture, so the decimal separator follows the user's locale.
        /// </summary>
        public string GetMaxClockSpeed(string CurrentMaxClockSpeed)
        {
            float fMaxClockSpeed = 0;
            if (CurrentMaxClockSpeed != null)
            { 
                string [] arrMaxClockSpeed = CurrentMaxClockSpeed.Split(' ');
                if (arrMaxClockSpeed.Length > 0)
                {
                    float.TryParse(arrMaxClockSpeed[0], out fMaxClockSpeed);
                }
            }
            return String.Format("{0} GHz", fMaxClockSpeed.ToString("0.00"));
            
        }

        /// <summary>
        /// Fills the given metrics object from WMI, GPU helpers, network adapter names and the
        /// system drive. Later WMI rows overwrite earlier ones for single-value fields such as
        /// processor and memory speed. Returns true when every step ran, and false for a null
        /// object or when any step throws; fields set before the failure keep their new values.
        /// </summary>
        public bool GetKeySystemMetrics(KeySystemMetrics objKeySystemMetrics)
        {
            Logger.Log("Inside Get Key System Metrics");
            try
            {
                if (objKeySystemMetrics == null)
                {
                    Logger.Log("GetKeySystemMetrics: objKeySystemMetrics is null");
                    return false;
                }

                bool bresult = true;
                objKeySystemMetrics.GUID = sysGUID.ToString("N");
                // Region starts as World and is set to N. America when the current culture has a
                // name and a region display name.
                objKeySystemMetrics.Region = "World";
                var currentCulture = System.Globalization.CultureInfo.CurrentCulture;
                // The invariant culture (a host with no locale set) has no region: "World" stays.
                if (currentCulture.Name != "" && new System.Globalization.RegionInfo(currentCulture.Name).DisplayName != null)
                {
                    objKeySystemMetrics.Region = "N. America";
                }

                var oldsearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
                Logger.Log("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject processQueryResult in oldsearcher.Get())
                {
                    objKeySystemMetrics.OSName = (string)processQueryResult["Caption"];
                    objKeySystemMetrics.OSVersion = (string)processQueryResult["Version"];
                }

                // generic 
                Logger.Log("SELECT * FROM Win32_Processor");

                var procquery = new ObjectQuery("SELECT * FROM Win32_Processor");
                if (procquery == null)
                {
                    Logger.Log("procquery is null");
                    return false;
                }
                foreach (var processQueryResult in (new ManagementObjectSearcher(procquery).Get()))
                {

                    objKeySystemMetrics.ProcessorName = (string)processQueryResult["Name"];
                    objKeySystemMetrics.ProcessorModel = (string)processQueryResult["Caption"];
                    // The processor query never reads a clock speed; an existing value, such as
                    // one loaded by LoadKeySystemMetrics, is only reformatted.
                    if (objKeySystemMetrics.MaxClockSpeed != null)
                    {
                        objKeySystemMetrics.MaxClockSpeed = GetMaxClockSpeed(objKeySystemMetrics.MaxClockSpeed);
                    }

                    objKeySystemMetrics.NumberOfCores = String.Format("{0}", processQueryResult["NumberOfCores"]);
                    objKeySystemMetrics.NumberOfThreads = String.Format("{0}", processQueryResult["NumberOfLogicalProcessors"]);
                    if (processQueryResult["L2CacheSize"] != null)
                    {
                        // WMI reports cache sizes in KB; integer division truncates the conversion
                        // to MB, so 2048 gives 2 MB and 3072 gives 3 MB.
                        long l2CacheSize = System.Convert.ToInt64(processQueryResult["L2CacheSize"]);
                        objKeySystemMetrics.L2CacheSize = String.Format("{0} MB", l2CacheSize / 1024);
                    }
                    else
                    {
                        objKeySystemMetrics.L2CacheSize = "N/A";
                    }
                    if (processQueryResult["L3CacheSize"] != null)
                    {
                        long l3CacheSize = System.Convert.ToInt64(processQueryResult["L3CacheSize"]);
                        objKeySystemMetrics.L3CacheSize = String.Format("{0} MB", l3CacheSize / 1024);
                    }
                    else
                    {
                        objKeySystemMetrics.L3CacheSize = "N/A";
                    }
                }

                // Memory
                Logger.Log("SELECT * FROM Win32_Win32_ComputerSystem");
                oldsearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_ComputerSystem"));
                foreach (ManagementObject processQueryResult in oldsearcher.Get())
                {

                    objKeySystemMetrics.Manufacturer = (string)processQueryResult["Manufacturer"];
                    objKeySystemMetrics.Model = (string)processQueryResult["Model"];
                    // MB comes from integer division of the byte count. Above 1024 MB, the size is
                    // shown as whole GiB, truncated, plus 1; otherwise it is shown in MB. For
                    // example, 17,063,198,720 bytes is 16,272 MB, which is above 1024, so 15 + 1
                    // gives "16 GB".
                    float MB = System.Convert.ToInt64(processQueryResult["TotalPhysicalMemory"]) / 1048576;
                    if (MB > 1024)
                    {
                        MB = (System.Convert.ToInt64(processQueryResult["TotalPhysicalMemory"]) / 1073741824) + 1;
                        objKeySystemMetrics.TotalPhysicalMemory = String.Format("{0} GB", MB);
                    }
                    else
                    {
                        objKeySystemMetrics.TotalPhysicalMemory = String.Format("{0} MB", MB);
                    }
                }

               // memory speed and generation
                Logger.Log("SELECT * FROM Win32_PhysicalMemory");
                foreach (ManagementObject processQueryResult in new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_PhysicalMemory")).Get())
                {
                    // Every memory module overwrites these fields, so the last module listed wins;
                    // MemoryType is stored as the raw WMI code.
                    objKeySystemMetrics.MemorySpeed = String.Format("{0} MB/s", processQueryResult["Speed"]);
                    objKeySystemMetrics.MemoryGeneration = String.Format("{0}", processQueryResult["MemoryType"]);

                }

                // GPU
                List<GPUInfo> LstGPU = new List<GPUInfo>();
                GPUInfoHelper.GetGPUInfo(LstGPU);
                int counter = 0;
                // Set default values before populating list
                objKeySystemMetrics.GPUName1 = "unknown";
                objKeySystemMetrics.GPUVideoMemory1 = "unknown";
                objKeySystemMetrics.GPUName2 = "unknown";
                objKeySystemMetrics.GPUVideoMemory2 = "unknown";
                // The first two GPUs fill the numbered slots; every GPU, including any beyond two,
                // is added to GPUInfoList.
                foreach (GPUInfo gpuInfo in LstGPU)
                {
                    if (counter == 0)
                    {
                        objKeySystemMetrics.GPUName1 = gpuInfo.GPUName;
                        objKeySystemMetrics.GPUVideoMemory1 = gpuInfo.GPUVideoMemory;
                    }
                    else if (counter == 1)
                    {
                        objKeySystemMetrics.GPUName2 = gpuInfo.GPUName;
                        objKeySystemMetrics.GPUVideoMemory2 = gpuInfo.GPUVideoMemory;
                    }
                    counter++;
                    objKeySystemMetrics.GPUInfoList.Add(gpuInfo);

                }
                // Fallback: if no GPU was found above, use the installed GPU list instead.
                if (objKeySystemMetrics.GPUName1 == "unknown")
                {
                    // The counter continues from the loop above, so this list fills the numbered
                    // slots only when the loop above listed no GPU.
                    foreach (var app in GPUFinder.GetInstalledGPUs())
                    {
                        if (counter == 0)
                        {
                            objKeySystemMetrics.GPUName1 = app.Name;
                            objKeySystemMetrics.GPUVideoMemory1 = GPUInfoHelper.FormatBytes(app.AdapterRam);
                        }
                        else if (counter == 1)
                        {
                            objKeySystemMetrics.GPUName2 = app.Name;
                            objKeySystemMetrics.GPUVideoMemory2 = GPUInfoHelper.FormatBytes(app.AdapterRam);
                        }
                        counter++;
                        // The manufacturer is chosen by case-sensitive substring tests on the name
                        // against three vendor strings, checked in order, and is Unknown if none
                        // match.
                        GPUInfo gpuInfo1 = new GPUInfo
                        {
                            GPUName = app.Name,
                            GPUVideoMemory = GPUInfoHelper.FormatBytes(app.AdapterRam),
                            GPUManufacturer = app.Name.Contains("NVIDIA") ? "NVIDIA" : app.Name.Contains("AMD") ? "AMD" : app.Name.Contains("Intel") ? "Intel" : "Unknown"
                        };
                        objKeySystemMetrics.GPUInfoList.Add(gpuInfo1);
                    }
                }

                // Monitor 
                Logger.Log("SELECT * FROM Win32_PnPEntity where PNPClass like '%Monitor%' and Present = true");
                // Only the first two present monitors are named. The "Generic Monitor (" prefix
                // and every ")" are stripped, so "Generic Monitor (Panel 24)" becomes "Panel 24".
                var powerQuery = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_PnPEntity where PNPClass like '%Monitor%' and Present = true"));
                counter = 0;

                foreach (ManagementObject processQueryResult in powerQuery.Get())
                {

                     if (counter==0)
                    {
                        objKeySystemMetrics.Monitor1Name = (string)processQueryResult["Caption"];
                        objKeySystemMetrics.Monitor1Name = objKeySystemMetrics.Monitor1Name.Replace("Generic Monitor (", "");
                        objKeySystemMetrics.Monitor1Name = objKeySystemMetrics.Monitor1Name.Replace(")", "");

                    }
                    else if (counter == 1)
                    {
                        objKeySystemMetrics.Monitor2Name = (string)processQueryResult["Caption"];
                        objKeySystemMetrics.Monitor2Name = objKeySystemMetrics.Monitor2Name.Replace("Generic Monitor (", "");
                        objKeySystemMetrics.Monitor2Name = objKeySystemMetrics.Monitor2Name.Replace(")", "");
                    }
                    else
                    {
                        break;
                    }

                    counter++;

                }

                

                Logger.Log("SELECT * FROM Win32_PnPEntity where PNPClass like '%AudioEndpoint%' and Present = true");
                // Every present audio endpoint is appended to AudioInfoList.
                foreach (ManagementObject processQueryResult in new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity where PNPClass like '%AudioEndpoint%' and Present = true").Get())
                {
                    string caption = (string)processQueryResult["Caption"];
                    AudioInfo audioInfo = new AudioInfo();
                    audioInfo.Name = (string)processQueryResult["Caption"];
                    audioInfo.Manufacturer = (string)processQueryResult["Manufacturer"];
                    objKeySystemMetrics.AudioInfoList.Add(audioInfo);
                }

                // Query for an Ethernet adapter
                Logger.Log("SELECT * FROM Win32_NetworkAdapter WHERE Caption like '%Ethernet%' or NetConnectionID like '%Ethernet%'");
                var query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Caption like '%Ethernet%' or NetConnectionID like '%Ethernet%'");
                var searcher = new ManagementObjectSearcher(query);
                 
                    // When several adapters match, the last one decides LANSpeed.
                    foreach (var result in searcher.Get())
                {
                    string adapterName = ((ManagementObject)result)["Name"].ToString();
                    if (objKeySystemMetrics!=null && adapterName!=null)
                    {
                        objKeySystemMetrics.LANSpeed = GetAdapterGeneration(adapterName);
                    }
                }
 
                // WiFi
                Logger.Log("SELECT * FROM Win32_NetworkAdapter WHERE Caption like '%Wireless%' or NetConnectionID like '%Wi-Fi%'");
                query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Caption like '%Wireless%' or NetConnectionID like '%Wi-Fi%'");
                searcher = new ManagementObjectSearcher(query);
                // WifiGeneration changes only when an adapter matches, and becomes None only if it
                // was still null.
                if (objKeySystemMetrics != null)
                {
                    foreach (var result in searcher.Get())
                    {
                        string adapterName = ((ManagementObject)result)["Name"].ToString();
                        if (adapterName != null)
                        {
                            objKeySystemMetrics.WifiGeneration = GetAdapterGeneration(adapterName);
                        }

                    }
                    if (objKeySystemMetrics.WifiGeneration == null)
                    {
                        objKeySystemMetrics.WifiGeneration = "None";
                    }
                }
                
                // Disk Info
                if (Diskinfo(out long capacity, out long freespace, out string disktype))
                {
                    objKeySystemMetrics.DiskSize = string.Format("{0} GB", capacity / 1024 / 1024 / 1024);
                    objKeySystemMetrics.DiskSpace = string.Format("{0} GB", freespace / 1024 / 1024 / 1024);
                    objKeySystemMetrics.DiskType = disktype;
                }
                else
                {
                    // On failure the size fields and the read and write speed fields are all set
                    // to N/A; DiskType keeps its previous value.
                    objKeySystemMetrics.DiskSize = "N/A";
                    objKeySystemMetrics.DiskSpace = "N/A";
                    objKeySystemMetrics.DiskWriteSpeed = "N/A";
                    objKeySystemMetrics.DiskReadSpeed = "N/A";
                }

                return bresult;
            }
            catch (Exception ex)
            {
                Logger.Log("Get Key System Metrics Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps an adapter name, case-insensitively, to a Wi-Fi generation or an Ethernet speed by
        /// substring. Longer patterns come before shorter ones they contain: "wi-fi 6e" before
        /// "wi-fi 6", and "2.5 gigabit" before "5 gigabit", so a name containing "2.5 Gigabit"
        /// gives 2.5 Gigabit rather than 5 Gigabit. Any other name containing "wireless" gives
        /// Unknown, and names that match nothing give N/A.
        /// </summary>
        private string GetAdapterGeneration(string AdptName)
        {
            string a = AdptName.ToLower();
            
            if (string.IsNullOrEmpty(AdptName)) return "N/A";
            
            // Wi-Fi generation detection (order matters - check newest first)
            if (a.Contains("wi-fi 7")) return "Wi-Fi 7";
            if (a.Contains("wi-fi 6e")) return "Wi-Fi 6E";
            if (a.Contains("wi-fi 6")) return "Wi-Fi 6";
            if (a.Contains("wi-fi 5")) return "Wi-Fi 5";
            if (a.Contains("wifi 7")) return "Wi-Fi 7";
            if (a.Contains("wifi 6e")) return "Wi-Fi 6E";
            if (a.Contains("wifi 6")) return "Wi-Fi 6";
            if (a.Contains("wifi 5")) return "Wi-Fi 5";
            if (a.Contains("11ac")) return "Wi-Fi 5";
            if (a.Contains("11n")) return "Wi-Fi 4";
            if (a.Contains("wireless")) return "Unknown";

            // Ethernet speed detection
            if (a.Contains("10 gigabit")) return "10 Gigabit";
            if (a.Contains("2.5 gigabit")) return "2.5 Gigabit";
            if (a.Contains("5 gigabit")) return "5 Gigabit";
            if (a.Contains("gigabit")) return "Gigabit";
            if (a.Contains("fast ethernet")) return "Fast Ethernet";
            if (a.Contains("ethernet")) return "Ethernet";
            
            return "N/A"; // fallback
        }

        
        /// <summary>
        /// Returns false, with zero sizes and disktype "unknown", when the drive cannot be read. On
        /// success disktype is the DriveType name, for example Fixed.
        /// </summary>
        private static bool Diskinfo(out long capacity, out long freespace, out string disktype)
        {
            try
            {
                // Only the system drive (C, or / where there are no drive letters) is measured.
                // Sizes are shown in whole GB, truncated, e.g. 512,110,190,592 bytes shows as 476 GB.
                DriveInfo d = new DriveInfo(OperatingSystem.IsWindows() ? "C" : "/");
                capacity = d.TotalSize;
                disktype = d.DriveType.ToString();
            freespace = d.AvailableFreeSpace;
        }
            catch (Exception ex)
            {
                Logger.Log("Diskinfo Error: " + ex.Message);
                freespace = 0;
                capacity = 0;
                disktype = "unknown";
                return false;
            }
            return true;

    }

        public bool SendDataToLocalDatabase()
        {

            return true;
        }

        /// <summary>
        /// Get data such as CPU / Memory usage for the specified process
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public bool GetProcessData(Process process, AppInfoExtended appinfo)
        {
            TimeSpan timespan;
            try { 
                try
                {
                    // Every app sampled in a pass receives the same system-wide GPU value, and
                    // totalGPU and GPU1 both accumulate it.
                    appinfo.GPUCurrent = gpuUsage;
                    appinfo.totalGPU = appinfo.totalGPU + gpuUsage;

                    // section with first listed GPU.  
                    // If the system has two GPUS, the GPU1 value will contain valid data
                    appinfo.GPU1 = appinfo.GPU1 + gpuUsage;

                }
                catch (Exception ex)
                {
                    Logger.Log("GetProcessData -  Error:" + ex.Message);

                    // GPU1 = -1 and GPUName1 = "None" mark GPU data as unavailable for this app.
                    appinfo.GPUName1 = "None";
                    appinfo.GPU1 = -1;

                }
                appinfo.CPUCurrent = cpuUsage;
                // Totals are running sums over Samples: CPU readings of 20 and then 40 leave
                // totalCPU at 60 over 2 samples, an average of 30.
                appinfo.totalCPU = appinfo.totalCPU + appinfo.CPUCurrent;
                if (appinfo.CPUCurrent == 0)
                {
                    Logger.Log("The CPU is actually zero");
                }
                // The machine's free memory in MB, not the app's own use.
                appinfo.TotalMemoryCurrent = memoryUsage;
                appinfo.totalMemory = appinfo.totalMemory + appinfo.TotalMemoryCurrent;

            }

            catch (Exception ex)
            {
                Logger.Log("GetProcessData -  Error:" + ex.Message);
                
                return false;
            }
            // Samples counts the calls that got this far; Duration becomes the whole seconds
            // elapsed since Starttime.
            appinfo.Samples = appinfo.Samples + 1;
                timespan = DateTime.Now - appinfo.Starttime;
                appinfo.Duration = (int)Math.Round(timespan.TotalSeconds);
            return true;

        }
        
        
        /// <summary>
        /// Returns appList as JSON, serialized while bProtected is held and under _appStateLock.
        /// Like UpdateKeySystemMetrics, it polls bProtected while holding mut and releases mut
        /// before serializing. Returns null only when the mutex is not obtained.
        /// </summary>
        public string SerializeAppDataEx()
        {
            string appinfo = null;

            Logger.Log("SerializeAppDataEx: Waiting for Mutex");
            if (mut.WaitOne())
            {
                Logger.Log("SerializeAppDataEx: Got Mutex");

                while (bProtected)
                {
                    Thread.Sleep(100);
                }
                if (!bProtected)
                {
                    Logger.Log("SerializeAppDataEx Mutex Acquired");
                    bProtected = true;
                    mut.ReleaseMutex();
                    Logger.Log("SerializeAppDataEx: Released Mutex");
                    // UpdateData adds to appList under _appStateLock, so the list is read under it too.
                    lock (_appStateLock)
                        appinfo = JsonConvert.SerializeObject(appList);
                    bProtected = false;
                }
                else
                {
                    Logger.Log("SerializeAppDataEx bProtec not Acquired");
                    mut.ReleaseMutex();
                    Logger.Log("SerializeAppDataEx: Released Mutex");
                } 

                
            }
            else
            {
                Logger.Log("SerializeAppDataEx Mutex not available");
            }

            return appinfo;
        }

        /// <summary>
        /// The same KeySystemMetricsBase projection that SaveKeySystemMetrics stores and sends,
        /// taken without the mutex or bProtected.
        /// </summary>
        public string SerializeSystemMetrics()
        {
            return JsonConvert.SerializeObject(new KeySystemMetricsBase(objKeySystemMetrics));
        }


    }
}
