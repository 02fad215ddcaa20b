/*
 * Keeps a per-match history of PUBG player stats, builds it from stored game events, and turns it
 * into display rows and cloud uploads. GetGameStats is the core. It loads the saved matches and
 * the raw events, replays the events in order to open, update and close matches, then writes the
 * list back. GetMatchData and GetAllMatches both call GetGameStats first and then build table rows
 * from the result. GetMatchAverages supplies the averages column and the cloud average. The static
 * fields keep the last seen player name, team count and mode across calls, so a match started
 * later still gets these values.
 */
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    /// <summary>
    /// Game-specific handler for PUBG. The base class supplies gamename, gameid, rowstringlist, the
    /// stored event and match helpers, and the active-match flag.
    /// </summary>
    internal class PUBGStats : SpecificGameInfo
    {
        public List<PUBGMatchStats> matchStats;
        /// <summary>
        /// Comparison stats loaded once in the constructor from GetCompData. It stays null when no
        /// data exists or loading fails, and the tables then show a blank in the comparison column.
        /// </summary>
        private PUBGMatchStats? CompMatchStats;
        /// <summary>
        /// Static, so all instances share it. It is set in the constructor to the game name plus
        /// ".log" and passed to Logger.Log to route PUBG messages.
        /// </summary>
        static String? gamelogfile = null;
        /// <summary>
        /// Last parsed total team count from a rank/total_teams event, or -1 when parsing failed.
        /// It is copied into each match opened by a pseudo_match_id event.
        /// </summary>
        static float TotalTeams = 0;

        /// <summary>
        /// Last player name seen in a me/name event. It persists between GetGameStats calls so
        /// newly opened matches get a name, and roster entries are only matched once a name is set.
        /// </summary>
        static string PlayerName = "";
        /// <summary>
        /// Last mode seen in a match/mode event. It is copied into matches opened by a
        /// pseudo_match_id event.
        /// </summary>
        static string Mode = "";



        /// <summary>
        /// Registers the handler with the base under the name "PUBG" and the given id. It then
        /// loads the comparison stats, and any exception is logged rather than thrown.
        /// </summary>
        public PUBGStats() : base("PUBG", "10906")
        {
            try
            {
                gamelogfile = gamename + ".log";

                GameData? gd = GetCompData(gameid);
                if (gd != null)
                {
                    // If the stored JSON does not parse to an object, CompMatchStats can still be
                    // null here.
                    CompMatchStats = Newtonsoft.Json.JsonConvert.DeserializeObject<PUBGMatchStats?>(gd.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"{gamename} stats Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true for any match that is not a PUBGMatchStats. Otherwise a match is bad only
        /// when kills, assists and damage are all zero and rank is 0 or -1. For example, 0 kills, 0
        /// assists, 0 damage and rank 12 is kept, but the same with rank -1 is bad.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            {
                if (match is not PUBGMatchStats match1)
                    return true;

                // If no meaningful activity recorded, consider it bad
                return (match1.kills == 0 && match1.assists == 0 && match1.damage == 0 && (match1.rank == 0 || match1.rank == -1));
            }
        }

        /// <summary>
        /// GetMatches(int n) returns a JSON string of the last n matches for the game, sorted by most recent first
        /// </summary>
        public override string? GetMatches(int n)
        {
            // A fresh instance is created only to reach the generic ReadMatches helper, which does
            // the reading.
            PUBGMatchStats PUBGMatches = new();

            string matches = PUBGMatches.ReadMatches<PUBGMatchStats>(gameid, n);
            return matches;
        }

        /// <summary>
        /// Returns how many matches were averaged: 0 for a null or empty list, -1 after an
        /// exception. Field sums are divided by that count. Kills of 3, 5 and 10 give 18 / 3 = 6.
        /// The wins output counts won matches among those averaged. total_teams and team are not
        /// accumulated, so they keep their defaults in avgStats.
        /// </summary>
        public int GetMatchAverages(List<PUBGMatchStats> Matches, out PUBGMatchStats avgStats, out int wins)
        {
            int matchCount = 0;
            wins = 0;
            avgStats = new();

            try
            {
                if (Matches == null || Matches.Count == 0)
                    return 0;

                foreach (var match in Matches)
                {
                    // Active matches and matches older than 90 days before the current time are
                    // skipped entirely. They add neither to the sums, the wins nor matchCount.
                    if (match.bMatchActive)
                        continue;

                    // Default lookback is 90 days
                    if (match.TimeStamp < DateTime.Now.AddDays(-90))
                        continue;

                    if (match.bwin)
                        wins++;

                    // Only matches that pass both filters are counted, so matchCount can be
                    // smaller than Matches.Count.
                    matchCount++;

                    // Base (time played, etc.)
                    avgStats.AccumulateBaseFrom(match);

                    // PUBG-specific
                    avgStats.kills += match.kills;
                    avgStats.assists += match.assists;
                    avgStats.damage += match.damage;
                    avgStats.headshots += match.headshots;
                    avgStats.max_kill_distance += match.max_kill_distance;
                    avgStats.rank += match.rank;
                }

                // Guards the division. When every match was filtered out, avgStats stays all zero
                // and 0 is returned.
                if (matchCount > 0)
                {
                    avgStats.FinalizeBaseAverages(matchCount);

                    // Each sum becomes a plain mean. Rank is averaged as a place number, so a
                    // lower average means better placing.
                    avgStats.kills /= matchCount;
                    avgStats.assists /= matchCount;
                    avgStats.damage /= matchCount;
                    avgStats.headshots /= matchCount;
                    avgStats.max_kill_distance /= matchCount;
                    avgStats.rank /= matchCount; // leave as-is; you can decide to invert at UI if desired
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"{gamename} stats Error: " + ex.Message);
                // avgStats is reset so callers never see half-summed values after a failure.
                avgStats = new();
                return -1;
            }

            return matchCount;
        }

        /// <summary>
        /// GetMatchAvgs(int MaxMatches) returns a JSON string of the average stats for the game, if the number of matches is greater than MaxMatches.  This is used to cache the average stats for the game on the cloud server.
        /// </summary>
        public override string? GetMatchAvgs(int MaxMatches)
        {
            // Reads up to 90 days of stored matches. A null result is treated as an empty list.
            PUBGMatchStats match = new();
            List<PUBGMatchStats> matches = match.ReadAllMatches(gameid, 90);

            int nummatches = 0;
            if (matches == null)
                matches = new List<PUBGMatchStats>();

            {
                // Returns null unless the number of matches averaged is strictly greater than
                // MaxMatches. With MaxMatches 5, five qualifying matches give null and six give
                // the JSON of avgmatch. A -1 error result also gives null. The third output
                // receives the win count, not a match count.
                if (GetMatchAverages(matches, out PUBGMatchStats avgmatch, out nummatches) <= MaxMatches)
                    return null;
                else
                {
                    string JSONStr = Newtonsoft.Json.JsonConvert.SerializeObject(avgmatch);
                    return JSONStr;
                }
            }
        }

        /// <summary>
        /// Builds the summary table. Row 0 holds the titles. Rows 1 to 8 each hold a label, the
        /// value from the most recent match, the average, that value's position among all matches,
        /// and the comparison value. Slot 9 of the array is left null.
        /// </summary>
        public override List<string>[]? GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<PUBGMatchStats>? PUBGMatches = new();

            rowstringlist = new List<string>[10];

            // Refreshes and saves the match list from the stored events before anything is shown.
            // GetGameStats also sends any newly ended match to the cloud.
            int nmatches = GetGameStats(out PUBGMatches);
            rowstringlist[0] = SetTitles();//adds titles and background color to row zero

            //Clear the active match if its not active now because the game is not running.
            //This is a hack because sometimes when the game is run the match ends and a new match is not started.
            if (PUBGMatches != null && (IsGameActive(gamename, appinfoextendedlist) == false) && PUBGMatches.Count > 0)
            {
                // The message is logged whenever the game is not running and matches exist, even
                // when the last match was not active and nothing gets removed.
                Logger.Log($"GetAllMatches: {gamename} is not active. Deleting Active match", gamelogfile);
                if (PUBGMatches[PUBGMatches.Count - 1].bMatchActive == true)
                    PUBGMatches.RemoveAt(PUBGMatches.Count - 1);
            }

            // With no matches, only row 1 is filled, with "No Matches Found" in the averages
            // column.
            if (PUBGMatches == null || PUBGMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" "); //match name
                rowstringlist[1].Add(" "); //last match
                rowstringlist[1].Add("No Matches Found"); //avg 
                rowstringlist[1].Add(" "); //rank
                rowstringlist[1].Add(" "); //comp
                return rowstringlist;
            }


            int itemp = 0;
            PUBGMatchStats? CurrentAvg = new();
            // The last list entry is taken as the latest match before the sorts below reorder the
            // list. Its values are therefore captured first and compared by value.
            PUBGMatchStats lastGame = PUBGMatches[PUBGMatches.Count - 1];
            // The base is told whether the latest match is still active, along with its id. This
            // precedes the check of bMatchActive further down.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);

            // CurrentAvg covers only finished matches from the last 90 days. The "of N" totals
            // below count every match in the list.
            GetMatchAverages(PUBGMatches, out CurrentAvg, out itemp);

            // Each position is one plus the index of the first match with an equal value after a
            // descending sort, so ties share the best position. For kills 7, 3, 7, 2 with a latest
            // of 3, the sorted order is 7, 7, 3, 2 and the result is "3 of 4".
            PUBGMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            int rankkill = PUBGMatches.FindIndex(a => a.kills == lastGame.kills) + 1;

            PUBGMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int rankassist = PUBGMatches.FindIndex(a => a.assists == lastGame.assists) + 1;

            PUBGMatches.Sort((x, y) => y.damage.CompareTo(x.damage));
            int rankdamage = PUBGMatches.FindIndex(a => a.damage == lastGame.damage) + 1;

            // Rank sorts ascending, unlike the other stats, because a lower place is better. A
            // rank of 1 therefore gets position 1.
            PUBGMatches.Sort((x, y) => x.rank.CompareTo(y.rank));
            int rankrankated = PUBGMatches.FindIndex(a => a.rank == lastGame.rank) + 1;

            PUBGMatches.Sort((x, y) => y.headshots.CompareTo(x.headshots));
            int rankheadshots = PUBGMatches.FindIndex(a => a.headshots == lastGame.headshots) + 1;

            PUBGMatches.Sort((x, y) => y.max_kill_distance.CompareTo(x.max_kill_distance));
            int rankmaxkill = PUBGMatches.FindIndex(a => a.max_kill_distance == lastGame.max_kill_distance) + 1;

            // Relabels the second title cell when the base reports the latest match as in
            // progress.
            if (bMatchActive)
                rowstringlist[0][1] = "Current Match";

            for (int i = 1; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 1: //Kills
                        rowstringlist[i].Add("Kills");
                        rowstringlist[i].Add(lastGame.kills.ToString("F0"));
                        rowstringlist[i].Add(CurrentAvg.kills.ToString("F1"));
                        rowstringlist[i].Add($"{rankkill} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.kills.ToString("F1") : " ");
                        break;

                    case 2:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(lastGame.assists.ToString("F0"));
                        rowstringlist[i].Add(CurrentAvg.assists.ToString("F1"));
                        rowstringlist[i].Add($"{rankassist} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.assists.ToString("F1") : " ");
                        break;

                    case 3: //Damage
                        rowstringlist[i].Add("Damage");
                        rowstringlist[i].Add(lastGame.damage.ToString("F0"));
                        rowstringlist[i].Add(CurrentAvg.damage.ToString("F1"));
                        rowstringlist[i].Add($"{rankdamage} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.damage.ToString("F1") : " ");
                        break;

                    case 4: //headshots
                        rowstringlist[i].Add("Head Shots");
                        rowstringlist[i].Add(lastGame.headshots.ToString("F0"));
                        rowstringlist[i].Add(CurrentAvg.headshots.ToString("F1"));
                        rowstringlist[i].Add($"{rankheadshots} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.headshots.ToString("F1") : " ");
                        break;

                    case 5: //distance
                        rowstringlist[i].Add("Longest Kill");
                        rowstringlist[i].Add(lastGame.max_kill_distance.ToString("F0"));
                        rowstringlist[i].Add(CurrentAvg.max_kill_distance.ToString("F1"));
                        rowstringlist[i].Add($"{rankmaxkill} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.max_kill_distance.ToString("F1") : " ");
                        break;

                    case 6: //Rank
                        rowstringlist[i].Add("Rank");
                        // A rank of zero or below is shown as blank in the latest-match column.
                        // The average and position still include it.
                        rowstringlist[i].Add(lastGame.rank > 0 ? lastGame.rank.ToString("F0") : " ");
                        rowstringlist[i].Add(CurrentAvg.rank.ToString("F1"));
                        rowstringlist[i].Add($"{rankrankated} of {PUBGMatches.Count}");
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.rank.ToString("F1") : " ");
                        break;

                    case 7:
                        // The name and match type rows have only a latest-match value. The other
                        // columns are blank.
                        rowstringlist[i].Add("Name");
                        rowstringlist[i].Add(lastGame.name ?? " "); //Last match
                        rowstringlist[i].Add(" "); //Avg
                        rowstringlist[i].Add(" "); //rank
                        rowstringlist[i].Add(" "); //comp
                        break;

                    case 8:
                        rowstringlist[i].Add("Match Type");
                        rowstringlist[i].Add(lastGame.mode ?? " "); //Last match
                        rowstringlist[i].Add(" "); //Avg
                        rowstringlist[i].Add(" "); //rank
                        rowstringlist[i].Add(" "); //comp
                        break;


                    default:
                        break;
                }//

            }

            return rowstringlist;
        }

        /// <summary>
        /// Builds a table with one column per match, newest first. Row 0 holds the formatted
        /// timestamps, row 1 is an empty list, and rows 2 to 8 hold one stat each. As in
        /// GetMatchData, matches are refreshed first and the trailing active match is dropped while
        /// the game is not running.
        /// </summary>
        public override List<string>[]? GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<PUBGMatchStats>? PUBGMatches = new();

            rowstringlist = new List<string>[10];

            int nmatches = GetGameStats(out PUBGMatches);

            //Clear the active match if its not active now because the game is not running.
            //This is a hack because sometimes when the game is run the match ends and a new match is not started.
            if (PUBGMatches != null && (IsGameActive(gamename, appinfoextendedlist) == false) && PUBGMatches.Count > 0)
            {
                Logger.Log($"GetAllMatches: {gamename} is not active. Deleting Active match", gamelogfile);
                if (PUBGMatches[PUBGMatches.Count - 1].bMatchActive == true)
                    PUBGMatches.RemoveAt(PUBGMatches.Count - 1);
            }


            if (PUBGMatches == null || PUBGMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" "); //match name
                rowstringlist[1].Add(" "); //last match
                rowstringlist[1].Add("No Matches Found"); //avg 
                rowstringlist[1].Add(" "); //rank
                rowstringlist[1].Add(" "); //comp
                return rowstringlist;
            }

            // Sorting by timestamp, newest first, sets the column order shared by every row below.
            PUBGMatches = PUBGMatches.OrderByDescending(a => a.TimeStamp).ToList();

            // Case 1 falls to default, so row 1 is created but left empty.
            for (int i = 0; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" "); //Match Names
                        // Column m of each row holds match m - 1, after the leading label or blank
                        // cell.
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].TimeStamp.ToString(matchDateTime));
                        break;


                    case 2: //Kills
                        rowstringlist[i].Add("Kills");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].kills.ToString("F0"));
                        break;

                    case 3:
                        rowstringlist[i].Add("Assists");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].assists.ToString("F0"));
                        break;

                    case 4: //Damage
                        rowstringlist[i].Add("Damage");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].damage.ToString("F0"));
                        break;

                    case 5: //headshots
                        rowstringlist[i].Add("Head Shots");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].headshots.ToString("F0"));
                        break;

                    case 6: //distance
                        rowstringlist[i].Add("Longest Kill");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].max_kill_distance.ToString("F0"));
                        break;

                    case 7: //Rank
                        rowstringlist[i].Add("Rank");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].rank.ToString("F0"));
                        break;

                    case 8:
                        rowstringlist[i].Add("Match Type");
                        for (int m = 1; m <= PUBGMatches.Count; m++)
                            rowstringlist[i].Add(PUBGMatches[m - 1].mode ?? " ");
                        break;


                    default:
                        break;
                }//

            }

            return rowstringlist;
        }
        /// <summary>
        /// When IMatchStats reports new game data for this id, it looks up the registered handler
        /// by name and runs GetGameStats on it. It then returns true whatever GetGameStats returns.
        /// The upload itself is the side effect of GetGameStats sending each match it closes.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid) == true)
            {
                List<PUBGMatchStats>? PUBGMatches = null;

                PUBGStats? sh = SpecificGameInfo.GetGameStatsHandler(this.gamename) as PUBGStats;
                if (sh == null)
                {
                    Logger.Log($"SendNewStatsToCloud: Error getting {gamename} stats handler");
                    return false;
                }
                // The resulting list is discarded. Only the saving and cloud sends inside
                // GetGameStats matter here.
                sh.GetGameStats(out PUBGMatches);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replays every stored event for this game over the saved match list and saves the result.
        /// A stored match that was still active is taken out and carried on as the current match.
        /// Matches close on a "dead" kill event or a lobby phase, and each closed match is
        /// appended, uploaded and announced. Returns the count of matches tracked, or -1 with a
        /// null list after an exception.
        /// </summary>
        public int GetGameStats(out List<PUBGMatchStats>? PUBGMatches)
        {

            int nummatches = 0;
            int cnt = 0;
            try
            {
                PUBGMatchStats PUBGMatchStats = new();

                PUBGMatches = PUBGMatchStats.ReadAllMatches(gameid, 90);
                // The events are processed in list order, and each event's JSON carries a feature,
                // a key and a value.
                List<GameData> gamedatalist = ReadGameData(gameid);

                if (PUBGMatches != null)
                {
                    // nummatches starts at the stored count and grows with each event that changes
                    // match state. It only decides whether the list is written back, so any such
                    // event triggers a save.
                    nummatches = PUBGMatches.Count();
                }
                else
                {
                    PUBGMatches = new();
                }

                bool bStatsMatchActive = false;

                int count = 0;

                if (PUBGMatches.Count > 0)//if last match is active then remove it initially so it can be recomputed
                {
                    bStatsMatchActive = PUBGMatches[PUBGMatches.Count - 1].bMatchActive;
                    // count starts as the number of stored matches and is adjusted below to form
                    // the return value.
                    count = PUBGMatches.Count;
                }

                PUBGMatchStats? match = null;
                bool bOwnRankSet = false;

                string MatInf = "";

                // The active match is kept in match, and MatInf takes its id, so a repeated
                // pseudo_match_id event with the same id does not open a duplicate. Every active
                // entry is then removed from the list, and the match is added back when it ends or
                // at the end of the loop.
                if (bStatsMatchActive == true)
                {
                    count--;
                    match = (PUBGMatches[PUBGMatches.Count - 1]);
                    Logger.Log($" Match is active.", gamelogfile);
                    MatInf = match.matchid;
                    PUBGMatches.RemoveAll(a => a.bMatchActive == true);

                }

                foreach (GameData gd in gamedatalist)
                {
                    cnt++;
                    if (cnt == 129)
                        Logger.Log("this is the one");
                    JObject? playerstats;
                    string feature;
                    string key;
                    string? val;
                    try
                    {
                        // An event whose JSON cannot be parsed is skipped. Missing key and value
                        // become empty strings, while feature can still be null and then matches
                        // no branch.
                        playerstats = JObject.Parse(gd.JSONString);
                        feature = playerstats.Value<string>("feature");
                        key = playerstats.Value<string>("key");
                        val = playerstats["value"]?.ToString();
                        if (key == null)
                            key = "";
                        if (val == null)
                            val = "";
                    }
                    catch
                    {
                        continue;
                    }

                    // Start a new match if the feature is match_info, key is pseudo_match_id, and val is not empty
                    if (feature == "match_info" && key == "pseudo_match_id" && !string.IsNullOrEmpty(val))
                        if (MatInf != val) // PUBG                        
                        {
                            // A new pseudo match id opens a fresh match from the static name, team
                            // count and mode, timestamped now. Any match still in progress is
                            // replaced without being added to the list.
                            nummatches++;
                            bStatsMatchActive = true;
                            MatInf = val;
                            match = new();
                            match.matchid = MatInf;
                            match.name = PlayerName;
                            match.bMatchActive = true;
                            match.TimeStamp = System.DateTime.Now;
                            match.total_teams = TotalTeams;
                            match.mode = Mode;
                            bOwnRankSet = false;

                        }


                    // These feature handlers run whether or not a match is active, so the static
                    // values stay current for matches opened later.
                    if (feature == "me" && key == "name")
                    {
                        PlayerName = val;
                        if (match != null) match.name = val;
                    }

                    if (feature == "rank" && key == "total_teams")
                    {
                        // try to float parse val, if it fails, set to -1
                        if (!float.TryParse(val, out TotalTeams))
                        {
                            TotalTeams = -1;
                        }
                        if (match != null) match.total_teams = TotalTeams;

                    }

                    if (feature == "match" && key == "mode")
                    {

                        Mode = val;
                        if (match != null) match.mode = val;
                    }

                    // Stat events are applied only while a match is open. Any exception inside is
                    // logged and the loop moves on to the next event.
                    if (bStatsMatchActive)
                    {
                        //Get the player team and rank info.  This is prob no longer used
                        try
                        {
                            // Roster entries are only used once the player's name is known, since
                            // the player's own row is found by comparing names.
                            if (match != null && !string.IsNullOrEmpty(match.name) && feature == "roster" && key.Contains("roster"))
                            {
                                try
                                {
                                    {
                                        nummatches++;  //Need to increment this or the match will be deleted
                                        if (match == null)
                                        {
                                            match = new();
                                            match.bMatchActive = true;
                                        }
                                        // The roster value is itself a JSON object. Fields that
                                        // are missing or empty leave the match's existing values
                                        // untouched.
                                        JObject RosterObj = JObject.Parse(val);
                                        string player = "none";
                                        if (!string.IsNullOrEmpty(RosterObj.Value<string>("player")))
                                        {
                                            player = RosterObj.Value<string>("player") ?? "unknown";
                                        }

                                        if (!string.IsNullOrEmpty(RosterObj.Value<string>("ranking")))
                                        {
                                            // Until the player's own entry is seen, each roster
                                            // entry sets rank to its ranking minus one, for
                                            // example a ranking of 4 gives 3. For the
                                            // entry whose player equals match.name, rank is then
                                            // set to the ranking as given.
                                            if (match != null && !bOwnRankSet) match.rank = RosterObj.Value<float>("ranking") - 1;  //Subtract 1 from rank to get correct place
                                        }

                                        // Only the row whose player equals the match name supplies
                                        // kills, team, damage, assists and the final rank.
                                        if (match != null && player == match.name)
                                        {
                                            if (!string.IsNullOrEmpty(RosterObj.Value<string>("kills"))) { match.kills = RosterObj.Value<float>("kills"); }
                                            if (!string.IsNullOrEmpty(RosterObj.Value<string>("team"))) { match.team = RosterObj.Value<int>("team"); }
                                            if (!string.IsNullOrEmpty(RosterObj.Value<string>("damage"))) { match.damage = RosterObj.Value<float>("damage"); }
                                            if (!string.IsNullOrEmpty(RosterObj.Value<string>("assists"))) { match.assists = RosterObj.Value<float>("assists"); }
                                            if (!string.IsNullOrEmpty(RosterObj.Value<string>("ranking"))) { match.rank = RosterObj.Value<float>("ranking"); bOwnRankSet = true; }
                                        }

                                    }
                                }
                                catch
                                {
                                    Logger.Log($"PUBGStats: Error parsing player stats for {PlayerName}");
                                }
                            }

                            // The kills event carries an object value. A non-object value logs an
                            // error and skips the rest of this event.
                            if (key == "kills") //json string here is {"name":"kill","data":1}
                            {
                                JObject? playerstats2 = playerstats["value"] as JObject;
                                if (playerstats2 == null)
                                {
                                    Logger.Log($"playerstats is not a valid JSON object.");
                                    continue;
                                }
                                if (match != null && playerstats2.ContainsKey("name") == true)
                                {
                                    // A "dead" event closes the match at the event's own
                                    // timestamp. It updates metrics, appends the match, uploads it
                                    // and sends the end notification, then clears the current
                                    // match so later stat events are ignored until another match
                                    // opens.
                                    if (playerstats2.Value<string>("name") == "dead")
                                    {
                                        nummatches++;
                                        match.TimeStamp = gd.TimeStamp;
                                        match.bMatchActive = false; // Mark the match as inactive
                                        Logger.Log($"PUBGStats: Match ended at {match.TimeStamp} :  Here are the key stats : Kills  = {match.kills}   Damage = {match.damage}, Rank = {match.rank} ", gamelogfile);
                                        UIClient.UpdateSysMetrics(gamename, match);
                                        PUBGMatches.Add(match); // Save the match to the list
                                        match.SendPUBGMatchToCloud(gameid);  //send match to cloud server
                                        UIClient.SendMatchEndNotification(gamename, gameid);
                                        match = null;
                                        count++;
                                        bStatsMatchActive = false;
                                    }
                                    else if (playerstats2.Value<string>("name") == "kill")
                                    {
                                        // A "kill" event carries the running total in data, so
                                        // kills is overwritten rather than incremented.
                                        nummatches++;
                                        match.kills = playerstats2.Value<float>("data");
                                        Logger.Log($"PUBGStats: Kills: {match.kills}, val = {val}", gamelogfile);
                                    }
                                }

                            }
                            else if (key == "max_kill_distance")
                            {
                                //"playerstats": {"feature":"stats","key":"max_kill_distance","value":243}
                                if (match != null)
                                {
                                    // max_kill_distance, total_damage_dealt and headshots are
                                    // matched by key alone and overwrite the match value with the
                                    // event value.
                                    nummatches++;
                                    match.max_kill_distance = playerstats.Value<float>("value");
                                    Logger.Log($"PUBGStats: Max Kill Distance: {match.max_kill_distance}, val = {val}", gamelogfile);
                                }
                            }
                            else if (key == "total_damage_dealt") //json string here is {"feature":"me","key":"total_damage_dealt","value":466.68218994140625}
                            {
                                if (match != null)
                                {
                                    nummatches++;
                                    match.damage = playerstats.Value<float>("value");
                                    Logger.Log($"PUBGStats: Damage: {match.damage}, val = {val}", gamelogfile);
                                }
                            }
                            else if (key == "headshots") //json string here is {"feature":"stats","key":"headshots","value":5}
                            {
                                if (match != null)
                                {
                                    nummatches++;
                                    match.headshots = playerstats.Value<float>("value");
                                    Logger.Log($"PUBGStats: Headshots: {match.headshots}, val = {val}", gamelogfile);
                                }
                            }

                            // A lobby phase closes the current match the same way a death does,
                            // then opens a new active match at once. Its id is the current time as
                            // text, and it gets the stored name but not the team count or mode.
                            if (feature == "phase" && key == "phase" && val == "lobby")// json string here is {JsonConvert.SerializeObject(new { Feature = "phase", Key = "phase", Val = "lobby" })};
                            {
                                nummatches++;
                                bStatsMatchActive = true;
                                match.TimeStamp = gd.TimeStamp;
                                match.bMatchActive = false; // Mark the match as inactive
                                Logger.Log($"PUBGStats: Match ended at {match.TimeStamp} :  Here are the key stats : Kills  = {match.kills}   Damage = {match.damage}, Rank = {match.rank} ", gamelogfile);
                                UIClient.UpdateSysMetrics(gamename, match);
                                PUBGMatches.Add(match); // Save the match to the list
                                match.SendPUBGMatchToCloud(gameid);  //send match to cloud server
                                UIClient.SendMatchEndNotification(gamename, gameid);
                                match = null;
                                count++;
                                MatInf = DateTime.Now.ToString();
                                bOwnRankSet = false;
                                match = new();
                                match.matchid = MatInf;
                                match.name = PlayerName;
                                match.bMatchActive = true;
                                match.TimeStamp = System.DateTime.Now;
                                
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"PUBGStats: Error processing stats: {ex.Message}");
                        }
                    }

                }

                //Add any current active match that was not ended
                if (bStatsMatchActive && match != null)
                {
                    // A match still open after the last event is saved as active. Its timestamp is
                    // set to now if it was never set, because the constructor leaves
                    // DateTime.MinValue.
                    nummatches++;
                    match.bMatchActive = true;
                    if(match.TimeStamp == DateTime.MinValue)    
                        match.TimeStamp = DateTime.Now;
                    UIClient.UpdateSysMetrics(gamename, match);
                    PUBGMatches.Add(match); // Save the match to the list
                    count++;
                    match = null; // Reset the match object for the next match
                }
                if (nummatches > 0)
                {
                    if (match != null)
                    {
                        Logger.Log($"PUBGStats: Saving Active Match {match.TimeStamp} :  Here are the key stats : Kills  = {match.kills}   Damage = {match.damage}, Rank = {match.rank} ", gamelogfile);
                    }
                    // Bad matches are removed before writing, so the saved list can be shorter
                    // than count suggests.
                    RemoveBadMatches<PUBGMatchStats>(PUBGMatches);  //clean up bad matches
                    PUBGMatchStats match1 = new();
                    match1.WriteAllMatches(PUBGMatches, gameid);
                }
                // count is not reduced for matches removed as bad.
                return count;
            }
            catch (Exception ex)
            {
                Logger.Log($"PUBG stats Error: " + ex.Message);
                PUBGMatches = null;
                return -1;
            }
        }
        /// <summary>
        /// Writes matchesPerGame made-up finished matches for testing. Random.Next excludes its
        /// upper bound, so kills range from 0 to 19, for example. Win is a coin flip, and
        /// max_kill_distance is a float between 0 and 800.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");

            List<PUBGMatchStats> matches = new();
            string[] modes = new[] { "Solo", "Duo", "Squad" };

            for (int i = 0; i < matchesPerGame; i++)
            {
                // The id combines the current time to the second with a random four-digit suffix,
                // so matches from one call differ only by the suffix, which can repeat.
                var m = new PUBGMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"PUBG_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    mode = modes[_rng.Next(modes.Length)],
                    kills = _rng.Next(0, 20),
                    assists = _rng.Next(0, 10),
                    damage = _rng.Next(0, 3000),
                    headshots = _rng.Next(0, 10),
                    max_kill_distance = (float)_rng.NextDouble() * 800f,
                    total_teams = _rng.Next(10, 30),
                    team = _rng.Next(1, 5),
                    rank = _rng.Next(1, 100),
                    bwin = _rng.NextDouble() < 0.5
                };

                PopulateTelemetry(m);

                matches.Add(m);
            }

            // The matches are ordered oldest first, like the list GetGameStats builds by
            // appending, before being written.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();
            new PUBGMatchStats().WriteAllMatches(matches, gameid);
        }

        /// <summary>
        /// One match record for PUBG. The base IMatchStats supplies matchid, TimeStamp,
        /// bMatchActive and the storage and cloud helpers. Counts are floats so that averaged
        /// values fit the same type.
        /// </summary>
        public class PUBGMatchStats : IMatchStats
        {
            public bool bwin { get; set; }

            // game-specific
            public float kills { get; set; }
            public float assists { get; set; }
            public float damage { get; set; }
            public float headshots { get; set; }
            public float max_kill_distance { get; set; }
            public float total_teams { get; set; }
            public int team { get; set; }
            public float rank { get; set; }
            public string name { get; set; }
            public string mode { get; set; }
            /// <summary>
            /// A new record is inactive, zeroed, and has empty name and id. TimeStamp is
            /// DateTime.MinValue, which GetGameStats treats as "not yet set". mode is not assigned
            /// and stays null, so the tables use a blank in its place.
            /// </summary>
            public PUBGMatchStats()
            {
                this.bMatchActive = false;
                this.bwin = false;
                this.kills = 0;
                this.assists = 0;
                this.damage = 0;
                this.rank = 0;
                this.name = "";
                this.matchid = "";
                this.TimeStamp = DateTime.MinValue;
            }

            /// <summary>
            /// These wrappers fix the generic type to PUBGMatchStats for the base read, write and
            /// cloud-send helpers.
            /// </summary>
            public List<PUBGMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return base.ReadAllMatches<PUBGMatchStats>(gameID, DaysBack);
            }
            public bool WriteAllMatches(List<PUBGMatchStats> matches, string gameID)
            {
                return base.WriteAllMatches<PUBGMatchStats>(matches, gameID);
            }
            public bool SendPUBGMatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<PUBGMatchStats>(gameID);
            }
        }

    }


}
