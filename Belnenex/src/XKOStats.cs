/*
 * Turns stored event messages for one game into per-match statistics, saves them, and builds the
 * text tables the overlay displays. GetGameStats does the core work. It loads saved matches and
 * reads new event messages, then replays them in order: a start event opens a match, score, combo,
 * switch, team and fuse events fill it, and an outcome event closes it before the list is written
 * back. GetMatchData and GetAllMatches call GetGameStats first and format the list it returns.
 * GetMatchAverages supplies the per-field means used by GetMatchData and GetMatchAvgs, and the
 * cloud averages loaded in the constructor fill the comparison column. The nested XKOMatchStats
 * class holds one match and forwards its storage and upload calls to generic base helpers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Belnenex
{
    /// <summary>
    /// Handler for one game, keyed by the name and id passed to the base constructor. Its only
    /// instance state is the cloud average record, while the log file name is static.
    /// </summary>
    internal class XKOStats : SpecificGameInfo
    {
        //
        // This is the 2XKO Match Info object.
        //
        // Game data messages are read for this game and turned into matches
        //
        public List<XKOMatchStats> matchStats;

        // Current game statistics
        private XKOMatchStats CompMatchStats;

        /// <summary>
        /// Static, so every instance shares one log name; each constructor call reassigns it from
        /// gamename, and GetGameStats and GetMatchData pass it to Logger.Log as the target file.
        /// </summary>
        private static string gamelogfile;

        /// <summary>
        /// The game name and id go to the base class, and every later lookup (stored matches, event
        /// messages, cloud data) is made with that gameid.
        /// </summary>
        public XKOStats() : base("2XKO", "26840")
        {
            try
            {
                // Set inside the try, so a failure later in the constructor still leaves the log
                // name assigned.
                gamelogfile = gamename + ".log";
                // Get the total average stats from cloud
                GameData compdata = GetCompData(gameid);
                // When no cloud record comes back, CompMatchStats stays null. Every comparison
                // cell in GetMatchData checks for that and shows a single space instead.
                if (compdata != null)
                {
                    // The cloud record is deserialized into the same match type, so its averaged
                    // fields line up one to one with the local averages in the table.
                    CompMatchStats = Newtonsoft.Json.JsonConvert.DeserializeObject<XKOMatchStats>(compdata.JSONString);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so construction never fails; the handler then
                // works without cloud comparisons.
                Logger.Log(gamename + " stats Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Any object of another match type counts as bad, so this handler only keeps its own match
        /// type.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            if (match is not XKOMatchStats fuseMatch)
                return true;

            // A match is bad only when nothing was captured: both scores are zero and both fuse
            // strings are null or empty. For example, a match opened by a start event but closed
            // before any score or fuse event arrived is bad, while a 0-0 match with a fuse
            // recorded is kept.
            return fuseMatch.score == 0 && fuseMatch.enemyscore == 0 &&
                   string.IsNullOrEmpty(fuseMatch.selectedfuse) &&
                   string.IsNullOrEmpty(fuseMatch.selectedfuseenemy);
        }


        /// <summary>
        /// A fresh instance serves only as the receiver for the generic base read; its own field
        /// values play no part.
        /// </summary>
        public override string GetMatches(int n)
        {
            XKOMatchStats method = new XKOMatchStats();

            return method.ReadMatches<XKOMatchStats>(gameid, n);
        }

        /// <summary>
        /// Returns how many matches were averaged and fills avgStats with the per-field means and
        /// wins with the number of victories among them. It returns 0 with zeroed stats for a null
        /// or empty list, and -1 with zeroed stats if anything throws.
        /// </summary>
        public int GetMatchAverages(List<XKOMatchStats> Matches, out XKOMatchStats avgStats, out int wins)
        {
            int output = 0;
            wins = 0;
            avgStats = new XKOMatchStats();
            try
            {
                // An early return leaves avgStats as the fresh zeroed object created above, never
                // null.
                if (Matches == null || Matches.Count == 0)
                    return 0;

                foreach (XKOMatchStats match in Matches)
                {
                    // Open matches are left out, so a match in progress never skews the averages
                    // or the win count.
                    if (!match.bMatchActive)
                    {
                        // Only keep past 90 days of matches
                        if (match.TimeStamp < DateTime.Now.AddDays(-90))
                            continue;

                        // The win count covers the same filtered set as output, so wins divided by
                        // output gives a win rate over the last 90 days.
                        if (match.bwin) wins++;
                        output++;

                        // AccumulateBaseFrom folds in the base-class fields, and the lines after
                        // it add this game's own fields. Every field summed here also has to be
                        // divided in the block below, or it would come out as a total instead of a
                        // mean.
                        avgStats.AccumulateBaseFrom(match);
                        avgStats.score += match.score;
                        avgStats.enemyscore += match.enemyscore;

                        avgStats.totalswitches += match.totalswitches;
                        avgStats.totalenemyswitches += match.totalenemyswitches;

                        avgStats.hero1timeactive += match.hero1timeactive;
                        avgStats.hero2timeactive += match.hero2timeactive;

                        avgStats.enemyhero1timeactive += match.enemyhero1timeactive;
                        avgStats.enemyhero2timeactive += match.enemyhero2timeactive;

                        avgStats.hero1maxcombo += match.hero1maxcombo;
                        avgStats.hero2maxcombo += match.hero2maxcombo;
                        avgStats.enemyhero1maxcombo += match.enemyhero1maxcombo;
                        avgStats.enemyhero2maxcombo += match.enemyhero2maxcombo;
                    }
                }
                // Division only happens when something was summed, which avoids dividing by zero.
                // For example, finished scores of 2, 0 and 1 sum to 3, and 3 divided by output 3
                // gives an average of 1.0.
                if (output > 0)
                {
                    // FinalizeBaseAverages is handed the same count, so the base fields and this
                    // game's fields are averaged over the same matches.
                    avgStats.FinalizeBaseAverages(output);
                    avgStats.score /= output;
                    avgStats.enemyscore /= output;

                    avgStats.totalswitches /= output;
                    avgStats.totalenemyswitches /= output;

                    avgStats.hero1timeactive /= output;
                    avgStats.hero2timeactive /= output;

                    avgStats.enemyhero1timeactive /= output;
                    avgStats.enemyhero2timeactive /= output;

                    avgStats.hero1maxcombo /= output;
                    avgStats.hero2maxcombo /= output;
                    avgStats.enemyhero1maxcombo /= output;
                    avgStats.enemyhero2maxcombo /= output;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                // The partially summed object is replaced, so callers never see half-accumulated
                // totals after a failure.
                avgStats = new XKOMatchStats();
                return -1;
            }

            return output;
        }

        /// <summary>
        /// Returns the averaged stats as JSON, or null when there are not enough qualifying
        /// matches.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            XKOMatchStats method = new XKOMatchStats();
            // The template instance also serves as the out target below, so the same variable ends
            // up holding the averages that get serialized.
            List<XKOMatchStats> matchList = method.ReadAllMatches(gameid);

            // A null read is treated as no matches; GetMatchAverages then returns 0 and the
            // threshold below yields null.
            if (matchList == null)
                matchList = new List<XKOMatchStats>();

            // Calculate average stats
            int matches = GetMatchAverages(matchList, out method, out int wins);
            // The average is released only when more than MaxMatches matches qualify. With
            // MaxMatches 5 and exactly 5 finished matches in the last 90 days, null is returned. A
            // -1 error result from GetMatchAverages also ends up here.
            if (matches <= MaxMatches)
            {
                return null;
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(method);
        }

        // These columns sent to UI to display for this game
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            // This initial list is replaced by GetGameStats through the out parameter, and it may
            // come back null on failure.
            List<XKOMatchStats> matchlist = new List<XKOMatchStats>();

            // Ten row slots are made, but only rows 0 to 8 are filled below.
            rowstringlist = new List<string>[10];

            // Refreshing stats here means every table build first replays any new event messages
            // and saves the result before anything is displayed.
            GetGameStats(out matchlist);

            // Row 0 is the header row from SetTitles; a later step may overwrite its second cell.
            rowstringlist[0] = SetTitles();

            // Clean up game stats
            if (matchlist != null &&
                !IsGameActive(gamename, appinfoextendedlist) &&
                matchlist.Count > 0)
            {
                // The log line is written whenever the game is not running and the list is
                // non-empty, even when the last entry turns out to be finished and nothing is
                // removed.
                Logger.Log("GetAllMatches: " + gamename + " is not active. Deleting Active match", gamelogfile);

                // Only the list shown here loses the trailing open match. GetGameStats has already
                // saved before this point, so the stored copy still has it.
                if (matchlist[matchlist.Count - 1].bMatchActive)
                {
                    matchlist.RemoveAt(matchlist.Count - 1);
                }
            }

            // The placeholder row has five cells, the same count as a data row, with the message
            // in the middle cell.
            if (matchlist == null || matchlist.Count == 0)
            {
                rowstringlist[1] = new List<string>();

                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");

                return rowstringlist;
            }

            int matches = 0;
            XKOMatchStats avgStats = new XKOMatchStats();
            // lastGame is taken before the sorts below reorder matchlist. It therefore stays the
            // final entry as GetGameStats left it, which is the open match when one is running.
            XKOMatchStats lastGame = matchlist[matchlist.Count - 1];
            // The last entry's active flag and id are passed on before any formatting, so the
            // header check below can rely on the status being current.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);

            GetMatchAverages(matchlist, out avgStats, out matches);

            // Extra data not in standard matchstats
            float lastBestCombo = Math.Max(lastGame.hero1maxcombo, lastGame.hero2maxcombo);
            // A team's best combo is the higher of its two heroes' maxima. For example, hero
            // maxima of 7 and 12 give 12.
            float lastEnemyBestCombo = Math.Max(lastGame.enemyhero1maxcombo, lastGame.enemyhero2maxcombo);

            // These are the larger of the two averaged maxima, not the average of each match's
            // best. Averages of 6.0 and 9.5 give 9.5.
            float avgBestCombo = Math.Max(avgStats.hero1maxcombo, avgStats.hero2maxcombo);
            float avgEnemyBestCombo = Math.Max(avgStats.enemyhero1maxcombo, avgStats.enemyhero2maxcombo);

            // Determine this game's place in the past x-amount of games

            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                // The score sort is descending, so place 1 is the highest score.
                return y.score.CompareTo(x.score);
            });
            // FindIndex returns the first entry with the last game's score, so tied matches share
            // the best place. For example, sorted scores 2, 2, 1, 0 with a last score of 1 give
            // index 2, shown as "3 of 4".
            int scorePlace = matchlist.FindIndex(a => a.score == lastGame.score) + 1;
            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                // The enemy score sort is ascending, so place 1 is the match where the opponent
                // scored least.
                return x.enemyscore.CompareTo(y.enemyscore);
            });

            int enemyScorePlace = matchlist.FindIndex(a => a.enemyscore == lastGame.enemyscore) + 1;

            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                return y.totalswitches.CompareTo(x.totalswitches);
            });
            // Switches are sorted descending, so the most switches ranks first; ties resolve to
            // the first equal value, as for score.
            int switchesPlace = matchlist.FindIndex(a => a.totalswitches == lastGame.totalswitches) + 1;

            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                // Enemy switches are sorted ascending, so the fewest opponent switches ranks
                // first.
                return x.totalenemyswitches.CompareTo(y.totalenemyswitches);
            });
            int enemySwitchesPlace = matchlist.FindIndex(a => a.totalenemyswitches == lastGame.totalenemyswitches) + 1;

            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                return Math.Max(y.hero1maxcombo, y.hero2maxcombo).CompareTo(Math.Max(x.hero1maxcombo, x.hero2maxcombo));
            });
            // The best combo is computed here the same way as lastBestCombo, so the last game
            // finds itself by the same value it was sorted on.
            int combosPlace = matchlist.FindIndex(a => Math.Max(a.hero1maxcombo, a.hero2maxcombo) == lastBestCombo) + 1;

            matchlist.Sort(delegate (XKOMatchStats x, XKOMatchStats y)
            {
                return Math.Max(y.enemyhero1maxcombo, y.enemyhero2maxcombo).CompareTo(Math.Max(x.enemyhero1maxcombo, x.enemyhero2maxcombo));
            });
            // Enemy combos are sorted descending, unlike enemy score and enemy switches, so place
            // 1 is the opponent's longest combo.
            int enemyCombosPlace = matchlist.FindIndex(a => Math.Max(a.enemyhero1maxcombo, a.enemyhero2maxcombo) == lastEnemyBestCombo) + 1;

            // bMatchActive here is the handler's inherited member, not the local of the same name
            // in GetGameStats. Relabelling cell 1 assumes SetTitles returned at least two entries.
            if (bMatchActive)
            {
                rowstringlist[0][1] = "Current Match";
            }
            // Each data row holds five cells: the label, the last match, the average, the place,
            // and the cloud value. This lines up with the five cells of the empty-list
            // placeholder.
            for (int i = 1; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 1:
                        rowstringlist[i].Add("Score");
                        // F0 shows the last match as a whole number, while F1 gives the average
                        // one decimal. For example, 2 and 1.5 display as "2" and "1.5".
                        rowstringlist[i].Add(lastGame.score.ToString("F0"));

                        rowstringlist[i].Add(avgStats.score.ToString("F1"));
                        // The place is out of the whole list, which here includes matches older
                        // than 90 days and any open match, unlike the averages.
                        rowstringlist[i].Add($"{scorePlace} of {matchlist.Count}");

                        // The cloud cell reads the same field as the average column, so the two
                        // can be compared side by side.
                        rowstringlist[i].Add(CompMatchStats == null ? " " : CompMatchStats.score.ToString("F1"));
                        break;
                    case 2:
                        rowstringlist[i].Add("Enemy Score");
                        rowstringlist[i].Add($"{lastGame.enemyscore:F0}");

                        rowstringlist[i].Add($"{avgStats.enemyscore:F1}");
                        rowstringlist[i].Add($"{enemyScorePlace} of {matchlist.Count}");

                        rowstringlist[i].Add(CompMatchStats == null ? " " : CompMatchStats.enemyscore.ToString("F1"));
                        break;
                    case 3:
                        rowstringlist[i].Add("Your Switches");
                        rowstringlist[i].Add($"{lastGame.totalswitches:F0}");

                        rowstringlist[i].Add($"{avgStats.totalswitches:F1}");
                        rowstringlist[i].Add($"{switchesPlace} of {matchlist.Count}");

                        rowstringlist[i].Add(CompMatchStats == null ? " " : CompMatchStats.totalswitches.ToString("F1"));
                        break;
                    case 4:
                        rowstringlist[i].Add("Enemy Switches");
                        rowstringlist[i].Add($"{lastGame.totalenemyswitches:F0}");

                        rowstringlist[i].Add($"{avgStats.totalenemyswitches:F1}");
                        rowstringlist[i].Add($"{enemySwitchesPlace} of {matchlist.Count}");

                        rowstringlist[i].Add(CompMatchStats == null ? " " : CompMatchStats.totalenemyswitches.ToString("F1"));
                        break;
                    case 5:
                        rowstringlist[i].Add("Best Combo");
                        rowstringlist[i].Add(lastBestCombo.ToString("F0"));
                        rowstringlist[i].Add(avgBestCombo.ToString("F1"));
                        rowstringlist[i].Add($"{combosPlace} of {matchlist.Count}");
                        // The cloud best combo is derived the same way as the local average: the
                        // larger of the two averaged hero maxima.
                        rowstringlist[i].Add(CompMatchStats == null ? " " : Math.Max(CompMatchStats.hero1maxcombo, CompMatchStats.hero2maxcombo).ToString("F1"));
                        break;
                    case 6:
                        rowstringlist[i].Add("Enemy Best Combo");
                        rowstringlist[i].Add(lastEnemyBestCombo.ToString("F0"));
                        rowstringlist[i].Add(avgEnemyBestCombo.ToString("F1"));
                        rowstringlist[i].Add($"{enemyCombosPlace} of {matchlist.Count}");
                        rowstringlist[i].Add(CompMatchStats == null ? " " : Math.Max(CompMatchStats.enemyhero1maxcombo, CompMatchStats.enemyhero2maxcombo).ToString("F1"));
                        break;
                    case 7:
                        rowstringlist[i].Add("Fuse");
                        // Null fuse names show as "?". An empty string, which is the constructor
                        // default, prints as nothing on that side of "vs".
                        rowstringlist[i].Add((lastGame.selectedfuse ?? "?") + " vs " + (lastGame.selectedfuseenemy ?? "?"));
                        // Text fields have no average or place, so those two cells are single
                        // spaces to keep five cells per row.
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(
                            CompMatchStats != null
                                ? (CompMatchStats.selectedfuse ?? "?") + " vs " + (CompMatchStats.selectedfuseenemy ?? "?")
                                : " ");
                        break;
                    case 8:
                        rowstringlist[i].Add("Team");
                        // Each side is shown as hero1/hero2, with "?" standing in for a null name.
                        rowstringlist[i].Add($"{lastGame.hero1 ?? "?"}/{lastGame.hero2 ?? "?"} vs {lastGame.enemyhero1 ?? "?"}/{lastGame.enemyhero2 ?? "?"}");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(CompMatchStats != null
                             ? $"{CompMatchStats.hero1 ?? "?"}/{CompMatchStats.hero2 ?? "?"} vs {CompMatchStats.enemyhero1 ?? "?"}/{CompMatchStats.enemyhero2 ?? "?"}"
                             : " ");
                        break;
                }
            }
            return rowstringlist;

        }

        // These columns sent to UI to display for this game
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            // As in GetMatchData, this list is replaced by GetGameStats, so event replay and
            // saving also happen before this history view is built.
            List<XKOMatchStats> matchlist = new List<XKOMatchStats>();

            // The same ten-slot shape as GetMatchData is used, but here each row is a field and
            // each column after the first is one match.
            rowstringlist = new List<string>[10];

            GetGameStats(out matchlist);

            // Clean up game stats
            if (matchlist != null &&
                !IsGameActive(gamename, appinfoextendedlist) &&
                matchlist.Count > 0)
            {
                Logger.Log("GetAllMatches: " + gamename + " is not active. Deleting Active match", gamelogfile);

                if (matchlist[matchlist.Count - 1].bMatchActive)
                {
                    matchlist.RemoveAt(matchlist.Count - 1);
                }
            }

            if (matchlist == null || matchlist.Count == 0)
            {
                rowstringlist[1] = new List<string>();

                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");

                return rowstringlist;
            }

            // The list is reordered by TimeStamp so the newest match fills the first value column,
            // whatever order storage returned.
            matchlist = matchlist.OrderByDescending(a => a.TimeStamp).ToList();

            // Row 0 holds the dates. Rows 2 to 8 hold one field each, with its label first
            // followed by one cell per match, so every filled row has Count plus one cells.
            for (int i = 0; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 0:
                        // The blank first cell sits above the field labels of the rows below it.
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            // matchDateTime is the inherited format string, so dates here follow
                            // the rest of the UI.
                            rowstringlist[i].Add(matchlist[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Score");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add(matchlist[j - 1].score.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Enemy Score");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add(matchlist[j - 1].enemyscore.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add("Your Switches");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add(matchlist[j - 1].totalswitches.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add("Enemy Switches");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add($"{matchlist[j - 1].totalenemyswitches:F0}");
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Best Combo");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            // Each column shows that match's best combo, the larger of its two
                            // hero maxima, as a whole number.
                            rowstringlist[i].Add(Math.Max(matchlist[j - 1].hero1maxcombo, matchlist[j - 1].hero2maxcombo).ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("Enemy Best Combo");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add(Math.Max(matchlist[j - 1].enemyhero1maxcombo, matchlist[j - 1].enemyhero2maxcombo).ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Team");
                        for (int j = 1; j <= matchlist.Count; j++)
                        {
                            rowstringlist[i].Add($"{matchlist[j - 1].hero1 ?? "?"}/{matchlist[j - 1].hero2 ?? "?"} vs {matchlist[j - 1].enemyhero1 ?? "?"}/{matchlist[j - 1].enemyhero2 ?? "?"}");
                        }
                        break;
                }
            }
            return rowstringlist;

        }

        // Send new stats if new game data is present
        public override bool SendNewStatsToCloud()
        {
            // The handler acts only when the base reports new event data for this game id;
            // otherwise it returns false without touching storage.
            if (IMatchStats.NewGameData(gameid))
            {
                List<XKOMatchStats> servermachhStats = null;

                // The registered handler for the game name is used instead of this instance. If
                // that lookup does not yield this type, nothing is processed and the method
                // returns false.
                XKOStats XKOstats = SpecificGameInfo.GetGameStatsHandler(gamename) as XKOStats;
                if (XKOstats == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }

                // GetGameStats itself uploads each match as its outcome event is replayed, so the
                // list it returns is not needed here.
                XKOstats.GetGameStats(out servermachhStats);

                // true means new data existed and a replay ran; it does not report how many
                // matches were uploaded.
                return true;
            }
            return false;

        }

        // Reads game data from server and converts them to Matches
        // We find events in send to UI as new match and overwrite older game data to reduce data sent to UI
        public int GetGameStats(out List<XKOMatchStats> XKOMatches)
        {
            // The counter is seeded with the number of stored matches, so the list is rewritten at
            // the end whenever any stored match exists, even on a pass with no new messages. That
            // lets bad matches be pruned on a quiet pass.
            int processedDataCnt = 0;

            try
            {
                XKOMatchStats matchstattemplate = new XKOMatchStats();

                // Read all matches that from last 90 days
                XKOMatches = matchstattemplate.ReadAllMatches(gameid, 90);

                // New event messages for this game id; a null result is treated as none, so only
                // stored matches are processed.
                List<GameData> serverStats = ReadGameData(gameid);

                if (serverStats == null)
                {
                    serverStats = new List<GameData>();
                }

                // processedDataCnt is only seeded when stored matches exist; an empty store starts
                // at zero and relies on new messages to trigger a save.
                if (XKOMatches != null)
                {
                    processedDataCnt = XKOMatches.Count;
                }
                else
                {
                    XKOMatches = new List<XKOMatchStats>();
                }

                // Placeholder variables
                bool bMatchActive = false;
                int matchCount = 0;
                // Only the last stored match is checked for being open. matchCount starts as the
                // count of stored matches and drops by one below when that last one is still open.
                if (XKOMatches.Count > 0)
                {
                    bMatchActive = XKOMatches[XKOMatches.Count - 1].bMatchActive;
                    matchCount = XKOMatches.Count;
                }
                XKOMatchStats ActiveMatch = null;

                // Remove active match from stats and keep it as a reference to append new datapoints
                // Active match will be saved to file with any new data
                string matchTimeStr = "";
                // The open match is lifted out and kept as ActiveMatch, so new events extend it
                // instead of creating a second copy; it is added back at the end if still open.
                if (bMatchActive)
                {
                    matchCount--;
                    ActiveMatch = XKOMatches[XKOMatches.Count - 1];
                    Logger.Log(" Match is active.", gamelogfile);

                    matchTimeStr = ActiveMatch.matchid;

                    // RemoveAll drops every entry flagged active, not only the last, so at most
                    // one open match is carried forward.
                    XKOMatches.RemoveAll(a => a.bMatchActive);
                }

                // We have to journal thru all events in order to Accumulate stats and save our match to the server
                // All matches will be read from storage and saved at the end of this method
                foreach (GameData NeuroDataMsg in serverStats)
                {
                    JObject val;
                    string feature, key, value;
                    DateTime logtimestamp;
                    try
                    {
                        // Parse data message
                        val = JObject.Parse(NeuroDataMsg.JSONString);
                        // A message that cannot be read is skipped without counting toward
                        // processedDataCnt.
                        if (val == null)
                            continue;

                        feature = val.Value<string>("feature");
                        // A missing or null TimeStamp falls back to the local clock, and that time
                        // then drives hero timing. A value that cannot be read as a date throws,
                        // and the catch below skips the message.
                        logtimestamp = val.Value<DateTime?>("TimeStamp") ?? DateTime.Now;
                        key = val.Value<string>("key");
                        // value is taken as the token's text so the nested objects carried by
                        // score, team and fuse events can be parsed again below.
                        value = val["value"]?.ToString();


                        // Null key and value become empty strings, so the equality checks below
                        // compare against text instead of null.
                        if (key == null)
                            key = "";

                        if (value == null)
                            value = "";
                    }
                    catch
                    {
                        continue;
                    }
                    try
                    {
                        // 2Xk Data mining from HUD

                        // Match Start
                        if (feature == "match_info" && key == "match_start")
                        {
                            // A start event always begins a fresh match and replaces whatever
                            // ActiveMatch held, without adding the previous one to the list.
                            processedDataCnt++;

                            // Create new active match
                            bMatchActive = true;
                            // The id comes from the processing clock, not the message timestamp,
                            // so replaying the same backlog at another time produces a different
                            // id.
                            matchTimeStr = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            ActiveMatch = new XKOMatchStats();
                            ActiveMatch.matchid = matchTimeStr; // formatted so that ids sort alphabetically by time
                            ActiveMatch.bMatchActive = true;
                            ActiveMatch.TimeStamp = logtimestamp;
                            ActiveMatch.activehero = 1;
                            ActiveMatch.enemyactivehero = 1;
                            // Both sides start on hero 1 with their timers at the start event's
                            // time. Later switch and outcome events measure elapsed seconds from
                            // these values.
                            ActiveMatch.CurrentHeroStartTime = logtimestamp;
                            ActiveMatch.CurrentEnemyHeroStartTime = logtimestamp;
                        }


                        // Match Data
                        if (bMatchActive)
                        {
                            if (ActiveMatch == null)
                                continue;

                            // The score value is a JSON object with local and enemy numbers. Each
                            // score event overwrites both fields, so the last one before the
                            // outcome gives the final score.
                            if (feature == "match_info" && key == "score")
                            {
                                processedDataCnt++;
                                var root = JObject.Parse(value);
                                ActiveMatch.score = root.Value<float>("local");
                                ActiveMatch.enemyscore = root.Value<float>("enemy");
                            }
                            else if (feature == "match_info" && key == "local_hits_combo")
                            {
                                processedDataCnt++;
                                int comboCount = 0;
                                if (int.TryParse(value, out comboCount))
                                {
                                    // Only the currently active hero's maximum can rise. For
                                    // example, a 12-hit combo while activehero is 2 updates
                                    // hero2maxcombo if it is above the current value, and
                                    // hero1maxcombo is left alone. A value that is not an integer
                                    // is ignored.
                                    if (comboCount > ActiveMatch.hero1maxcombo && ActiveMatch.activehero == 1)
                                    {
                                        ActiveMatch.hero1maxcombo = comboCount;
                                    }

                                    else if (comboCount > ActiveMatch.hero2maxcombo && ActiveMatch.activehero == 2)
                                    {
                                        ActiveMatch.hero2maxcombo = comboCount;
                                    }

                                }

                            }
                            else if (feature == "match_info" && key == "enemy_hits_combo")
                            {
                                processedDataCnt++;
                                int comboCount = 0;
                                if (int.TryParse(value, out comboCount))
                                {
                                    if (comboCount > ActiveMatch.enemyhero1maxcombo && ActiveMatch.enemyactivehero == 1)
                                    {
                                        ActiveMatch.enemyhero1maxcombo = comboCount;
                                    }
                                    else if (comboCount > ActiveMatch.enemyhero2maxcombo && ActiveMatch.enemyactivehero == 2)
                                    {
                                        ActiveMatch.enemyhero2maxcombo = comboCount;
                                    }

                                }
                            }
                            else if (feature == "match_info" && key == "character_switch")
                            {
                                // Find out time since last swap
                                processedDataCnt++;

                                // Accumulate information about player using hero
                                if (value == "local")
                                {
                                    // The seconds since the last switch go to the hero being
                                    // switched away from. With a start at 0 s and a switch at 30
                                    // s, 30 is added to hero1timeactive and hero 2 becomes active.
                                    // The cast truncates, so 29.9 s counts as 29.
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentHeroStartTime).TotalSeconds;
                                    ActiveMatch.CurrentHeroStartTime = logtimestamp;
                                    ActiveMatch.totalswitches += 1;
                                    if (ActiveMatch.activehero == 1)
                                    {
                                        ActiveMatch.activehero = 2;
                                        ActiveMatch.hero1timeactive += timeheroactive;
                                    }
                                    else
                                    {
                                        ActiveMatch.activehero = 1;
                                        ActiveMatch.hero2timeactive += timeheroactive;
                                    }
                                }
                                else
                                {
                                    // Any value other than "local", including an empty one, is
                                    // counted as an enemy switch.
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentEnemyHeroStartTime).TotalSeconds;
                                    ActiveMatch.CurrentEnemyHeroStartTime = logtimestamp;

                                    ActiveMatch.totalenemyswitches += 1;
                                    if (ActiveMatch.enemyactivehero == 1)
                                    {
                                        ActiveMatch.enemyactivehero = 2;
                                        ActiveMatch.enemyhero1timeactive += timeheroactive;
                                    }
                                    else
                                    {
                                        ActiveMatch.enemyactivehero = 1;
                                        ActiveMatch.enemyhero2timeactive += timeheroactive;
                                    }
                                }
                            }
                            else if (feature == "match_info" && key == "local_team")
                            {
                                processedDataCnt++;
                                // Team values are objects with player_one and player_two entries;
                                // a missing entry leaves the hero name null, which the tables show
                                // as "?".
                                var root = JObject.Parse(value);

                                ActiveMatch.hero1 = root.Value<string>("player_one");
                                ActiveMatch.hero2 = root.Value<string>("player_two");

                            }
                            else if (feature == "match_info" && key == "enemy_team")
                            {
                                processedDataCnt++;
                                var root = JObject.Parse(value);

                                ActiveMatch.enemyhero1 = root.Value<string>("player_one");
                                ActiveMatch.enemyhero2 = root.Value<string>("player_two");

                            }
                            else if (feature == "match_info" && key == "selected_fuse")
                            {
                                processedDataCnt++;
                                // The fuse object carries both sides' choices in one event, so one
                                // message sets both fuse fields together.
                                var root = JObject.Parse(value);
                                ActiveMatch.selectedfuse = root.Value<string>("local_team");
                                ActiveMatch.selectedfuseenemy = root.Value<string>("enemy_team");
                            }
                            else if (feature == "match_info" && key == "match_outcome")
                            {
                                processedDataCnt++;
                                // Any outcome text other than "victory", including an empty value,
                                // is recorded as a loss.
                                if (value == "victory")
                                    ActiveMatch.bwin = true;
                                else
                                    ActiveMatch.bwin = false;


                                // Add in last active hero time
                                if (ActiveMatch.activehero == 1)
                                {
                                    // Both branches measure from CurrentHeroStartTime, since the
                                    // time since the last switch belongs to whichever hero is
                                    // still active. With a switch at 30 s and an outcome at 75 s,
                                    // 45 s goes to hero 2.
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentHeroStartTime).TotalSeconds;
                                    ActiveMatch.hero1timeactive += timeheroactive;
                                }
                                else
                                {
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentHeroStartTime).TotalSeconds;
                                    ActiveMatch.hero2timeactive += timeheroactive;
                                }


                                // Add in last active enemy hero time
                                if (ActiveMatch.enemyactivehero == 1)
                                {
                                    // The enemy side is closed the same way against its own timer,
                                    // so both sides' active times cover the whole match.
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentEnemyHeroStartTime).TotalSeconds;
                                    ActiveMatch.enemyhero1timeactive += timeheroactive;
                                }
                                else
                                {
                                    int timeheroactive = (int)(logtimestamp - ActiveMatch.CurrentEnemyHeroStartTime).TotalSeconds;
                                    ActiveMatch.enemyhero2timeactive += timeheroactive;
                                }

                                // End current match by setting flag to false and adding it to the match lists
                                ActiveMatch.bMatchActive = false;
                                // A match whose TimeStamp was never set still holds the
                                // constructor's DateTime.MinValue, and is dated at processing time
                                // instead.
                                if (ActiveMatch.TimeStamp == DateTime.MinValue)
                                {
                                    // No proper timestamp info, set it to now
                                    ActiveMatch.TimeStamp = DateTime.Now;
                                }

                                // Update a call to the overlay app here, user may be waiting for Victory/Defeat screen
                                UIClient.UpdateSysMetrics(gamename, ActiveMatch);

                                // The order matters: the overlay gets the final numbers first,
                                // then the match joins the list, is uploaded, and the end
                                // notification follows. The overlay therefore already holds the
                                // final data when it is told the match ended.
                                XKOMatches.Add(ActiveMatch);

                                // Write to cloud
                                ActiveMatch.SendXKOMatchToCloud(gameid);

                                // Notify Overlay app that a match just ended
                                UIClient.SendMatchEndNotification(gamename, gameid);

                                // Set up variables for next match
                                matchCount += 1;
                                // Once the flags are reset, match events that arrive before the
                                // next start event fall outside the bMatchActive branch and are
                                // ignored.
                                bMatchActive = false;
                                ActiveMatch = null;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure inside one message, such as a malformed nested value, is
                        // logged and that message is skipped. Fields it had already set on
                        // ActiveMatch keep their values, and the replay continues with the next
                        // message.
                        Logger.Log($"2XKO stats Error processing game data message: {ex.Message}");
                    }
                }
                // We end here with a finished match.  Save it to disk

                // Still an active match (prematch data may come thru here)
                // We still send this to overlay, it will be overwritten by an update
                // We want to store this too, if it runs long enough, it will overwrite at the next interval
                // When a match finished, it will be moved into history and overwrite old match

                if (bMatchActive && ActiveMatch != null)
                {
                    // A match that is still open is added back with its flag set, so the next pass
                    // can lift it out again and resume it. It also counts as processed, which
                    // forces a save.
                    processedDataCnt++;
                    ActiveMatch.bMatchActive = true;
                    if (ActiveMatch.TimeStamp == DateTime.MinValue)
                    {
                        // No proper timestamp info, set it to now
                        ActiveMatch.TimeStamp = DateTime.Now;
                    }
                    // Update a call to the overlay app here
                    UIClient.UpdateSysMetrics(gamename, ActiveMatch);
                    // The open match is placed last, which is where the next pass and GetMatchData
                    // look for it.
                    XKOMatches.Add(ActiveMatch);
                    matchCount += 1;
                    ActiveMatch = null;

                }

                // Do not save if we didn't process anything, or we errored out.  
                // We Do want to save if bad matches were removed
                if (processedDataCnt > 0)
                {
                    if (ActiveMatch != null)
                    {
                        Logger.Log($"XKOStats: Saving Active Match {ActiveMatch.TimeStamp} : score={ActiveMatch.score} enemy={ActiveMatch.enemyscore} localSwitches={ActiveMatch.totalswitches} enemySwitches={ActiveMatch.totalenemyswitches}", gamelogfile);
                    }

                    // RemoveBadMatches runs before the write, so whatever it removes is left out
                    // of the saved list as well as the returned one.
                    RemoveBadMatches(XKOMatches);
                    matchstattemplate.WriteAllMatches(XKOMatches, gameid);
                }
                // Returns finished matches plus one for a match still open, for example 4 stored
                // plus 1 newly finished gives 5. On failure it returns -1.
                return matchCount;
            }
            catch (Exception ex)
            {
                Logger.Log("XKO stats Error: " + ex.Message);
                // A null list on failure is what GetMatchData and GetAllMatches treat as "No
                // Matches Found".
                XKOMatches = null;
                return -1;
            }

        }

        //
        // Test Data methods
        //
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            // Builds test matches with random values and writes them over the stored matches for
            // this game id.
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");

            var matches = new List<XKOMatchStats>();

            string[] modes = { "Ranked", "Casual", "Private" };
            string[] fuses = { "2x Assist", "Pulse", "Freestyle" };
            string[] heroes = { "Ahri", "Darius", "Ekko", "Yasuo", "Jinx", "Illaoi" };

            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random discrete scores 0–2, a tie is nudged once
                float myScore = _rng.Next(0, 3);
                float enemyScore = _rng.Next(0, 3);

                // Ties at 0 or 1 are broken by raising one side by one. A 2-2 tie stays a tie
                // because Math.Min caps the value at 2, and bwin is then false.
                if (myScore == enemyScore)
                {
                    if (_rng.NextDouble() < 0.5)
                        myScore = Math.Min(2, myScore + 1);
                    else
                        enemyScore = Math.Min(2, enemyScore + 1);
                }

                // The random counts follow the same ranges the upper bounds imply: switches 0 to
                // 11, active times 20 to 179 seconds, and combos 1 to 19.
                var match = new XKOMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"XKO_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",

                    name = "TestPlayer",
                    mode = modes[_rng.Next(modes.Length)],

                    selectedfuse = fuses[_rng.Next(fuses.Length)],
                    selectedfuseenemy = fuses[_rng.Next(fuses.Length)],

                    hero1 = heroes[_rng.Next(heroes.Length)],
                    hero2 = heroes[_rng.Next(heroes.Length)],
                    enemyhero1 = heroes[_rng.Next(heroes.Length)],
                    enemyhero2 = heroes[_rng.Next(heroes.Length)],

                    totalswitches = _rng.Next(0, 12),
                    totalenemyswitches = _rng.Next(0, 12),

                    hero1timeactive = _rng.Next(20, 180),
                    hero2timeactive = _rng.Next(20, 180),
                    enemyhero1timeactive = _rng.Next(20, 180),
                    enemyhero2timeactive = _rng.Next(20, 180),

                    hero1maxcombo = _rng.Next(1, 20),
                    hero2maxcombo = _rng.Next(1, 20),
                    enemyhero1maxcombo = _rng.Next(1, 20),
                    enemyhero2maxcombo = _rng.Next(1, 20),

                    score = myScore,
                    enemyscore = enemyScore,
                    bwin = myScore > enemyScore
                };

                PopulateTelemetry(match);
                matches.Add(match);
            }

            // Matches are sorted oldest first before writing, which matches the append order
            // GetGameStats uses, where the last entry is treated as the newest.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();

            XKOMatchStats template = new XKOMatchStats();
            // A template instance is created only to reach the instance WriteAllMatches call.
            template.WriteAllMatches(matches, gameid);
        }

        // This is the nested match stats object
        public class XKOMatchStats : IMatchStats
        {
            /// <summary>
            /// Set only from an outcome event (true only for "victory"), and counted by
            /// GetMatchAverages for finished recent matches.
            /// </summary>
            public bool bwin { get; set; }
            public float score { get; set; }
            public float enemyscore { get; set; }
            /// <summary>
            /// Switch counts are floats so they can hold fractional averages when this type is used
            /// as the average record.
            /// </summary>
            public float totalswitches { get; set; }
            public float totalenemyswitches { get; set; }

            public string selectedfuse { get; set; }
            public string selectedfuseenemy { get; set; }

            public string hero1 { get; set; }
            public string hero2 { get; set; }
            public string enemyhero1 { get; set; }
            public string enemyhero2 { get; set; }

            /// <summary>
            /// Seconds each local hero was active, built up at switches and at the outcome event.
            /// </summary>
            public float hero1timeactive { get; set; }
            public float hero2timeactive { get; set; }

            /// <summary>
            /// The longest combo seen while that hero was active; in the average record it holds
            /// the mean of these maxima.
            /// </summary>
            public float hero1maxcombo { get; set; }
            public float hero2maxcombo { get; set; }

            public float enemyhero1timeactive { get; set; }
            public float enemyhero2timeactive { get; set; }
            public float enemyhero1maxcombo { get; set; }
            public float enemyhero2maxcombo { get; set; }

            /// <summary>
            /// Values 1 or 2 mark which hero each side is currently using. character_switch events
            /// toggle them, and they route combo counts and active time to the right hero field.
            /// </summary>
            public int activehero { get; set; }
            public int enemyactivehero { get; set; }
            /// <summary>
            /// The start of the current hero's stint. It is kept on the match, so a match resumed
            /// from the stored list continues timing from this value.
            /// </summary>
            public DateTime CurrentHeroStartTime { get; set; }
            public DateTime CurrentEnemyHeroStartTime { get; set; }

            /// <summary>
            /// The player name and game mode appear only in generated test data and are not read by
            /// the tables.
            /// </summary>
            public string name { get; set; }
            public string mode { get; set; }



            /// <summary>
            /// The defaults make a fresh match count as bad under IsBadMatch: zero scores and empty
            /// fuse strings. TimeStamp is DateTime.MinValue as an unset marker, which GetGameStats
            /// checks before storing.
            /// </summary>
            public XKOMatchStats()
            {
                bMatchActive = false;
                bwin = false;
                score = 0;
                enemyscore = 0;
                selectedfuse = "";
                selectedfuseenemy = "";
                name = "";
                matchid = "";
                TimeStamp = DateTime.MinValue;
                totalswitches = 0;
                totalenemyswitches = 0;

                hero1 = "";
                hero2 = "";
                enemyhero1 = "";
                enemyhero2 = "";
                hero1timeactive = 0;
                hero2timeactive = 0;
                hero1maxcombo = 0;
                hero2maxcombo = 0;
                enemyhero1maxcombo = 0;
                enemyhero2maxcombo = 0;

                activehero = 1;
                enemyactivehero = 1;
                // The timers start at construction time; the start event then overwrites them with
                // the message timestamp.
                CurrentHeroStartTime = DateTime.Now;
                CurrentEnemyHeroStartTime = DateTime.Now;
            }

            /// <summary>
            /// The default matches the 90-day window GetGameStats passes explicitly, so
            /// GetMatchAvgs, which omits the argument, reads the same span.
            /// </summary>
            public List<XKOMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return this.ReadAllMatches<XKOMatchStats>(gameID, DaysBack);
            }

            /// <summary>
            /// Binds the generic base write to this type so stored matches come back as this type
            /// on the next read.
            /// </summary>
            public bool WriteAllMatches(List<XKOMatchStats> matches, string gameID)
            {
                return this.WriteAllMatches<XKOMatchStats>(matches, gameID);
            }

            /// <summary>
            /// The upload is called from GetGameStats once per finished match at its outcome event.
            /// </summary>
            public bool SendXKOMatchToCloud(string gameID)
            {
                return this.SendMatchToCloud<XKOMatchStats>(gameID);
            }


        }
    }
}
