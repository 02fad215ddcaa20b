/*
 * Turns recorded game event entries into per-match stat records for the local player, stores them,
 * and lays them out as string grids for display. GetGameStats does the core work: it reads the
 * stored matches, takes out a match still marked active, replays each event entry's
 * feature/key/value into that match or into one opened by match_start, closes it on match_end, and
 * writes the list back. GetMatchData and GetAllMatches call GetGameStats first, then build a
 * summary grid or a grid with one column per match; GetMatchAverages feeds both the summary and
 * GetMatchAvgs. The static fields carry the local profile id, the player index and the game mode
 * from one entry, call and instance to the next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.ServiceProcess;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    /// <summary>
    /// Stats handler for one game: it builds the match records and display grids that the
    /// SpecificGameInfo base works with.
    /// </summary>
    internal class Rainbow6Stats : SpecificGameInfo
    {
        // Path to a game-specific log file (if you want different text for blogging) 
        static private string gamelogfile = null;
        /// <summary>
        /// Set from the profileId inside an account_id_log value and kept across calls; until it is
        /// set, players_list_log entries are ignored and the player index stays as it was.
        /// </summary>
        static string localProfileId = null;
        /// <summary>
        /// Position of the local player in the last players_list_log array, which picks the
        /// roster_N key read during a match; -1 means not found yet, and the value goes back to -1
        /// after every finished match.
        /// </summary>
        static int localPlayerIndex = -1;
        /// <summary>
        /// Last non-empty game_mode value seen in any entry, active match or not; match_start
        /// copies it into the new match as its starting gamemode.
        /// </summary>
        static string game_mode = "";

        // -------------------- Definition of Player Stats and Match list --------------------  
        public class Rainbow6MatchStats : IMatchStats
        {
            /// <summary>
            /// One match record for the local player; bMatchActive, matchid and TimeStamp are set
            /// here but declared in IMatchStats. The counters are floats so the same type can carry
            /// both per-match totals and the fractional averages from GetMatchAverages.
            /// </summary>
            public string uid { get; set; }
            public string name { get; set; }
            public string character_name { get; set; }
            public string character_id { get; set; }
            public string team_name { get; set; }
            public string operatorname { get; set; }
            public string omap_id { get; set; }
            public float kills { get; set; }
            public float deaths { get; set; }
            public float rounds { get; set; }
            public float round_wins { get; set; }
            public float assists { get; set; }
            public float score { get; set; }
            public float headshots { get; set; }
            public float knockouts { get; set; }
            public float team_score { get; set; }
            public float ping { get; set; }
            /// <summary>
            /// Set only by a matchOutcome entry: "victory" gives true, any other non-empty value
            /// gives false.
            /// </summary>
            public bool bwin { get; set; }
            public string gamemode { get; set; }
            public string gametype { get; set; }
            public int localplayerindex { get; set; }
            public string localplayerprofileid { get; set; }

            /// <summary>
            /// Gives each string field an empty string and TimeStamp DateTime.MinValue, which
            /// GetGameStats treats as "no time yet" when it saves an open match; team_name and
            /// omap_id stay null, and the team score step checks team_name with IsNullOrEmpty.
            /// </summary>
            public Rainbow6MatchStats()
            {
                bMatchActive = false;
                kills = 0;
                deaths = 0;
                assists = 0;
                score = 0;
                ping = 0;
                knockouts = 0;
                headshots = 0;
                uid = "";
                name = "";
                character_name = "";
                character_id = "";
                gamemode = "";
                gametype = "";
                operatorname = "";
                matchid = "";
                TimeStamp = DateTime.MinValue;
            }

            /// <summary>
            /// Forwards to the generic base reader with the game id and day window; the callers in
            /// this class rely on the 90-day default.
            /// </summary>
            public List<Rainbow6MatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<Rainbow6MatchStats>(gameID, DaysBack);
            }
            /// <summary>
            /// Hands the whole list to the generic base writer; GetGameStats, GetMatchData and
            /// GenerateRandomMatches write through here.
            /// </summary>
            public bool WriteAllMatches(List<Rainbow6MatchStats> rainbow6Matches, string gameID)
            {
                return WriteAllMatches<Rainbow6MatchStats>(rainbow6Matches, gameID);
            }
            /// <summary>
            /// Called once per match, at match_end, after the match has been added to the stored
            /// list.
            /// </summary>
            public bool SendRainbow6MatchToCloud(string gameID)
            {
                return SendMatchToCloud<Rainbow6MatchStats>(gameID);
            }
        }
        /// <summary>
        /// The methods below declare locals with this same name, so inside them matchStats means
        /// the local list, not this field.
        /// </summary>
        public List<Rainbow6MatchStats> matchStats;
        /// <summary>
        /// Comparison figures from GetCompData, read once at construction; null when there is no
        /// data or deserializing fails, and GetMatchData then fills the comparison column with
        /// blanks.
        /// </summary>
        private Rainbow6MatchStats CompMatchStats = null;

        // -------------------- Rainbow6 class helper functions --------------------  
        public Rainbow6Stats() : base("Rainbow Six Siege X", "10826")
        {
            // The base constructor gets a display name and an id string; gamename and gameid are
            // read after it has run. Any exception here is logged and swallowed, leaving
            // CompMatchStats null.
            try
            {
                // gamelogfile is static, so each new handler instance sets it again for every
                // instance.
                gamelogfile = gamename + ".log";

                GameData compdata = GetCompData(gameid);
                // deserialize compdata 
                if(compdata != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<Rainbow6MatchStats>(compdata.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
            }
        }

        public override bool IsBadMatch(IMatchStats match)
        {
            // A record that isn't this game's type always counts as bad.
            Rainbow6MatchStats stats = match as Rainbow6MatchStats;
            if (stats == null) return true;
            // Bad only when all four of kills, deaths, assists and score are zero; e.g. a match
            // with 0 kills, 0 deaths, 0 assists, 0 score but 5 rounds is still bad.
            return (stats.kills == 0 && stats.deaths == 0 && stats.assists == 0 && stats.score==0);
        }

        /// <summary>
        /// Uses a throwaway record only to reach the generic ReadMatches with this game's id and n.
        /// </summary>
        public override string GetMatches(int n)
        {
            // Get the last n Rainbow6 matches
            Rainbow6MatchStats Match = new Rainbow6MatchStats();
            return Match.ReadMatches<Rainbow6MatchStats>(gameid, n);
        }

        /// <summary>
        /// Averages finished matches from the last 90 days into avgStats and counts their wins.
        /// Returns how many matches were averaged: 0 for a null or empty list (avgStats all zeros),
        /// -1 on an exception (avgStats reset to a fresh zeroed record). Example: two qualifying
        /// matches with 10 and 4 kills, one of them a win, give avgStats.kills 7, wins 1 and a
        /// return of 2.
        /// </summary>
        public int GetMatchAverages(List<Rainbow6MatchStats> Matches, out Rainbow6MatchStats avgStats, out int wins)
        {
            int MatchCount = 0;
            wins = 0;
            avgStats = new Rainbow6MatchStats();

            try
            {
                // Return 0 if matches is null
                if (Matches == null || Matches.Count == 0)
                {
                    // wins and avgStats were set before this early return, so the caller still
                    // gets usable zeros.
                    return 0;
                }
                // Iterate through the matches and sum up the stats
                foreach (var match in Matches)
                {
                    // An open match is skipped, so half-played stats never reach the averages or
                    // the win count.
                    if (!match.bMatchActive)
                    {
                        // check if the match is older than 90 days
                        if (match.TimeStamp < DateTime.Now.AddDays(-90)) continue;

                        // The 90-day check above comes first, so wins counts only matches that are
                        // also counted in MatchCount.
                        if (match.bwin) wins++;

                        MatchCount++;
                        // Sum the stats
                        avgStats.AccumulateBaseFrom(match);
                        // The base fields are summed by AccumulateBaseFrom just above; this
                        // class's own counters are summed here.
                        avgStats.kills += match.kills;
                        avgStats.deaths += match.deaths;
                        avgStats.assists += match.assists;
                        avgStats.score += match.score;
                        avgStats.headshots += match.headshots;
                        avgStats.knockouts += match.knockouts;
                        avgStats.team_score += match.team_score;
                        avgStats.ping += match.ping;
                        avgStats.round_wins += match.round_wins;
                        avgStats.rounds += match.rounds;
                    }
                }

                // Calculate the average stats
                if (MatchCount > 0)
                {
                    // Only reached with MatchCount above 0, which keeps every division below from
                    // dividing by zero.
                    avgStats.FinalizeBaseAverages(MatchCount);

                    avgStats.kills = avgStats.kills / MatchCount;
                    avgStats.deaths = avgStats.deaths / MatchCount;
                    avgStats.assists = avgStats.assists / MatchCount;
                    avgStats.score = avgStats.score / MatchCount;
                    avgStats.headshots = avgStats.headshots / MatchCount;
                    avgStats.knockouts = avgStats.knockouts / MatchCount;
                    avgStats.team_score = avgStats.team_score / MatchCount;
                    avgStats.ping = avgStats.ping / MatchCount;
                    avgStats.round_wins = avgStats.round_wins / MatchCount;
                    avgStats.rounds = avgStats.rounds / MatchCount;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                avgStats = new Rainbow6MatchStats();
                return -1;
            }
            // Return the number of matches averaged
            return MatchCount;
        }

        /// <summary>
        /// Returns the averages as JSON only when more than MaxMatches matches were averaged,
        /// otherwise null; e.g. MaxMatches 5 with 5 qualifying matches gives null and with 6 gives
        /// JSON. A -1 error result also gives null.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            // get stats averages
            Rainbow6MatchStats CompStats = new Rainbow6MatchStats();
            // The empty record is used only to reach the reader here; the out parameter below
            // replaces it with the averages.
            List<Rainbow6MatchStats> matchStats = CompStats.ReadAllMatches(gameid);
            int wins;

            if (matchStats == null)
            {
                matchStats = new List<Rainbow6MatchStats>();
            }

            // Averages over a null read are avoided by the empty list above, which averages to 0
            // and so returns null.
            if (GetMatchAverages(matchStats, out CompStats, out wins) <= MaxMatches)
            {
               return null;
            }

            return JsonConvert.SerializeObject(CompStats);
        }
        /// <summary>
        /// Builds the summary grid: row 0 holds titles from SetTitles, and rows 1 to 9 each hold
        /// five cells: label, last match value, average, rank "k of N", and comparison value.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            // -------------------- Get Rainbow6 stats and check if key/matchtimestamps found --------------------
            List<Rainbow6MatchStats> matchStats = new List<Rainbow6MatchStats>();
            // The grid always has 25 row slots; rows this method doesn't fill stay null.
            rowstringlist = new List<string>[25];
            // Running GetGameStats first processes the pending event entries and writes the
            // result, so the grid reflects them.
            GetGameStats(out matchStats);
            if (matchStats == null)
            {
                matchStats = new List<Rainbow6MatchStats>();
            }
            Logger.Log($"{gamename} stats: {matchStats.Count} records read");

            rowstringlist[0] = SetTitles();

            // When the game is not running but the last stored match is still marked active, that
            // match is dropped and the list rewritten so it isn't shown as current.
            if (!IsGameActive(gamename, appinfoextendedlist) && matchStats.Count > 0 && matchStats[matchStats.Count-1].bMatchActive)
            {
                Logger.Log("GetAllMatches: " + gamename + " is not active. Deleting Active match", gamelogfile);
                matchStats.RemoveAt(matchStats.Count-1);
                Rainbow6MatchStats stats = new Rainbow6MatchStats();
                stats.WriteAllMatches(matchStats, gameid);
            }

            // The empty case still returns the title row plus one row of five cells with the
            // message in the middle cell.
            if (matchStats == null || matchStats.Count==0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            Rainbow6MatchStats avgStats = new Rainbow6MatchStats();
            int matchWins;

            //take the last game
            Rainbow6MatchStats lastGame = matchStats[^1];
            // lastGame was taken as the list's last entry before any sorting, and as a reference
            // it keeps its values while the list is reordered. The bMatchActive tested further
            // down is the handler's own member, read after this call, not lastGame's.
            UpdateMatchStatus(lastGame.bMatchActive,lastGame.matchid);
            // The count returned here is not used; the averages cover only finished matches from
            // 90 days, while the ranks below cover every entry in the list.
            GetMatchAverages(matchStats, out avgStats, out matchWins);

            //sort by kills
            matchStats.Sort((x, y) => y.kills.CompareTo(x.kills));
            // Sorted descending, so rank 1 is the most kills; ties take the best position.
            // Example: kills 12, 9, 9, 5 with lastGame at 9 gives index 1 and rank 2.
            int killRank = matchStats.FindIndex(a => a.kills == lastGame.kills) + 1;

            //sort by deaths
            matchStats.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            // Sorted ascending, so the fewest deaths ranks 1.
            int deathRank = matchStats.FindIndex(a => a.deaths == lastGame.deaths) + 1;

            //sort by score
            matchStats.Sort((x, y) => y.score.CompareTo(x.score));
            int scoreRank = matchStats.FindIndex(a => a.score == lastGame.score);

            //sort by team_score
            matchStats.Sort((x, y) => y.team_score.CompareTo(x.team_score));
            int team_scoreRank = matchStats.FindIndex(a => a.team_score == lastGame.team_score);

            //sort by assists
            matchStats.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assistRank = matchStats.FindIndex(a => a.assists == lastGame.assists) + 1;

            //sort by headshots
            matchStats.Sort((x, y) => y.headshots.CompareTo(x.headshots));
            int headshotRank = matchStats.FindIndex(a => a.headshots == lastGame.headshots) + 1;

            //sort by knockouts
            matchStats.Sort((x, y) => y.knockouts.CompareTo(x.knockouts));
            int knockoutsRank = matchStats.FindIndex(a => a.knockouts == lastGame.knockouts) + 1;

            //sort by score
            matchStats.Sort((x, y) => y.score.CompareTo(x.score));
            // Despite its name, kdaRank comes from a score sort and is the rank shown in the Score
            // row.
            int kdaRank = matchStats.FindIndex(a => a.score == lastGame.score) + 1;

            //sort by round_wins
            matchStats.Sort((x, y) => y.round_wins.CompareTo(x.round_wins));
            int roundWinsRank = matchStats.FindIndex(a => a.round_wins == lastGame.round_wins) + 1;

            //sort by ping
            matchStats.Sort((x, y) => x.ping.CompareTo(y.ping));
            int pingRank = matchStats.FindIndex(a => a.ping == lastGame.ping);

            // Needs SetTitles to return at least two entries, since cell 1 of the title row is
            // overwritten.
            if ( bMatchActive )
            {
                // Current Match
                rowstringlist[0][1] = "Current Match";
            }

            //Put each match on a line of its own with the stats in columns
            for (int i = 1; i < 10; i++)
            {
                // An exception is logged per row and the loop goes on, so a failed row may be left
                // partly filled.
                try
                {
                    rowstringlist[i] = new List<string>();
                    switch (i)
                    {
                        // add a row of strings for each match with the stats in columns]
                        case 1:
                            rowstringlist[i].Add("Kills");
                            // The last match is shown as whole numbers (F0) and averages and
                            // comparison values with one decimal (F1).
                            rowstringlist[i].Add($"{lastGame.kills:F0}");
                            rowstringlist[i].Add($"{avgStats.kills:F1}");
                            rowstringlist[i].Add(killRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.kills:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 2:
                            rowstringlist[i].Add("Deaths");
                            rowstringlist[i].Add($"{lastGame.deaths:F0}");
                            rowstringlist[i].Add($"{avgStats.deaths:F1}");
                            rowstringlist[i].Add(deathRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.deaths:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }

                            break;
                        case 3:
                            rowstringlist[i].Add("Head shots");
                            rowstringlist[i].Add($"{lastGame.headshots:F0}");
                            rowstringlist[i].Add($"{avgStats.headshots:F1}");
                            rowstringlist[i].Add(headshotRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.headshots:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 4:
                            rowstringlist[i].Add("Knock-outs");
                            rowstringlist[i].Add($"{lastGame.knockouts:F0}");
                            rowstringlist[i].Add($"{avgStats.knockouts:F1}");
                            rowstringlist[i].Add(knockoutsRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.knockouts:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 5:
                            rowstringlist[i].Add("Assists");
                            rowstringlist[i].Add($"{lastGame.assists:F0}");
                            rowstringlist[i].Add($"{avgStats.assists:F1}");
                            rowstringlist[i].Add(assistRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.assists:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 6:
                            rowstringlist[i].Add("Score");
                            rowstringlist[i].Add($"{lastGame.score:F0}");
                            rowstringlist[i].Add($"{avgStats.score:F1}");
                            rowstringlist[i].Add(kdaRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.score:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 7:
                            // Rounds has no rank or comparison value; blank cells keep the row at
                            // five columns.
                            rowstringlist[i].Add("Rounds");
                            rowstringlist[i].Add($"{lastGame.rounds:F0}");
                            rowstringlist[i].Add($"{avgStats.rounds:F1}");
                            rowstringlist[i].Add(" ");
                            rowstringlist[i].Add(" ");
                            break;
                        case 8:
                            rowstringlist[i].Add("Round Wins");
                            rowstringlist[i].Add($"{lastGame.round_wins:F0}");
                            rowstringlist[i].Add($"{avgStats.round_wins:F1}");
                            rowstringlist[i].Add(roundWinsRank.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add($"{CompMatchStats.round_wins:F1}");
                            }
                            else
                            {
                                rowstringlist[i].Add("  ");
                            }
                            break;
                        case 9:
                            // The average cell is blank and the rank cell shows wins over list
                            // size; e.g. 3 recent finished wins in a 10-entry list shows "3 / 10".
                            rowstringlist[i].Add("Win");
                            rowstringlist[i].Add(lastGame.bwin ? "1" : "0");
                            rowstringlist[i].Add(" ");
                            rowstringlist[i].Add($"{matchWins} / {matchStats.Count}");
                            rowstringlist[i].Add(" ");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Rainbow6 Stats Error: " + ex.Message);
                }

            }
            return rowstringlist;
        }

        //get all matches for all players in a game
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            // -------------------- Get Rainbow6 stats and check if key/matchtimestamps found --------------------
            List<Rainbow6MatchStats> Rainbow6Matches = new List<Rainbow6MatchStats>();
            // Builds a grid with one column per stored match, newest first: row 0 holds
            // timestamps, row 1 is an empty spacer, rows 2 to 10 hold one stat each, and each
            // row's first cell is its label. Like GetMatchData, it runs GetGameStats first.
            rowstringlist = new List<string>[25];
            GetGameStats(out Rainbow6Matches);
            // With no matches only row 1 is filled; row 0 stays null here, unlike in GetMatchData.
            if (Rainbow6Matches == null || Rainbow6Matches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }
            // Newest first by TimeStamp; an open match that GetGameStats stamped with the current
            // time sorts to the front.
            Rainbow6Matches = Rainbow6Matches.OrderByDescending(a => a.TimeStamp).ToList();

            //Put each match on a line of its own with the stats in columns
            for (int i = 0; i < 11; i++)
            {
                // Each row list is created before the switch, so the row that hits the default
                // case (row 1) is empty rather than null.
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");
                        // j runs from 1, so column j (after the label in column 0) holds match
                        // j-1.
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add($"{Rainbow6Matches[j-1].TimeStamp.ToString(matchDateTime)}");
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].kills.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].deaths.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Head Shots");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].headshots.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Knock-Outs");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].knockouts.ToString("F0"));
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("Score");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j-1].score.ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Rounds");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].rounds.ToString("F0"));
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Round Wins");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].round_wins.ToString("F0"));
                        }
                        break;
                    case 10:
                        rowstringlist[i].Add("Win");
                        for (int j = 1; j <= Rainbow6Matches.Count; j++)
                        {
                            rowstringlist[i].Add(Rainbow6Matches[j - 1].bwin ? "1" : "0");
                        }
                        break;
                    // Only row 1 reaches here in this loop; continue skips to the next row and
                    // leaves that row's list empty.
                    default:
                        continue;
                }
            }
            return rowstringlist;
        }
        /// <summary>
        /// Returns false when IMatchStats.NewGameData reports nothing new for this game id, or when
        /// no handler of this type is registered under gamename. Otherwise it runs GetGameStats on
        /// the registered handler, whose match_end step is where matches go to the cloud, and
        /// returns true whatever GetGameStats returned.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid) == false)
            {
                return false;
            }
            List<Rainbow6MatchStats> matchStats = null;
            // Goes through the registered handler for gamename rather than this instance, so
            // processing happens on the instance found there.
            Rainbow6Stats? GameStats = SpecificGameInfo.GetGameStatsHandler(gamename) as Rainbow6Stats;
            if (GameStats == null)
            {
                Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                return false;
            }
            GameStats.GetGameStats(out matchStats);
            return true;
        }
        //***************************************************
        // Update match status as well as list of matches
        //***************************************************

        public int GetGameStats(out List<Rainbow6MatchStats> Rainbow6Matches)
        {
            // Replays the game's event entries into match records, then writes them back. The
            // return value is the match count: stored matches (minus an active one taken out),
            // plus each match finished in this call, plus an open match still pending. Example: 4
            // stored with the last active gives 3; one match_end brings it to 4. returnval
            // separately counts records that changed something and decides whether to write. On an
            // exception it returns -1 with the out list null.
            int returnval = 0;

            try
            {
                Rainbow6MatchStats stats = new Rainbow6MatchStats();
                // Stored matches, oldest first as they were appended; the last one may still be
                // marked active.
                Rainbow6Matches = stats.ReadAllMatches(gameid);
                // -------------------- Generate stats --------------------

                List<GameData> GameData = ReadGameData(gameid);

                // The event entries from ReadGameData are handled in list order, and each must be
                // a JSON object with feature, key and value.
                if (Rainbow6Matches != null)
                {
                    returnval = Rainbow6Matches.Count;
                    Logger.Log("GetGameStats: " + returnval.ToString() + " matches read");
                }
                else
                {
                    Rainbow6Matches = new List<Rainbow6MatchStats>();
                }

                bool bActive=false;
                int MatchCount=0;
                if (Rainbow6Matches.Count > 0)
                {
                    // Only the last stored record decides whether a match is in progress, so
                    // processing resumes that match instead of waiting for match_start.
                    bActive = Rainbow6Matches[Rainbow6Matches.Count - 1].bMatchActive;
                    MatchCount = Rainbow6Matches.Count;
                }

                Rainbow6MatchStats newMatch = null;
                string matchid="";

                if (bActive)
                {
                    // get active match then remove it from the database
                    MatchCount--;
                    // The open match becomes the working match with its counters and matchid
                    // intact; every record marked active is then removed, and the working match is
                    // added back at match_end or at the end of this call.
                    newMatch = Rainbow6Matches[Rainbow6Matches.Count - 1];
                    string matchString = JsonConvert.SerializeObject(newMatch);
                    Logger.Log("GetGameStats: Rainbow Six Active match stats: " + matchString, gamelogfile);
                    matchid = newMatch.matchid;
                    Rainbow6Matches.RemoveAll(a => a.bMatchActive == true);
                }

                // The count is reset so only records that change something below count toward the
                // write at the end.
                returnval = 0;

                foreach (GameData gentry in GameData)
                {
                    // An entry that isn't valid JSON throws to the outer handler, which ends the
                    // whole call with -1.
                    JObject o = JObject.Parse(gentry.JSONString);
                    // get feature and key values
                    string? feature = o.Value<string>("feature");
                    string? key = o.Value<string>("key");
                    // value may be any JSON token; ToString turns an object or array into JSON
                    // text, which the roster, score and players steps parse again.
                    string? val = o["value"]?.ToString();
                    if (key == null) key = "";
                    if (val == null) val = "";
                    Logger.Log("Processing Rainbow Six Record " + returnval.ToString() + " Feature: " + feature + " Key: " + key);

                    // Remember the current game mode
                    if (key == "game_mode"  && !string.IsNullOrEmpty(val))
                    {
                        // Read even when no match is in progress, so a mode seen before
                        // match_start still reaches the next match.
                        game_mode = val;
                        Logger.Log("Rainbow6 gamemode found: " + val, gamelogfile);
                    }
                    // Get the profileid of the local player
                    if (key == "account_id_log")
                    {
                        // The value is itself a JSON string whose content object holds profileId;
                        // parse errors are logged here and the loop goes on.
                        try
                        {
                            JObject innerJson = JObject.Parse(val);

                            if (innerJson["content"] is JObject content)
                            {
                                JToken? profileId = content["profileId"];

                                if (profileId != null && profileId.Type != JTokenType.Null)
                                {
                                    localProfileId = profileId.ToString();
                                }
                                else
                                {
                                    Logger.Log("profileId is missing or null in content: ");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Rainbow6 account_id_log Error: " + ex.Message);
                        }
                    }
                    // find local player index
                    if (key == "players_list_log")
                    {
                        // Without a known profile id the entry is skipped and localPlayerIndex
                        // keeps its previous value.
                        if (localProfileId != null)
                        {
                            // A value that isn't a JSON array throws past this block to the outer
                            // handler, ending the call with -1.
                            JArray playersArray = JArray.Parse(val);

                            for (int i = 0; i < playersArray.Count; i++)
                            {
                                // Stops at the first entry whose profile_id matches; if none
                                // matches, the previous index stays.
                                if (playersArray[i]["profile_id"]?.ToString() == localProfileId)
                                {
                                    localPlayerIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                    // match_start always opens a new working match; one still open at that point
                    // is replaced and not added to the list.
                    if (feature == "match_info" && key == "match_start")
                    {
                        Logger.Log("New Rainbow6 Match Found.", gamelogfile);
                        returnval++;
                        bActive = true;
                        // The current time serves as matchid until a match_id entry supplies one.
                        matchid = DateTime.Now.ToString();
                        newMatch = new Rainbow6MatchStats();
                        newMatch.bMatchActive = true;
                        newMatch.matchid = matchid;
                        newMatch.gamemode = game_mode;
                        // name starts as the profile id and is overwritten if a roster entry gives
                        // a player name.
                        newMatch.name = localProfileId;
                    }
                    // The match_start entry itself also reaches this block and, matching no
                    // branch, is logged as thrown away.
                    if (bActive)
                    {
                        Logger.Log("Rainbow 6 in game stats processing.");
                        // in game stats processing here
                        try
                        {
                            // The first matching branch handles the entry; kill needs both feature
                            // and key to be "kill", while most other branches match on the key
                            // alone.
                            if (feature == "kill" && key == "kill" && newMatch != null)
                            {
                                returnval++;
                                newMatch.kills ++;
                                Logger.Log($"Rainbow6 Kill found: {newMatch.kills} ", gamelogfile);
                            } else if (key=="headshot" && newMatch != null) {
                                    returnval++;
                                    newMatch.headshots ++;
                                    Logger.Log($"Rainbow6 Headshot found: {newMatch.headshots} ", gamelogfile);
                            } else if (key == "death" && newMatch != null) { 
                                    returnval++;
                                    newMatch.deaths ++;
                                    Logger.Log($"Rainbow6 Death found: {newMatch.deaths} ", gamelogfile);
                            } else if (key == "knockout" && newMatch != null) {
                                    returnval++;
                                    newMatch.knockouts ++;
                                    Logger.Log($"Rainbow6 Knockout found: {newMatch.knockouts} ", gamelogfile);

                            } else if (key == "scene" && newMatch != null)
                            {
                                // scene overwrites gamemode, so whichever of scene or game_mode
                                // comes later wins.
                                try
                                {
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        returnval++;
                                        newMatch.gamemode = val;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 scene error: " + ex.Message);
                                }
                            }
                            else if (feature == "match_info" && key == "match_id" && newMatch != null)
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        returnval++;
                                        string temp = val;
                                        newMatch.matchid = temp;
                                        Logger.Log("Rainbow6 match_id found: " + temp, gamelogfile);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 scene error: " + ex.Message);
                                }
                            } else if (feature == "match_info" && key == $"roster_{localPlayerIndex}")
                            {
                                // Only the roster key for the local player's index is read; with
                                // the index at -1 the key looked for is "roster_-1".
                                try
                                {
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        JObject roster = JObject.Parse(val);
                                        // A roster entry can still create a working match here
                                        // when none exists, marked active like one from
                                        // match_start.
                                        if (newMatch == null)
                                        {
                                            newMatch = new Rainbow6MatchStats();
                                            newMatch.bMatchActive = true;
                                        }
                                        returnval++;
                                        // Each field is checked as a string first so a missing or
                                        // empty value leaves the current value alone; numeric
                                        // values are then read as floats, and a non-numeric one
                                        // throws and is logged below.
                                        if (!string.IsNullOrEmpty(roster.Value<string>("player_id"))) newMatch.uid = roster.Value<string>("player_id");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("player"))) newMatch.name = roster.Value<string>("player");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("player_id"))) newMatch.character_id = roster.Value<string>("player_id");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("player"))) newMatch.character_name = roster.Value<string>("player");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("team"))) newMatch.team_name = roster.Value<string>("team");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("operator"))) newMatch.operatorname = roster.Value<string>("operator");
                                        // Roster totals replace the per-event counts: if 3 kill
                                        // entries were counted and the roster says 5, kills
                                        // becomes 5, and later kill entries add to 5.
                                        if (!string.IsNullOrEmpty(roster.Value<string>("kills"))) newMatch.kills = roster.Value<float>("kills");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("deaths"))) newMatch.deaths = roster.Value<float>("deaths");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("assists"))) newMatch.assists = roster.Value<float>("assists");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("ping"))) newMatch.ping = roster.Value<float>("ping");
                                        if (!string.IsNullOrEmpty(roster.Value<string>("score"))) newMatch.score = roster.Value<float>("score");
                                        Logger.Log($"Rainbow6 player roster stats found: {newMatch.name} {newMatch.character_name} {newMatch.kills} {newMatch.deaths} {newMatch.assists} {newMatch.score}", gamelogfile);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 roster stats Error: " + ex.Message);
                                }
                            }
                            else if (feature == "match" && key == "score")
                            {
                                // The value is a JSON object keyed by team name; e.g.
                                // {"Blue":3,"Orange":2} with team_name Blue sets team_score 3.
                                // Nothing is set before a roster entry has supplied team_name.
                                try
                                {
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        JObject roster = JObject.Parse(val);
                                        returnval++;
                                        if (newMatch != null && !string.IsNullOrEmpty(newMatch.team_name) && roster.ContainsKey(newMatch.team_name)) newMatch.team_score = roster.Value<float>(newMatch.team_name);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 roster stats Error: " + ex.Message);
                                }
                            }
                            else if (key == "map_id")
                            {
                                try
                                {
                                    // Counted even when there is no working match to store the map
                                    // on.
                                    returnval++;
                                    if (!string.IsNullOrEmpty(val) && newMatch != null)
                                    {
                                        newMatch.omap_id = val;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 map_id stats Error: " + ex.Message);
                                }
                            }

                            else if (key == "roundOutcome") {
                                // Every roundOutcome adds a round, even with an empty value; only
                                // "victory" also adds a round win.
                                try
                                {
                                    if (newMatch != null)
                                    {
                                        newMatch.rounds += 1;
                                    }
                                    if (!string.IsNullOrEmpty(val) && newMatch != null)
                                    {
                                        returnval++;
                                        if (val == "victory")
                                        {
                                            newMatch.round_wins += 1;
                                        }
                                        Logger.Log("Rainbow6 raoundOutcome found: " + val);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 matchOutcome stats Error: " + ex.Message);
                                }
                            }

                            else if (key == "matchOutcome")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(val) && newMatch != null)
                                    {
                                        returnval++;
                                        // Any non-empty outcome other than "victory" counts as a
                                        // loss.
                                        if (val == "victory")
                                        {
                                            newMatch.bwin = true;
                                        }
                                        else
                                        {
                                            newMatch.bwin = false;
                                        }
                                        Logger.Log($"Rainbow6 matchOutcome found: {val}, bwin value {newMatch.bwin}", gamelogfile);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6 matchOutcome stats Error: " + ex.Message);
                                }
                            }
                            else if (key == "game_mode")
                            {
                                // Seen during a match, game_mode updates both the static mode
                                // (above) and the working match.
                                Logger.Log("Rainbow6 game mode found");
                                try
                                {
                                    if (!string.IsNullOrEmpty(val) && newMatch != null)
                                    {
                                        newMatch.gamemode = val;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Rainbow6game mode error: " + ex.Message);
                                }
                            }
                            else if (key=="match_end")
                            {
                                // Clearing bActive means entries up to the next match_start skip
                                // the in-match branches, though game_mode, account and player list
                                // entries are still read.
                                bActive = false;
                                if (newMatch != null) { 
                                    returnval++;
                                    // The finished match takes its time from the match_end entry,
                                    // not from the clock.
                                    newMatch.TimeStamp = gentry.TimeStamp;
                                    newMatch.bMatchActive = false;
                                    Logger.Log($"Rainbow6 player Game End found: {newMatch.name} {newMatch.character_name} {newMatch.kills} {newMatch.deaths} {newMatch.assists} {newMatch.score}", gamelogfile);
                                    UIClient.UpdateSysMetrics(gamename, newMatch);
                                    // The match is added to the list before it is sent and before
                                    // the notification, so the write at the end includes it.
                                    Rainbow6Matches.Add(newMatch);
                                    //update new match
                                    newMatch.SendRainbow6MatchToCloud(gameid);
                                    UIClient.SendMatchEndNotification(gamename, gameid);
                                    newMatch = null;
                                    MatchCount++;
                                    // The index is reset so the next match needs a fresh
                                    // players_list_log before its roster can be read.
                                    localPlayerIndex= -1;
                                }
                            }
                            else
                            {
                                // Throw out
                                Logger.Log("Rainbow6 inmatch throwing away record " + returnval.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(gamename + " stats Error: " + ex.Message);
                        }
                    }
                }
                // add last match if active
                if (bActive && newMatch != null)
                {
                    // A match still open when the entries run out is saved marked active; the next
                    // call takes it out and resumes it.
                    returnval++;
                    newMatch.bMatchActive = true;
                    // Only the DateTime.MinValue set by the constructor is replaced, so a time
                    // already stored on a resumed match is kept.
                    if (newMatch.TimeStamp == DateTime.MinValue) newMatch.TimeStamp = DateTime.Now;
                    Logger.Log($"Saving Active match: {newMatch.name} {newMatch.character_name}  Kills {newMatch.kills} dealths {newMatch.deaths} assists {newMatch.assists} score {newMatch.score}", gamelogfile);
                    UIClient.UpdateSysMetrics(gamename, newMatch);
                    Rainbow6Matches.Add(newMatch);
                    MatchCount++;
                    newMatch = null;
                }
                   
                // write out the records
                if (returnval > 0)
                {
                    // Nothing is written when no entry changed anything and no open match was
                    // saved.
                    if (Rainbow6Matches != null)
                    {
                        RemoveBadMatches(Rainbow6Matches);
                        stats.WriteAllMatches(Rainbow6Matches, gameid);
                    }
                }
                // MatchCount, not returnval, is returned, so the count of processed records is
                // only used for the write decision.
                return MatchCount;
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                // The out parameter must be assigned on every path, so the failure path sets it to
                // null.
                Rainbow6Matches = null!;
                return -1;
            }
        }
        /// <summary>
        /// Fills the store with test matches spread over the last daysBack days using the inherited
        /// random source; Next(min, max) excludes max, so kills fall between 0 and 24 and score
        /// between 500 and 4999.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");
            List<Rainbow6MatchStats> random = new();
            for (int i = 0; i < matchesPerGame; i++)
            {
                // The matchid joins the current time to a random number from 1000 to 9998, so ids
                // made in the same second can still differ.
                var match = new Rainbow6MatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"R6_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    character_name = "Operator",
                    character_id = "op_01",
                    team_name = _rng.NextDouble() < 0.5 ? "Blue" : "Orange",
                    kills = _rng.Next(0, 25),
                    deaths = _rng.Next(0, 20),
                    assists = _rng.Next(0, 15),
                    score = _rng.Next(500, 5000),
                    headshots = _rng.Next(0, 15),
                    knockouts = _rng.Next(0, 10),
                    team_score = _rng.Next(0, 7),
                    ping = _rng.Next(10, 120),
                    round_wins = _rng.Next(0, 10),
                    rounds = _rng.Next(3, 15),
                    bwin = _rng.NextDouble() < 0.5,
                    gamemode = "Ranked",
                    gametype = "Bomb"
                };

                // Each match goes through PopulateTelemetry before it joins the list.
                PopulateTelemetry(match);
                random.Add(match);
            }

            // Sorted oldest first so the newest is last, the same order GetGameStats appends in
            // and the order GetMatchData reads its last match from.
            random = random.OrderBy(x => x.TimeStamp).ToList();
            var stats = new Rainbow6MatchStats();
            stats.WriteAllMatches(random, gameid);
        }
    }
}
