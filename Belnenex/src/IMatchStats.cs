/*
 * Holds one match's performance figures and the helpers that store lists of them in a per-game
 * "<gameID>matches.json" file, read them back by age or recency, average them, and send the
 * current record out. Every read, write or delete of a match file runs inside the lock that
 * CodeLocks.GetFileLock returns for that path, so callers touching the same file take turns.
 * Before sending, the record is turned into JSON and cut down to the field names listed in the
 * game's ".dict" file and the "Standard" dictionary, plus TimeStamp, bMatchActive and matchid.
 * Averages are built in two steps: AccumulateBaseFrom sums the figures, then FinalizeBaseAverages
 * divides them by the count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Belnenex
{

    /// <summary>
    /// This can be extended with additional information by the game stats
    /// </summary>
    public class IMatchStats
    {
        /// <summary>
        /// Age filtering and sort order in ReadAllMatches and ReadMatches both use this value.
        /// </summary>
        public DateTime   TimeStamp { get; set; }
        public bool       bMatchActive { get; set; } = false;
        public string     matchid { get; set; } = null;

        public float CurrentCPU { get; set; }      = 0;
        public float AverageCPU { get; set; }      = 0;
        public float CurrentFPS { get; set; }      = 0;
        public float AverageFPS { get; set; } = 0;
        public float CurrentLatency { get; set; } = 0;
        public float AverageLatency { get; set; } = 0;
        public float CurrentGPU { get; set; }     = 0;
        public float AverageGPU { get; set; }     = 0;
        public float CurrenMemoryUsed { get; set; } = 0;
        public float AverageMemoryUsed { get; set; } = 0;
        public float CurrentSignalStrength { get; set; } = 0;
        public float AverageSignalStrength { get; set; } = 0;
        public string GPUName { get; set; } = null;
        public bool OnBatteryPower { get; set; } = false;

        /// <summary>
        /// Keys are compared without regard to case. Any exception is logged, and the set gathered
        /// so far is returned. If neither dictionary yields fields, SendMatchToCloud sends only the
        /// three keys it always adds.
        /// </summary>
        private static HashSet<string> GetAllowedStatFields(string gameID)
        {
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                MergeAllowedFieldsFromDictionaryJson(allowed, GetStatsDictionary(gameID));
                MergeAllowedFieldsFromDictionaryJson(allowed, GetStatsDictionary("Standard"));
            }
            catch (Exception ex)
            {
                Logger.Log("GetAllowedStatFields failed for " + gameID + ": " + ex.Message, null);
            }
            return allowed;
        }

        /// <summary>
        /// Merges allowed field names from a .dict JSON body.
        /// Handles both:
        /// - { "gameName": "...", "fields": [ { "field", "label", "ignoreItem" }, ... ] }
        /// - Legacy map: { "CPUTemp": { "ignoreItem": false, ... }, ... }
        /// </summary>
        private static void MergeAllowedFieldsFromDictionaryJson(HashSet<string> allowed, string json)
        {
            // GetStatsDictionary returns null for a missing file and "" after an error, and both
            // end up here as nothing to merge.
            if (allowed == null || string.IsNullOrWhiteSpace(json))
                return;

            // An object with a "fields" array uses the array form and returns. The map form below
            // is tried only when that array is absent.
            var fieldsArray = JsonConvert.DeserializeObject<JObject>(json)?["fields"] as JArray;
            if (fieldsArray != null)
            {
                foreach (var el in fieldsArray.OfType<JObject>())
                {
                    var ignSub = el["ignoreItem"];
                    // An entry with no ignoreItem counts as allowed. Only an explicit true skips
                    // it.
                    if (ignSub != null && ignSub.Value<bool>())
                        continue;

                    var fn = el["field"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(fn))
                        allowed.Add(fn);
                }
                return;
            }
            // In the map form each top-level key is a field name. A key whose value is null or has
            // no ignoreItem is allowed.
            var map = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(json);
            if (map != null)
            {
                foreach (var kv in map)
                {
                    if (kv.Value?["ignoreItem"]?.Value<bool>() == true)
                        continue;
                    allowed.Add(kv.Key);
                }
            }
        }

        /// <summary>
        /// Returns the matches from the last DaysBack days, oldest first. A missing file or JSON
        /// null gives an empty list. If an exception is caught, the method returns whatever the
        /// list held at that point, unfiltered or unsorted.
        /// </summary>
        public List<T> ReadAllMatches<T>(string gameID, int DaysBack = 90) where T : IMatchStats
        {
            var filename = gameID + "matches.json";
            List<T> matches = new List<T>();

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);
                if (File.Exists(fullPath))
                {
                    lock (CodeLocks.GetFileLock(fullPath))
                    {
                        matches = JsonConvert.DeserializeObject<List<T>>(AppFile.ReadAllText(fullPath));
                    }
                }

                // dt is taken once, so every record is compared against the same cutoff. For
                // example, with DaysBack 90 the cutoff is exactly 90 days before this moment.
                DateTime dt = DateTime.Now;

                if (matches == null)
                {
                    Logger.Log("No matches found for gameID: " + gameID, null);
                    return new List<T>();
                }

                matches.RemoveAll(a => a.TimeStamp < dt.AddDays(-DaysBack));

                matches = matches.OrderBy(a => a.TimeStamp).ToList();
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading match stats: " + ex.Message, null);
            }


            // We want to read this in oldest -> newest order

            return matches;
        }

        /// <summary>
        /// Returns the final element in file order, not the newest by TimeStamp. It returns null
        /// for a missing file, an empty array or an error.
        /// </summary>
        public string ReadLastMatch(string gameID)
        {
            var filename = gameID + "matches.json";
            string lastmatch = null;

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                if (File.Exists(fullPath))
                {
                    lock (CodeLocks.GetFileLock(fullPath))
                    {
                        // Returns the last entry of the stored JSON array as JSON text.
                        // An empty file or an empty array returns null.
                        lastmatch = JsonConvert.DeserializeObject<JArray>(AppFile.ReadAllText(fullPath))?.Last?.ToString(Formatting.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading match stats: " + ex.Message, null);
            }

            return lastmatch;
        }


        // Read the last numMatches matches from the file the filename is assumed to contain the postfix matches.json and gameid will be the prefix
        public string ReadMatches<T>(string gameID, int numMatches) where T : IMatchStats
        {
            var filename = gameID + "matches.json";
            List<T> matches = new List<T>();
            string matchesString = null;

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                // Unlike ReadAllMatches, this uses a fixed 90-day window. It returns null, not an
                // empty list, when the file is missing or no match falls within the window.
                if (File.Exists(fullPath))
                {
                    lock (CodeLocks.GetFileLock(fullPath))
                    {
                        matches = JsonConvert.DeserializeObject<List<T>>(AppFile.ReadAllText(fullPath));

                        if (matches == null)
                        {
                            Logger.Log("No matches found for gameID: " + gameID, null);
                            // Returning from inside the lock block still releases the lock.
                            return null;
                        }

                        // strip out matches older than 90 days
                        DateTime dt = DateTime.Now;
                        matches.RemoveAll(a => a.TimeStamp < dt.AddDays(-90));

                        if (matches.Count == 0)
                        {
                            Logger.Log("No matches found for gameID: " + gameID, null);
                            return null;
                        }
                    }
                }
                else
                {
                    return null;
                }

                // We want to read this in newest -> oldest order
                matches = matches.OrderByDescending(a => a.TimeStamp).ToList();

                // For example, 15 recent matches with numMatches 10 sort newest first, and
                // RemoveRange(10, 5) drops the 5 oldest. A negative numMatches makes RemoveRange
                // throw, and the catch returns null.
                if (matches.Count > numMatches)
                {
                    matches.RemoveRange(numMatches, matches.Count - numMatches);
                }

                matchesString = JsonConvert.SerializeObject(matches);
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading match stats: " + ex.Message, null);
            }

            return matchesString;
        }

        /// <summary>
        /// Only the six Average* figures are summed. Current* values, GPUName and OnBatteryPower
        /// are left as they are. Call this on a freshly built instance, whose figures start at
        /// zero, once per match, and then call FinalizeBaseAverages.
        /// </summary>
        public void AccumulateBaseFrom(IMatchStats match)
        {
            AverageCPU += match.AverageCPU;
            AverageFPS += match.AverageFPS;
            AverageLatency += match.AverageLatency;
            AverageGPU += match.AverageGPU;
            AverageMemoryUsed += match.AverageMemoryUsed;
            AverageSignalStrength += match.AverageSignalStrength;
        }

        /// <summary>
        /// For example, AverageFPS values of 60, 90 and 120 sum to 270, and dividing by 3 gives 90.
        /// A zero or negative count leaves the sums as they are, which avoids dividing by zero.
        /// </summary>
        public void FinalizeBaseAverages(int totalMatches)
        {
            if (totalMatches <= 0) return;
            AverageCPU /= totalMatches;
            AverageFPS /= totalMatches;
            AverageLatency /= totalMatches;
            AverageGPU /= totalMatches;
            AverageMemoryUsed /= totalMatches;
            AverageSignalStrength /= totalMatches;
        }

        /// <summary>
        /// Checks for "&lt;gameID&gt;.json", a different file from the "&lt;gameID&gt;matches.json"
        /// the readers use. An error is logged and counted as false.
        /// </summary>
        public static bool NewGameData(string gameID)
        {
            var filename = gameID + ".json";

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                if (File.Exists(fullPath))
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                Logger.Log("Error checking file existence: " + ex.Message, null);
            }

            return false;
        }

        /// <summary>
        /// Looks up "&lt;gameID&gt;.dict" with false as the second argument, where match files pass
        /// true. It returns the text, null when the file is missing, or "" when an exception is
        /// caught.
        /// </summary>
        public static string GetStatsDictionary(string gameID)
        {
            var filename = gameID + ".dict";
            string dict = "";

            Logger.Log("GetStatsDictionary called for gameID: " + gameID, null);

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, false);

                if (File.Exists(fullPath))
                    dict = AppFile.ReadAllText(fullPath);
                else
                {
                    Logger.Log("GetStatsDictionary: File " + fullPath + " does not exist.", null);

                    return null; // Indicate that the file does not exist
                }
                    
            }
            catch (Exception ex)
            {
                Logger.Log("Error checking file existence: " + ex.Message, null);
            }

            return dict;
        }

        public bool WriteAllMatches<T>(List<T> matches, string gameID) where T : IMatchStats
        {
            var filename = gameID + "matches.json";
            bool bSaved = false;

            try
            {
                string fullPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                // An empty list deletes the file instead of writing "[]", so later reads see no
                // file and return their empty results.
                if (matches.Count == 0)
                {
                    lock (CodeLocks.GetFileLock(fullPath))
                    {
                        File.Delete(fullPath);
                    }

                    return true;
                }

                string sMatch = JsonConvert.SerializeObject(matches);

                lock (CodeLocks.GetFileLock(fullPath))
                {
                    // The lock covers only the write. Serialization happens before it, so the lock
                    // is held briefly.
                    EncryptedFile.WriteAllText(fullPath, sMatch);
                }

                bSaved = true;

            }
            catch (Exception ex)
            {
                Logger.Log("Error writing match stats: " + ex.Message, null);
            }

            return bSaved;
        }

        /// <summary>
        /// The UI is always told first, and the call blocks until that send finishes. The cloud
        /// step runs only under the Open privacy policy. Otherwise the method returns false even
        /// though the UI was notified.
        /// </summary>
        public bool SendMatchToCloud<T>(string gameID) where T : IMatchStats
        {
            bool bSent = false;

            // first we will send to the UI
            UIClient.SendCommandToClientAsync("matchcomplete", gameID, true).Wait();

            // if we aren't in the open policy mode, we don't send to the cloud
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
                return bSent;

            try
            {
                IMatchStats match = this;

                GameData gameData = new GameData();

                gameData.TimeStamp = TimeStamp;
                gameData.GameID = gameID;
                gameData.RecordType = "MatchData";

                var allowedKeys = GetAllowedStatFields(gameID);
                allowedKeys.Add("TimeStamp");
                allowedKeys.Add("bMatchActive");
                allowedKeys.Add("matchid");

                // JObject.FromObject serializes the runtime type, so properties of a derived class
                // are included here. They survive the filter only if a dictionary lists them.
                var statsObj = JObject.FromObject(match);
                var filteredStats = new JObject();
                foreach (var prop in statsObj.Properties())
                {
                    if (allowedKeys.Contains(prop.Name))
                        filteredStats[prop.Name] = prop.Value;
                }
                gameData.JSONString = filteredStats.ToString(Formatting.None);

                var data = JsonConvert.SerializeObject(gameData);

                // bSent becomes true once this call returns without throwing. The result of the
                // request itself is not inspected.
                SollaRioMain.ProcessRequest("matchdata", data, false); // sent unencrypted since we are using an encode method to submit it
                bSent = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Error sending match data: " + ex.Message, null);
            }

            return bSent;
        }
    }
}
