/*
 * Reads driver profile settings through NVIDIAConfig.dll and keeps the latest copy of each as a
 * text file in the current directory. The constructor asks WMI for a video controller whose name
 * contains NVIDIA; if one is found, it fetches and saves the base configuration at once.
 * GetNvidiaSettings with an application name fetches that program's profile instead.
 * SaveNVidiaConfig writes a file only when the text differs from what is on disk. For application
 * profiles it then sends the text to CloudServer on a background task, using the GUID given to the
 * constructor.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Belnenex
{
    class NVIDIASettings
    {
        bool bNvidiaInstalled;
        string guid;

        /// <summary>
        /// Both exports fill the caller's buffer with text, and callers treat the result as success
        /// only when it is greater than zero. The size passed in is the StringBuilder's capacity.
        /// </summary>
        [DllImport("NVIDIAConfig.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBaseConfig(StringBuilder buffer, int bufferSize);

        [DllImport("NVIDIAConfig.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEXEConfig([MarshalAs(UnmanagedType.LPWStr)] string appname, StringBuilder OutputBuffer, int buffsize);

        public NVIDIASettings(string GUID)
        {
            guid = GUID;
            bNvidiaInstalled = IsNvidiaInstalled();
            if (bNvidiaInstalled)
            {
                GetNvidiaSettings();
            }
        }

        public bool IsNvidiaInstalled()
        {
            bool bNvidia = false;
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
            {
                foreach (var target in searcher.Get())
                {
                    // Every controller is checked, so a match on any adapter counts. The Contains
                    // test is case-sensitive.
                    string deviceName = target["Name"] as string;
                    if (!string.IsNullOrEmpty(deviceName) && deviceName.Contains("NVIDIA"))
                    {
                        Logger.Log("NVIDIA Found");
                        bNvidia = true;
                    }
                }
            }

            return bNvidia;
        }

        public bool GetNvidiaSettings(string appname = null)
        {
            // Relies on bNvidiaInstalled, which the constructor sets before its own call.
            if (!bNvidiaInstalled)
                return false;

            try
            {
                if (appname == null)
                {
                    // A 100000-character buffer sets the limit on how much text the DLL can
                    // return.
                    StringBuilder sbOutputBuffer = new StringBuilder(100000);
                    Logger.Log("Getting Base Config");
                    var retval = GetBaseConfig(sbOutputBuffer, sbOutputBuffer.Capacity);
                    Logger.Log("Base Config: " + retval);
                    if (retval > 0)
                    {
                        string sConfig = sbOutputBuffer.ToString();

                        Logger.Log("Saving Config ");
                        SaveNVidiaConfig(null, sConfig);
                        Logger.Log("Config saved ");

                        return true;
                    }
                }
                else
                {
                    StringBuilder sbOutputBuffer = new StringBuilder(100000);
                    // The name is lower-cased and given an .exe suffix, so "Game" is queried as
                    // "game.exe". The saved file keeps the caller's casing, as "Game.txt".
                    int result = GetEXEConfig(appname.ToLower() + ".exe", sbOutputBuffer, sbOutputBuffer.Capacity);
                    if (result > 0)
                    {
                        string sConfig = sbOutputBuffer.ToString();
                        SaveNVidiaConfig(appname, sConfig);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetNvidiaSettings: " + ex.Message);
            }

            return false;
        }

        bool SaveNVidiaConfig(string appname, string config)
        {
            bool bConfigSaved = false;

            try
            {
                // Files go to the process working directory, so their location depends on where
                // the process was started.
                var configDirectory = System.IO.Directory.GetCurrentDirectory();
                if (configDirectory == null)
                {
                    return bConfigSaved;
                }

                string fullpath;
                if (appname == null)
                {
                    fullpath = configDirectory + "\\NvidiaBaseConfig.txt";
                }
                else
                {
                    fullpath = configDirectory + "\\" + appname + ".txt";
                }

                if (File.Exists(fullpath))
                {
                    string existingConfig = AppFile.ReadAllText(fullpath);

                    // Identical text returns false and skips both the write and the upload.
                    if (existingConfig == config)
                    {
                        return bConfigSaved;
                    }

                    File.Delete(fullpath);
                }

                // Write the new config file.
                AppFile.WriteAllText(fullpath, config);
                Logger.Log(fullpath + " saved");
                bConfigSaved = true;
                if (appname != null)
                {
                    // The upload is not awaited and its outcome is only logged. The base
                    // configuration, saved with a null appname, is never uploaded.
                    _ = Task.Run(() => { SendConfigToCloud(appname, config); });
                    Logger.Log("SendConfigToCloud initiated.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("SaveConfig: " + ex.Message);
            }

            return bConfigSaved;
        }

        public void SendConfigToCloud(string appname, string config)
        {
            string code = "NVIDIAConfig";
            try
            {
                // Without a GUID nothing is sent.
                if (guid == null)
                {
                    return;
                }
                _ = CloudServer.SendGenericRequest(guid, code, config, false);
            }
            catch (Exception ex)
            {
                Logger.Log("SendGenericRequest Error: " + ex.Message);
            }
        }
    }
}
