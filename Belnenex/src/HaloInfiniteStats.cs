/*
 * Turns raw recorded Halo Infinite event records into per-match stat objects, keeps them in the
 * game's match store and builds the string tables shown for the game. GetGameStats does the core
 * work: it loads the stored matches, sets aside one still marked active, replays each event record
 * through a small state machine driven by the record's key, and rewrites the store when any
 * relevant record was seen. GetMatchData and GetAllMatches call GetGameStats and format its list
 * into rows, while GetMatchAverages supplies the per-field means used by GetMatchData and
 * GetMatchAvgs. IsBadMatch flags matches whose counters are all zero.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Management;
using System.Security.Policy;
using System.Runtime.InteropServices;
using System.Data;
using System.Linq;

namespace Belnenex
{
    /// <summary>
    /// Game-specific handler. The base constructor receives the display name and game id, and the
    /// inherited gameid and gamename fields key every read, write, log line and cloud send below.
    /// rowstringlist is a shared member that each table-building call replaces, so a caller should
    /// read it only from the array returned by the call it made.
    /// </summary>
    class HaloInfiniteStats : SpecificGameInfo
    {

        /// <summary>
        /// One match as stored and serialized. Every counter is a float so that GetMatchAverages
        /// can hold means in an instance of the same type. The inherited members used here
        /// (bMatchActive, matchid, TimeStamp) carry a match's lifecycle: an active entry is a
        /// snapshot of a match still in progress.
        /// </summary>
        public class HaloInfiniteMatchStats : IMatchStats
        {
            /// <summary>
            /// Filled from the roster record's "team" value for the local player. It stays 0 when
            /// no roster record arrives, and the random generator gives only 0 or 1.
            /// </summary>
            public int team { get; set; }
            public string character { get; set; }
            public string player_id { get; set; }
            /// <summary>
            /// Fourteen float counters run from here through powerweaponkills. IsBadMatch checks
            /// all of them and GetMatchAverages sums and divides all of them. A new counter must
            /// also be added to the JSON mapping in GetGameStats and to the row builders, or it is
            /// silently dropped from the tables.
            /// </summary>
            public float roundswon { get; set; }
            public float score { get; set; }
            public float roundstied { get; set; }
            public float personalscore { get; set; }
            public float kills { get; set; }
            public float deaths { get; set; }
            public float assists { get; set; }
            public float suicides { get; set; }
            public float betrayals { get; set; }
            public float bestkillingspree { get; set; }
            /// <summary>
            /// Read from the "Headshots" JSON value and shown with one decimal and a trailing
            /// percent sign in both tables. Unlike the other counters, it is never printed with
            /// "F0".
            /// </summary>
            public float headshots { get; set; }
            public float meleekills { get; set; }
            public float grenadekills { get; set; }
            public float powerweaponkills { get; set; }
            /// <summary>
            /// Becomes true only when a match_outcome record with the exact lowercase value
            /// "victory" arrives for the open match. Any other outcome leaves the default false.
            /// </summary>
            public bool bwin { get; set; }
            /// <summary>
            /// Taken from the roster entry whose "local" value is "true". The constructor sets it
            /// to an empty string, so a match without such a roster record serializes with "" and
            /// not null.
            /// </summary>
            public string name { get; set; }
            public string gamemode { get; set; }
            public string gametype { get; set; }

            /// <summary>
            /// Starts every counter at zero and marks the match inactive. GetMatchAverages relies
            /// on this, because it adds into a fresh instance. character, player_id, gamemode and
            /// gametype are not set here, so they stay null until an event or the generator fills
            /// them.
            /// </summary>
            public HaloInfiniteMatchStats()
            {
                bMatchActive = false;
                name = "";
                roundswon = 0.0f;
                score = 0.0f;
                roundstied = 0.0f;
                personalscore = 0.0f;
                kills = 0.0f;
                deaths = 0.0f;
                assists = 0.0f;
                suicides = 0.0f;
                betrayals = 0.0f;
                bestkillingspree = 0.0f;
                headshots = 0.0f;
                meleekills = 0.0f;
                grenadekills = 0.0f;
                powerweaponkills = 0.0f;

            }
            /// <summary>
            /// Typed wrapper over the generic reader, with this class as the type argument. With
            /// the default, only the last 90 days are requested.
            /// </summary>
            public List<HaloInfiniteStats.HaloInfiniteMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<HaloInfiniteStats.HaloInfiniteMatchStats>(gameID, DaysBack);
            }
            /// <summary>
            /// Typed wrapper over the generic writer. GetGameStats and GenerateRandomMatches call
            /// it on a throwaway instance, because the list to write is passed in and not taken
            /// from the instance.
            /// </summary>
            public bool WriteAllMatches(List<HaloInfiniteStats.HaloInfiniteMatchStats> haloMatches, string gameID)
            {
                return WriteAllMatches<HaloInfiniteStats.HaloInfiniteMatchStats>(haloMatches, gameID);
            }

            /// <summary>
            /// Called on the finished match itself at match_end in GetGameStats, so the instance
            /// being sent is the one just completed.
            /// </summary>
            public bool SendHaloInfiniteMatchToCloud(string gameID)
            {
                return SendMatchToCloud<HaloInfiniteStats.HaloInfiniteMatchStats>(gameID);
            }

        }

        /// <summary>
        /// GetMatchData and GetAllMatches each declare a local of the same name. Inside those
        /// methods the name means the local list, so this field is not changed by them.
        /// </summary>
        public List<HaloInfiniteMatchStats> matchStats;
        /// <summary>
        /// Comparison figures for the fifth column of GetMatchData. When it is null, that column
        /// shows two spaces instead of a number.
        /// </summary>
        HaloInfiniteMatchStats CompMatchStats;

        /// <summary>
        /// The id passed to the base constructor is the value later read back as gameid for the
        /// comparison data, the match store and the cloud sends.
        /// </summary>
        public HaloInfiniteStats() : base("Halo Infinite", "21854")
        {

            try
            {
                // Comparison data is optional. When GetCompData returns null, CompMatchStats stays
                // null. A deserialization error is logged and also leaves it null, so construction
                // never fails on bad comparison JSON.
                var compData = GetCompData(gameid);
                if (compData != null)
                {
                    CompMatchStats = Newtonsoft.Json.JsonConvert.DeserializeObject<HaloInfiniteMatchStats>(compData.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
            }

        }
        /// <summary>
        /// A match of any other type counts as bad. A Halo match is bad only when all fourteen
        /// counters equal zero, so a match with, for example, a single assist and nothing else is
        /// kept. team, bwin and name play no part in the test.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            if (!(match is HaloInfiniteStats.HaloInfiniteMatchStats haloMatch)) { return true; }
            return (haloMatch.score == 0 &&
                haloMatch.roundswon == 0 &&
                haloMatch.roundstied == 0 &&
                haloMatch.personalscore == 0 &&
                haloMatch.kills == 0 &&
                haloMatch.deaths == 0 &&
                haloMatch.assists == 0 &&
                haloMatch.suicides == 0 &&
                haloMatch.betrayals == 0 &&
                haloMatch.bestkillingspree == 0 &&
                haloMatch.headshots == 0 &&
                haloMatch.meleekills == 0 &&
                haloMatch.grenadekills == 0 &&
                haloMatch.powerweaponkills == 0);
        }
        /// <summary>
        /// Reads up to n matches through a fresh record instance. The returned string comes from
        /// the generic reader unchanged.
        /// </summary>
        public override string GetMatches(int n)
        {
            HaloInfiniteStats.HaloInfiniteMatchStats handler = new HaloInfiniteStats.HaloInfiniteMatchStats();
            return handler.ReadMatches<HaloInfiniteStats.HaloInfiniteMatchStats>(gameid, n);
        }

        /// <summary>
        /// Returns the number of matches averaged, 0 for a null or empty list, or -1 after an
        /// exception. In every case avgStats is a fresh instance and wins is set. Each counter is
        /// summed over the matches that pass the filters and then divided by their count.
        /// </summary>
        public int GetMatchAverages(List<HaloInfiniteStats.HaloInfiniteMatchStats> Matches, out HaloInfiniteStats.HaloInfiniteMatchStats avgStats, out int wins)
        {
            int count = 0;

            wins = 0;

            avgStats = new HaloInfiniteStats.HaloInfiniteMatchStats();

            try
            {
                // Returning here leaves avgStats as an all-zero instance and wins as 0, so callers
                // can format it without a null check.
                if (Matches == null || Matches.Count == 0)
                {
                    return 0;
                }
                foreach (var match in Matches)
                {
                    // Active snapshots and matches older than 90 days by their TimeStamp are
                    // skipped. Example: kills of 10, 20 and an active 30 give count 2 and an
                    // average of 15.
                    if (match.bMatchActive) { continue; }
                    if (match.TimeStamp < DateTime.Now.AddDays(-90)) { continue; }
                    // Wins are counted only among the included matches, so wins can never exceed
                    // the returned count.
                    if (match.bwin) { wins++; }
                    count++;
                    // Inherited fields go through the base helpers at the same accumulate and
                    // divide points as the fields below. Keep the two calls paired with this loop
                    // and the division block.
                    avgStats.AccumulateBaseFrom(match);
                    avgStats.score += match.score;
                    avgStats.roundswon += match.roundswon;
                    avgStats.roundstied += match.roundstied;
                    avgStats.personalscore += match.personalscore;
                    avgStats.kills += match.kills;
                    avgStats.deaths += match.deaths;
                    avgStats.assists += match.assists;
                    avgStats.suicides += match.suicides;
                    avgStats.betrayals += match.betrayals;
                    avgStats.bestkillingspree += match.bestkillingspree;
                    avgStats.headshots += match.headshots;
                    avgStats.meleekills += match.meleekills;
                    avgStats.grenadekills += match.grenadekills;
                    avgStats.powerweaponkills += match.powerweaponkills;
                }
                // When every match was filtered out, count stays 0 and no division happens. The
                // result then keeps its all-zero values and the method returns 0.
                if (count > 0)
                {
                    avgStats.FinalizeBaseAverages(count);
                    avgStats.score = avgStats.score / count;
                    avgStats.roundswon = avgStats.roundswon / count;
                    avgStats.roundstied = avgStats.roundstied / count;
                    avgStats.personalscore = avgStats.personalscore / count;
                    avgStats.kills = avgStats.kills / count;
                    avgStats.deaths = avgStats.deaths / count;
                    avgStats.assists = avgStats.assists / count;
                    avgStats.suicides = avgStats.suicides / count;
                    avgStats.betrayals = avgStats.betrayals / count;
                    avgStats.bestkillingspree = avgStats.bestkillingspree / count;
                    avgStats.headshots = avgStats.headshots / count;
                    avgStats.meleekills = avgStats.meleekills / count;
                    avgStats.grenadekills = avgStats.grenadekills / count;
                    avgStats.powerweaponkills = avgStats.powerweaponkills / count;
                }

            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                // Replaces any partly summed instance, so a caller never sees half-accumulated
                // totals after a failure.
                avgStats = new HaloInfiniteStats.HaloInfiniteMatchStats();
                return -1;
            }
            return count;
        }


        /// <summary>
        /// Returns JSON of the averages only when strictly more than MaxMatches matches were
        /// averaged. Otherwise it returns null. With MaxMatches 5, five usable matches give null
        /// and six give the JSON. A -1 error result also yields null.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            HaloInfiniteStats.HaloInfiniteMatchStats handler = new HaloInfiniteStats.HaloInfiniteMatchStats();
            List<HaloInfiniteStats.HaloInfiniteMatchStats> Matches = (handler.ReadAllMatches(gameid, 90));
            HaloInfiniteStats.HaloInfiniteMatchStats avgStats;
            int wins;
            int MatchCount = GetMatchAverages(Matches, out avgStats, out wins);
            // Here -1 and 0 both fall at or below any non-negative MaxMatches, so errors and empty
            // stores give the same null.
            if (MatchCount <= MaxMatches)
            {
                return null;
            }

            return (Newtonsoft.Json.JsonConvert.SerializeObject(avgStats));

        }

        /// <summary>
        /// Builds the summary table. Row 0 holds the titles and rows 1 to 11 each hold a label, the
        /// latest match's value, the average, that match's rank among all loaded matches, and the
        /// comparison figure. The unused slots of the 25-slot array stay null.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {

            List<HaloInfiniteStats.HaloInfiniteMatchStats> matchStats = new List<HaloInfiniteStats.HaloInfiniteMatchStats>();

            // The table is replaced on every call, so rows from an earlier call never leak into
            // this one.
            rowstringlist = new List<string>[25];

            // This call also processes any new event records, writes the store and sends finished
            // matches to the cloud. Building the table therefore has side effects.
            GetGameStats(out matchStats);
            if (matchStats == null)
            {
                matchStats = new List<HaloInfiniteStats.HaloInfiniteMatchStats>();
            }
            Logger.Log($"{this.gamename} stats: {matchStats.Count} records read");

            // The title row is set before the empty check, so even the "No Matches Found" table
            // has headers.
            rowstringlist[0] = SetTitles();

            // If there are no matches, return a row indicating this.
            if (matchStats == null || matchStats.Count == 0)
            {
                // The placeholder has five cells to match the five columns of a normal row, with
                // the message in the third cell.
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            HaloInfiniteStats.HaloInfiniteMatchStats avgStats = new HaloInfiniteStats.HaloInfiniteMatchStats();
            // The newest entry is the last in the list, because GetGameStats appends finished and
            // in-progress matches at the end. This reference is taken before the sorts below
            // reorder the list, so it still points at that same match afterwards.
            var lastGame = matchStats[matchStats.Count - 1];
            // Passes the latest entry's active flag and id to the base, which may change the
            // inherited bMatchActive that is tested later in this method.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);
            int wins = 0;
            // Averages are taken before the in-place sorts. The rank denominator below is
            // matchStats.Count, which includes active and older matches, while the averages leave
            // those out.
            int MatchCount = GetMatchAverages(matchStats, out avgStats, out wins);


            // Sort from best to worst for each stat and find the index of the last game's stat
            matchStats.Sort((x, y) => y.kills.CompareTo(x.kills));
            // The rank is the first position holding the latest value, plus one. Ties therefore
            // share the best rank: kills of 12, 20, 20 and 5 with the latest at 20 sort to 20, 20,
            // 12, 5, giving "1 of 4". Float equality works here because the value is copied from
            // an item in the same list.
            int killsIndex = matchStats.FindIndex(a => a.kills == lastGame.kills) + 1;

            // Deaths are sorted in ascending order, so fewer deaths rank higher. The same holds
            // for suicides further down.
            matchStats.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            int deathsIndex = matchStats.FindIndex(a => a.deaths == lastGame.deaths) + 1;

            matchStats.Sort((x, y) => y.score.CompareTo(x.score));
            int scoreIndex = matchStats.FindIndex(a => a.score == lastGame.score) + 1;

            matchStats.Sort((x, y) => y.roundswon.CompareTo(x.roundswon));
            int roundswonIndex = matchStats.FindIndex(a => a.roundswon == lastGame.roundswon) + 1;

            matchStats.Sort((x, y) => y.roundstied.CompareTo(x.roundstied));
            int roundstiedIndex = matchStats.FindIndex(a => a.roundstied == lastGame.roundstied) + 1;

            matchStats.Sort((x, y) => y.personalscore.CompareTo(x.personalscore));
            int personalscoreIndex = matchStats.FindIndex(a => a.personalscore == lastGame.personalscore) + 1;

            matchStats.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assistsIndex = matchStats.FindIndex(a => a.assists == lastGame.assists) + 1;

            matchStats.Sort((x, y) => x.suicides.CompareTo(y.suicides));
            int suicidesIndex = matchStats.FindIndex(a => a.suicides == lastGame.suicides) + 1;

            matchStats.Sort((x, y) => y.betrayals.CompareTo(x.betrayals));
            int betrayalsIndex = matchStats.FindIndex(a => a.betrayals == lastGame.betrayals) + 1;

            matchStats.Sort((x, y) => y.bestkillingspree.CompareTo(x.bestkillingspree));
            int bestkillingspreeIndex = matchStats.FindIndex(a => a.bestkillingspree == lastGame.bestkillingspree) + 1;

            matchStats.Sort((x, y) => y.headshots.CompareTo(x.headshots));
            int headshotsIndex = matchStats.FindIndex(a => a.headshots == lastGame.headshots) + 1;

            matchStats.Sort((x, y) => y.meleekills.CompareTo(x.meleekills));
            int meleekillsIndex = matchStats.FindIndex(a => a.meleekills == lastGame.meleekills) + 1;

            matchStats.Sort((x, y) => y.grenadekills.CompareTo(x.grenadekills));
            int grenadekillsIndex = matchStats.FindIndex(a => a.grenadekills == lastGame.grenadekills) + 1;

            matchStats.Sort((x, y) => y.powerweaponkills.CompareTo(x.powerweaponkills));
            int powerweaponkillsIndex = matchStats.FindIndex(a => a.powerweaponkills == lastGame.powerweaponkills) + 1;


            // When a match is in progress, the second title cell is relabelled so the "latest"
            // column is read as live figures.
            if (bMatchActive)
            {
                rowstringlist[0][1] = "Current Match";
            }
            //Fill other rows
            for (int i = 1; i < 12; i++)
            {
                try
                {
                    rowstringlist[i] = new List<string>();

                    switch (i)
                    {
                        case 1:
                            rowstringlist[i].Add("Points");
                            // The latest value uses "F0" and the average "F1". A latest score of
                            // 1234 and an average of 1180.25 show as "1234" and "1180.3".
                            rowstringlist[i].Add(lastGame.score.ToString("F0"));
                            rowstringlist[i].Add(avgStats.score.ToString("F1"));
                            rowstringlist[i].Add(scoreIndex.ToString() + " of " + matchStats.Count.ToString());
                            // Falls back to two spaces when there is no comparison data, keeping
                            // the row at five cells.
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.score.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 2:
                            rowstringlist[i].Add("Kills");
                            rowstringlist[i].Add(lastGame.kills.ToString("F0"));
                            rowstringlist[i].Add(avgStats.kills.ToString("F1"));
                            rowstringlist[i].Add(killsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.kills.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 3:
                            rowstringlist[i].Add("Deaths");
                            rowstringlist[i].Add(lastGame.deaths.ToString("F0"));
                            rowstringlist[i].Add(avgStats.deaths.ToString("F1"));
                            rowstringlist[i].Add(deathsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.deaths.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 4:
                            rowstringlist[i].Add("Assists");
                            rowstringlist[i].Add(lastGame.assists.ToString("F0"));
                            rowstringlist[i].Add(avgStats.assists.ToString("F1"));
                            rowstringlist[i].Add(assistsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.assists.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 5:
                            rowstringlist[i].Add("Suicides");
                            rowstringlist[i].Add(lastGame.suicides.ToString("F0"));
                            rowstringlist[i].Add(avgStats.suicides.ToString("F1"));
                            rowstringlist[i].Add(suicidesIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.suicides.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 6:
                            rowstringlist[i].Add("Best Killing Spree");
                            rowstringlist[i].Add(lastGame.bestkillingspree.ToString("F0"));
                            rowstringlist[i].Add(avgStats.bestkillingspree.ToString("F1"));
                            rowstringlist[i].Add(bestkillingspreeIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.bestkillingspree.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 7:
                            rowstringlist[i].Add("Headshots");
                            // Headshots are the only row printed with a decimal and a percent sign
                            // in every value column.
                            rowstringlist[i].Add(lastGame.headshots.ToString("F1") + "%");
                            rowstringlist[i].Add(avgStats.headshots.ToString("F1") + "%");
                            rowstringlist[i].Add(headshotsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.headshots.ToString("F1")}%"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 8:
                            rowstringlist[i].Add("Melee Kills");
                            rowstringlist[i].Add(lastGame.meleekills.ToString("F0"));
                            rowstringlist[i].Add(avgStats.meleekills.ToString("F1"));
                            rowstringlist[i].Add(meleekillsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.meleekills.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 9:
                            rowstringlist[i].Add("Grenade Kills");
                            rowstringlist[i].Add(lastGame.grenadekills.ToString("F0"));
                            rowstringlist[i].Add(avgStats.grenadekills.ToString("F1"));
                            rowstringlist[i].Add(grenadekillsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.grenadekills.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 10:
                            rowstringlist[i].Add("Power Weapon Kills");
                            rowstringlist[i].Add(lastGame.powerweaponkills.ToString("F0"));
                            rowstringlist[i].Add(avgStats.powerweaponkills.ToString("F1"));
                            rowstringlist[i].Add(powerweaponkillsIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.powerweaponkills.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                        case 11:
                            rowstringlist[i].Add("Rounds Won");
                            rowstringlist[i].Add(lastGame.roundswon.ToString("F0"));
                            rowstringlist[i].Add(avgStats.roundswon.ToString("F1"));
                            rowstringlist[i].Add(roundswonIndex.ToString() + " of " + matchStats.Count.ToString());
                            if (CompMatchStats != null) { rowstringlist[i].Add($"{CompMatchStats.roundswon.ToString("F1")}"); }
                            else { rowstringlist[i].Add("  "); }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on to the next row, so one bad row can
                    // leave fewer than five cells while the others still fill.
                    Logger.Log("HaloInfinite Stats Error: " + ex.Message);
                }
            }

            return (rowstringlist);
        }

        /// <summary>
        /// Builds a wide table with one column per stored match, newest first. Row 0 holds the
        /// formatted timestamps and rows 2 to 12 the stat values, each with its label in the first
        /// cell.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<HaloInfiniteStats.HaloInfiniteMatchStats> matchStats = new List<HaloInfiniteStats.HaloInfiniteMatchStats>();

            rowstringlist = new List<string>[25];

            GetGameStats(out matchStats);

            // If there are no matches, return a row indicating this.
            if (matchStats == null || matchStats.Count == 0)
            {
                // In this empty case row 0 is never set and stays null, unlike in GetMatchData,
                // which sets its titles first.
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            // Sort matchStats from last to first
            matchStats = matchStats.OrderByDescending(a => a.TimeStamp).ToList();
            // The list has been re-sorted newest first, so column j of every row belongs to the
            // same match. Index 1 has no case, so it is left as an empty list between the
            // timestamps and the values.
            for (int i = 0; i < 13; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            // Uses the inherited matchDateTime format string. The leading blank
                            // cell lines the dates up above the value cells, which start after
                            // each row's label.
                            rowstringlist[i].Add(matchStats[j - 1].TimeStamp.ToString(this.matchDateTime));
                        }
                        break;
                    // From here each row starts with its label and then adds one value per match
                    // in the same newest-first order.
                    case 2:
                        rowstringlist[i].Add("Points");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].score.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].kills.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].deaths.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Suicides");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].suicides.ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("Best Killing Spree");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].bestkillingspree.ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Headshots");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            // Headshots keep one decimal and a percent sign here too, matching the
                            // summary table.
                            rowstringlist[i].Add(matchStats[j - 1].headshots.ToString("F1") + "%");
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Melee Kills");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].meleekills.ToString("F0"));
                        }
                        break;
                    case 10:
                        rowstringlist[i].Add("Grenade Kills");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].grenadekills.ToString("F0"));
                        }
                        break;
                    case 11:
                        rowstringlist[i].Add("Power Weapon Kills");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].powerweaponkills.ToString("F0"));
                        }
                        break;
                    case 12:
                        rowstringlist[i].Add("Rounds Won");
                        for (int j = 1; j <= matchStats.Count; j++)
                        {
                            rowstringlist[i].Add(matchStats[j - 1].roundswon.ToString("F0"));
                        }
                        break;
                }
            }
            return rowstringlist;

        }

        /// <summary>
        /// Runs only when the store reports new game data for this id. The cloud upload itself
        /// happens inside GetGameStats for each match that reaches match_end. This method returns
        /// true whenever the registered handler was found, whatever GetGameStats returned.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid))
            {
                List<HaloInfiniteStats.HaloInfiniteMatchStats> matchStats = null;
                // Works on the handler registered under this game's name, not on this instance, so
                // the shared handler's state is the one used for the update.
                var handler = SpecificGameInfo.GetGameStatsHandler(gamename) as HaloInfiniteStats;
                if (handler == null)
                {
                    Logger.Log($"SendNewStatsToCloud: Error getting {gamename} stats handler");
                    return false;
                }
                handler.GetGameStats(out matchStats);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replays recorded events into match objects. If the last stored entry is an active
        /// snapshot, it is reopened so new records continue it. Records are then read in order:
        /// match_start opens a match, match_info records fill it, match_outcome sets the win flag,
        /// and match_end closes it, saves it to the list, sends it to the cloud and notifies the
        /// UI. A match still open at the end is appended as active. The return value counts
        /// completed matches, or is -1 on error with the out list set to null.
        /// </summary>
        public int GetGameStats(out List<HaloInfiniteStats.HaloInfiniteMatchStats> HaloInfiniteMatches)
        {
            int matchcount = 0;
            try
            {
                Logger.Log("GetGameStats: Reading Halo Infinite game stats.");
                HaloInfiniteStats.HaloInfiniteMatchStats handler = new HaloInfiniteStats.HaloInfiniteMatchStats();
                // Stored matches come from the default 90-day window. GetGameStats then works on
                // this list in memory and writes it back at the end.
                HaloInfiniteMatches = handler.ReadAllMatches(gameid);

                //Read all the game data for this gameId
                var gamedata = ReadGameData(gameid);

                // A null read is treated like an empty store, so the code below can always index
                // and append.
                if (HaloInfiniteMatches != null)
                {
                    matchcount = HaloInfiniteMatches.Count;
                    Logger.Log("GetGameStats: " + matchcount.ToString() + " matches read");
                }
                else
                {
                    HaloInfiniteMatches = new List<HaloInfiniteStats.HaloInfiniteMatchStats>();  //Reset to an empty list
                }

                // These locals hide the inherited bMatchActive. Only the value rebuilt from the
                // stored data and events is used in this method.
                bool bMatchActive = false;
                int NumMatches = 0;

                if (HaloInfiniteMatches.Count > 0)
                {
                    // Only the last entry is checked, because an in-progress snapshot is always
                    // appended last.
                    bMatchActive = HaloInfiniteMatches[HaloInfiniteMatches.Count - 1].bMatchActive;
                    NumMatches = HaloInfiniteMatches.Count;
                }
                HaloInfiniteStats.HaloInfiniteMatchStats? activeMatch = null;
                string ActiveMatchId = "";
                if (bMatchActive)
                {
                    // The reopened match is not counted yet. It is counted again when it ends or
                    // is re-added as in progress. Example: five stored with the last active gives
                    // 4, one match_end raises it to 5, and a new unfinished match raises it to 6.
                    NumMatches--;
                    activeMatch = HaloInfiniteMatches[HaloInfiniteMatches.Count - 1];
                    string astring = JsonConvert.SerializeObject(activeMatch);
                    Logger.Log("GetGameStats: Halo Infinite Active match stats: " + astring);
                    ActiveMatchId = activeMatch.matchid;

                    HaloInfiniteMatches.RemoveAll(a => a.bMatchActive);  // Remove last update of active match so we don't double count it
                }
                // From here matchcount counts the relevant records handled, not matches. Only that
                // count being above zero decides whether the store is rewritten.
                matchcount = 0; //Reset the count of matches read
                // Each record's JSONString holds a "feature", a "key" and, for data records, a
                // "value" that is itself a JSON string parsed a second time below. A parse failure
                // of the outer JSON here is caught only by the outer handler, which ends the whole
                // run with -1.
                foreach (var record in gamedata)
                {
                    JObject root = Newtonsoft.Json.Linq.JObject.Parse(record.JSONString);
                    string feature = root.Value<string>("feature");
                    string key = root.Value<string>("key");
                    // A missing key becomes "" so the equality and Contains checks below cannot
                    // fail on null.
                    if (key == null) { key = ""; }

                    // A new match_start replaces activeMatch, so a match left open without
                    // match_end is not added to the list.
                    if (key == "match_start")
                    {
                        Logger.Log("New HaloInfinite Match Found.");
                        matchcount++;
                        bMatchActive = true;

                        // The current local time, as a string, becomes the match id. Records
                        // replayed later therefore get an id from processing time, not from when
                        // the match was played.
                        ActiveMatchId = DateTime.Now.ToString();  // Use current time as a match id

                        activeMatch = new HaloInfiniteStats.HaloInfiniteMatchStats();
                        activeMatch.bMatchActive = true;
                        activeMatch.matchid = ActiveMatchId;
                    }

                    // Records that arrive while no match is open skip this block and are logged
                    // and discarded.
                    if (bMatchActive)
                    {
                        Logger.Log("Halo in game stats processing.");

                        try
                        {
                            // These player stats arrive as running totals. Each present field
                            // overwrites the stored value rather than adding to it, so the last
                            // such record of a match decides the final figures.
                            if (feature == "match_info" && key == "local_player_stats")
                            {
                                Logger.Log("Halo : Local player stats");
                                try
                                {
                                    string? valuestring = root.Value<string>("value");

                                    if (!string.IsNullOrEmpty(valuestring))
                                    {
                                        string matchstats = valuestring;
                                        JObject matchobject = Newtonsoft.Json.Linq.JObject.Parse(matchstats);
                                        matchcount++;
                                        // Creates the match if stats arrive when a match is open
                                        // but no object exists yet, reusing the current
                                        // ActiveMatchId.
                                        if (activeMatch == null)
                                        {
                                            activeMatch = new HaloInfiniteStats.HaloInfiniteMatchStats();
                                            Logger.Log("First New HaloInfinite Match Stats Found: " + matchstats);
                                            activeMatch.bMatchActive = true;
                                            activeMatch.matchid = ActiveMatchId;
                                        }
                                        // Each JSON key is copied only when present and non-null.
                                        // A missing key keeps the earlier value, so a partial
                                        // update never resets a counter to zero.
                                        if (matchobject.ContainsKey("Score") && matchobject["Score"] != null)
                                        {
                                            activeMatch.score = matchobject.Value<float>("Score");
                                        }
                                        if (matchobject.ContainsKey("RoundsWon") && matchobject["RoundsWon"] != null)
                                        {
                                            activeMatch.roundswon = matchobject.Value<float>("RoundsWon");
                                        }
                                        if (matchobject.ContainsKey("RoundsTied") && matchobject["RoundsTied"] != null)
                                        {
                                            activeMatch.roundstied = matchobject.Value<float>("RoundsTied");
                                        }
                                        if (matchobject.ContainsKey("PersonalScore") && matchobject["PersonalScore"] != null)
                                        {
                                            activeMatch.personalscore = matchobject.Value<float>("PersonalScore");
                                        }
                                        if (matchobject.ContainsKey("Kills") && matchobject["Kills"] != null)
                                        {
                                            activeMatch.kills = matchobject.Value<float>("Kills");
                                        }
                                        if (matchobject.ContainsKey("Deaths") && matchobject["Deaths"] != null)
                                        {
                                            activeMatch.deaths = matchobject.Value<float>("Deaths");
                                        }
                                        if (matchobject.ContainsKey("Assists") && matchobject["Assists"] != null)
                                        {
                                            activeMatch.assists = matchobject.Value<float>("Assists");
                                        }
                                        if (matchobject.ContainsKey("Suicides") && matchobject["Suicides"] != null)
                                        {
                                            activeMatch.suicides = matchobject.Value<float>("Suicides");
                                        }
                                        if (matchobject.ContainsKey("Betrayals") && matchobject["Betrayals"] != null)
                                        {
                                            activeMatch.betrayals = matchobject.Value<float>("Betrayals");
                                        }
                                        if (matchobject.ContainsKey("BestKillingSpree") && matchobject["BestKillingSpree"] != null)
                                        {
                                            activeMatch.bestkillingspree = matchobject.Value<float>("BestKillingSpree");
                                        }
                                        if (matchobject.ContainsKey("Headshots") && matchobject["Headshots"] != null)
                                        {
                                            activeMatch.headshots = matchobject.Value<float>("Headshots");
                                        }
                                        if (matchobject.ContainsKey("MeleeKills") && matchobject["MeleeKills"] != null)
                                        {
                                            activeMatch.meleekills = matchobject.Value<float>("MeleeKills");
                                        }
                                        if (matchobject.ContainsKey("GrenadeKills") && matchobject["GrenadeKills"] != null)
                                        {
                                            activeMatch.grenadekills = matchobject.Value<float>("GrenadeKills");
                                        }
                                        if (matchobject.ContainsKey("PowerWeaponKills") && matchobject["PowerWeaponKills"] != null)
                                        {
                                            activeMatch.powerweaponkills = matchobject.Value<float>("PowerWeaponKills");
                                        }

                                        // The timestamp follows the latest stats record, so an
                                        // in-progress snapshot shows when it was last updated.
                                        activeMatch.TimeStamp = record.TimeStamp;
                                        activeMatch.matchid = ActiveMatchId;

                                        string astring = JsonConvert.SerializeObject(activeMatch);
                                        Logger.Log("GetGameStats: Active match stats: " + astring);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("HaloInfinite soecific stats Error: " + ex.Message);
                                }
                                continue;
                            }
                            // Any match_info key containing "roster" qualifies. Only the entry
                            // whose "local" value is "true", ignoring case, changes the match;
                            // roster entries for other players are skipped.
                            if (feature == "match_info" && key.Contains("roster"))
                            {
                                Logger.Log("HaloInfinite roster found");
                                try
                                {
                                    string? valuestring = root.Value<string>("value");

                                    if (!string.IsNullOrEmpty(valuestring))
                                    {
                                        JObject roster = Newtonsoft.Json.Linq.JObject.Parse(valuestring);
                                        string? local = roster.Value<string>("local");
                                        if (!string.IsNullOrEmpty(local))
                                        {
                                            if ((local.ToLower() == "true"))
                                            {
                                                // A match created at this point gets no matchid
                                                // here. It receives ActiveMatchId only when a later
                                                // player-stats record sets it.
                                                if (activeMatch == null)
                                                {
                                                    activeMatch = new HaloInfiniteStats.HaloInfiniteMatchStats();
                                                    Logger.Log("First New HaloInfinite Match Stats Found: " + valuestring);
                                                    activeMatch.bMatchActive = true;
                                                }

                                                matchcount++;
                                                if (roster.ContainsKey("name"))
                                                {
                                                    activeMatch.name = roster.Value<string>("name");
                                                }
                                                if (roster.ContainsKey("team"))
                                                {
                                                    // A non-numeric "team" value makes this conversion
                                                    // throw. The catch below logs it, keeping any name
                                                    // already set.
                                                    activeMatch.team = roster.Value<int>("team");
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("HaloInfinite win/loss stats Error: " + ex.Message);
                                }
                                continue;
                            }
                            // The game mode and type are copied as raw strings, and only into an
                            // existing match; with no open match they are dropped.
                            if (feature == "match_info" && key == "game_mode")
                            {
                                Logger.Log("HaloInfinite game mode found");
                                try
                                {
                                    string? valuestring = root.Value<string>("value");

                                    if (!string.IsNullOrEmpty(valuestring))
                                    {
                                        if (activeMatch != null) { activeMatch.gamemode = valuestring; }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("HaloInfinitegame mode error: " + ex.Message);
                                }
                                continue;
                            }
                            if (feature == "match_info" && key == "game_type")
                            {
                                try
                                {
                                    string? valuestring = root.Value<string>("value");

                                    if (!string.IsNullOrEmpty(valuestring))
                                    {
                                        if (activeMatch != null) { activeMatch.gametype = valuestring; }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("HaloInfinitegame mode error: " + ex.Message);
                                }
                                continue;
                            }
                            // After this branch control reaches the shared continue below, so an
                            // outcome record also counts toward matchcount even when its value is
                            // not "victory".
                            if (key == "match_outcome")
                            {
                                Logger.Log("HaloInfinite game end found");
                                if (activeMatch != null)
                                {
                                    Logger.Log("HaloInfinite match outcome found");
                                    matchcount++;

                                    string? valuestring = root.Value<string>("value");

                                    if (!string.IsNullOrEmpty(valuestring))
                                    {
                                        // The comparison is exact and case-sensitive, so "Victory"
                                        // would not set a win.
                                        if ((valuestring == "victory" && activeMatch != null))
                                        {
                                            activeMatch.bwin = true;
                                        }
                                    }
                                }
                            }
                            else if (key == "match_end")
                            {
                                // Closing clears the open flag first, so records after match_end
                                // are discarded until the next match_start.
                                bMatchActive = false;
                                Logger.Log("HaloInfinite game end found");
                                if (activeMatch != null)
                                {
                                    Logger.Log("HaloInfinite game end found, sent to cloud");
                                    matchcount++;
                                    // The end record's time becomes the match time. The match is
                                    // finished before UpdateSysMetrics and the store list see it,
                                    // and it is sent to the cloud before the UI is notified.
                                    activeMatch.TimeStamp = record.TimeStamp;
                                    activeMatch.bMatchActive = false;
                                    UIClient.UpdateSysMetrics(gamename, activeMatch);
                                    HaloInfiniteMatches.Add(activeMatch);
                                    activeMatch.SendHaloInfiniteMatchToCloud(gameid);
                                    UIClient.SendMatchEndNotification(gamename, gameid);
                                    // Clearing the reference keeps later stats records from
                                    // changing a match that has already been saved.
                                    activeMatch = null;
                                    NumMatches++;
                                }
                            }
                            else
                            {
                                // Other keys seen during a match are only logged. matchcount is
                                // logged to tell the discarded records apart.
                                Logger.Log("HaloInfinite inmatch throwing away record " + matchcount.ToString());
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(gamename + " stats Error: " + ex.Message);
                            continue;
                        }
                    }
                    else
                    {
                        // No match is open, so this record cannot be attached to anything.
                        Logger.Log("HaloInfinite throwing away record " + matchcount.ToString());
                        continue;
                    }
                }

                // A match still open after the last record is stored as an active snapshot at the
                // end of the list. The next run then reopens it through the check on the last
                // entry.
                if (bMatchActive)
                {
                    if (activeMatch != null)
                    {
                        activeMatch.bMatchActive = true;
                        // A match that got no stats record would otherwise keep DateTime.MinValue.
                        // Using now keeps it inside the 90-day reads and places it as newest.
                        if (activeMatch.TimeStamp == DateTime.MinValue) { activeMatch.TimeStamp = DateTime.Now; }
                        UIClient.UpdateSysMetrics(gamename, activeMatch);
                        HaloInfiniteMatches.Add(activeMatch);
                        NumMatches++;
                        Logger.Log("GetGameStats: HaloInfinite game in progress");
                        activeMatch = null;
                    }
                }

                // When no relevant record was seen, the store is left untouched. This includes the
                // case where a reopened active snapshot was removed from the in-memory list, since
                // that removal alone is not written back.
                if (matchcount > 0) // Only update file if we have new matchs
                {
                    Logger.Log($"{gamename} stats: {HaloInfiniteMatches.Count} records written");
                    // All-zero matches, as IsBadMatch defines them, are dropped before writing, so
                    // the logged count can be higher than the number actually stored.
                    RemoveBadMatches<HaloInfiniteStats.HaloInfiniteMatchStats>(HaloInfiniteMatches);
                    handler.WriteAllMatches(HaloInfiniteMatches, gameid);
                }


                // Counts completed and in-progress matches in the final list, not the number of
                // records processed.
                return (NumMatches);
            }
            catch (Exception ex)
            {
                // A failure anywhere sets the out list to null and returns -1. Callers in this
                // class replace null with an empty list, or show "No Matches Found".
                Logger.Log(gamename + " stats Error: " + ex.Message);
                HaloInfiniteMatches = null;
                return -1;
            }
        }

        /// <summary>
        /// Returns the key of the first team whose member list contains the exact name, in
        /// dictionary enumeration order. It returns the string "-1" when the name is in no team.
        /// </summary>
        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            foreach (KeyValuePair<string, List<string>> team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return "-1"; // Player not found in any team
        }

        /// <summary>
        /// A team wins only if its key contains teamname as a substring and its score is the unique
        /// maximum. With Eagle 50 and Cobra 40, "Eagle" gives true; with both at 50, any name gives
        /// false. Aggregate throws on an empty dictionary.
        /// </summary>
        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool isWinning = false;
            var maxElement = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            isWinning = maxElement.Key.Contains(teamname);
            int maxScore = maxElement.Value;
            if (scores.Where(x => x.Value == maxScore).ToList().Count > 1) { isWinning = false; }
            return isWinning;
        }

        /// <summary>
        /// Returns the score of the first key containing teamKeyword, ignoring case. The 0 returned
        /// for no match looks the same as a real score of 0.
        /// </summary>
        private int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var kvp in scores)
            {
                if (kvp.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return kvp.Value;
                }
            }
            return 0; // Return 0 if the team keyword is not found
        }
        /// <summary>
        /// Fills the store for this game with random finished matches spread over the last daysBack
        /// days, using the inherited random source, timestamp helper and telemetry filler.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");

            var handler = new HaloInfiniteStats.HaloInfiniteMatchStats();
            var matches = new List<HaloInfiniteStats.HaloInfiniteMatchStats>();

            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random.Next excludes its upper bound, so kills range from 0 to 39, team is 0 or
                // 1 and roundswon is 0 to 2. The win flag is true about half the time.
                var m = new HaloInfiniteStats.HaloInfiniteMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"HALO_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    team = _rng.Next(0, 2),
                    character = "Spartan",
                    player_id = Guid.NewGuid().ToString("N"),
                    gamemode = "Arena",
                    gametype = "Slayer",
                    roundswon = _rng.Next(0, 3),
                    roundstied = _rng.Next(0, 2),
                    score = _rng.Next(500, 5000),
                    personalscore = _rng.Next(500, 5000),
                    kills = _rng.Next(0, 40),
                    deaths = _rng.Next(0, 30),
                    assists = _rng.Next(0, 20),
                    suicides = _rng.Next(0, 5),
                    betrayals = _rng.Next(0, 3),
                    bestkillingspree = _rng.Next(0, 15),
                    headshots = _rng.Next(0, 25),
                    meleekills = _rng.Next(0, 10),
                    grenadekills = _rng.Next(0, 10),
                    powerweaponkills = _rng.Next(0, 10),
                    bwin = _rng.NextDouble() < 0.5,
                    name = "TestPlayer"
                };

                PopulateTelemetry(m);
                matches.Add(m);
            }

            // The list is sorted oldest first before writing, which keeps the newest match last,
            // as GetMatchData and GetGameStats expect.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();
            handler.WriteAllMatches(matches, gameid);
        }

    }
}
