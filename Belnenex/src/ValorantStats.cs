/*
 * Turns Valorant event records into per-match statistics, keeps them in a stored match list, and
 * formats that list into string grids for display. GetGameStats is the core: it reloads stored
 * matches, resumes the last one if it was still active, replays raw game events to build or finish
 * matches, sends each finished match to the cloud, and rewrites the list when anything changed.
 * GetMatchData and GetAllMatches both call it first, then drop a leftover active record once the
 * game is no longer running, before building their rows. Averages skip active and old matches, and
 * the last list element is treated throughout as the newest or in-progress match.
 * ValorantMatchStats holds one match and forwards storage and upload to inherited generic helpers.
 */
using Microsoft.Win32;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing;
using System.Collections.Concurrent;
using System.Numerics;
using Vortice.DXGI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using NAudio.CoreAudioApi;
using System.ServiceProcess;

namespace Belnenex
{
    #region ValClasses
    /// <summary>
    /// Valorant handler built on SpecificGameInfo; the base constructor receives the game name and
    /// id, which later calls read back through gamename and gameid.
    /// </summary>
    internal class ValorantStats : SpecificGameInfo
    {
        public List<ValorantMatchStats> matchStats;
        /// <summary>
        /// Comparison stats loaded once in the constructor; while this is null, every comparison
        /// column in GetMatchData shows a blank cell instead of a value.
        /// </summary>
        ValorantMatchStats CompMatchStats = null;

        /// <summary>
        /// Loads comparison data through GetCompData and deserializes its JSON into CompMatchStats.
        /// A missing record leaves the field null, and any read or parse failure is only logged, so
        /// the handler is still built.
        /// </summary>
        public ValorantStats() : base("Valorant", "21640")
        {
            try
            {
                GameData gamedata = GetCompData(gameid);
                if (gamedata != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<ValorantMatchStats>(gamedata.JSONString);
                }
            }
            catch (Exception e)
            {
                Logger.Log(gamename + " Error: " + e.Message);
            }
        }

        /// <summary>
        /// A record counts as bad when it is not a ValorantMatchStats or when all nine numeric
        /// stats are exactly zero; a single nonzero value, for example one kill, keeps the match.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            ValorantMatchStats vstats = match as ValorantMatchStats;

            if (vstats == null)
            {
                return true;
            }

            return ((vstats.shield == 0.0f) && (vstats.ult_points == 0.0f) && (vstats.ult_max == 0.0f)
                    && (vstats.kills == 0.0f) && (vstats.deaths == 0.0f) && (vstats.assists == 0.0f)
                     && (vstats.money == 0.0f) && (vstats.round_wins == 0.0f) && (vstats.round_losses == 0.0f));
        }

        #region Display Methods
        public override string GetActiveMatchID()
        {
            Logger.Log("GetActiveMatchID: " + gamename + " MatchID: " + this.MatchID);
            return this.MatchID;
        }

        /// <summary>
        /// The throwaway instance only supplies the type for the generic ReadMatches, which
        /// receives the game id and n and produces the returned string.
        /// </summary>
        public override string GetMatches(int n)
        {
            var matches = new ValorantMatchStats();
            return matches.ReadMatches<ValorantMatchStats>(this.gameid, n);
        }

