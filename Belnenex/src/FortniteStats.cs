/*
 * Builds and reports per-match statistics for one game from a stored history of JSON events.
 * GetGameStats replays that history as a small state machine: it opens a match on certain phase,
 * roster or match-id events, fills it from later events, and closes it on lobby, empty-roster or
 * match_end events. Each closed match is appended, sent out and announced, and the list is written
 * back to storage. The display methods then read the stored list and turn it into rows of strings:
 * GetMatchData builds a last, average, position and comparison table, and GetAllMatches builds one
 * column per match, newest first. The static matchid carries the id of the match being built from
 * one replay to the next, so a repeated id does not open a second match.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnenex
{
    /// <summary>
    /// Passes a fixed name and id to the base constructor; the inherited gamename and gameid used
    /// throughout come from there, and every read and write below is keyed on gameid.
    /// </summary>
    internal class FortniteStats : SpecificGameInfo
    {
        public List<FortniteMatchStats> matchStats = null;

        /// <summary>
        /// Comparison values shown in the last column of GetMatchData. They are deserialized from
        /// GetCompData in the constructor and stay null when there is no data or deserialization
        /// throws; the table then shows a blank cell in that column.
        /// </summary>
        private FortniteMatchStats CompMatchStats;

        /// <summary>
        /// Static, so it is shared by every instance. GetGameStats sets it whenever it opens a
        /// match and compares it against pseudo_match_id values, so an event repeating the current
        /// id does not start a new match. It is cleared only by a match_end event.
        /// </summary>
        static string matchid = "";
        public FortniteStats() : base("Fortnite", "21216")
        {
            // Any failure while loading comparison data is logged at NoError level and swallowed,
            // so construction never fails on it and CompMatchStats simply stays null.
            try
            {
                GameData matchdata = GetCompData(gameid);
                if (matchdata != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<FortniteMatchStats>(matchdata.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message, ExceptionLevel.NoError);
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        //Specific Game Function Implementations
        /////////////////////////////////////////////////////////////////////////////////////////////
        public override bool IsBadMatch(IMatchStats match)
        {
            // The as cast gives null both for a null argument and for stats of another type, and
            // both cases count as a bad match.
            FortniteMatchStats matchstats = match as FortniteMatchStats;
            if (matchstats == null)
            {
                return true;
            }

            // A match is bad only when every listed field is empty at once: team and player totals
            // at or below zero (the constructor starts them at -1) and all the other values at
            // zero. A match with one kill and nothing else recorded is therefore kept. Shots and
            // revives are not part of the test.
            return
                ((matchstats.totalplayers <= 0) &&
                (matchstats.totalteams <= 0) &&
                (matchstats.playersalive == 0) &&
                (matchstats.teamsalive == 0) &&
                (matchstats.kills == 0) &&
                (matchstats.assists == 0) &&
                (matchstats.damagetaken == 0) &&
                (matchstats.rank == 0) &&
                (matchstats.health == 0) &&
                (matchstats.accuracy == 0) &&
                (matchstats.shield == 0)
                );
        }


        public override string GetMatches(int n) //Return a JSON string of the last n matches played
        {
            // The new instance is needed only to reach the generic ReadMatches; gameid selects the
            // data and n limits the count.
            FortniteMatchStats fmatchstats = new FortniteMatchStats();
            return fmatchstats.ReadMatches<FortniteMatchStats>(gameid, n);
        }


        public int GetMatchAverages(List<FortniteMatchStats> Matches, out FortniteMatchStats avgStats, out int wins)
        {
            // Returns the number of matches that were counted: 0 for a null or empty list, and -1
            // after an exception, in which case avgStats is replaced by a fresh default object.
            // The out parameter wins counts bwin among counted matches only. avgStats first holds
            // running sums and then, once divided, the means.
            int valid_match_count = 0;
            wins = 0;
            avgStats = new FortniteMatchStats();

            try
            {
                if (Matches == null || Matches.Count == 0)
                {
                    return 0; //no matches!
                }

                // --- 1. Filter out nonsense matches ---
                foreach (FortniteMatchStats matchstats in Matches)
                {
                    // An active (unfinished) match is skipped entirely, however recent it is.
                    if (matchstats.bMatchActive == false) // Only count completed matches
                    {
                        // The cutoff is 90 days before the current local time; older matches are
                        // skipped before wins or the count are touched, so they affect neither.
                        if (matchstats.TimeStamp < DateTime.Now.AddDays(-90)) // Only count matches from the last 90 days
                        {
                            continue;
                        }
                        if (matchstats.bwin == true)
                        {
                            wins++;
                        }
                        valid_match_count++;
                        // Base-class values are accumulated here and divided by
                        // FinalizeBaseAverages with the same valid_match_count below, so the two
                        // calls have to stay paired.
                        avgStats.AccumulateBaseFrom(matchstats);
                        avgStats.kills += matchstats.kills;
                        avgStats.assists += matchstats.assists;
                        avgStats.rank += matchstats.rank;
                        avgStats.damagetaken += matchstats.damagetaken;
                        avgStats.revive += matchstats.revive;
                        avgStats.health += matchstats.health;
                        avgStats.accuracy += matchstats.accuracy;
                        avgStats.shield += matchstats.shield;
                        avgStats.shots += matchstats.shots;
                        avgStats.totalplayers += matchstats.totalplayers;
                        avgStats.totalteams += matchstats.totalteams;
                    }
                }

                // Guards the divisions. When no match passes the filters, avgStats keeps its
                // accumulated or default values and 0 is returned.
                if (valid_match_count > 0)
                {
                    avgStats.FinalizeBaseAverages(valid_match_count);
                    avgStats.kills = avgStats.kills / valid_match_count;
                    avgStats.assists = avgStats.assists / valid_match_count;
                    // rank is an int, so this division truncates. Places 1 and 2 give 3 / 2 = 1,
                    // not 1.5. The other fields are floats and keep fractions.
                    avgStats.rank = avgStats.rank / valid_match_count;
                    avgStats.damagetaken = avgStats.damagetaken / valid_match_count;
                    avgStats.revive = avgStats.revive / valid_match_count;
                    avgStats.health = avgStats.health / valid_match_count;
                    avgStats.accuracy = avgStats.accuracy / valid_match_count;
                    avgStats.shield = avgStats.shield / valid_match_count;
                    avgStats.shots = avgStats.shots / valid_match_count;
                    avgStats.totalplayers = avgStats.totalplayers / valid_match_count;
                    avgStats.totalteams = avgStats.totalteams / valid_match_count;
                }
            }
            catch (Exception ex)
            {
                // Logged at General level, unlike the constructor's NoError.
                Logger.Log(gamename + " stats Error: " + ex.Message, ExceptionLevel.General);
                avgStats = new FortniteMatchStats();
                return -1;
            }
            return valid_match_count;
        }

        public override string GetMatchAvgs(int MaxMatches)
        {
            FortniteMatchStats fmatch = new FortniteMatchStats();
            // ReadAllMatches uses its default window of 90 days here, and the averaging then
            // applies its own 90-day filter on top of that.
            List<FortniteMatchStats> alltypematches = fmatch.ReadAllMatches(gameid);
            FortniteMatchStats fAvgStats;

            int wins = 0;
            int count = GetMatchAverages(alltypematches, out fAvgStats, out wins);
            // Returns null unless more than MaxMatches matches were counted. With MaxMatches 5, a
            // count of 5 gives null and a count of 6 gives the JSON. A failed average returns -1
            // and so also gives null.
            if (count <= MaxMatches)
                return null;

            return JsonConvert.SerializeObject(fAvgStats);
        }

        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist) //using the overall numbers for non compettitive matches
        {
            List<FortniteMatchStats> FortniteMatches = new List<FortniteMatchStats>();
            // Overwrites the inherited rowstringlist on every call. Only rows 0 to 8 are filled,
            // so the remaining slots of the 25 stay null.
            rowstringlist = new List<string>[25];
            // GetGameStats first replays any new history and writes the updated list to storage,
            // then hands the list back. Its return value is ignored here, and after an error the
            // list comes back null, which leads to the empty table below.
            GetGameStats(out FortniteMatches);
            // Row 0 holds the column titles from SetTitles; column 1 of it may be replaced further
            // down.
            rowstringlist[0] = SetTitles();

            //fix list to remove active match if this isn't an active game.
            if ((FortniteMatches != null) && (!IsGameActive(gamename, appinfoextendedlist)))
            {
                if ((FortniteMatches.Count > 0) && (FortniteMatches[FortniteMatches.Count - 1].bMatchActive))
                {
                    FortniteMatches.RemoveAt(FortniteMatches.Count - 1);
                    FortniteMatchStats fsg = new FortniteMatchStats();
                    fsg.WriteAllMatches(FortniteMatches, gameid);
                }
            }

            // This placeholder row has five cells, like the data rows, with the message in the
            // middle column.
            if ((FortniteMatches == null) || (FortniteMatches.Count == 0))
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" "); //Static Chart Title
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            //////////////////////////////
            //Overal, Last, Median, Best
            //////////////////////////////
            //raw stats
            int wins = 0;
            FortniteMatchStats fAvgStats;
            // The last element in stored order is the latest match. It is taken before the sorts
            // below reorder the list, and because it is a reference, it still points to the same
            // object after they run.
            FortniteMatchStats lastGame = FortniteMatches[FortniteMatches.Count - 1];
            // Reports whether the latest match is still running, along with its id; the inherited
            // bMatchActive tested further down is what selects the "Current Match" header.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid); //keep track of the active match so that we can decide to shrink the titles

            // Averages are taken before the sorts. They do not depend on order, but the sorts do
            // reorder this same list.
            int count = GetMatchAverages(FortniteMatches, out fAvgStats, out wins);

            // Each sort puts the best value first, then FindIndex locates the first match whose
            // value equals the last game's, and adding 1 turns that into a position. Kills 7, 3
            // and 5 with a last game of 5 sort to 7, 5, 3, which gives index 1 and "2 of 3". A tie
            // with the best value gives position 1.
            FortniteMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            // Because lastGame is itself in the list, FindIndex always finds a match, so every
            // position is at least 1. The comparison is exact equality on floats.
            int best_kills = FortniteMatches.FindIndex(a => a.kills == lastGame.kills) + 1;
            FortniteMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int best_assist = FortniteMatches.FindIndex(a => a.assists == lastGame.assists) + 1;
            // Damage taken is sorted ascending, so the least damage counts as best.
            FortniteMatches.Sort((x, y) => x.damagetaken.CompareTo(y.damagetaken));
            int best_damage = FortniteMatches.FindIndex(a => a.damagetaken == lastGame.damagetaken) + 1;
            FortniteMatches.Sort((x, y) => y.shots.CompareTo(x.shots));
            int best_shots = FortniteMatches.FindIndex(a => a.shots == lastGame.shots) + 1;
            // Rank is sorted ascending so that place 1 comes first; a rank of 0 (no placement
            // recorded) sorts ahead of it.
            FortniteMatches.Sort((x, y) => x.rank.CompareTo(y.rank));
            int best_rank = FortniteMatches.FindIndex(a => a.rank == lastGame.rank) + 1;
            FortniteMatches.Sort((x, y) => y.health.CompareTo(x.health));
            int best_health = FortniteMatches.FindIndex(a => a.health == lastGame.health) + 1;
            FortniteMatches.Sort((x, y) => y.accuracy.CompareTo(x.accuracy));
            int best_accuracy = FortniteMatches.FindIndex(a => a.accuracy == lastGame.accuracy) + 1;
            FortniteMatches.Sort((x, y) => y.shield.CompareTo(x.shield));
            int best_shields = FortniteMatches.FindIndex(a => a.shield == lastGame.shield) + 1;
            // Revives are sorted ascending, so the fewest revives come first.
            FortniteMatches.Sort((x, y) => x.revive.CompareTo(y.revive));
            int best_revives = FortniteMatches.FindIndex(a => a.revive == lastGame.revive) + 1;
            FortniteMatches.Sort((x, y) => y.totalplayers.CompareTo(x.totalplayers));
            int most_players = FortniteMatches.FindIndex(a => a.totalplayers == lastGame.totalplayers) + 1;
            FortniteMatches.Sort((x, y) => y.totalteams.CompareTo(x.totalteams));
            int most_teams = FortniteMatches.FindIndex(a => a.totalteams == lastGame.totalteams) + 1;

            // Requires SetTitles to return at least two entries; only the header of column 1
            // changes.
            if (bMatchActive)
            {
                rowstringlist[0][1] = "Current Match";
            }


            // Each row is built inside its own try block, so an exception logs and leaves that one
            // row partly filled while the other rows are still built.
            for (int r = 1; r < 9; r++)
            {
                try
                {
                    rowstringlist[r] = new List<string>();
                    switch (r)
                    {
                        case 1:
                            rowstringlist[r].Add("Kills"); //Title
                            // The last-match value is shown with no decimals ("F0") and the
                            // average with one ("F1").
                            rowstringlist[r].Add(lastGame.kills.ToString("F0"));
                            rowstringlist[r].Add(fAvgStats.kills.ToString("F1"));
                            rowstringlist[r].Add(best_kills.ToString() + " of " + FortniteMatches.Count);
                            // The fifth cell is either the comparison value or a two-space blank,
                            // so every row keeps five cells.
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.kills.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 2:
                            rowstringlist[r].Add("Assists"); //Title
                            rowstringlist[r].Add(lastGame.assists.ToString("F0"));
                            rowstringlist[r].Add(fAvgStats.assists.ToString("F1")); //Avg
                            rowstringlist[r].Add(best_assist.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.assists.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 3:
                            rowstringlist[r].Add("Shots Taken"); //Title
                            rowstringlist[r].Add(lastGame.shots.ToString("F0")); //Last Match Value
                            rowstringlist[r].Add(fAvgStats.shots.ToString("F1")); //Avg
                            rowstringlist[r].Add(best_shots.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.shots.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 4:
                            rowstringlist[r].Add("Rank"); //Title
                            // A rank of 0 means no placement was recorded, so the cell is blank.
                            // Otherwise it reads as place of total players, for example "3 of
                            // 100".
                            if (lastGame.rank == 0)
                            {
                                rowstringlist[r].Add(" "); //Last Match Value
                            }
                            else
                            {
                                rowstringlist[r].Add(lastGame.rank.ToString() + " of " + lastGame.totalplayers.ToString()); //Last Match Value
                            }
                            // The average rank is an int and is printed without a format, so it
                            // shows no decimals.
                            rowstringlist[r].Add(fAvgStats.rank.ToString()); //Avg
                            rowstringlist[r].Add(best_rank.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.rank.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 5:
                            rowstringlist[r].Add("Accuracy");
                            // Values below 1 are treated as fractions and scaled to percent: 0.42
                            // becomes 42.0%. This changes the in-memory lastGame and fAvgStats
                            // objects; nothing is written to storage after this point in this
                            // method.
                            if (lastGame.accuracy < 1)
                            {
                                lastGame.accuracy = lastGame.accuracy * 100;
                            }
                            //Title
                            if (fAvgStats.accuracy < 1)
                            {
                                fAvgStats.accuracy = fAvgStats.accuracy * 100;
                            }
                            rowstringlist[r].Add(lastGame.accuracy.ToString("F1") + "%"); //Last Match Value
                            rowstringlist[r].Add(fAvgStats.accuracy.ToString("F1") + "%"); //Avg
                            rowstringlist[r].Add(best_accuracy.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                // The comparison accuracy is printed as it is stored, with no
                                // scaling, using the format "0.0".
                                rowstringlist[r].Add(CompMatchStats.accuracy.ToString("0.0") + "%");
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 6:
                            rowstringlist[r].Add("Revives"); //Title
                            rowstringlist[r].Add(lastGame.revive.ToString("F0")); //Last Match Value
                            rowstringlist[r].Add(fAvgStats.revive.ToString("F1")); //Avg
                            rowstringlist[r].Add(best_revives.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.revive.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 7:
                            rowstringlist[r].Add("Damage Taken"); //Title
                            rowstringlist[r].Add(lastGame.damagetaken.ToString("F0")); //Last Match Value
                            rowstringlist[r].Add(fAvgStats.damagetaken.ToString("F1")); //Avg
                            rowstringlist[r].Add(best_damage.ToString() + " of " + FortniteMatches.Count); //Best Match
                            if (CompMatchStats != null)
                            {
                                rowstringlist[r].Add(CompMatchStats.damagetaken.ToString("F1"));
                            }
                            else
                            {
                                rowstringlist[r].Add("  ");
                            }
                            break;
                        case 8:
                            // The game type row has no average or position, so those cells are
                            // blank.
                            rowstringlist[r].Add("Game Type"); //Title
                            rowstringlist[r].Add(lastGame.gametype); //Last Match Value
                            rowstringlist[r].Add(" "); //Avg
                            rowstringlist[r].Add(" "); //Best Match
                            rowstringlist[r].Add("  ");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(gamename + " stats Error: " + ex.Message, ExceptionLevel.General);
                }
            }

            return rowstringlist;

        }

        /// <summary>
        /// Builds a history table in which column 0 holds the row titles and each later column is
        /// one match, newest first. Row 0 holds timestamps and rows 2 to 9 hold the stats; row 1 is
        /// created but left empty.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist) //using the overall numbers for non compettitive matches
        {
            // An empty collection expression. It is replaced at once by the out parameter of
            // GetGameStats.
            List<FortniteMatchStats> FortniteMatches = [];
            rowstringlist = new List<string>[25];
            GetGameStats(out FortniteMatches);

            //fix list to remove active match if this isn't an active game.
            if ((FortniteMatches != null) && (!IsGameActive(gamename, appinfoextendedlist)))
            {
                if ((FortniteMatches.Count > 0) && (FortniteMatches[FortniteMatches.Count - 1].bMatchActive))
                {
                    FortniteMatches.RemoveAt(FortniteMatches.Count - 1);
                    FortniteMatchStats fsg = new FortniteMatchStats();
                    fsg.WriteAllMatches(FortniteMatches, gameid);
                }
            }

            if ((FortniteMatches == null) || (FortniteMatches.Count == 0))
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" "); //Static Chart Title
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }
            // OrderByDescending builds a new list, newest match first, so column 1 is always the
            // latest match.
            FortniteMatches = FortniteMatches.OrderByDescending(a => a.TimeStamp).ToList();

            // A list is created for every r before the switch, and since no case handles 1, row 1
            // ends up as an empty list rather than null.
            for (int r = 0; r < 10; r++)
            {
                rowstringlist[r] = new List<string>();
                switch (r)
                {
                    case 0:
                        rowstringlist[r].Add(" "); //Title
                        // Column i holds match i - 1, because column 0 of each row is its title.
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            // The timestamp format comes from the inherited matchDateTime.
                            rowstringlist[r].Add(FortniteMatches[i - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[r].Add("Kills"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].kills.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[r].Add("Assists"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].assists.ToString("F0")); //Avg
                        }
                        break;
                    case 4:
                        rowstringlist[r].Add("Shots Taken"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].shots.ToString("F0")); //Avg
                        }
                        break;
                    case 5:
                        rowstringlist[r].Add("Rank"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            if (FortniteMatches[i - 1].rank == 0)
                            {
                                rowstringlist[r].Add(" "); //Last Match Value
                            }
                            else
                            {
                                rowstringlist[r].Add(FortniteMatches[i - 1].rank.ToString() + " of " + FortniteMatches[i - 1].totalplayers.ToString()); //Last Match Value
                            }
                        }
                        break;
                    case 6:
                        rowstringlist[r].Add("Accuracy"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            // Same fraction-to-percent scaling as in GetMatchData, applied to the
                            // list's objects in memory; the change is not saved.
                            if (FortniteMatches[i - 1].accuracy < 1)
                            {
                                FortniteMatches[i - 1].accuracy = FortniteMatches[i - 1].accuracy * 100;
                            }
                            rowstringlist[r].Add(FortniteMatches[i - 1].accuracy.ToString("F1") + "%"); //Avg
                        }
                        break;
                    case 7:
                        rowstringlist[r].Add("Revives"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].revive.ToString("F0")); //Avg
                        }
                        break;
                    case 8:
                        rowstringlist[r].Add("Damage Taken"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].damagetaken.ToString("F0")); //Avg
                        }
                        break;
                    case 9:
                        rowstringlist[r].Add("Game Type"); //Title
                        for (int i = 1; i <= FortniteMatches.Count; i++) //skip static rows!
                        {
                            rowstringlist[r].Add(FortniteMatches[i - 1].gametype); //Last Match Value
                        }
                        break;
                }
            }

            return rowstringlist;

        }

        public override bool SendNewStatsToCloud() //send stats that aren't sent during play.  Need to allow new htm screenshots to be added if the match was manually recorded.
        {
            // Works only when NewGameData reports new history for this game id, and returns false
            // otherwise.
            if (IMatchStats.NewGameData(gameid)) //not really needed as GetGameStats addes only matches that have recieved new data
            {
                List<FortniteMatchStats> FortniteMatches = null;
                // The shared stats handler is looked up by game name. A missing handler, or one of
                // another type, is logged and gives false.
                FortniteStats FortniteMatchStatsObj = GetGameStatsHandler(gamename) as FortniteStats;
                if (FortniteMatchStatsObj == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler", ExceptionLevel.General);
                    return false;
                }
                // Replaying the history is what sends each newly closed match out, through
                // GetGameStats. The method returns true even when GetGameStats fails and returns
                // -1.
                FortniteMatchStatsObj.GetGameStats(out FortniteMatches);
                return true;
            }
            return false;
        }
        //needed so that we can increment manual match records so that when new matches are played we won't have to skip manually written matches
        public int GetGameStats(out List<FortniteMatchStats> FortniteMatches)
        {
            // record is a progress counter written into the error log. It starts at 1, becomes the
            // stored count, is reset to 0 before the replay, and is then raised once per history
            // item and once per applied field. After the replay it also decides whether the list
            // is saved.
            int record = 0;
            record++;
            try
            {
                FortniteMatchStats fmatchstats = new FortniteMatchStats();
                // Loads the stored matches (default 90-day window) and the raw event history for
                // the same game id; the history is replayed on top of the stored list.
                FortniteMatches = fmatchstats.ReadAllMatches(gameid);
                List<GameData> gamehistory = ReadGameData(gameid);

                if (FortniteMatches != null)
                {
                    record = FortniteMatches.Count;
                }
                else
                {
                    // A null result from storage becomes an empty list, so the replay can append
                    // to it.
                    FortniteMatches = new List<FortniteMatchStats>();
                }

                // A local flag, separate from the inherited bMatchActive that GetMatchData reads.
                // It means a match is open in fmatch, and whenever it is true, fmatch is non-null.
                bool bMatchActive = false;
                // The value this method returns. It starts at the stored count, drops by one when
                // an active match is taken out, and rises by one for each match added.
                int MatchCount = 0;

                if (FortniteMatches.Count > 0)
                {
                    bMatchActive = FortniteMatches[FortniteMatches.Count - 1].bMatchActive;
                    MatchCount = FortniteMatches.Count;
                }
                FortniteMatchStats fmatch = null;

                // A stored active match is taken back out and rebuilt. fmatch keeps pointing to it
                // and the flag stays set, so later events keep filling the same object, and its id
                // goes into the static matchid so a repeat of that id does not open a new match.
                if (bMatchActive) //An Active match may have been just recorded by a screenshot
                {
                    MatchCount--;
                    fmatch = FortniteMatches[FortniteMatches.Count - 1];
                    if (!String.IsNullOrEmpty(fmatch.matchid))
                    {
                        matchid = fmatch.matchid; //load preivously used matchid
                    }
                    // RemoveAll drops every match flagged active, not just the last one.
                    FortniteMatches.RemoveAll(a => a.bMatchActive == true); //delete the active match.  It will be added back if it is truely active
                }

                record = 0;
                // Each history item is a JSON object with feature, key and value fields. An item
                // that fails to parse is logged and skipped, and a missing key becomes an empty
                // string so the comparisons below never see null.
                foreach (var item in gamehistory)
                {
                    record++;
                    if (record == 2882)
                    {
                        Logger.Log("FortniteStats: 2882", ExceptionLevel.NoError);
                    }
                    JObject data;
                    string feature;
                    string key;
                    try
                    {
                        data = JObject.Parse(item.JSONString);
                        feature = data.Value<string>("feature");
                        key = data.Value<string>("key");
                        key ??= "";
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Fortnite specific stats Error: " + ex.Message, ExceptionLevel.General);
                        continue;
                    }
                    // A pseudo_match_id with a new non-empty value opens a match whether or not
                    // one is already open, and replaces whatever fmatch held without adding it to
                    // the list. An event repeating the current matchid changes nothing.
                    if (feature == "match_info" && key == "pseudo_match_id")
                    {
                        var v1 = data.Value<string>("value");
                        if (!String.IsNullOrEmpty(v1) && matchid != v1)
                        {
                            bMatchActive = true;
                            matchid = v1;
                            fmatch = new FortniteMatchStats();
                            fmatch.matchid = matchid;
                            fmatch.bMatchActive = true;
                        }
                    }

                    // With no match open, a match opens on any phase other than loading_screen or
                    // lobby, or on a roster_0 value other than "{}". Its id is the event's
                    // timestamp as a string.
                    if (!bMatchActive)
                    {
                        if ((feature == "phase") && (key == "phase"))
                        {
                            var v1 = data.Value<string>("value");
                            if (!String.IsNullOrEmpty(v1) && v1 != "loading_screen" && v1 != "lobby")
                            {
                                bMatchActive = true;
                                matchid = item.TimeStamp.ToString();
                                fmatch = new FortniteMatchStats();
                                fmatch.matchid = matchid;
                                fmatch.bMatchActive = true;
                            }
                        }
                        else if ((feature == "match_info") && key == "roster_0")
                        {
                            var v1 = data.Value<string>("value");
                            if (!String.IsNullOrEmpty(v1) && v1 != "{}")
                            {
                                bMatchActive = true;
                                matchid = item.TimeStamp.ToString();
                                fmatch = new FortniteMatchStats();
                                fmatch.matchid = matchid;
                                fmatch.bMatchActive = true;
                            }
                        }
                    }
                    else if ((feature == "phase") && (key == "phase")) //active match
                    {
                        var v1 = data.Value<string>("value");
                        if (!String.IsNullOrEmpty(v1) && v1 == "lobby")
                        {
                            record++;
                            // To close a match: stamp it with the closing event's time, fall back
                            // to that time as its id, update metrics, append it, send it, notify,
                            // then clear the open state. The static matchid is left as it is, so a
                            // later event with the same pseudo id will not reopen it. The
                            // null-forgiving operator relies on fmatch being set whenever the flag
                            // is true.
                            fmatch!.TimeStamp = item.TimeStamp;
                            if (fmatch.matchid == null || fmatch.matchid == "")
                            {
                                fmatch.matchid = fmatch.TimeStamp.ToString();
                            }
                            UIClient.UpdateSysMetrics(gamename, fmatch);
                            FortniteMatches.Add(fmatch);
                            fmatch.SendFortniteMatchToCloud(gameid);
                            UIClient.SendMatchEndNotification(gamename, gameid);
                            fmatch = null;
                            bMatchActive = false;
                            MatchCount++;
                        }
                    }
                    else if ((feature == "match_info") && key == "roster_0") //active match
                    {
                        var v1 = data.Value<string>("value");
                        if (!String.IsNullOrEmpty(v1) && v1 == "{}")
                        {
                            record++;
                            // Same closing sequence as the lobby case above, triggered here by the
                            // empty roster.
                            fmatch!.TimeStamp = item.TimeStamp;
                            if (fmatch.matchid == null || fmatch.matchid == "")
                            {
                                fmatch.matchid = fmatch.TimeStamp.ToString();
                            }
                            UIClient.UpdateSysMetrics(gamename, fmatch);
                            FortniteMatches.Add(fmatch);
                            fmatch.SendFortniteMatchToCloud(gameid);
                            UIClient.SendMatchEndNotification(gamename, gameid);
                            fmatch = null;
                            bMatchActive = false;
                            MatchCount++;

                        }
                    }
                    else
                    {

                        // The field branches below run only while a match is open. Within "me",
                        // only the listed keys are used; each new value overwrites the old one,
                        // and an empty value skips the item.
                        if (feature == "me")
                        {
                            var v1 = data.Value<string>("value");
                            if (String.IsNullOrEmpty(v1))
                            {
                                continue;
                            }
                            try
                            {
                                if (fmatch != null)
                                {
                                    switch (key)
                                    {
                                        case "health": //active match only
                                            fmatch.health = data.Value<int>("value");
                                            record++;
                                            break;
                                        case "shield":
                                            fmatch.shield = data.Value<int>("value");
                                            record++;
                                            break;
                                        case "accuracy": //active match only
                                            // Arrives as a fraction and is stored as a percent, so
                                            // 0.35 is stored as 35.
                                            float accuracy = data.Value<float>("value") * 100;
                                            fmatch.accuracy = accuracy;
                                            record++;
                                            break;
                                        case "total_shots": //active match only
                                            fmatch.shots = data.Value<int>("value");
                                            record++;
                                            break;
                                    }
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Fortnite me me specific stats Error: " + ex.Message, ExceptionLevel.General);
                                continue;
                            }
                        }
                        else if (feature == "rank")
                        {

                            var v1 = data.Value<string>("value");
                            if (!String.IsNullOrEmpty(v1))
                            {
                                try
                                {
                                    if (fmatch != null)
                                    {
                                        switch (key)
                                        {
                                            // The first report fills totalteams, which is still at
                                            // the constructor's -1, and every report updates
                                            // teamsalive. Reports of 50, 42 and 30 leave
                                            // totalteams at 50 and teamsalive at 30. The
                                            // total_players case works the same way for players.
                                            case "total_teams": //active match
                                                if (fmatch.totalteams == -1)
                                                {
                                                    fmatch.totalteams = data.Value<int>("value");
                                                }

                                                fmatch.teamsalive = data.Value<int>("value");
                                                record++;
                                                break;
                                            case "total_players": //active match
                                                if (fmatch.totalplayers == -1)
                                                {
                                                    fmatch.totalplayers = data.Value<int>("value");
                                                }

                                                fmatch.playersalive = data.Value<int>("value");
                                                record++;
                                                break;
                                        }
                                    }
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log("Fortnite rank match_info specific stats Error: " + ex.Message, ExceptionLevel.General);
                                    continue;
                                }
                            }
                        }
                        else if ((feature == "kill") && (key == "kills")) //active match
                        {
                            try
                            {
                                // The latest kill count is taken as it arrives; an elimination
                                // value in a later match_stats event overwrites it.
                                if (fmatch != null && (data["value"] != null))
                                {
                                    fmatch.kills = data.Value<int>("value");
                                    record++;
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Fortnite specific stats Error: " + ex.Message, ExceptionLevel.General);
                                continue;
                            }
                        }
                        else if ((feature == "game_info") && (key == "game_type"))
                        {
                            try
                            {
                                if (fmatch != null && (data["value"] != null))
                                {
                                    // Replaces the default game type set by the constructor.
                                    fmatch.gametype = data.Value<string>("value");
                                    record++;
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Fortnite specific stats Error: " + ex.Message, ExceptionLevel.General);
                                continue;
                            }
                        }
                        else if ((feature == "match_info") && (key == "match_stats"))
                        {
                            try
                            {
                                // The value is itself a JSON string and is parsed a second time;
                                // malformed text throws and is logged in the catch below.
                                string typejson = data.Value<string>("value");
                                if (!String.IsNullOrEmpty(typejson))
                                {
                                    if (fmatch != null)
                                    {
                                        JObject json = JObject.Parse(typejson);
                                        if (json.ContainsKey("place") && json["place"] != null)
                                        {
                                            // Each stat present in the inner JSON overwrites the
                                            // current value: place goes to rank, elimination to
                                            // kills, and revive and damage_taken to their fields.
                                            // If both "assists" and "assist" are present, "assist"
                                            // wins because it is read second.
                                            fmatch.rank = json.Value<int>("place");
                                        }
                                        if (json.ContainsKey("elimination") && json["elimination"] != null)
                                        {
                                            fmatch.kills = json.Value<int>("elimination");
                                        }
                                        if (json.ContainsKey("assists") && json["assists"] != null)
                                        {
                                            fmatch.assists = json.Value<int>("assists");
                                        }
                                        if (json.ContainsKey("assist") && json["assist"] != null)
                                        {
                                            fmatch.assists = json.Value<int>("assist");
                                        }
                                        if (json.ContainsKey("revive") && json["revive"] != null)
                                        {
                                            fmatch.revive = json.Value<int>("revive");
                                        }
                                        if (json.ContainsKey("damage_taken") && json["damage_taken"] != null)
                                        {
                                            fmatch.damagetaken = json.Value<int>("damage_taken");
                                        }
                                        record++;

                                        // The record is marked finished, and a first place marks a
                                        // win, but the local flag stays set. The match is only
                                        // added when a later lobby, roster or match_end event
                                        // closes it, or at the end of the replay.
                                        fmatch.bMatchActive = false;
                                        if (fmatch.rank == 1)
                                        {
                                            fmatch.bwin = true;
                                        }
                                        record++;
                                    }
                                }
                                continue; //value can be empty and not fail
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Fortnite match_info Match_stats specific stats Error: " + ex.Message, ExceptionLevel.General);
                                continue; //value can be empty and not fail
                            }
                        }
                        else if (key == "match_end")
                        {
                            // An empty value is ignored, so the match stays open.
                            if (!String.IsNullOrEmpty(data.Value<string>("value")))
                            {
                                bMatchActive = false;
                                matchid = "";
                                if (fmatch != null)
                                {
                                    fmatch.bMatchActive = false;
                                    if (fmatch.rank == 1)
                                    {
                                        fmatch.bwin = true;
                                    }
                                    record++;

                                    fmatch.TimeStamp = item.TimeStamp;
                                    if (fmatch.matchid == null || fmatch.matchid == "")
                                    {
                                        fmatch.matchid = fmatch.TimeStamp.ToString();
                                    }
                                    UIClient.UpdateSysMetrics(gamename, fmatch);
                                    FortniteMatches.Add(fmatch);
                                    fmatch.SendFortniteMatchToCloud(gameid);
                                    UIClient.SendMatchEndNotification(gamename, gameid);
                                    fmatch = null;
                                    bMatchActive = false;
                                    MatchCount++;
                                }
                            }
                        }
                    }
                }

                // A match still open after the last event is added back as active, with its
                // provisional rank set to the current number of players alive and its time set to
                // now. That way the next replay can pick it up again.
                if (bMatchActive && fmatch != null) //a new mach started, but no match end event yet
                {
                    record++;
                    fmatch.bMatchActive = true; //Don't show match 
                    fmatch.rank = (int)fmatch.playersalive;
                    fmatch.TimeStamp = DateTime.Now;
                    UIClient.UpdateSysMetrics(gamename, fmatch);
                    FortniteMatches.Add(fmatch);
                    MatchCount++;
                    fmatch = null;
                }

                // After the reset, record is positive when there was at least one history item or
                // a trailing active match was added; only then is the list cleaned and saved.
                if (record > 0)
                {
                    // Bad matches are removed before saving, so they are also missing from the
                    // list handed back to the caller.
                    RemoveBadMatches(FortniteMatches); //last few matches are junk
                    fmatchstats.WriteAllMatches(FortniteMatches, gameid);
                }
                return MatchCount;
            }
            catch (Exception ex)
            {
                // On any error, the message carries the progress counter, the out list is set to
                // null and -1 is returned.
                Logger.Log($"{gamename} stats Error: {ex.Message} record {record}", ExceptionLevel.General);
                FortniteMatches = null;
                return -1;
            }
        }




        /////////////////////////////////////////////////////////////////////
        //Specific functions
        /////////////////////////////////////////////////////////////////////

        private bool IsMatchValid(FortniteMatchStats matchstats) //dump matches with no stats
        {
            // Returns false only when all seven of these fields are zero at once; health and
            // accuracy are not checked.
            if ((matchstats.kills == 0) && (matchstats.assists == 0) && (matchstats.rank == 0) && (matchstats.damagetaken == 0) && (matchstats.revive == 0) && (matchstats.shots == 0) && matchstats.shield == 0)
            {
                return false; //won't be counted in averages
            }
            return true;
        }

        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            // Returns the key of the first team, in dictionary order, whose member list contains
            // the exact name, or the string "-1" when no team does.
            foreach (var team in teams)
            {
                if (team.Value.Contains(playerName))
                    return team.Key;
            }
            return "-1";
        }

        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool bTie = false;
            // Aggregate keeps the higher score and, on equal scores, the later entry. It throws
            // InvalidOperationException on an empty dictionary.
            var maxTeam = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            // The test is a substring match on the top team's key. Scores {A: 3, B: 5} with "B"
            // give true.
            bTie = maxTeam.Key.Contains(teamname);

            // Check for ties (multiple teams with same highest score)
            int maxScore = maxTeam.Value;
            var topTeams = scores.Where(x => x.Value == maxScore).ToList();

            // When two or more teams share the top score there is no winner, so {A: 5, B: 5} gives
            // false for either team.
            if (topTeams.Count > 1)
            {
                bTie = false;
            }
            return bTie;
        }

        int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var team in scores)
            {
                // Returns the score of the first team whose key contains the keyword, ignoring
                // case, or 0 when none does.
                if (team.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return team.Value;
            }
            return 0;
        }

        // TEST DATA GENERATOR
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            // Replaces this game's stored matches with random finished ones, each timestamped
            // within the last daysBack days by the inherited RandomRecentTime.
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...", ExceptionLevel.NoError);

            var matches = new List<FortniteMatchStats>();

            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random.Next excludes its upper bound, so kills run 0 to 19, rank 1 to 99 and
                // health and shield 0 to 100. Accuracy is a fraction from 0 to 1, and bwin is
                // drawn independently of rank.
                var match = new FortniteMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"FN_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    bwin = _rng.NextDouble() < 0.5,
                    totalteams = _rng.Next(10, 30),
                    totalplayers = _rng.Next(40, 100),
                    kills = _rng.Next(0, 20),
                    assists = _rng.Next(0, 10),
                    shots = _rng.Next(30, 400),
                    health = _rng.Next(0, 101),
                    shield = _rng.Next(0, 101),
                    accuracy = (float)_rng.NextDouble(),
                    damagetaken = _rng.Next(0, 2500),
                    revive = _rng.Next(0, 3),
                    rank = _rng.Next(1, 100),
                    name = "TestPlayer",
                    gametype = "Battle Royale"
                };
                // The alive counts are drawn from 1 up to the match totals, so they never exceed
                // them.
                match.teamsalive = _rng.Next(1, (int)match.totalteams + 1);
                match.playersalive = _rng.Next(1, (int)match.totalplayers + 1);
                PopulateTelemetry(match);

                matches.Add(match);
            }

            // Sorted oldest first, matching the order GetGameStats appends in, where the last
            // element counts as the latest match.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();

            var fmatchstats = new FortniteMatchStats();
            fmatchstats.WriteAllMatches(matches, gameid);
        }

        // IMatchStats wrappers
        public class FortniteMatchStats : IMatchStats
        {

            #region JSON data
            /// <summary>
            /// A public field rather than a property; Newtonsoft serializes public fields as well.
            /// </summary>
            public string name; //player gamertag - probably not including in version 3.01

            // matchid
            // timestamp from filedate for start time and completion time not available
            public bool bwin { get; set; }
            /// <summary>
            /// Counts are stored as floats so that averaged values keep fractions. For totalteams
            /// and totalplayers, -1 means no report has arrived yet.
            /// </summary>
            public float totalteams { get; set; }
            public float totalplayers { get; set; }
            public float teamsalive { get; set; }
            public float playersalive { get; set; }

            public float kills { get; set; }
            public float shots { get; set; }
            public float health { get; set; }

            public float accuracy { get; set; }

            public float shield { get; set; }
            public float assists { get; set; }
            public float damagetaken { get; set; }
            public float revive { get; set; }
            /// <summary>
            /// An int, unlike the other stats; 0 means no placement was recorded.
            /// </summary>
            public int rank { get; set; }

            /// <summary>
            /// The value shown when no game_type event arrives for a match.
            /// </summary>
            public string gametype { get; set; } = "Battle Royal";

            #endregion

            // matchType - Ranger, Aftermath, Blitz Royale, Mayhem
            public FortniteMatchStats()
            {
                // The -1 totals are the markers the rank handler checks before taking the first
                // reported count. Shots, revives and teamsalive are not set here and keep the
                // default of 0.
                bMatchActive = false;
                bwin = false;
                totalplayers = -1;
                totalteams = -1;
                playersalive = 0;
                kills = 0;
                assists = 0;
                damagetaken = 0;
                rank = 0;
                health = 0;
                accuracy = 0;
                shield = 0;
                name = "";
            }

            /// <summary>
            /// Typed wrapper over the base generic read, using the same 90-day default; the result
            /// can be null, which callers check for.
            /// </summary>
            public List<FortniteMatchStats>? ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<FortniteMatchStats>(gameID, DaysBack);
            }
            /// <summary>
            /// Typed wrapper over the base generic write; callers pass the whole list each time.
            /// </summary>
            public bool WriteAllMatches(List<FortniteMatchStats> fortniteMatches, string gameID)
            {
                return WriteAllMatches<FortniteMatchStats>(fortniteMatches, gameID);
            }
            public bool SendFortniteMatchToCloud(string gameID)
            {
                // Sends this instance through the base generic method, keyed on the game id.
                return SendMatchToCloud<FortniteMatchStats>(gameID);
            }

        }

    }
}
