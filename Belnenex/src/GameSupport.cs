using System;
using System.Timers;

namespace Belnenex
{
    // Tracks data associated with supporting services that we may want to keep with the game if we know it is on the list
    // such as Android devices
    // We keep a list of running services and on demand we can query the data of interest here
    internal class GameSupport
    {
        static private System.Collections.Generic.List<string>? KnownGameSupportApps;

        public bool IsGameSupportApp(string processName, string friendlyName)
        {
            bool ret = false;

            try
            {
                if (KnownGameSupportApps == null)
                {
                    Logger.Log("GameSupport.IsGameSupportApp: KnownGameSupportApps is null", null);
                    return false;
                }

                // The process name is matched exactly after lowercasing. The friendly name is also
                // matched as a substring against each entry, so any friendly name that contains
                // "overwolf" counts.
                if (KnownGameSupportApps.Contains(processName.ToLower()))
                    ret = true;
                else if (friendlyName != null && friendlyName.Length > 0)
                {
                    string lower_friendlyname = friendlyName.ToLower();

                    if (KnownGameSupportApps.Contains(lower_friendlyname))
                        ret = true;

                    // Entries are lowercased here but not for the exact Contains checks above, so
                    // an entry with capitals only ever matches through this substring test.
                    foreach (var supportapp in KnownGameSupportApps)
                    {
                        if (lower_friendlyname.Contains(supportapp.ToLower()))
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log("GameSupport.IsGameSupportApp:Error: " + ex.Message, null); ;
            }
               
            return ret;                   
        }

        private string filename = "GameSupportApps.json";

            /// <summary>
            /// The list is static, so each new instance replaces it for every instance. If the file
            /// cannot be read, it falls back to a single entry.
            /// </summary>
            public GameSupport()
        {
            System.Collections.Generic.List<string> list;
            // when the list file is not available we default to Overwolf as a known game support app

            if (ReadList.GetList(filename, out list))
                KnownGameSupportApps = list;
            else
                KnownGameSupportApps = new System.Collections.Generic.List<string> { "overwolf" };
        }
    }
}