        /// <summary>
        /// Averages every numeric stat over the usable matches: records still active and those with
        /// a TimeStamp more than 90 days before now are skipped. Sums are gathered in avgStats and
        /// divided once by the count, so with kills of 10 and 20 plus an active match at 30, count
        /// is 2 and the kills average is 15. Returns 0 for a null or empty list, -1 after an
        /// exception with avgStats reset to zeros, otherwise the number of matches used.
        /// </summary>
        public int GetMatchAverages(List<ValorantMatchStats> Matches, out ValorantMatchStats avgStats, out int wins)
        {
            int count = 0;
            wins = 0;
            avgStats = new ValorantMatchStats();
            try
            {
                if ((Matches == null) || (Matches.Count == 0))
                {
                    return 0;
                }

                foreach (var match in Matches)
                {
                    if (match.bMatchActive)
                        continue;
                    if (match.TimeStamp < DateTime.Now.AddDays(-90))
                        continue;
                    count++;

                    // The inherited fields go through AccumulateBaseFrom per match and
                    // FinalizeBaseAverages once with the same count, mirroring the local sums and
                    // divisions.
                    avgStats.AccumulateBaseFrom(match);
                    avgStats.kills += match.kills;
                    avgStats.assists += match.assists;
                    avgStats.money += match.money;
                    avgStats.deaths += match.deaths;
                    avgStats.shield += match.shield;
                    avgStats.ult_points += match.ult_points;
                    avgStats.ult_max += match.ult_max;
                    avgStats.round_wins += match.round_wins;
                    avgStats.round_losses += match.round_losses;
                }
                // Guards the divisions: when every match was skipped, count is 0 and avgStats
                // stays all zeros instead of dividing by zero.
                if (count > 0)
                {
                    avgStats.FinalizeBaseAverages(count);
                    avgStats.kills = avgStats.kills / count;
                    avgStats.assists = avgStats.assists / count;
                    avgStats.money = avgStats.money / count;
                    avgStats.deaths = avgStats.deaths / count;
                    avgStats.shield = avgStats.shield / count;
                    avgStats.ult_points = avgStats.ult_points / count;
                    avgStats.ult_max = avgStats.ult_max / count;
                    avgStats.round_wins = avgStats.round_wins / count;
                    avgStats.round_losses = avgStats.round_losses / count;
                }
            }
            catch (Exception e)
            {
                Logger.Log(gamename + " stats Error: " + e.Message);
                avgStats = new ValorantMatchStats();
                return -1;
            }
            return count;
        }

