using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Belnenex
{
    // Handles game session statistics
    static internal class GameSystemStats
    {
        static private string filename = "GameSystemStats.json";
        static private Guid sysGUID = NLGuid.GetSystemGuid();

        static public bool Write(string gamename, string jsonstring)
        {
            bool ret = false;

            try
            {
                var gameID = UIClient.GetGameID(gamename, gamename);

                if(gameID == null)
                {
                    Logger.Log("Write Game System Stats: Game ID not found", null);
                    return false;
                }

                // Each record is one line in a per-game file, so Read can rebuild a JSON array by
                // joining the lines.
                ret = JSONStringList.AppendList(ProcessUtils.GetFullyQualifiedFileName(gameID + "_" + filename, true), jsonstring + "\r\n");
            }
            catch (Exception ex)
            {
                Logger.Log("Write Game System Stats: " + ex.Message, null);
            }


            return ret;
        }

        static public string? Read(string gamename, int nlines)
        {
            try
            {
                var gameID = UIClient.GetGameID(gamename, gamename);

                if (gameID == null)
                {
                    Logger.Log("Read Game System Stats: Game ID not found", null);
                    return null;
                }

                // A missing file makes ReadAllLines throw, and a zero-line file makes the index
                // fail. Both are logged and give null.
                var allLines = AppFile.ReadAllLines(ProcessUtils.GetFullyQualifiedFileName(gameID + "_" + filename, true));

                if (string.IsNullOrEmpty(allLines[0]))
                {
                    return null!;
                }

                // Filter out empty entries (e.g., a trailing blank line).
                var entries = allLines
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .ToList();

                // Take up to the most recent lines.
                var recentEntries = entries
                    .Skip(Math.Max(0, entries.Count - nlines))
                    .ToList();

                // Wrap it as a single JSON array.
                return "[" + string.Join(",", recentEntries) + "]";
            }
            catch (Exception ex)
            {
                Logger.Log("Read Game System Stats: " + ex.Message, null);
            }
            return null;
        }

        static public System.Collections.Generic.List<string> GetSupportedGames()
        {
            return SpecificGameInfo.SupportedGames;
        }
        static public List<MatchSystemMetrics> ReadSystemMetrics(string gamename, int daysback = 90)
        {
            List<MatchSystemMetrics> metrics = new List<MatchSystemMetrics>();

            try
            {

                string gameID = UIClient.GetGameID(gamename, gamename);

                if (gameID == null)
                {
                    Logger.Log("Write Game System Stats: Game ID not found", null);
                    return metrics;
                }

                string? data = JSONStringList.ReadList(gameID + "_" + filename, 0);

                if (data == null)
                {
                    return metrics;
                }

                metrics = JsonConvert.DeserializeObject<List<MatchSystemMetrics>>(data);

                if (metrics == null)
                {
                    Logger.Log("Read Game System Stats: No system stats found", null);
                    return metrics;
                }

                // strip out any records that are older than daysback
                DateTime dt = DateTime.Now;
                DateTime cutoff = dt.AddDays(-daysback);
                metrics.RemoveAll(x => x.TimeStamp < cutoff);

                return metrics;

            }catch(Exception ex)
            {
                Logger.Log("Write Game System Stats: " + ex.Message, null);
            }

            return metrics;
        }

        static public bool SupportedGameDataExists()
        {
            // This will return true if there is any telemetry data associated with the supported games we have
            // Otherwise, the macro for telemetry data report will return "" so we know there is nothing recorded
            // Telemetry is sent when matches are sent, so no telemetry data is recorded unless a match is completed
            foreach (var gameID in SpecificGameInfo.SupportedGames)
            {
                if(!string.IsNullOrEmpty(SpecificGameInfo.GetMatchString(gameID, 10)))
                {
                    return true;
                }
            }

            return false;
        }

        static public string GetAllGameStats(string gamename)
        {
            // The system and match data are merged into result, which is returned to the caller.
            var system = Read(gamename, 10)!;

            if(system == null)
            {
                Logger.Log("GetAllGameStats: No system stats found", null);
            }

            Logger.Log("GetAllGameStats system string: " + system, null);

            string match = SpecificGameInfo.GetMatchString(gamename, 10);

            if (match == null)
            {
                // if this is the first match, we may not have any match data
                // So we return an empty JSON;
                // This will be filled in with deaults later in the code
                match = "";
            }
            Logger.Log("GetAllGameStats match string: " + match, null);


            // If DR stream is opened or a match closed after
            // match stream has sent text but before system stream has, we will pull partial data.
            // This is fine, as later lines will be updated with more data

            string result = JsonMerger.MergeLists(match ,system, "matchid", "timestamp", false)!; // merge without adding empty values

            return result;
        }

        static public string GetAvgMatchStatsString(string gamename)
        {
            return SpecificGameInfo.GetAvgMatchStats(gamename, 10);
        }


        // Sets up avgSystemMetrics with the game name and current time; always returns 0.
        static public int GetGameStatAverages(string gamename, int daysback, out MatchSystemMetrics avgSystemMetrics)
        {
            int metricsCount = 0;

            avgSystemMetrics = new MatchSystemMetrics();

            try
            {
                avgSystemMetrics.Name = gamename;
                avgSystemMetrics.TimeStamp = DateTime.Now;


                return metricsCount;

            }
            catch (Exception ex)
            {
                Logger.Log("GetGameStatAverages Error: " + ex.Message, null);
            }

            return metricsCount;
        }


        static public bool SendMatchSystemInfo(AppInfoExtended? appinfo, int memoryinstalled)
        {
            bool ret = false;
            try
            {
                // The cloud send runs on the same serialized text that was written locally. The
                // return value is always false, whatever happens.
                appinfo!.GetMatchSystemMetrics(memoryinstalled, out MatchSystemMetrics ssd);

                string data = JsonConvert.SerializeObject(ssd);

                // Append this system data to the [gameID]_GameSystemStats.json file so we can use it later
                Write(appinfo.FriendlyName, data);

                // send this to the cloud as game data
                SendMatchSystemInfo(data);

            }
            catch (Exception ex)
            {
                Logger.Log("SendMatchSystemInfo Error: " + ex.Message, null);
            }

            return ret;
        }

        // JSON string
        static public bool SendMatchSystemInfo(string data)
        {
            var datatype = "MatchSystemInfo";
            try
            {
                Logger.Log("SendMatchSystemInfo: " + data, null);

                // Parsing as UIEventData only checks that the text is a JSON object. The GUID and
                // TimeStamp set on it are not sent, because the raw data string goes out instead.
                var ui = JsonConvert.DeserializeObject<UIEventData>(data);

                if (ui != null)
                {
                    ui.GUID = sysGUID.ToString("N");
                    ui.TimeStamp = DateTime.Now;

                    var (success, result) = CloudServer.SendGenericRequest(sysGUID.ToString("N"), datatype, data, false);
                }

            }
            catch (Exception ex)
            {
                Logger.Log("SendUIEvent Error: " + ex.Message, null);
            }

            // Returns true even when parsing or sending fails, and the send result is ignored.
            return true;

        }
    }
}
