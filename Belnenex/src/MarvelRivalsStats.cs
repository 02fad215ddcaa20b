/*
 * Turns raw Marvel Rivals event records into per-match statistics, stores them, and formats them
 * as string tables for display. GetGameStats does the core work. It loads the stored matches and
 * replays the raw records as a small state machine keyed on each record's feature and key. At
 * match_end it closes the match, updates metrics, stores the match and sends it to the cloud, then
 * rewrites the stored list. GetMatchData and GetAllMatches call it first and build rows from the
 * result, relying on any still-running match being the last element of the list. Static fields
 * carry the tracked match id and a nonzero flag between calls and across instances.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using static Belnenex.OverwatchStats;

namespace Belnenex
{
    /// <summary>
    /// Game-specific handler whose methods share the inherited gameid, gamename and rowstringlist;
    /// each table method allocates a fresh 25-slot rowstringlist and returns it, so an array
    /// returned earlier is not touched by later calls.
    /// </summary>
    internal class MarvelRivalsStats : SpecificGameInfo
    {
        /// <summary>
        /// Log file name passed to Logger.Log; a few calls below pass null instead.
        /// </summary>
        private static string logfilename = "MarvelRivals.log";
        /// <summary>
        /// Id of the match GetMatchData treats as active; being static, it persists across calls
        /// and is shared by every instance of this class.
        /// </summary>
        private static string activematchid = "";
        public List<MarvelRivalsMatchStats> matchStats;
        /// <summary>
        /// Set to true once GetMatchData sees an active match with a nonzero stat or a changed id;
        /// no code here sets it back to false, so it stays true for the rest of the process.
        /// </summary>
        private static bool bNonzero = false;
        /// <summary>
        /// Comparison values loaded once in the constructor and shown as the fifth column of
        /// GetMatchData; stays null when no comparison data exists or loading fails, and those
        /// cells then hold blanks.
        /// </summary>
        private MarvelRivalsMatchStats? CompMatchStats;

        /// <summary>
        /// Exceptions from loading or deserializing the comparison data are logged and swallowed,
        /// so construction still succeeds with CompMatchStats left null.
        /// </summary>
        public MarvelRivalsStats() : base("Marvel Rivals","24890")
        {
            try
            {
                GameData? gameData = GetCompData(gameid);
                if (gameData != null)
                {
                    // The stored JSON is mapped onto MarvelRivalsMatchStats by property name, so
                    // only keys matching its lowercase property names fill values; Newtonsoft
                    // ignores unknown keys by default.
                    CompMatchStats = JsonConvert.DeserializeObject<MarvelRivalsMatchStats>(gameData.JSONString);
                }              

                
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message, logfilename);
            }
        }

        /// <summary>
        /// A match counts as bad when it is not a MarvelRivalsMatchStats or when all six numeric
        /// stats are zero; character, outcome and timestamp are not checked, so a recorded win with
        /// no stats is still bad.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            var h = match as MarvelRivalsMatchStats;
            if (h == null)
            {
                // not a Marvel Rivals match object
                return true;
            }
            return (h.kills == 0 && h.deaths == 0 && h.assists == 0 && h.damage_dealt == 0 && h.damage_block == 0 && h.total_heal == 0);

        }

       

        /// <summary>
        /// Delegates to the inherited generic reader, typed to MarvelRivalsMatchStats, passing n
        /// unchanged; the throwaway instance exists only to reach that method.
        /// </summary>
        public override string GetMatches(int n)
        {
            MarvelRivalsMatchStats newstats = new MarvelRivalsMatchStats();
            return newstats.ReadMatches<MarvelRivalsMatchStats>(gameid, n);
        }
        /// <summary>
        /// Averages the six numeric stats over finished matches from the last 90 days and counts
        /// wins among those same matches. Returns how many were averaged: 0 for a null or empty
        /// list or when every match is skipped, and -1 on an exception, in which case avgStats is
        /// reset to defaults. Example: included kills of 10, 20 and 30 sum to 60, and 60 / 3 gives
        /// an average of 20.
        /// </summary>
        public int GetMatchAverages(List<MarvelRivalsMatchStats>? Matches, out MarvelRivalsMatchStats avgStats, out int wins)
        {
            int avgcount = 0;
            wins = 0;
            avgStats = new MarvelRivalsMatchStats();
            try
            {
                if (Matches == null || Matches.Count == 0)
                {
                    return 0;
                }
                foreach (MarvelRivalsMatchStats newstats in Matches)
                {
                    // Active matches are left out so that only finished matches feed the averages
                    // and the win count.
                    if (newstats.bMatchActive == false)
                    {
                        // The cutoff is relative to local now and matches the 90-day default of
                        // ReadAllMatches, so a match from 91 days ago is skipped here.
                        if (newstats.TimeStamp < DateTime.Now.AddDays(-90))
                        {
                            continue; // skip old matches
                        }
                        if (newstats.bwin == true)
                        {
                            wins++;
                        }
                        
                        avgcount++;
                        // Base-class fields are summed here and divided in FinalizeBaseAverages
                        // below; both calls must use the same set of matches and the same count.
                        avgStats.AccumulateBaseFrom(newstats);
                        avgStats.kills += newstats.kills;
                        avgStats.deaths += newstats.deaths;
                        avgStats.assists += newstats.assists;
                        avgStats.damage_dealt += newstats.damage_dealt;
                        avgStats.damage_block += newstats.damage_block;
                        avgStats.total_heal += newstats.total_heal;

                    }
                }

                // Guards against dividing by zero when every match was skipped; avgStats then
                // keeps its zero defaults.
                if (avgcount > 0)
                {
                    avgStats.FinalizeBaseAverages(avgcount);
                    avgStats.kills /= avgcount;
                    avgStats.deaths /= avgcount;
                    avgStats.assists /= avgcount;
                    avgStats.damage_dealt /= avgcount;
                    avgStats.damage_block /= avgcount;
                    avgStats.total_heal /= avgcount;
                }

            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message, logfilename);
                avgStats = new MarvelRivalsMatchStats();
                return -1;
            }
            return avgcount;
        }

        /// <summary>
        /// Returns the averages as JSON only when more than MaxMatches matches were averaged,
        /// otherwise null. With MaxMatches 5, six included matches give JSON and five give null;
        /// the -1 error result also gives null for any MaxMatches of -1 or more.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            MarvelRivalsMatchStats newstats = new MarvelRivalsMatchStats();
            // Reads the stored matches directly, without first replaying new raw records through
            // GetGameStats.
            List<MarvelRivalsMatchStats> Matches = newstats.ReadAllMatches(gameid);
            MarvelRivalsMatchStats avgStats = new MarvelRivalsMatchStats();
            int wins = 0;
            if (Matches == null)
            {
                return null;

            }
            // The win count is discarded; only the returned match count and avgStats are used.
            if (GetMatchAverages(Matches, out avgStats, out wins) <= MaxMatches)
            {
                return null;
            }
            return JsonConvert.SerializeObject(avgStats);
        }
        /// <summary>
        /// Builds the summary table for the most recent match. Row 0 holds titles; rows 1 to 8 each
        /// hold a label, the latest value, the average, a rank among all matches and a comparison
        /// value. Slots 9 to 24 stay null, and the appinfoextendedlist argument is not read.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<MarvelRivalsMatchStats>? allMatches = new List<MarvelRivalsMatchStats>();
            // 25 slots are allocated though at most nine are filled, so consumers must skip null
            // rows.
            this.rowstringlist = new List<string>[25];
            // Replays new raw records first, so newly ended matches and any running match are
            // included; the return value is ignored, and a failure leaves allMatches null, which
            // is replaced by an empty list next.
            GetGameStats(out allMatches);
            if (allMatches == null)
            {
                allMatches = new List<MarvelRivalsMatchStats>();
            }
            Logger.Log($"{this.gamename} stats: {allMatches.Count} records read", logfilename);
            // SetTitles must return at least two entries, because an active match overwrites entry
            // 1 below.
            this.rowstringlist[0] = SetTitles();
            // Row 1 gets five cells, the same width as the stat rows, with the message in the
            // middle column.
            if (allMatches == null || allMatches.Count == 0)
            {
                // No matches found, add empty rows with default values
                this.rowstringlist[1] = new List<string>();
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add("No Matches Found");
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add(" ");

                return this.rowstringlist;
            }


            MarvelRivalsMatchStats avgStats = new MarvelRivalsMatchStats();
            // The latest match must be captured before the sorts below reorder allMatches in
            // place; GetGameStats appends a running match last, so this is either the running
            // match or the most recently ended one.
            MarvelRivalsMatchStats lastGame = allMatches[allMatches.Count - 1];
            // Passes the latest match's active flag and id to the inherited UpdateMatchStatus
            // before the rows are built.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);

            int wins = 0;
            // Only avgStats is used from this call; the win count it produces covers only finished
            // matches from the last 90 days and is replaced on the next line.
            GetMatchAverages(allMatches, out avgStats, out wins);

            // Counts wins over every match in the list, old and active ones included, so the Wins
            // row uses the same denominator as the rank columns.
            wins = allMatches.Count(a => a.bwin == true);

            // Each sort orders the whole list for one stat, and FindIndex takes the first match
            // with the latest game's value, so tied matches share the best rank. Example: kills
            // sorted as 30, 20, 20, 10 with the latest game at 20 give index 1, shown as 2 of 4.
            allMatches.Sort((x, y) => (y.kills).CompareTo(x.kills));
            int killIndex = allMatches.FindIndex(a => a.kills == lastGame.kills) + 1; // +1 to make it 1-based index

            // Deaths sort ascending so that fewer deaths earn a better rank; every other stat
            // sorts descending.
            allMatches.Sort((x, y) => (x.deaths).CompareTo(y.deaths));
            int deathIndex = allMatches.FindIndex(a => a.deaths == lastGame.deaths) + 1; // +1 to make it 1-based index

            allMatches.Sort((x, y) => (y.damage_dealt).CompareTo(x.damage_dealt));
            int dmgDealtIndex = allMatches.FindIndex(a => a.damage_dealt == lastGame.damage_dealt) + 1; // +1 to make it 1-based index

            allMatches.Sort((x, y) => (y.assists).CompareTo(x.assists));
            int assistsIndex = allMatches.FindIndex(a => a.assists == lastGame.assists) + 1; // +1 to make it 1-based index

            allMatches.Sort((x, y) => (y.damage_block).CompareTo(x.damage_block));
            int damageBlockIndex = allMatches.FindIndex(a => a.damage_block == lastGame.damage_block) + 1; // +1 to make it 1-based index

            allMatches.Sort((x, y) => (y.total_heal).CompareTo(x.total_heal));
            int totalHealIndex = allMatches.FindIndex(a => a.total_heal == lastGame.total_heal) + 1; // +1 to make it 1-based index

            // Apart from the header cell, this block only updates the static tracking fields and
            // writes log lines; the stat rows are built the same way either way.
            if (this.bMatchActive)
            {
                // Relabels the second title cell, the column holding the latest values, because
                // those values belong to a match still in progress.
                this.rowstringlist[0][1] = "Current Match";
                Logger.Log("MarvelRivals Stats: Game is active, matchid = " + lastGame.matchid, logfilename);
                // An empty match id never replaces the tracked id; the previous id is kept and the
                // case is only logged.
                if (activematchid != lastGame.matchid)
                {
                    if (!string.IsNullOrEmpty(lastGame.matchid))
                    {
                        activematchid = lastGame.matchid;
                    }
                    else
                    {
                        Logger.Log("Matchid is null", logfilename);
                    }
                }
                // An all-zero latest match carrying the tracked id is only logged, and if nonzero
                // stats were seen earlier it is also logged as going backwards; any other match
                // records its id and sets bNonzero.
                if (lastGame.kills == 0 && lastGame.deaths == 0 && lastGame.assists == 0 && lastGame.damage_dealt == 0 && lastGame.damage_block == 0 && lastGame.total_heal == 0 && lastGame.matchid == activematchid)
                {
                    Logger.Log("Everthing is zeroed for match ID:" + lastGame.matchid + " Last active match " + lastGame.matchid, logfilename);
                    if (bNonzero == true)
                    {
                        Logger.Log("Going backwards", logfilename);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(lastGame.matchid))
                    {
                        activematchid = lastGame.matchid;
                    }
                    else
                    {
                        Logger.Log("Matchid is null 2", logfilename);
                    }
                    bNonzero = true;
                }
            }
            // Builds rows 1 to 8 in a fixed order; each row has its own try, so an exception in
            // one row is logged and leaves that row partly filled while the remaining rows are
            // still built.
            for (int i = 1; i < 9; i++)
            {
                try
                {
                    this.rowstringlist[i] = new List<string>();
                    switch (i)
                    {
                        case 1:
                            this.rowstringlist[i].Add("Kills");
                            // Latest values print with no decimals (F0), while averages and
                            // comparison values print with one (F1), so 7 kills shows as 7 and an
                            // average of 12.5 as 12.5.
                            this.rowstringlist[i].Add((lastGame.kills).ToString("F0"));
                            this.rowstringlist[i].Add(avgStats.kills.ToString("F1"));  // Average
                            this.rowstringlist[i].Add(killIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.kills.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }

                            break;
                        case 2:
                            this.rowstringlist[i].Add("Deaths");
                            this.rowstringlist[i].Add((lastGame.deaths).ToString("F0"));
                            this.rowstringlist[i].Add((avgStats.deaths).ToString("F1"));  // Average
                            this.rowstringlist[i].Add(deathIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.deaths.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }

                            break;
                        case 3:
                            this.rowstringlist[i].Add("Assists");
                            this.rowstringlist[i].Add((lastGame.assists).ToString("F0"));
                            this.rowstringlist[i].Add(avgStats.assists.ToString("F1"));  // Average
                            this.rowstringlist[i].Add(assistsIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.assists.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }

                            break;
                        case 4:
                            this.rowstringlist[i].Add("Damage Dealt");
                            this.rowstringlist[i].Add((lastGame.damage_dealt).ToString("F0"));
                            this.rowstringlist[i].Add(avgStats.damage_dealt.ToString("F1"));  // Average
                            this.rowstringlist[i].Add(dmgDealtIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.damage_dealt.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }
                            break;

                        case 5:
                            this.rowstringlist[i].Add("Damage Block");
                            this.rowstringlist[i].Add((lastGame.damage_block).ToString("F0"));
                            this.rowstringlist[i].Add(avgStats.damage_block.ToString("F1"));  // Average
                            this.rowstringlist[i].Add(damageBlockIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.damage_block.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }

                            break;
                        case 6:
                            this.rowstringlist[i].Add("Total Heal");
                            this.rowstringlist[i].Add((lastGame.total_heal).ToString("F0"));
                            this.rowstringlist[i].Add(avgStats.total_heal.ToString("F1"));  // Average
                            this.rowstringlist[i].Add(totalHealIndex.ToString() + " of " + allMatches.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                this.rowstringlist[i].Add(CompMatchStats.total_heal.ToString("F1"));
                            }
                            else
                            {
                                this.rowstringlist[i].Add("  ");
                            }
                            break;
                        case 7:
                            // The character row carries only the latest character name, padded
                            // with three blank cells so that every row has five cells.
                            this.rowstringlist[i].Add("Character");
                            this.rowstringlist[i].Add(lastGame.character_name ?? "unknown");
                            this.rowstringlist[i].Add(" ");
                            this.rowstringlist[i].Add(" ");
                            this.rowstringlist[i].Add(" ");

                            break;
                        case 8:
                            this.rowstringlist[i].Add("Wins");
                            this.rowstringlist[i].Add(lastGame.bwin ? "1" : "0");
                            // Win rate over all matches; Count is at least 1 here because the
                            // empty case returned earlier. Example: 3 wins of 4 give 0.75, which
                            // P1 formats with one decimal as 75.0 percent, with the percent sign
                            // placed by the current culture.
                            double winrate = ((double)wins) / ((double)allMatches.Count);
                            this.rowstringlist[i].Add(winrate.ToString("P1"));
                            this.rowstringlist[i].Add($"{wins} / {allMatches.Count}");
                            this.rowstringlist[i].Add("  ");

                            break;

                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("MarvelRivals Stats Error: " + ex.Message, logfilename);
                }
            }


            return this.rowstringlist;

        }

        /// <summary>
        /// Builds a history table with one column per match, newest first. Row 0 holds timestamps,
        /// rows 2 to 9 each hold one stat across all matches, and row 1 is an empty list. Unlike
        /// GetMatchData, the empty case has no title row, and a running match appears as a column.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<MarvelRivalsMatchStats>? allMatches = new List<MarvelRivalsMatchStats>();
            this.rowstringlist = new List<string>[25];
            // Replays new raw records before reading, as GetMatchData does; a failure leaves
            // allMatches null, which takes the empty branch.
            GetGameStats(out allMatches);
            if (allMatches == null || allMatches.Count == 0)
            {
                // No matches found, add empty rows with default values
                this.rowstringlist[1] = new List<string>();
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add("No Matches Found");
                this.rowstringlist[1].Add(" ");
                this.rowstringlist[1].Add(" ");

                return this.rowstringlist;
            }
            // Descending TimeStamp order puts the newest match in the first data column; a running
            // match carries the local time at which GetGameStats first saw it still open.
            allMatches = allMatches.OrderByDescending(a => a.TimeStamp).ToList();




            // Case 1 has no branch, so row 1 ends up as an empty list rather than null.
            for (int i = 0; i < 10; i++)
            {
                this.rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        this.rowstringlist[i].Add(" ");
                        // A blank first cell comes before the 1-based loop, so column k holds
                        // match k - 1 of the sorted list; matchDateTime is the inherited date
                        // format.
                        for (int k = 1; k <= allMatches.Count; k++)
                        {
                            this.rowstringlist[i].Add(allMatches[k - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        this.rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].kills.ToString("F0"));
                        }
                        break;
                    case 3:
                        this.rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].deaths.ToString("F0"));
                        }
                        break;
                    case 4:
                        this.rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 5:
                        this.rowstringlist[i].Add("Damage Dealt");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].damage_dealt.ToString("F0"));
                        }
                        break;
                    case 6:
                        this.rowstringlist[i].Add("Damage Block");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].damage_block.ToString("F0"));
                        }
                        break;
                    case 7:
                        this.rowstringlist[i].Add("Total Heal");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].total_heal.ToString("F0"));
                        }
                        break;
                    case 8:
                        this.rowstringlist[i].Add("Character");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            this.rowstringlist[i].Add(allMatches[j - 1].character_name ?? "unknown");
                        }
                        break;

                    case 9:
                        this.rowstringlist[i].Add("Wins");
                        for (int j = 1; j <= allMatches.Count; j++)
                        {
                            // Wins print per match as W or L, unlike the 1 or 0 that GetMatchData
                            // uses.
                            this.rowstringlist[i].Add(allMatches[j - 1].bwin == true ? "W" : "L");
                        }
                        break;






                }
            }
            return this.rowstringlist;

        }
        /// <summary>
        /// When new raw data exists for this game, runs GetGameStats on the handler registered
        /// under this game name, which stores finished matches and sends each to the cloud at match
        /// end. Returns true once that processing has run, whatever its outcome; returns false when
        /// there is no new data or no handler.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid))
            {
                List<MarvelRivalsMatchStats>? allMatches = null;
                // Processing runs on the instance returned for this game name, which need not be
                // this one; the as cast gives null when that instance is not a MarvelRivalsStats.
                MarvelRivalsStats? newstats = SpecificGameInfo.GetGameStatsHandler(this.gamename) as MarvelRivalsStats;
                if (newstats == null)
                {

                    Logger.Log("SendNewStatsToCloud: Error getting " + this.gamename + " stats handler", logfilename);
                    return false;
                }
                // The match list and count are discarded; the cloud sends happen inside
                // GetGameStats itself.
                newstats.GetGameStats(out allMatches);

                return true;
            }
            return false;
        }
        /// <summary>
        /// Merges stored matches with raw event records and writes the result back. Any unfinished
        /// last match is reopened, each raw row is replayed on its feature and key, ended matches
        /// are appended and sent, and a match still open at the end is appended last. Returns a
        /// running count: stored matches, minus one if the last was open, plus one per match ended
        /// here and one for a match left open. Any unhandled exception gives -1 and a null list,
        /// and nothing is written.
        /// </summary>
        public int GetGameStats(out List<MarvelRivalsMatchStats>? MarvelRivalsMatches)
        {
            int gamesfound = 0;
            try
            {

                Logger.Log("GetGameStats: Reading game stats for " + gamename, logfilename);
                MarvelRivalsMatchStats stats = new MarvelRivalsMatchStats();
                // Stored matches from the default 90-day window.
                MarvelRivalsMatches = stats.ReadAllMatches(gameid);
                // Raw event rows; each JSONString is parsed below as an object with feature, key
                // and value fields.
                List<GameData> rows = ReadGameData(gameid);

                if (MarvelRivalsMatches != null)
                {
                    gamesfound = MarvelRivalsMatches.Count;
                    Logger.Log("GetGameStats: " + gamesfound.ToString() + " matches read", logfilename);
                }
                else
                {
                    Logger.Log("GetGameStats: No existing matches found", logfilename);
                    MarvelRivalsMatches = new List<MarvelRivalsMatchStats>();
                }
                bool bcurmatch = false;
                int matchesSent = 0;
                if (MarvelRivalsMatches.Count > 0)
                {
                    // Only the last stored match is checked, because this method appends a match
                    // still open at the end of its records as the final element.
                    bcurmatch = MarvelRivalsMatches[MarvelRivalsMatches.Count - 1].bMatchActive;

                    matchesSent = MarvelRivalsMatches.Count;
                }

                MarvelRivalsMatchStats? curstats = null;
                string curmatchid = "";
                if (bcurmatch)
                {
                    // The reopened match stops being counted until it either ends or is re-added
                    // as still open.
                    matchesSent--;
                    curstats = MarvelRivalsMatches[MarvelRivalsMatches.Count-1];
                    string statsjson = JsonConvert.SerializeObject(curstats);
                    Logger.Log("GetGameStats: Marvel Rivals Active match stats: " + statsjson, logfilename);
                    curmatchid = curstats.matchid;
                    // Removing every active entry keeps the reopened match from appearing twice
                    // when it is re-added at match_end or at the end of the records.
                    MarvelRivalsMatches.RemoveAll(a => a.bMatchActive);
                }

                // gamesfound is reset so that it counts only records that open, feed or end a
                // match; below, it decides whether the list is rewritten.
                gamesfound = 0;
                foreach (GameData row in rows)
                {
                    // A row that is not valid JSON throws here, outside the per-record try, so the
                    // whole call returns -1 and nothing is written.
                    JObject rowj = JObject.Parse(row.JSONString);
                    string? feature = rowj.Value<string>("feature");
                    string? key = rowj.Value<string>("key");
                    if (key == null)
                    {
                        // Defaulting a missing key to empty lets the Contains test below run on
                        // rows that have no key.
                        key = "";
                    }
                    Logger.Log("Processing Marvel Rivals Record " + gamesfound.ToString() + " Feature: " + feature + " Key: " + key, logfilename);
                    // A match_start always opens a fresh match and discards any unfinished one
                    // still held in curstats, including a reopened stored match.
                    if (feature == "match_info" && key == "match_start")
                    {
                        Logger.Log("New MarvelRivals Match Found.", logfilename);
                        gamesfound++;

                        bcurmatch = true;
                        DateTime now = DateTime.Now;

                        // Match ids are the local time as a culture-formatted string, so two
                        // matches started within the same second get the same id.
                        curmatchid = now.ToString();
                        curstats = new MarvelRivalsMatchStats();
                        curstats.bMatchActive = true;
                        curstats.matchid = curmatchid;
                    }
                    // Rows arriving while no match is open are ignored, apart from the log line
                    // above.
                    if (bcurmatch)
                    {

                        try
                        {
                            if (feature == "game_info" && key == "scene")
                            {
                                try
                                {

                                    // The scene value is stored only when it is non-empty and a
                                    // match object exists.
                                    string? currentInventory = rowj.Value<string>("value");

                                    if (!string.IsNullOrEmpty(currentInventory) && curstats != null)
                                    {
                                        curstats.scene = currentInventory;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("MarvelRivals scene error: " + ex.Message, logfilename);
                                }
                            }

                            else if (feature == "match_info" && key == "match_id")
                            {
                            }
                            else if (feature == "match_info" && key.Contains("roster"))
                            {

                                try
                                {
                                    string? playerInfo = rowj.Value<string>("value");
                                    if (!string.IsNullOrEmpty(playerInfo))
                                    {
                                        JObject playerInfoObj = JObject.Parse(playerInfo);
                                        if (playerInfoObj != null)
                                        {
                                            string? isLocalStr = playerInfoObj.Value<string>("is_local");
                                            if (!string.IsNullOrEmpty(isLocalStr) && isLocalStr.ToLower() == "true")
                                            {
                                                // Creates a match object with a time-based id in the
                                                // same way match_start does, if none exists yet.
                                                if (curstats == null)
                                                {
                                                    curstats = new MarvelRivalsMatchStats();
                                                    curstats.bMatchActive = true;
                                                    DateTime now = DateTime.Now;
                                                    curstats.matchid = now.ToString();
                                                    curmatchid = curstats.matchid;
                                                    
                                                }
                                                // Each local roster row counts as a touched record,
                                                // so repeated roster updates alone are enough to
                                                // trigger the rewrite.
                                                gamesfound++;
                                                if (playerInfoObj.ContainsKey("uid"))
                                                {
                                                    curstats.uid = playerInfoObj.Value<string>("uid");
                                                }
                                                if (playerInfoObj.ContainsKey("name"))
                                                {
                                                    curstats.name = playerInfoObj.Value<string>("name");
                                                }
                                                if (playerInfoObj.ContainsKey("character_id"))
                                                {
                                                    curstats.character_id = playerInfoObj.Value<string>("character_id");
                                                }
                                                if (playerInfoObj.ContainsKey("character_name"))
                                                {
                                                    curstats.character_name = playerInfoObj.Value<string>("character_name");
                                                }
                                                if (playerInfoObj.ContainsKey("team"))
                                                {
                                                    curstats.team = playerInfoObj.Value<int>("team");
                                                }
                                                // Kills, deaths and assists only ever increase: a
                                                // lower or equal value is logged and ignored.
                                                // Example: with 5 kills held, a roster value of 3
                                                // keeps 5, while 7 replaces it.
                                                if (playerInfoObj.ContainsKey("kills") && playerInfoObj.Value<float>("kills") > curstats.kills)
                                                {
                                                    curstats.kills = playerInfoObj.Value<float>("kills");
                                                }
                                                else
                                                {
                                                    Logger.Log("Not updating kills: existing " + curstats.kills.ToString() + " new " + playerInfoObj.Value<float>("kills").ToString(), logfilename);
                                                }
                                                if (playerInfoObj.ContainsKey("deaths") && playerInfoObj.Value<float>("deaths") > curstats.deaths)
                                                {
                                                    curstats.deaths = playerInfoObj.Value<float>("deaths");
                                                }
                                                else
                                                {
                                                    Logger.Log("Not updating deaths: existing " + curstats.deaths.ToString() + " new " + playerInfoObj.Value<float>("deaths").ToString(), logfilename);
                                                }
                                                if (playerInfoObj.ContainsKey("assists") && playerInfoObj.Value<float>("assists") > curstats.assists)
                                                {
                                                    curstats.assists = playerInfoObj.Value<float>("assists");
                                                }
                                                else
                                                {
                                                    Logger.Log("Not updating assists: existing ", logfilename);
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("MarvelRivals roster stats Error: " + ex.Message, logfilename);
                                }


                            }
                            else if (feature == "match_info" && key == "player_stats")
                            {
                                try
                                {

                                    string? playerstatus = rowj.Value<string>("value");
                                    // player_stats rows need an existing match object, and unlike
                                    // the roster counters these three values are overwritten by
                                    // whatever the latest row holds, even when it is lower.
                                    if (!string.IsNullOrEmpty(playerstatus) && curstats != null)
                                    {
                                        JObject playerstatusObj = JObject.Parse(playerstatus);
                                        if (playerstatusObj != null)
                                        {
                                            gamesfound++;
                                            if (playerstatusObj.ContainsKey("damage_dealt"))
                                            {
                                                curstats.damage_dealt = playerstatusObj.Value<float>("damage_dealt");
                                            }
                                            if (playerstatusObj.ContainsKey("damage_block"))
                                            {
                                                curstats.damage_block = playerstatusObj.Value<float>("damage_block");
                                            }
                                            if (playerstatusObj.ContainsKey("total_heal"))
                                            {
                                                curstats.total_heal = playerstatusObj.Value<float>("total_heal");
                                            }

                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("MarvelRivals roster stats Error: " + ex.Message, logfilename);
                                }
                            }

                            else if (feature == "match_info" && key == "game_mode")
                            {
                                Logger.Log("MarvelRivals game mode found", logfilename);

                                try
                                {

                                    string? gamemodestring = rowj.Value<string>("value");
                                    if (!string.IsNullOrEmpty(gamemodestring) && curstats != null)
                                    {
                                        curstats.gamemode = gamemodestring;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("MarvelRivalsgame mode error: " + ex.Message, logfilename);
                                }
                            }
                            else if (feature == "match_info" && key == "match_outcome")
                            {
                                Logger.Log("MarvelRivals match outcome found", logfilename);

                                try
                                {

                                    string? gamemodestring = rowj.Value<string>("value");
                                    // Only an outcome of victory, in any letter case, sets bwin;
                                    // any other outcome leaves it unchanged, so it stays false
                                    // unless an earlier row set it.
                                    if (!string.IsNullOrEmpty(gamemodestring) && curstats != null && gamemodestring.ToLower() == "victory")
                                    {
                                        curstats.bwin = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("MarvelRivalsgame mode error: " + ex.Message, logfilename);
                                }
                            }



                            else if (feature == "match_info" && key == "match_end")
                            {
                                // Closing a match stamps it, marks it finished, updates metrics,
                                // appends it, sends it to the cloud and notifies the UI; clearing
                                // curstats afterward keeps later rows from changing it.
                                bcurmatch = false;
                                Logger.Log("MarvelRivals game end found", logfilename);
                                if (curstats != null)
                                {
                                    gamesfound++;
                                    // Uses the record's own time rather than the current time, so
                                    // the stored end time reflects when the event was recorded.
                                    curstats.TimeStamp = row.TimeStamp;
                                    curstats.bMatchActive = false;
                                    // Metrics are updated both here and for a match still open at
                                    // the end of the records.
                                    UIClient.UpdateSysMetrics(this.gamename, curstats);
                                    MarvelRivalsMatches.Add(curstats);
                                    curstats.SendMarvelRivalsMatchToCloud(this.gameid);
                                    UIClient.SendMatchEndNotification(this.gamename, this.gameid);
                                    curstats = null;
                                    matchesSent++;
                                }

                            }
                            else
                            {
                                // Any other row, including the match_start row that just opened
                                // the match, is logged as discarded; match_id rows are matched
                                // above and dropped silently.
                                Logger.Log("MarvelRivals inmatch throwing away record " + gamesfound.ToString(), null);

                            }



                        }
                        catch (Exception ex)
                        {
                            Logger.Log(gamename + " stats Error: " + ex.Message, null);
                        }


                    }
                }
                // A match still open after the last record is flagged active and appended last, so
                // the next call reopens it and GetMatchData treats it as the current match.
                if (bcurmatch && curstats != null)
                {
                    Logger.Log("MarvelRivals still in match at end of records", logfilename);

                    curstats.bMatchActive = true;
                    // MinValue is the constructor default and marks a record not yet stamped, so
                    // the first call that sees the match open gives it the current local time.
                    if (curstats.TimeStamp == DateTime.MinValue)
                    {
                        curstats.TimeStamp = DateTime.Now;
                    }
                    UIClient.UpdateSysMetrics(this.gamename, curstats);

                    MarvelRivalsMatches.Add(curstats);
                    matchesSent++;
                    curstats = null;
                }

                // Storage is rewritten only when some record touched a match; otherwise the stored
                // list stays as it was, including any active entry removed above in memory only.
                if (gamesfound > 0)
                {
                    // The inherited RemoveBadMatches filters the list before writing; its boolean
                    // result only feeds the log line.
                    bool removedbad = RemoveBadMatches(MarvelRivalsMatches);
                    Logger.Log("GetGameStats: " + gamesfound.ToString() + " new or updated records. Total matches = " + MarvelRivalsMatches.Count.ToString() + " Matches remove: " + removedbad.ToString(), logfilename);

                    stats.WriteAllMatches(MarvelRivalsMatches, gameid);

                }

                return matchesSent;

            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message, logfilename);
                MarvelRivalsMatches = null;
                return -1;
            }
        }

        /// <summary>
        /// Creates matchesPerGame synthetic finished matches for testing and writes them as this
        /// game's stored list. Random.Next upper bounds are exclusive, so kills fall in 0 to 29,
        /// team is 0 or 1, and bwin is true about half the time.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...", null);
            var list = new List<MarvelRivalsMatchStats>();

            for (int i = 0; i < matchesPerGame; i++)
            {
                var stats = new MarvelRivalsStats.MarvelRivalsMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"MR_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    uid = Guid.NewGuid().ToString("N"),
                    name = "TestPlayer",
                    character_name = "Hero",
                    character_id = "hero_01",
                    team = _rng.Next(0, 2),
                    kills = _rng.Next(0, 30),
                    deaths = _rng.Next(0, 25),
                    assists = _rng.Next(0, 25),
                    damage_dealt = _rng.Next(2000, 60000),
                    damage_block = _rng.Next(0, 30000),
                    total_heal = _rng.Next(0, 30000),
                    bwin = _rng.NextDouble() < 0.5,
                    scene = "Arena",
                    gamemode = "Quick Play",
                    gametype = "Objective"
                };

                PopulateTelemetry(stats);
                list.Add(stats);
            }

            // Sorted oldest first, the order in which GetGameStats appends, so the last element is
            // the latest match that GetMatchData reads.
            list = list.OrderBy(x => x.TimeStamp).ToList();
            var tmp = new MarvelRivalsStats.MarvelRivalsMatchStats();
            tmp.WriteAllMatches(list, gameid);
        }
        /// <summary>
        /// One match record; Newtonsoft writes and reads it under these lowercase property names,
        /// and the comparison JSON loaded in the constructor has to use the same names.
        /// </summary>
        public class MarvelRivalsMatchStats : IMatchStats
        {
            public int team { get; set; }
            public string uid { get; set; }
            public string name { get; set; }
            public string character_name { get; set; }
            public string character_id { get; set; }
            public float kills { get; set; }
            public float deaths { get; set; }
            public float assists { get; set; }
            public float damage_dealt { get; set; }
            public float damage_block { get; set; }
            public float total_heal { get; set; }
            public bool bwin { get; set; }

            public string scene { get; set; }
            public string gamemode { get; set; }
            public string gametype { get; set; }
            


            /// <summary>
            /// Defaults every string to empty and every number to zero, so a fresh record counts as
            /// bad under IsBadMatch; TimeStamp starts at MinValue, which GetGameStats treats as not
            /// yet stamped.
            /// </summary>
            public MarvelRivalsMatchStats()
            {
                this.bMatchActive = false;
                this.kills = 0;
                this.deaths = 0;
                this.assists = 0;
                this.damage_dealt = 0;
                this.damage_block = 0;
                this.total_heal = 0;
                this.uid = "";
                this.name = "";
                this.character_name = "";
                this.character_id = "";
                this.gamemode = "";
                this.gametype = "";
                this.scene = "";
                this.matchid = "";
                this.TimeStamp = DateTime.MinValue;
            }
            /// <summary>
            /// Typed wrapper that fixes the generic argument and passes DaysBack, 90 by default, to
            /// the base reader.
            /// </summary>
            public List<MarvelRivalsMatchStats>? ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return base.ReadAllMatches<MarvelRivalsMatchStats>(gameID, DaysBack);
                
            }
            public bool WriteAllMatches(List<MarvelRivalsMatchStats> marvelRivalsMatches, string gameID)
            {

                return base.WriteAllMatches(marvelRivalsMatches, gameID);


            }
            /// <summary>
            /// Sends this record through the base method typed as MarvelRivalsMatchStats;
            /// GetGameStats calls it once for each match closed at match_end.
            /// </summary>
            public bool SendMarvelRivalsMatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<MarvelRivalsMatchStats>(gameID);
            }
        }


    }

}