        /// <summary>
        /// Returns the averages as JSON only when more than MaxMatches matches were counted: with
        /// MaxMatches 5, five counted matches give null and six give JSON. An error result of -1
        /// also gives null. The local matches instance first reads the list and is then overwritten
        /// through the out parameter with the averages.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            var matches = new ValorantMatchStats();
            var stats = matches.ReadAllMatches(this.gameid);
            int cnt = 0;
            if (stats == null)
            {
                stats = new List<ValorantMatchStats>();
            }
            if (GetMatchAverages(stats, out matches, out cnt) <= MaxMatches)
                return null;
            return (JsonConvert.SerializeObject(matches));
        }

        /// <summary>
        /// Builds the summary grid: row 0 holds titles, rows 1 to 9 each hold a stat name, the
        /// latest match value, the average, its rank among stored matches and the comparison value,
        /// and row 10 holds the agent. On the normal path only the first eleven of the 25 slots are
        /// filled.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<ValorantMatchStats> valorantMatches = new List<ValorantMatchStats>();

            rowstringlist = new List<string>[25];

            // GetGameStats also processes new events and may upload finished matches, so building
            // this grid carries those side effects.
            GetGameStats(out valorantMatches);

            if (valorantMatches == null)
            {
                valorantMatches = new List<ValorantMatchStats>();
            }

            Logger.Log(gamename + ": " + valorantMatches.Count.ToString() + " records read");

            rowstringlist[0] = SetTitles();
            // Once the game is no longer running, a trailing active record cannot be finished by
            // new events, so it is removed and the trimmed list is written back.
            if ((valorantMatches != null) && (!IsGameActive(gamename, appinfoextendedlist)) && valorantMatches.Count > 0)
            {
                if (valorantMatches[valorantMatches.Count - 1].bMatchActive)
                {
                    valorantMatches.RemoveAt(valorantMatches.Count - 1);
                }
                ValorantMatchStats valorantStats = new ValorantMatchStats();
                valorantStats.WriteAllMatches(valorantMatches, gameid);
            }
            // With no matches, row 0 keeps its titles and row 1 places the message in the middle
            // of five cells, matching the width of the normal rows.
            if (valorantMatches == null || valorantMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            ValorantMatchStats Avgstats = new ValorantMatchStats();
            // The latest match must be captured before the sorts below reorder the list in place;
            // after them the last element is no longer the newest.
            ValorantMatchStats lastGame = valorantMatches[valorantMatches.Count - 1];
            // Passes the latest match's active flag and id to the base class; the bMatchActive
            // test further down reads the inherited flag after this call.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);

            int w = 0;
            // Averages skip active and 90-day-old records, while the "of N" totals below count
            // every record in the list.
            int cnt = GetMatchAverages(valorantMatches, out Avgstats, out w);
            // Each rank sorts the list on one stat and takes the first index holding the latest
            // match's value, so equal values share the best position: kills of 25, 20, 20, 12 with
            // a latest 20 give rank 2 of 4.
            valorantMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            int killrank = valorantMatches.FindIndex(a => a.kills == lastGame.kills) + 1;
            valorantMatches.Sort((x, y) => y.money.CompareTo(x.money));
            int moneyrank = valorantMatches.FindIndex(a => a.money == lastGame.money) + 1;
            valorantMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assistrank = valorantMatches.FindIndex(a => a.assists == lastGame.assists) + 1;
            // Ascending order here, unlike the stats above, so the fewest deaths rank first; round
            // losses below are sorted the same way.
            valorantMatches.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            int deathrank = valorantMatches.FindIndex(a => a.deaths == lastGame.deaths) + 1;
            valorantMatches.Sort((x, y) => y.shield.CompareTo(x.shield));
            int shieldrank = valorantMatches.FindIndex(a => a.shield == lastGame.shield) + 1;
            valorantMatches.Sort((x, y) => y.ult_points.CompareTo(x.ult_points));
            int ultpointrank = valorantMatches.FindIndex(a => a.ult_points == lastGame.ult_points) + 1;
            valorantMatches.Sort((x, y) => y.ult_max.CompareTo(x.ult_max));
            int ultmaxrank = valorantMatches.FindIndex(a => a.ult_max == lastGame.ult_max) + 1;
            valorantMatches.Sort((x, y) => y.round_wins.CompareTo(x.round_wins));
            int roundwinrank = valorantMatches.FindIndex(a => a.round_wins == lastGame.round_wins) + 1;
            valorantMatches.Sort((x, y) => x.round_losses.CompareTo(y.round_losses));
            int roundloserank = valorantMatches.FindIndex(a => a.round_losses == lastGame.round_losses) + 1;

            // rowstringlist[0] comes from SetTitles and must hold at least two entries, since its
            // second title is replaced while a match is in progress.
            if (bMatchActive)
            {
                rowstringlist[0][1] = "Current Match";
            }

            // Latest values print with no decimals, averages and comparisons with one; a missing
            // comparison prints as two spaces, so every stat row keeps five cells.
            for (int i = 1; i < 11; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 1:
                        rowstringlist[i].Add("Kills");
                        rowstringlist[i].Add(lastGame.kills.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.kills.ToString("F1"));
                        rowstringlist[i].Add(killrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.kills.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(lastGame.assists.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.assists.ToString("F1"));
                        rowstringlist[i].Add(assistrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.assists.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Deaths");
                        rowstringlist[i].Add(lastGame.deaths.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.deaths.ToString("F1"));
                        rowstringlist[i].Add(deathrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.deaths.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Shield");
                        rowstringlist[i].Add(lastGame.shield.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.shield.ToString("F1"));
                        rowstringlist[i].Add(shieldrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.shield.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Money");
                        rowstringlist[i].Add(lastGame.money.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.money.ToString("F1"));
                        rowstringlist[i].Add(moneyrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.money.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("ULT Points");
                        rowstringlist[i].Add(lastGame.ult_points.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.ult_points.ToString("F1"));
                        rowstringlist[i].Add(ultpointrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.ult_points.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("ULT Max");
                        rowstringlist[i].Add(lastGame.ult_max.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.ult_max.ToString("F1"));
                        rowstringlist[i].Add(ultmaxrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.ult_max.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Round Wins");
                        rowstringlist[i].Add(lastGame.round_wins.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.round_wins.ToString("F1"));
                        rowstringlist[i].Add(roundwinrank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.round_wins.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Round Losses");
                        rowstringlist[i].Add(lastGame.round_losses.ToString("F0"));
                        rowstringlist[i].Add(Avgstats.round_losses.ToString("F1"));
                        rowstringlist[i].Add(roundloserank.ToString() + " of " + valorantMatches.Count.ToString());
                        if (CompMatchStats != null)
                        {
                            rowstringlist[i].Add(CompMatchStats.round_losses.ToString("F1"));
                        }
                        else
                        {
                            rowstringlist[i].Add("  ");
                        }
                        break;
                    // The agent row carries only the latest match's character; its other cells are
                    // blanks because a name has no average, rank or comparison.
                    case 10:
                        rowstringlist[i].Add("Agent");
                        rowstringlist[i].Add(lastGame.character ?? "");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        break;
                    default:
                        break;
                }

            }
            return rowstringlist;

        }


        /// <summary>
        /// Builds a grid with one column per stored match, newest first: row 0 holds match times
        /// formatted with matchDateTime, row 1 is an empty list, and rows 2 to 11 hold one stat
        /// each after its name. With three matches the kills row might read Kills, 12, 7, 20, where
        /// 12 belongs to the newest match.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<ValorantMatchStats> valorantMatches = new List<ValorantMatchStats>();
            rowstringlist = new List<string>[25];

            GetGameStats(out valorantMatches);

            // Same cleanup as in GetMatchData: a trailing active record is dropped and the list
            // rewritten once the game has stopped.
            if (valorantMatches != null && !IsGameActive(gamename, appinfoextendedlist) && valorantMatches.Count > 0)
            {
                if (valorantMatches[valorantMatches.Count - 1].bMatchActive)
                {
                    valorantMatches.RemoveAt(valorantMatches.Count - 1);
                }
                ValorantMatchStats valorantStats = new ValorantMatchStats();
                valorantStats.WriteAllMatches(valorantMatches, gameid);
            }

            if (valorantMatches == null || valorantMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }
            // Sorting by TimeStamp descending puts the newest match in the first data column;
            // every row uses this one order, so column j of each row describes the same match.
            valorantMatches = valorantMatches.OrderByDescending(a => a.TimeStamp).ToList();
            // Case 1 falls to default and leaves row 1 as an empty list between the time header
            // and the stat rows.
            for (int i = 0; i < 12; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Kills");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].kills.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Assists");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Deaths");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].deaths.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Shield");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].shield.ToString("F0"));
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Money");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].money.ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("ULT Points");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].ult_points.ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("ULT MAX");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].ult_max.ToString("F0"));
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Round Wins");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].round_wins.ToString("F0"));
                        }
                        break;
                    case 10:
                        rowstringlist[i].Add("Round Losses");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].round_losses.ToString("F0"));
                        }
                        break;
                    case 11:
                        rowstringlist[i].Add("Agent");

                        for (int j = 1; j <= valorantMatches.Count; j++)
                        {
                            rowstringlist[i].Add(valorantMatches[j - 1].character ?? "");
                        }
                        break;
                    default:
                        break;
                }

            }
            return rowstringlist;

        }

        /// <summary>
        /// Returns true only when NewGameData reports new data for this game; it then fetches the
        /// registered handler and runs GetGameStats on it for its side effects of storing,
        /// uploading and notifying, discarding the returned list. A handler that is not a
        /// ValorantStats is logged and gives false.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid) == true)
            {
                var specgametypes = GetGameStatsHandler(gamename) as ValorantStats;
                if (specgametypes == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }

                specgametypes.GetGameStats(out List<ValorantMatchStats> valorantMatches);
                return true;
            }
            return false;
        }
        #endregion

        #region Read Game File
        /// <summary>
        /// Replays raw events from ReadGameData on top of the stored match list, in order: a
        /// pseudo_match_id starts a match, local-player scoreboard and score entries update it, and
        /// match_outcome finishes it, uploads it and appends it as inactive. A match still open
        /// after the last event is appended as active so the next call can resume it. Returns the
        /// record count tracked in cnt, or -1 with a null list after an outer failure.
        /// </summary>
        public int GetGameStats(out List<ValorantMatchStats> ValorantMatches)
        {

            int newmatchcount = 0;
            string prevmatchID = "";

            try
            {
                ValorantMatchStats valorantStats = new ValorantMatchStats();
                ValorantMatches = valorantStats.ReadAllMatches(gameid);

                List<GameData> GameDataList = ReadGameData(gameid);

                if (ValorantMatches != null)
                {
                    // This count is only logged; newmatchcount is reset to zero before the events
                    // are read and from then on counts applied changes, which decide whether the
                    // list is rewritten.
                    newmatchcount = ValorantMatches.Count;
                    Logger.Log($"GetGameStats: {newmatchcount} matches read");
                }
                else
                {
                    ValorantMatches = new List<ValorantMatchStats>();
                }
                bool bActiveMatch = false;

                int cnt = 0;
                if (ValorantMatches.Count > 0)
                {
                    // In this method an open match is appended after all finished ones, so only
                    // the last record is checked for an active flag.
                    bActiveMatch = ValorantMatches[ValorantMatches.Count - 1].bMatchActive;
                    cnt = ValorantMatches.Count;
                }
                ValorantMatchStats currentValorantMatch = null;
                if (bActiveMatch)
                {
                    // cnt leaves out the resumed record, which is removed below and counted again
                    // only when it is appended at the end.
                    cnt--;
                    currentValorantMatch = ValorantMatches[ValorantMatches.Count - 1];
                    string jsonStringout = JsonConvert.SerializeObject(currentValorantMatch);
                    Logger.Log($"GetGameStats: Active match stats: {jsonStringout}");
                }

                prevmatchID = "";
                if (bActiveMatch && currentValorantMatch != null)
                {
                    // Keeping the resumed match's id in prevmatchID means a repeated
                    // pseudo_match_id for that same match does not start a new one; removing every
                    // active record avoids a duplicate when it is appended again later.
                    prevmatchID = currentValorantMatch.matchid;
                    ValorantMatches.RemoveAll(a => a.bMatchActive);
                }


                newmatchcount = 0;
                foreach (GameData gamedata in GameDataList)
                {
                    // Each GameData carries a JSON object with feature, key and value; value may
                    // itself be an object and is turned into text with ToString. An entry that is
                    // not valid JSON throws here, outside the per-event try blocks, and ends the
                    // whole call through the outer catch.
                    var rawdata = JObject.Parse(gamedata.JSONString);
                    string feature = rawdata.Value<string>("feature");
                    string key = rawdata.Value<string>("key");
                    string value = rawdata?["value"]?.ToString();
                    if (key == null)
                    {
                        key = "";
                    }
                    if (value == null)
                    {
                        value = "";
                    }

                    // A pseudo_match_id different from the current one starts a fresh match
                    // object; any match still held in currentValorantMatch at that point is
                    // replaced without being added to the list.
                    if (feature == "match_info" && key == "pseudo_match_id" && value != "" && prevmatchID != value) // New Match
                    {
                        Logger.Log($"New Valorant Match Found: {value}");
                        newmatchcount++;
                        bActiveMatch = true;
                        prevmatchID = value;
                        currentValorantMatch = new ValorantMatchStats();
                        currentValorantMatch.bMatchActive = true;
                        currentValorantMatch.matchid = prevmatchID;
                    }
                    // Events are applied only while a match is open, so those arriving after
                    // match_outcome and before the next pseudo_match_id change nothing.
                    if (bActiveMatch)
                    {
                        try
                        {
                            // Each scoreboard value describes one player; only the entry whose
                            // is_local reads "true" in any letter case updates the match.
                            if (feature == "match_info" && key.Contains("scoreboard"))
                            {
                                try
                                {
                                    var str = value;
                                    if (!String.IsNullOrEmpty(str))
                                    {
                                        var state = $"{str}";

                                        var json = JObject.Parse(state);
                                        var islocal = json.Value<string>("is_local");

                                        if (!String.IsNullOrEmpty(islocal) && islocal.ToLower() == "true")
                                        {
                                            newmatchcount++;
                                            if (currentValorantMatch == null)
                                            {    // New Match
                                                currentValorantMatch = new ValorantMatchStats();
                                                Logger.Log($"First New Valorant Match Stats Found: {state}");
                                                currentValorantMatch.bMatchActive = true;
                                                // Without a pseudo_match_id, the current time as
                                                // text becomes the id, and prevmatchID follows it so
                                                // later score and outcome events keep the same id.
                                                currentValorantMatch.matchid = DateTime.Now.ToString();
                                                prevmatchID = currentValorantMatch.matchid;
                                            }


                                            // Each field is set only when present and non-empty,
                                            // so a partial scoreboard keeps earlier values; later
                                            // entries overwrite earlier ones, so the stats end as
                                            // the last snapshot, not a sum.
                                            if (!String.IsNullOrEmpty(json.Value<string>("name")))
                                            {
                                                currentValorantMatch.name = json.Value<string>("name");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("money")))
                                            {
                                                currentValorantMatch.money = json.Value<int>("money");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("team")))
                                            {
                                                currentValorantMatch.team = json.Value<int>("team");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("character")))
                                            {
                                                currentValorantMatch.character = json.Value<string>("character");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("player_id")))
                                            {
                                                currentValorantMatch.player_id = json.Value<string>("player_id");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("kills")))
                                            {
                                                currentValorantMatch.kills = json.Value<int>("kills");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("assists")))
                                            {
                                                currentValorantMatch.assists = json.Value<int>("assists");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("deaths")))
                                            {
                                                currentValorantMatch.deaths = json.Value<int>("deaths");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("shield")))
                                            {
                                                currentValorantMatch.shield = json.Value<int>("shield");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("ult_points")))
                                            {
                                                currentValorantMatch.ult_points = json.Value<int>("ult_points");
                                            }
                                            if (!String.IsNullOrEmpty(json.Value<string>("ult_max")))
                                            {
                                                currentValorantMatch.ult_max = json.Value<int>("ult_max");
                                            }
                                            // The match time follows the latest applied event, so
                                            // an open match carries the time of its most recent
                                            // update.
                                            currentValorantMatch.TimeStamp = gamedata.TimeStamp;
                                            currentValorantMatch.matchid = prevmatchID;
                                            string jsonStringout = JsonConvert.SerializeObject(currentValorantMatch);
                                            Logger.Log($"GetGameStats: Active match stats: {jsonStringout}");

                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Log("Valorant soecific stats Error: " + e.Message);
                                    // A malformed scoreboard value is logged and skipped; the loop
                                    // continues with the next event.
                                    continue;
                                }

                            }
                            // The score value holds rounds won and lost so far; like the
                            // scoreboard, each entry replaces the previous counts rather than
                            // adding to them.
                            if (feature == "match_info" && key == "score")
                            {
                                try
                                {
                                    var str = value;
                                    if (!String.IsNullOrEmpty(str))
                                    {
                                        var state = $"{str}";

                                        var json = JObject.Parse(state);

                                        if (currentValorantMatch == null)
                                        {    // New Match
                                            currentValorantMatch = new ValorantMatchStats();
                                            Logger.Log($"First New Valorant Match Stats Found: {state}");
                                            currentValorantMatch.bMatchActive = true;
                                        }
                                        newmatchcount++;

                                        if (!String.IsNullOrEmpty(json.Value<string>("won")))
                                        {
                                            currentValorantMatch.round_wins = json.Value<int>("won");
                                        }
                                        if (!String.IsNullOrEmpty(json.Value<string>("lost")))
                                        {
                                            currentValorantMatch.round_losses = json.Value<int>("lost");
                                        }

                                        currentValorantMatch.TimeStamp = gamedata.TimeStamp;
                                        currentValorantMatch.matchid = prevmatchID;
                                        Logger.Log($"GetGameStats: Match score stats: {state}");

                                    }
                                }

                                catch (Exception e)
                                {
                                    Logger.Log("Valorant win/loss stats Error: " + e.Message);
                                    continue;
                                }

                            }
                            // match_outcome closes the match even when no match object is held;
                            // the outcome text is stored exactly as received.
                            if (feature == "match_info" && key == "match_outcome")
                            {
                                bActiveMatch = false;
                                if (currentValorantMatch != null)
                                {
                                    Logger.Log($"Valorant game end found, sent to cloud");
                                    newmatchcount++;

                                    currentValorantMatch.outcome = value;
                                    currentValorantMatch.TimeStamp = gamedata.TimeStamp;
                                    currentValorantMatch.bMatchActive = false;
                                    //****** Send final game info ******
                                    UIClient.UpdateSysMetrics(gamename, currentValorantMatch);
                                    // The finished match is added to the list and uploaded before
                                    // currentValorantMatch is cleared, and cnt grows by one for
                                    // the new finished record.
                                    ValorantMatches.Add(currentValorantMatch);
                                    currentValorantMatch.SendValorantMatchToCloud(gameid);
                                    UIClient.SendMatchEndNotification(gamename, gameid);
                                    currentValorantMatch = null;
                                    cnt++;

                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any other failure while handling an event is logged and only that
                            // event is skipped.
                            Logger.Log(gamename + " Error: " + e.Message);
                            continue;
                        }
                    }
                }
                // A match still open after the last event is stored as the last record and marked
                // active, so the next call resumes it; one that never received a timed event gets
                // the current time.
                if (bActiveMatch && currentValorantMatch != null)
                {
                    currentValorantMatch.bMatchActive = true;
                    if (currentValorantMatch.TimeStamp == DateTime.MinValue)
                    {
                        currentValorantMatch.TimeStamp = DateTime.Now;
                    }
                    UIClient.UpdateSysMetrics(gamename, currentValorantMatch);
                    ValorantMatches.Add(currentValorantMatch);
                    cnt++;
                    Logger.Log($"GetGameStats: Valorant game in progress");

                    currentValorantMatch = null;
                }
                // Only when something changed are the records filtered through RemoveBadMatches
                // and the whole list written back; otherwise the resumed active match is re-added
                // in memory only and the stored list is left as it was.
                if (newmatchcount > 0)
                {
                    Logger.Log($"{gamename}: {ValorantMatches.Count} records written");

                    RemoveBadMatches(ValorantMatches);

                    var valmatches = new ValorantMatchStats();
                    valmatches.WriteAllMatches(ValorantMatches, gameid);
                }
                return cnt;
            }
            catch (Exception e)
            {
                // The null list from this catch reaches GetAllMatches as "No Matches Found", while
                // GetMatchData first replaces it with an empty list.
                Logger.Log(gamename + " Error: " + e.Message);
                ValorantMatches = null;
                return -1;
            }
        }
        #endregion

        #region "Test Data Generation"
        /// <summary>
        /// Returns the key of the first team whose player list contains the name exactly, or "-1"
        /// when none does.
        /// </summary>
        string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            foreach (var team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return "-1";
        }

        /// <summary>
        /// A team wins only when the highest score is unique and its key contains teamname: with
        /// Red 13 and Blue 11, "Red" gives true, while a 13 to 13 tie gives false for both.
        /// Aggregate throws on an empty dictionary.
        /// </summary>
        bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool bResult = false;
            KeyValuePair<string, int> winnerKeyAndScore = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            bResult = winnerKeyAndScore.Key.Contains(teamname);
            int maxScore = winnerKeyAndScore.Value;
            List<KeyValuePair<string, int>> teamsMatchingScore = scores
                .Where(x => x.Value == maxScore).ToList();
            if (teamsMatchingScore.Count > 1)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Returns the score of the first key containing teamKeyword in any letter case, so "BLUE"
        /// finds "team_blue"; 0 when no key matches, which looks the same as a real score of 0.
        /// </summary>
        int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var score in scores)
            {
                if (score.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return score.Value;
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates matchesPerGame finished random matches within the last daysBack days and passes
        /// them to WriteAllMatches for this game. Upper bounds of Next are exclusive, so kills
        /// range 0 to 34, round wins 5 to 13 and round losses 0 to 12; the outcome is drawn
        /// separately from the round counts.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {


            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");

            var matches = new List<ValorantMatchStats>();
            var characters = new[] { "Jett", "Reyna", "Sova", "Omen", "Raze", "Killjoy", "Brimstone" };
            var weapons = new[] { "Vandal", "Phantom", "Operator", "Spectre", "Sheriff" };

            for (int i = 0; i < matchesPerGame; i++)
            {
                bool win = _rng.NextDouble() < 0.5;
                int rwins = _rng.Next(5, 14);
                int rlosses = _rng.Next(0, 13);
                var st = new ValorantMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"VAL_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    outcome = win ? "Win" : "Loss",
                    team = _rng.Next(0, 2),
                    character = characters[_rng.Next(characters.Length)],
                    player_id = Guid.NewGuid().ToString("N"),
                    weapon = weapons[_rng.Next(weapons.Length)],
                    kills = _rng.Next(0, 35),
                    deaths = _rng.Next(0, 30),
                    assists = _rng.Next(0, 20),
                    shield = _rng.Next(0, 150),
                    ult_points = _rng.Next(0, 8),
                    ult_max = 8,
                    money = _rng.Next(1000, 9000),
                    round_wins = rwins,
                    round_losses = rlosses,
                    name = "TestPlayer"
                };
                if ((st.kills == 0.0f) && (st.deaths == 0.0f) && (st.assists == 0.0f) && (st.money == 0.0f))
                {
                    st.kills = 1.0f;
                    st.money = 3000.0f;
                }
                PopulateTelemetry(st);
                matches.Add(st);
            }
            // Ascending time order leaves the newest match last, which is where the display and
            // parsing methods look for the latest match.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();
            var vstats = new ValorantMatchStats();
            vstats.WriteAllMatches(matches, gameid);



        }
        #endregion

        #region "ValorantStats"

        #region "Valorant"
        /// <summary>
        /// One Valorant match as stored, uploaded and averaged; the stats are floats so the same
        /// type can also hold averages, and its read, write and upload methods forward to inherited
        /// generic helpers with this type.
        /// </summary>
        public class ValorantMatchStats : IMatchStats
        {
            public string? outcome { get; set; }
            public int team { get; set; }
            public string? character { get; set; }
            public string? player_id { get; set; }
            public float shield { get; set; }
            public string? weapon { get; set; }
            public float ult_points { get; set; }
            public float ult_max { get; set; }
            public float kills { get; set; }
            public float deaths { get; set; }
            public float assists { get; set; }
            public float money { get; set; }
            public float round_wins { get; set; }
            public float round_losses { get; set; }
            public string? name { get; set; }

            /// <summary>
            /// Starts every stat at zero and the name empty, so a fresh instance is a valid zero
            /// accumulator for GetMatchAverages and counts as bad under IsBadMatch until a stat is
            /// set.
            /// </summary>
            public ValorantMatchStats()
            {
                this.bMatchActive = false;
                this.shield = 0.0f;
                this.ult_points = 0.0f;
                this.ult_max = 0.0f;
                this.kills = 0.0f;
                this.deaths = 0.0f;
                this.assists = 0.0f;
                this.money = 0.0f;
                this.round_wins = 0.0f;
                this.round_losses = 0.0f;
                this.name = "";
            }
            /// <summary>
            /// DaysBack defaults to 90, the same window GetMatchAverages uses when skipping old
            /// matches.
            /// </summary>
            public List<ValorantMatchStats>? ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<ValorantMatchStats>(gameID, DaysBack);
            }

            public bool WriteAllMatches(List<ValorantMatchStats> valorantMatches, string gameID)
            {
                return WriteAllMatches<ValorantMatchStats>(valorantMatches, gameID);
            }
            /// <summary>
            /// Forwards to the inherited SendMatchToCloud typed as ValorantMatchStats; GetGameStats
            /// calls it on each match as soon as match_outcome finishes it.
            /// </summary>
            public bool SendValorantMatchToCloud(string gameID)
            {
                return SendMatchToCloud<ValorantMatchStats>(gameID);
            }

        }
        #endregion Valorant Class definition
        #endregion
    }



    #endregion Valorant Class
}
