/*
 * Turns the Steam per-class lifetime stat totals for one game into match records, and builds the
 * string tables the UI shows from them. GetGameStats reads the stored matches and calls
 * GrabLatestStats, which fetches Steam stats at most once a minute, folds them into one row per
 * class with FromSteamStats, and writes the snapshot to a handoff file only when it differs from
 * the last saved snapshot. GetGameStats then reads and deletes that handoff file and compares it
 * with the last snapshot. It saves the new snapshot as the baseline, turns each class whose play
 * time grew into a new match, folds counters that rose without play time into that class's latest
 * match, and writes the whole list back. GetMatchData, GetAllMatches and SendNewStatsToCloud all
 * go through GetGameStats, so showing stats can also record new matches. Shared state is the
 * static throttle time, the static write counter, and the two snapshot files.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Belnenex;

namespace Belnenex
{
    /// <summary>
    /// Game-specific handler whose name and id strings are passed to the base constructor; gameid
    /// and gamename from the base are used for every storage, cloud and Steam call below.
    /// </summary>
    class TF2Stats : SpecificGameInfo
    {
        /// <summary>
        /// Shared by all instances, so the once-a-minute throttle in GrabLatestStats applies
        /// process-wide; MinValue lets the first call through.
        /// </summary>
        static DateTime LastTimeChecked = DateTime.MinValue;

        /// <summary>
        /// One type serves three roles: a stored match, a per-class row of cumulative Steam totals
        /// keyed by class name, and the difference between two such rows; float fields let sums and
        /// averages keep fractions.
        /// </summary>
        public class TF2MatchStats : IMatchStats
        {
            public string name { get; set; }
            public string character_type { get; set; }
            public float kills { get; set; }
            public float assists { get; set; }
            public float damage_dealt { get; set; }
            public float pointcaptures { get; set; }
            public float pointdefenses { get; set; }
            public float pointsscored { get; set; }
            /// <summary>
            /// In snapshot and difference rows this holds seconds of play time taken from the
            /// iPlayTime stat.
            /// </summary>
            public float duration { get; set; }

            /// <summary>
            /// A default record has a TimeStamp of MinValue, so it is older than the 90-day window
            /// in GetMatchAverages and is skipped there.
            /// </summary>
            public TF2MatchStats()
            {
                bMatchActive = false;
                kills = 0.0f;
                assists = 0.0f;
                damage_dealt = 0.0f;
                pointcaptures = 0.0f;
                pointdefenses = 0.0f;
                pointsscored = 0.0f;
                name = "";
                character_type = "";
                matchid = "";
                TimeStamp = DateTime.MinValue;
                duration = 0.0f;
            }
            /// <summary>
            /// Thin wrappers that bind the generic base storage and cloud methods to this record
            /// type; DaysBack defaults to 90 days of history.
            /// </summary>
            public List<TF2MatchStats> ReadAllMatches(string gameID, int DaysBack=90)
            {
                return base.ReadAllMatches<TF2MatchStats>(gameID, DaysBack);
            }
            public bool WriteAllMatches(List<TF2MatchStats> tf2Matches, string gameID)
            {
                return base.WriteAllMatches<TF2MatchStats>(tf2Matches, gameID);
            }
            public bool SendTF2MatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<TF2MatchStats>(gameID);
            }
        }

        public List<TF2MatchStats> matchStats;
        /// <summary>
        /// Comparison row loaded once in the constructor; it stays null when there is no data or
        /// deserialization fails, and GetMatchData then shows a blank comparison cell.
        /// </summary>
        TF2MatchStats CompMatchStats = null;
        /// <summary>
        /// Handoff file: GrabLatestStats writes a changed snapshot here, and GetGameStats reads and
        /// deletes it, so each snapshot is processed once.
        /// </summary>
        string NewStatfilename = "TF2NewStats.json";

        public TF2Stats() : base("Team Fortress 2", "440")
        {
            // Any failure while loading comparison data is only logged, so the handler is still
            // constructed with CompMatchStats left null.
            try
            {
                GameData gd = GetCompData(gameid);
                if (gd != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<TF2MatchStats>(gd.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
            }

        }
        /// <summary>
        /// Any record that is not a TF2MatchStats counts as bad; a TF2MatchStats record is bad only
        /// when all six counters are exactly zero, whatever its duration or class, e.g. a
        /// 600-second match with no kills, assists, damage or points.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            if (match is not TF2MatchStats rec)
                return true;
            return rec.kills == 0 &&
            rec.assists == 0 &&
            rec.damage_dealt == 0 &&
            rec.pointcaptures == 0 &&
            rec.pointdefenses == 0 &&
            rec.pointsscored == 0;
        }
        /// <summary>
        /// Delegates to the base ReadMatches for the n most recent matches of this game id,
        /// returning its string form unchanged.
        /// </summary>
        public override string GetMatches(int n) 
        {
            var tmp = new TF2MatchStats { };
            return tmp.ReadMatches<TF2MatchStats>(gameid, n);
        }
        /// <summary>
        /// Returns how many matches were averaged: 0 for a null or empty list, or when every match
        /// is filtered out, and -1 on an exception, with avgStats reset to a blank record; the wins
        /// value is set to 0 here and not changed.
        /// </summary>
        public int GetMatchAverages(List<TF2MatchStats> Matches, out TF2MatchStats avgStats, out int wins) 
        {
            int finishedCount = 0;
            wins = 0;
            avgStats = new TF2MatchStats();
            try
            {
                if(Matches==null || Matches.Count == 0)
                {
                    return 0;
                }
                foreach (var m in Matches)
                { 
                    // Only finished matches from the last 90 days by the local clock are counted;
                    // AccumulateBaseFrom adds the base-class fields before the game-specific
                    // counters.
                    if(m.bMatchActive)
                        continue;
                    else
                        {
                        if(m.TimeStamp < DateTime.Now.AddDays(-90))
                            continue;
                        finishedCount++;
                        avgStats.AccumulateBaseFrom(m);
                        avgStats.kills += m.kills;
                        avgStats.assists += m.assists;
                        avgStats.damage_dealt += m.damage_dealt;
                        avgStats.pointcaptures += m.pointcaptures;
                        avgStats.pointdefenses += m.pointdefenses;
                        avgStats.pointsscored += m.pointsscored;
                    }
                }
                // Dividing only when something was counted avoids division by zero; e.g. three
                // finished matches with 10, 20 and 30 kills sum to 60 and average to 20.
                if( finishedCount > 0)
                {
                    avgStats.FinalizeBaseAverages(finishedCount);
                    avgStats.kills /= finishedCount;
                    avgStats.assists /= finishedCount;
                    avgStats.damage_dealt /= finishedCount;
                    avgStats.pointcaptures /= finishedCount;
                    avgStats.pointdefenses /= finishedCount;
                    avgStats.pointsscored /= finishedCount;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename  + " stats Error: " + ex.Message);
                avgStats = new TF2MatchStats();
                return -1;
            }
            return finishedCount;
        }
        /// <summary>
        /// Returns the averages as JSON only when strictly more than MaxMatches matches were
        /// averaged; e.g. MaxMatches 5 with exactly 5 matches, or a -1 error, gives null.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            TF2MatchStats stats = new TF2MatchStats();
            var Matches = stats.ReadAllMatches(gameid, 90);
            int wins = 0;
            if (Matches == null)
            {
                return null;
            }
            else
            {
                if (GetMatchAverages(Matches, out stats, out wins) > MaxMatches)
                {
                    return JsonConvert.SerializeObject(stats);
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Builds the summary table: row 0 holds the titles and rows 1 to 7 each hold label,
        /// last-match value with no decimals, average with one decimal, rank as "r of N" and
        /// comparison value; the rest of the 25 slots stay null. GetGameStats runs first and may
        /// append new matches from Steam.
        /// </summary>
        public override List<String>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<TF2MatchStats> TF2Matches = new List<TF2MatchStats>();
            rowstringlist = new List<string>[25];
            int Count = GetGameStats(out TF2Matches);
            // GetGameStats sets the list to null on failure, so it is replaced with an empty list
            // before Count is logged.
            if (TF2Matches == null)
                TF2Matches = new List<TF2MatchStats>();
            Logger.Log($"{gamename} stats: {TF2Matches.Count} records read");
            rowstringlist[0] = SetTitles();

            // The empty case still fills five cells, with the message in the middle one, so the
            // row has the same column count as a stat row.
            if (TF2Matches == null || TF2Matches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            TF2MatchStats avgStats = new TF2MatchStats();
            // The final list entry is taken as the latest game, which relies on stored matches
            // being in time order, with new ones appended at the end.
            TF2MatchStats lastGame = TF2Matches[TF2Matches.Count - 1];
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);

            int WonGames = 0;

            GetMatchAverages(TF2Matches, out avgStats, out WonGames);

            // Each rank sorts all matches from high to low and finds the first one equal to the
            // last game's value, so ties share the best place: values 30, 25, 25, 10 with a last
            // game of 25 give index 1, shown as "2 of 4". Ranks count every match in the list,
            // including the active and old ones that the averages skip.
            int KillsRank = TF2Matches.OrderByDescending(a => a.kills).ToList().FindIndex(a => a.kills == lastGame.kills) + 1;
            int DamageRank = TF2Matches.OrderByDescending(a => a.damage_dealt).ToList().FindIndex(a => a.damage_dealt == lastGame.damage_dealt) + 1;
            int AssistsRank = TF2Matches.OrderByDescending(a => a.assists).ToList().FindIndex(a => a.assists == lastGame.assists) + 1;
            int PointCaptureRank = TF2Matches.OrderByDescending(a => a.pointcaptures).ToList().FindIndex(a => a.pointcaptures == lastGame.pointcaptures) + 1;
            int PointDefenseRank = TF2Matches.OrderByDescending(a => a.pointdefenses).ToList().FindIndex(a => a.pointdefenses == lastGame.pointdefenses) + 1;
            int PointsScoredRank = TF2Matches.OrderByDescending(a => a.pointsscored).ToList().FindIndex(a => a.pointsscored == lastGame.pointsscored) + 1;

            // Each row is built inside its own try, so a failure while formatting one row is
            // logged and the remaining rows are still filled.
            for (int i = 1; i < 8; i++)
            {
                try
                { 
                    rowstringlist[i] = new List<string>();
                    switch (i)
                    {
                        case 1:
                            rowstringlist[i].Add("Kills");
                            rowstringlist[i].Add(lastGame.kills.ToString("F0"));
                            rowstringlist[i].Add(avgStats.kills.ToString("F1"));
                            rowstringlist[i].Add(KillsRank.ToString() + " of " + TF2Matches.Count);
                            // Without comparison data the fifth cell is a blank placeholder, which
                            // keeps every row at five columns.
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.kills.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 2:
                            rowstringlist[i].Add("Assists");
                            rowstringlist[i].Add(lastGame.assists.ToString("F0"));
                            rowstringlist[i].Add(avgStats.assists.ToString("F1"));
                            rowstringlist[i].Add(AssistsRank.ToString() + " of " + TF2Matches.Count);
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.assists.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 3:
                            rowstringlist[i].Add("Damage Dealt");
                            rowstringlist[i].Add(lastGame.damage_dealt.ToString("F0"));
                            rowstringlist[i].Add(avgStats.damage_dealt.ToString("F1"));
                            rowstringlist[i].Add(DamageRank.ToString() + " of " + TF2Matches.Count);
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.damage_dealt.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 4:
                            rowstringlist[i].Add("Point Captures");
                            rowstringlist[i].Add(lastGame.pointcaptures.ToString("F0"));
                            rowstringlist[i].Add(avgStats.pointcaptures.ToString("F1"));
                            rowstringlist[i].Add(PointCaptureRank.ToString() + " of " + TF2Matches.Count);
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.pointcaptures.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 5:
                            rowstringlist[i].Add("Point Defenses");
                            rowstringlist[i].Add(lastGame.pointdefenses.ToString("F0"));
                            rowstringlist[i].Add(avgStats.pointdefenses.ToString("F1"));
                            rowstringlist[i].Add(PointDefenseRank.ToString() + " of " + TF2Matches.Count);
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.pointdefenses.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 6:
                            rowstringlist[i].Add("Points Scored");
                            rowstringlist[i].Add(lastGame.pointsscored.ToString("F0"));
                            rowstringlist[i].Add(avgStats.pointsscored.ToString("F1"));
                            rowstringlist[i].Add(PointsScoredRank.ToString() + " of " + TF2Matches.Count);
                            if (CompMatchStats != null)
                            {
                                rowstringlist[i].Add(CompMatchStats.pointsscored.ToString("F1"));
                            }
                            else
                            { rowstringlist[i].Add("  "); }
                            break;
                        case 7:
                            rowstringlist[i].Add("Character Type");
                            // A null class name is shown as "unknown"; the three blank cells pad
                            // the row to the five columns of the stat rows.
                            rowstringlist[i].Add(lastGame.character_type ?? "unknown");
                            rowstringlist[i].Add(" ");
                            rowstringlist[i].Add(" ");
                            rowstringlist[i].Add(" ");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("TF2 Stats Error: " + ex.Message);
                }
            }
            return rowstringlist;
        }
        /// <summary>
        /// Builds the history table transposed: each row is one stat and each column one match,
        /// with a label in the first cell. Row 0 holds the formatted timestamps, row 1 is left null
        /// because the switch has no case for it, and rows 2 to 8 hold the stats. In the empty case
        /// only row 1 is filled, with the message, and row 0 stays null.
        /// </summary>
        public override List<String>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<TF2MatchStats> TF2Matches = new List<TF2MatchStats>();
            rowstringlist = new List<string>[25];
            int Count = GetGameStats(out TF2Matches);
            if (TF2Matches == null || TF2Matches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }
            // Sorting by TimeStamp from newest to oldest makes the first data column the most
            // recent match in every row.
            TF2Matches = TF2Matches.OrderByDescending(a => a.TimeStamp).ToList();
            for (int i = 0; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            // matchDateTime comes from the base and sets the date format of the
                            // header cells.
                            rowstringlist[i].Add(TF2Matches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].kills.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Damage Dealt");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].damage_dealt.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Point Captures");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].pointcaptures.ToString("F0"));
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Point Defenses");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].pointdefenses.ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("Points Scored");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].pointsscored.ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Character");
                        for (int j = 1; j <= TF2Matches.Count; j++)
                        {
                            rowstringlist[i].Add(TF2Matches[j - 1].character_type ?? "unknown");
                        }
                        break;

                }
            }
            return rowstringlist;
        }        
        /// <summary>
        /// Uploading happens as a side effect of GetGameStats, which sends each new match to the
        /// cloud as it is created; the returned list and count are not used, and true is returned
        /// whenever GetGameStats was called, even if it failed.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid))
            {
                // Re-read the raw stats, which will send new stats and last dictionary to cloud - no need to hang on to the values
                List<TF2MatchStats> TF2Matches = null;
                // The shared handler for this game name is looked up and used, rather than this
                // instance, so any state it holds is what gets updated.
                var state = GetGameStatsHandler(gamename);
                if (state is not TF2Stats tf2)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }
                tf2.GetGameStats(out TF2Matches);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when a fresh Steam snapshot is non-empty, differs from the saved last
        /// snapshot, and has been written to the handoff file. The throttle time is updated before
        /// the request, so a failed request also blocks retries for 60 seconds; e.g. calls at
        /// 10:00:00 and 10:00:45 make the second call return false at once.
        /// </summary>
        public bool GrabLatestStats()
        {
            bool result = true;
            // ONLY do this once a minute
            if ((DateTime.Now - LastTimeChecked).TotalSeconds < 60)
            {
                return false;
            }
            else
            {
                LastTimeChecked = DateTime.Now;
            }
            Logger.Log($"Grabbing latest {gamename} stats");
            // The async Steam request is waited on synchronously, so the calling thread can block
            // for up to the 60-second timeout.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            try
            {
                var payload = GetUserStatsForSteamAsync(http, SteamAPIKey.Get(), gameid, SteamID.Get())
                     .GetAwaiter()
                     .GetResult();

                // No payload or no PlayerStats means nothing can be compared, so no handoff file
                // is written.
                if (payload?.PlayerStats == null)
                {
                    return false;
                }
                // Reads the saved last snapshot without deleting it; a missing or unreadable file
                // gives an empty dictionary, so any non-empty fetch then counts as changed.
                ReadLastDict(out var prev);
                // Each Steam stat becomes a name and boxed value pair, which FromSteamStats
                // filters and folds into one row per class.
                var next = FromSteamStats(payload.PlayerStats.Stats.Select(static s => (s.Name, (object)s.Value)));
                // The Count check stops a response with no matching class stats from writing an
                // empty snapshot.
                if (next.Count > 0 && DiffClasses(prev, next))
                {
                    WriteLastDict(next, NewStatfilename);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                result = false; 
            }
            return result;
        }        

        /// <summary>
        /// Get the stats from steam, grab the LAST dictionary, match them and generate new matches.
        /// </summary>
        /// <param name="TF2Matches"></param>
        /// <returns></returns>
        public int GetGameStats(out List<TF2MatchStats> TF2Matches)
        {
            // An exception in either block ends with the out list set to null and -1 returned.
            try
            {
                TF2MatchStats TF2Stats = new TF2MatchStats();
                TF2Matches = TF2Stats.ReadAllMatches(gameid, 90);

                if (TF2Matches == null)
                {
                    TF2Matches = new List<TF2MatchStats>();
                }
                int Count = TF2Matches.Count;
                // With no new snapshot the stored matches are returned unchanged, and no files are
                // touched.
                if (GrabLatestStats() == false)
                {
                    return Count;
                }

                Dictionary<string, TF2MatchStats> PassedDict;
                // A destructive read deletes the handoff file after reading, so the same snapshot
                // is not compared twice.
                ReadLastDict(out PassedDict, true, NewStatfilename);

                try
                {
                    ReadLastDict(out var TF2LastDict);
                    // A changed snapshot is saved as the new baseline before any matches are
                    // built, so the next call compares against it and does not turn the same
                    // difference into matches again.
                    if (DictionariesEqualByValue(TF2LastDict, PassedDict))
                    {
                        return Count;   // No changes since last read, return early
                    }
                    else
                    {
                        WriteLastDict(PassedDict);
                    }
                    // With no earlier baseline there are no totals to subtract, so the first
                    // snapshot only sets the baseline and creates no matches.
                    if (TF2LastDict.Count == 0)
                    {
                        return Count;   // No comparison data available, return early
                    }
                    // A class counts as played when its play time grew by at least 10 seconds;
                    // e.g. Soldier play time going from 3600 to 4200 with kills going from 900 to
                    // 912 gives one record with duration 600 and 12 kills.
                    var changes = DiffPlayedClasses(TF2LastDict, PassedDict, 10f, true);

                    if (changes.Count > 0)
                    {
                        foreach (var change in changes)
                        {
                            // Each new record is stamped with the current local time, used as
                            // TimeStamp and, in string form, as matchid; metrics, cloud upload and
                            // the end notification run before it is appended to the list.
                            change.matchid = DateTime.Now.ToString();
                            change.TimeStamp = DateTime.Now;
                            change.bMatchActive = false;
                            UIClient.UpdateSysMetrics(gamename,change);
                            change.SendTF2MatchToCloud(gameid);
                            UIClient.SendMatchEndNotification(gamename, gameid);
                            TF2Matches.Add(change);
                        }
                    }
                    // Picks classes whose counters rose while play time moved by less than a
                    // second, meaning stats that arrived after their play time had already been
                    // counted; DiffAnyClasses clamps negative changes to zero first.
                    var lag = DiffAnyClasses(TF2LastDict, PassedDict)
                          .Where(kv => Math.Abs(kv.Value.duration) < 1f &&
                                       (kv.Value.kills > 0 || kv.Value.assists > 0 || kv.Value.damage_dealt > 0
                                        || kv.Value.pointcaptures > 0 || kv.Value.pointdefenses > 0 || kv.Value.pointsscored > 0))
                          .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
                    // Adds those late counters to the newest match of the same class, but only if
                    // it is no more than 12 hours old; e.g. 3 extra Medic assists with no new play
                    // time go to a Medic match from two hours ago.
                    ApplyLateStatsToLastMatch(TF2Matches, lag, 1f, TimeSpan.FromHours(12));

                    // The whole list, old matches plus new and updated ones, is written back
                    // through the base, and its size becomes the return value.
                    TF2Stats.WriteAllMatches(TF2Matches,gameid);
                    Count = TF2Matches.Count;
                    return Count;
                }
                catch (Exception ex)
                {
                    Logger.Log(gamename + " stats Error: " + ex.Message);
                    TF2Matches = null;
                    return -1;
                }
            }

            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                TF2Matches = null;
                return -1;
            }
        }

        /// <summary>
        /// Counts WriteLastDict calls for the life of the process; the count only forms a numbered
        /// file name that is not written.
        /// </summary>
        static int fcount = 0;

        /// <summary>
        /// Returns true only when the file existed and held at least one entry; otherwise the out
        /// dictionary is empty and case-insensitive. The default file name is the baseline
        /// snapshot, and the handoff file is read by passing its name.
        /// </summary>
        private static bool ReadLastDict(out Dictionary<string, TF2MatchStats> lastdict, bool bDestructiveRead = false, string filename = "TFT2LastStats.json")
        {
            try
            {
                var LastPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);
                lastdict = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(LastPath))
                {
                    // The file goes through EncryptedFile, matching WriteLastDict, which writes
                    // with the CurrentUser data protection scope; a JSON null body falls back to
                    // an empty dictionary.
                    string json = EncryptedFile.ReadAllText(LastPath);
                    lastdict = JsonConvert.DeserializeObject<Dictionary<string, TF2MatchStats>>(json)
                       ?? new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
                    // A failed delete is only logged and the data is still returned, so the same
                    // handoff file can be read again on the next call.
                    if (bDestructiveRead)
                    {
                        try
                        {
                            File.Delete(LastPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"ReadLastDict: Error deleting {LastPath}: {ex.Message}");
                        }
                    }
                }
                if (lastdict.Count == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("ReadLastDict Error: " + ex.Message);
                lastdict = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the named file with indented JSON of the dictionary, protected for the
        /// current user; returns false and logs on any error, and the callers here do not check the
        /// result.
        /// </summary>
        private static bool WriteLastDict(Dictionary<string, TF2MatchStats> lastdict, string filename = "TFT2LastStats.json")
        {
            try
            {
                fcount++;
                var fname = Path.GetFileNameWithoutExtension(filename) + fcount.ToString() + ".json";
                var LastPath = ProcessUtils.GetFullyQualifiedFileName(filename, true);
                var OldPath = ProcessUtils.GetFullyQualifiedFileName(fname, true); 
                var jsondata = JsonConvert.SerializeObject(lastdict, Formatting.Indented);
                EncryptedFile.WriteAllText(LastPath, jsondata, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                Logger.Log("WriteLastDict Error: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null counts as empty. The dictionaries are equal when they have the same count, the same
        /// keys ignoring case, and every matching pair of rows is equal within epsilon; e.g. kills
        /// of 10.00005 and 10 are equal at the default 0.0001.
        /// </summary>
        public static bool DictionariesEqualByValue(
            IDictionary<string, TF2MatchStats> a,
            IDictionary<string, TF2MatchStats> b,
            float epsilon = 0.0001f)
        {
            // Handle nulls as empty dictionaries to avoid exceptions
            if (a == null) a = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
            if (b == null) b = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);

            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            // Compare key sets (ordinal, case-insensitive)
            var keys = new HashSet<string>(a.Keys, StringComparer.OrdinalIgnoreCase);
            if (!keys.SetEquals(b.Keys))
            {
                return false;
            }

            // Value-wise compare row by row
            foreach (var k in keys)
            {
                var x = a[k];
                var y = b[k];

                if (!StatRowsEqual(x, y, epsilon))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the six counters and duration within eps; name, class, timestamp and match id
        /// are ignored, so two rows from different times can be equal.
        /// </summary>
        private static bool StatRowsEqual(TF2MatchStats x, TF2MatchStats y, float eps)
        {
            // Null-safety
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;

            return Math.Abs(x.kills - y.kills) <= eps &&
                   Math.Abs(x.assists - y.assists) <= eps &&
                   Math.Abs(x.damage_dealt - y.damage_dealt) <= eps &&
                   Math.Abs(x.pointcaptures - y.pointcaptures) <= eps &&
                   Math.Abs(x.pointdefenses - y.pointdefenses) <= eps &&
                   Math.Abs(x.pointsscored - y.pointsscored) <= eps &&
                   Math.Abs(x.duration - y.duration) <= eps;
        }

        /// <summary>
        /// Works over the union of class keys, treating a class missing from one side as a zero
        /// row, and returns one difference row per class where any field moved by at least epsilon.
        /// </summary>
        public static Dictionary<string, TF2MatchStats> DiffAnyClasses(
            IDictionary<string, TF2MatchStats> before,
            IDictionary<string, TF2MatchStats> after,
            float epsilon = 0.001f,
            bool ignoreNegatives = true
        )
        {
            if (before == null) before = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
            if (after == null) after = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);

            var allKeys = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var k in after.Keys)
            {
                allKeys.Add(k);
            }

            var delta = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);

            foreach (var cls in allKeys)
            {
                var prev = before.TryGetValue(cls, out var p) ? p : ZeroRow(cls);
                var curr = after.TryGetValue(cls, out var a) ? a : ZeroRow(cls);

                var d = new TF2MatchStats
                {
                    name = cls,
                    character_type = cls,
                    kills = curr.kills - prev.kills,
                    assists = curr.assists - prev.assists,
                    damage_dealt = curr.damage_dealt - prev.damage_dealt,
                    pointcaptures = curr.pointcaptures - prev.pointcaptures,
                    pointdefenses = curr.pointdefenses - prev.pointdefenses,
                    pointsscored = curr.pointsscored - prev.pointsscored,
                    duration = curr.duration - prev.duration
                };

                // Clamping turns a drop, such as a total going from 500 to 20, into 0 rather than
                // -480, so a reset cannot pass negative counters on to a match.
                if (ignoreNegatives)
                {
                    if (d.kills < 0) d.kills = 0;
                    if (d.assists < 0) d.assists = 0;
                    if (d.damage_dealt < 0) d.damage_dealt = 0;
                    if (d.pointcaptures < 0) d.pointcaptures = 0;
                    if (d.pointdefenses < 0) d.pointdefenses = 0;
                    if (d.pointsscored < 0) d.pointsscored = 0;
                    if (d.duration < 0) d.duration = 0;
                }

                bool hasSignal =
                    Math.Abs(d.kills) >= epsilon ||
                    Math.Abs(d.assists) >= epsilon ||
                    Math.Abs(d.damage_dealt) >= epsilon ||
                    Math.Abs(d.pointcaptures) >= epsilon ||
                    Math.Abs(d.pointdefenses) >= epsilon ||
                    Math.Abs(d.pointsscored) >= epsilon ||
                    Math.Abs(d.duration) >= epsilon;

                // A class is kept only if some field changed by at least epsilon; after clamping,
                // a class whose values only fell is dropped.
                if (hasSignal)
                {
                    delta[cls] = d;
                }
            }
            // Computes deltas per class without requiring that the class was played (duration may not have changed)

            return delta;
        }

        public static int ApplyLateStatsToLastMatch(
            List<TF2MatchStats> matches,  // You can pass All matches that you read, it locates the last match by character_type and ApplyLateStatsToLastMatch
            IDictionary<string, TF2MatchStats> deltas,
            float minDurationDelta = 1.0f,
            TimeSpan? maxLookBack = null) // use 12h so earlier/foreign matches are not updated
        {
            // A null or empty list of matches or deltas returns 0, and nothing is changed.
            if (matches == null || matches.Count == 0 || deltas == null || deltas.Count == 0)
            {
             return 0;
            }
            int appliedCount = 0;

            // Stats that arrive without added play time are added to the latest match of that class
            foreach (var kv in deltas)
            {
                var cls = kv.Key;
                var d = kv.Value;
                // Only deltas with a positive counter and play time change below minDurationDelta
                // qualify; deltas that carry play time are left for DiffPlayedClasses to turn into
                // new matches.
                if ((d.kills > 0 || d.assists > 0 || d.damage_dealt > 0 ||
                     d.pointcaptures > 0 || d.pointdefenses > 0 || d.pointsscored > 0)
                    && Math.Abs(d.duration) < minDurationDelta)
                {
                    var target = matches
                        .Where(m => string.Equals(m.character_type, cls, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(m => m.TimeStamp)
                        .FirstOrDefault();
                    // A class with no earlier match gets nothing, and its late counters are not
                    // stored anywhere else.
                    if (target != null)
                    {
                        // Optional guard to avoid applying to old history
                        if (maxLookBack is null || target.TimeStamp >= DateTime.Now - maxLookBack.Value)
                        {
                            // Only the six counters are added; the target's duration, TimeStamp
                            // and matchid stay as they were, and the return value counts classes
                            // applied, not fields.
                            target.kills += d.kills;
                            target.assists += d.assists;
                            target.damage_dealt += d.damage_dealt;
                            target.pointcaptures += d.pointcaptures;
                            target.pointdefenses += d.pointdefenses;
                            target.pointsscored += d.pointsscored;
                            appliedCount++;
                        }
                    }
                }
            }
            return appliedCount;
        }

        /// <summary>
        /// Matches stat names of the form class.accum.iField, with an optional mvm part after the
        /// class, for the nine classes in the pattern, ignoring case. The mvm part is not captured,
        /// so both forms add into one row; e.g. Scout.accum.iNumberOfKills = 100 and
        /// Scout.mvm.accum.iNumberOfKills = 5 give Scout kills of 105.
        /// </summary>
        public static Dictionary<string, TF2MatchStats> FromSteamStats(
            IEnumerable<(string Name, object Value)> steamStats
        )
        {
            var byClass = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
            var rx = new Regex(
                @"^(?<cls>Scout|Soldier|Pyro|Demoman|Heavy|Engineer|Medic|Sniper|Spy)(?:\.mvm)?\.accum\.(?<field>i\w+)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
            );

            foreach (var (name, raw) in steamStats)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var m = rx.Match(name);
                if (!m.Success) continue;

                var cls = m.Groups["cls"].Value;
                var field = m.Groups["field"].Value;
                var val = CoerceToFloat(raw);

                // Rows are keyed case-insensitively, with the class name in the casing of the
                // first stat seen; a row is created as soon as a class name matches, even when its
                // field is not one of the seven below.
                if (!byClass.TryGetValue(cls, out var row))
                {
                    row = new TF2MatchStats { name = cls, character_type = cls };
                    byClass[cls] = row;
                }

                // The field switch is exact and case-sensitive; any other field names are ignored.
                switch (field)
                {
                    case "iNumberOfKills": row.kills += val; break;
                    case "iKillAssists": row.assists += val; break;
                    case "iDamageDealt": row.damage_dealt += val; break;
                    case "iPointCaptures": row.pointcaptures += val; break;
                    case "iPointDefenses": row.pointdefenses += val; break;
                    case "iPointsScored": row.pointsscored += val; break;
                    case "iPlayTime": row.duration += val; break; // seconds
                }
            }

            return byClass;
        }

        /// <summary>
        /// Null gives 0. Convert.ToSingle is tried first with the invariant culture, then text
        /// parsing with NumberStyles.Any, so "1,234" reads as 1234; anything else unparseable gives
        /// 0.
        /// </summary>
        private static float CoerceToFloat(object raw)
        {
            if (raw == null) return 0f;
            try { return Convert.ToSingle(raw, CultureInfo.InvariantCulture); }
            catch { return float.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var f) ? f : 0f; }
        }

        /// <summary>
        /// Same per-class subtraction as DiffAnyClasses, but without clamping, so counters can be
        /// negative, and rows are chosen by play time rather than by any change. With a 10-second
        /// minimum, a duration change of 5 is left out and 600 is kept; -600 is kept only when
        /// requirePositiveDuration is false.
        /// </summary>
        public static List<TF2MatchStats> DiffPlayedClasses(
            IDictionary<string, TF2MatchStats> before,
            IDictionary<string, TF2MatchStats> after,
            float minDurationSeconds = 1f,
            bool requirePositiveDuration = true)
        {
            if (before == null) before = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
            if (after == null) after = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);

            var allKeys = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var k in after.Keys) allKeys.Add(k);

            var result = new List<TF2MatchStats>(allKeys.Count);

            foreach (var cls in allKeys)
            {
                var prev = before.TryGetValue(cls, out var p) ? p : ZeroRow(cls);
                var curr = after.TryGetValue(cls, out var a) ? a : ZeroRow(cls);

                var d = new TF2MatchStats
                {
                    name = cls,
                    character_type = cls,
                    kills = curr.kills - prev.kills,
                    assists = curr.assists - prev.assists,
                    damage_dealt = curr.damage_dealt - prev.damage_dealt,
                    pointcaptures = curr.pointcaptures - prev.pointcaptures,
                    pointdefenses = curr.pointdefenses - prev.pointdefenses,
                    pointsscored = curr.pointsscored - prev.pointsscored,
                    duration = curr.duration - prev.duration
                };

                // "Played this class" = time advanced by at least minDurationSeconds
                if (Math.Abs(d.duration) >= minDurationSeconds)
                {
                    if (!requirePositiveDuration || d.duration > 0f)
                    {
                        // Each detected class is logged with its deltas before it is added, so the
                        // log shows what became a new match.
                        Logger.Log($"TF2 DiffPlayedClasses: Detected played class {cls} duration={d.duration}s Kills: {d.kills} Assists:{d.assists} damage_dealt: {d.damage_dealt} Points Scored: {d.pointsscored}");
                        result.Add(d);
                    }
                }
            }
            return result;
        }

        // Returns true if any class row changed between before and after
        public static bool DiffClasses(
            IDictionary<string, TF2MatchStats> before,
            IDictionary<string, TF2MatchStats> after)
        {
            // Null sides count as empty, and a class on only one side is compared against a zero
            // row, so a new class with all-zero totals does not count as a change.
            if (before == null) before = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);
            if (after == null) after = new Dictionary<string, TF2MatchStats>(StringComparer.OrdinalIgnoreCase);

            var allKeys = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var k in after.Keys) allKeys.Add(k);

            bool HasChange = false;

            foreach (var cls in allKeys)
            {
                var prev = before.TryGetValue(cls, out var p) ? p : ZeroRow(cls);
                var curr = after.TryGetValue(cls, out var a) ? a : ZeroRow(cls);

                // ZeroRow never returns null, so this check only skips classes whose stored value
                // is itself null.
                if (prev != null && curr != null)
                {
                    // Exact float comparison with no tolerance, unlike DictionariesEqualByValue;
                    // the loop stops at the first class that differs.
                    if ((prev.duration != curr.duration) ||
                        (prev.kills != curr.kills) ||
                        (prev.assists != curr.assists) ||
                        (prev.damage_dealt != curr.damage_dealt) ||
                        (prev.pointcaptures != curr.pointcaptures) ||
                        (prev.pointdefenses != curr.pointdefenses) ||
                        (prev.pointsscored != curr.pointsscored))
                    {
                        HasChange = true;
                        break;
                    }
                }
            }
            return HasChange;
        }

        /// <summary>
        /// Fresh all-zero row for a class, used as the missing side in the diffs; its TimeStamp
        /// stays MinValue from the constructor.
        /// </summary>
        private static TF2MatchStats ZeroRow(string cls) => new TF2MatchStats
        {
            name = cls,
            character_type = cls,
            kills = 0f,
            assists = 0f,
            damage_dealt = 0f,
            pointcaptures = 0f,
            pointdefenses = 0f,
            pointsscored = 0f,
            duration = 0f
        };
        /// <summary>
        /// Writes matchesPerGame made-up finished matches through the base storage; random times
        /// come from RandomRecentTime within daysBack, and since _rng.Next upper bounds are
        /// exclusive, kills fall in 0 to 39 and duration in 120 to 1799 seconds.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {

            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");
            var seed = new List<TF2MatchStats>();
            var classes = new[] { "Scout", "Soldier", "Pyro", "Demoman", "Heavy", "Engineer", "Medic", "Sniper", "Spy" };
            for (int i = 0; i < matchesPerGame; i++)
            {
                var rec = new TF2MatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"TF2_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    character_type = classes[_rng.Next(classes.Length)],
                    kills = _rng.Next(0, 40),
                    assists = _rng.Next(0, 20),
                    damage_dealt = _rng.Next(500, 15000),
                    pointcaptures = _rng.Next(0, 10),
                    pointdefenses = _rng.Next(0, 10),
                    pointsscored = _rng.Next(0, 30),
                    duration = _rng.Next(120, 1800)
                };
                // A record with no kills, assists or damage gets one kill and at least 500 damage,
                // so it is not seen as an empty match.
                if (rec.kills == 0 && rec.assists == 0 && rec.damage_dealt == 0)
                {
                    rec.kills = 1;
                    rec.damage_dealt = Math.Max(rec.damage_dealt, 500);
                }
                // PopulateTelemetry from the base fills in the rest of the record before it is
                // added.
                PopulateTelemetry(rec);
                seed.Add(rec);
            }
            // Sorting from oldest to newest puts the latest match last, which is where
            // GetMatchData looks for the last game.
            seed = seed.OrderBy(x => x.TimeStamp).ToList();
	        var stats = new TF2MatchStats();
	        stats.WriteAllMatches(seed,gameid);
        }

    }
}
