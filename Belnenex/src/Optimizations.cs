/*
 * Builds the list of checks shown to the user and persists their results. FindOptimizations
 * constructs one instance of each suggestion type in a fixed order. Each constructor probes the
 * system as it runs, so this call can take a while and start external processes.
 * SaveAndSendChanges converts the suggestions to PerformanceSetting records and writes them as
 * JSON to PerformanceSettings.json. It skips the write when the file already holds exactly the
 * same text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;

namespace Belnenex
{
    internal class Optimizations
    {
        public Optimizations()
        {           
        }

        public List<Suggestion> FindOptimizations()
        {
            // Callers receive the suggestions in the order they are added here. Each of the four
            // WiFi checks queries the interface separately.
            List<Suggestion> optimizations = new List<Suggestion>();

            var gamemode = new GameMode();
            optimizations.Add(gamemode);            

            var powerprofile = new PowerProfile();
            optimizations.Add(powerprofile);

            var pointerprecision = new PointerPrecision();
            optimizations.Add(pointerprecision);

            var memorycache = new MemoryCache();
            optimizations.Add(memorycache);

            var wifiband = new WiFiBand();
            optimizations.Add(wifiband);

            var wifisignalstrength = new WiFiSignalStrength();
            optimizations.Add(wifisignalstrength);

            var wifitransmitrate = new WiFiTransmitRate();
            optimizations.Add(wifitransmitrate);
            var wifireceiverate = new WiFiReceiveRate();
            optimizations.Add(wifireceiverate);
            return optimizations;
        }       
        public bool SaveAndSendChanges(List<Suggestion> suggestions)
        {
            List<PerformanceSetting> suggestedChanges = new List<PerformanceSetting>();
            List<PerformanceSetting> priorSettings = new List<PerformanceSetting>();
            bool bSettingsSaved = false;

            try
            {
                foreach (var suggestion in suggestions)
                {
                    suggestedChanges.Add(suggestion.GetPerformanceSetting());
                }

                // An empty input list ends here. The exception is caught below and the method
                // returns false.
                if (suggestedChanges.Count == 0)
                {
                    throw new Exception("No settings to save");
                }

                // The write target is built from the working directory. The existence check and
                // read below use the bare relative name, which resolves against that same
                // directory.
                var configPath = System.IO.Directory.GetCurrentDirectory() + "\\PerformanceSettings.json";
                string jsonString = JsonConvert.SerializeObject(suggestedChanges);
                bool bSendChanges = true;

                // see if config file exists, compare string values with what we have here.
                if (File.Exists("PerformanceSettings.json"))
                {
                    //  If the settings are the same, then return
                    var existingSettings = AppFile.ReadAllText("PerformanceSettings.json");
                    // The comparison is on exact serialized text, so any difference in a value, in
                    // order or in formatting counts as a change.
                    if (existingSettings == jsonString)
                    {
                        bSendChanges = false;
                    }
                    else
                    {
                        // Prior settings are loaded only when the text differs, and are used below
                        // to mark per-setting changes.
                        priorSettings = JsonConvert.DeserializeObject<List<PerformanceSetting>>(existingSettings);
                    }
                    Logger.Log($"PerformanceSettings.json found.  Send to cloud:{bSendChanges}");
                }
                else
                {
                    Logger.Log("PerformanceSettings.json not found");
                }

                // write to disk
                if (bSendChanges)
                {
                    using (StreamWriter outputFile = new StreamWriter(configPath))
                    {
                        // get list of changes
                        if (priorSettings != null && priorSettings.Count > 0)
                        {
                            // Mark changes in the suggested list
                            foreach (PerformanceSetting setting in suggestedChanges)
                            {
                                // Settings are matched by SettingName, and a setting with no prior
                                // entry stays unmarked. For example, a prior value "Disabled" and
                                // a current value "Enabled" sets SettingChanged to 1.
                                var priorSetting = priorSettings.Find(s => s.SettingName == setting.SettingName);
                                if (priorSetting != null)
                                {
                                    if (priorSetting.SettingValue != setting.SettingValue)
                                    {
                                        setting.SettingChanged = 1;
                                    }
                                }
                            }

                            var dbgList = suggestedChanges.Where(s => s.SettingChanged != 0).ToList();
                        }

                        // Clear the status of SettingsChanged in the config file.
                        foreach (PerformanceSetting setting in suggestedChanges)
                        {
                            setting.SettingChanged = 0;
                        }

                        jsonString = JsonConvert.SerializeObject(suggestedChanges);
                        outputFile.WriteLine(jsonString);
                    }
                }

                // This is also reached when nothing was written because the file already matched.
                // True therefore means the settings were saved or were already current.
                bSettingsSaved = true;;
            }
            catch (Exception ex)
            {
                Logger.Log("SaveandSendChanges: An error occurred: " + ex.Message);
            }

            return bSettingsSaved;
        }
        private static void SetOptimizations()
        {
            CheckAndSetMonitorRefreshRate();
        }
       
        /// <summary>
        /// Raises the display to its highest reported refresh rate when the current rate is lower.
        /// A highest rate of zero or less is treated as unknown and changes nothing. For example,
        /// current 60 and highest 144 sets 144.
        /// </summary>
        private static void CheckAndSetMonitorRefreshRate()
        {
            // Get the highest supported refresh rate
            int highestRefreshRate = ProcessUtils.GetHighestMonitorRefreshRate();

            if (highestRefreshRate > 0)
            {
                // Get the current refresh rate
                int currentRefreshRate = ProcessUtils.GetCurrentMonitorRefreshRate();
                if (currentRefreshRate < highestRefreshRate)
                {
                    Console.WriteLine($"Current refresh rate is {currentRefreshRate} Hz. Setting it to the highest available refresh rate ({highestRefreshRate} Hz)...");
                    ProcessUtils.SetMonitorRefreshRate(highestRefreshRate);
                    Console.WriteLine("Refresh rate set to the highest available.");
                }
                else
                {
                    Console.WriteLine($"Current refresh rate is already set to the highest available ({highestRefreshRate} Hz).");
                }
            }
            else
            {
                Console.WriteLine("Could not determine the highest refresh rate of the monitor.");
            }
        }
    }
}
