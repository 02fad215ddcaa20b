/*
 * Turns Counter-Strike 2 game event records into per-match player statistics and builds display
 * tables from them. GetGameStats does the core work. It reloads the stored matches and replays new
 * event records in order to start, fill and close matches. It then sends finished matches to the
 * cloud and writes the list back, and both table builders call it before reading the list.
 * GetMatchAverages averages finished matches from the last 90 days; its results feed the summary
 * table, the averages JSON and the positions shown beside the latest match. A comparison record
 * loaded once in the constructor supplies an extra column, and the nested CS2MatchStats type holds
 * one match's numbers and passes storage calls on to its generic base.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;


namespace Belnenex
{
    /// <summary>
    /// Handler for one game: the base receives a display name and a game id, and the methods here
    /// use them as gamename and gameid for storage, logging and lookups. The shared rowstringlist
    /// field is rebuilt from scratch by each table method.
    /// </summary>
    internal class CS2Stats : SpecificGameInfo
    {
        public List<CS2MatchStats> matchStats;
        /// <summary>
        /// Comparison figures filled once in the constructor. They stay null if no data is stored
        /// or parsing fails, and the tables then show a blank cell in the comparison column.
        /// </summary>
        CS2MatchStats CompMatchStats;

        /// <summary>
        /// Loads the comparison record for this game id as soon as the handler is built, so every
        /// later table call can use it without reading it again.
        /// </summary>
        public CS2Stats() : base("Counter-Strike 2", "22730") { try
            {
                var d = GetCompData(gameid);
                // Both the record and its JSON text must be present; otherwise CompMatchStats
                // keeps its null default.
                if (d != null && d.JSONString != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<CS2MatchStats>(d.JSONString); ;
                }
            }
            catch (Exception ex)
            {
                // A failure here only loses the comparison column; the handler is still created
                // and all other methods work as usual.
                Logger.Log(gamename + " stats Error: " + ex.Message, LogDetailLevel.Essential);
            }
        }

        /// <summary>
        /// A match counts as bad when every stat, ping included, is zero. Any object that is not a
        /// CS2MatchStats is also treated as bad, so a caller filtering on this result drops foreign
        /// match types too.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            if (match is CS2MatchStats cs2stats)
            {
                bool iszero = cs2stats.money == 0 &&
                         cs2stats.kills == 0f &&
                         cs2stats.assists == 0f &&
                         cs2stats.deaths == 0f &&
                         cs2stats.mvps == 0f &&
                         cs2stats.score == 0 &&
                         cs2stats.damage == 0f &&
                         cs2stats.headshots == 0f &&
                         cs2stats.ping == 0 &&
                         cs2stats.rank == 0;
                return iszero;

            }
                
            // Reached only for non-CS2 match objects.
            return true;
        }

        /// <summary>
        /// The temporary instance exists only to reach the generic ReadMatches on the match type;
        /// it carries no state into the call.
        /// </summary>
        public override string GetMatches(int n)
        {
            CS2MatchStats tmpmatch = new CS2MatchStats();
            return tmpmatch.ReadMatches<CS2MatchStats>(gameid, n);
        }

        /// <summary>
        /// Sums and then divides the stats of finished matches newer than 90 days. It returns how
        /// many matches were averaged, 0 for a null or empty list, or -1 after an exception. wins
        /// counts only the matches that were averaged, so it can be smaller than the list's count.
        /// </summary>
        public int GetMatchAverages(List<CS2MatchStats> Matches, out CS2MatchStats avgStats, out int wins)
        {
            int nummatches = 0;
            wins = 0;
            avgStats = new CS2MatchStats();

            try
            {

                // On this early return avgStats is the freshly built all-zero object and wins is
                // 0.
                if (Matches == null || Matches.Count == 0) return 0;

                // The matches should be in time order, I could check

                foreach (CS2MatchStats match in Matches)
                {
                    // A match still in progress is left out, because its numbers are partial and
                    // would drag the averages down.
                    if (!match.bMatchActive)
                    {
                        // The cutoff moves with the clock: a match from 91 days ago is skipped,
                        // while one from 89 days ago is counted.
                        if (match.TimeStamp < DateTime.Now.AddDays(-90))
                            continue; // Skip count matches that are older than 90 days

                        // Count wins, losses and win percentage
                        if (match.bwin)
                        {
                            wins++;
                        }

                        nummatches++;

                        // The base type sums its own shared fields here. FinalizeBaseAverages must
                        // later be called with the same count, or those fields stay as totals.
                        avgStats.AccumulateBaseFrom(match);

                        // Don't include any game data in averages that has is incomplete
                        avgStats.kills += match.kills;
                        avgStats.assists += match.assists;                
                        avgStats.money += match.money;
                        avgStats.deaths += match.deaths;
                        avgStats.mvps += match.mvps;
                        avgStats.score += match.score;
                        avgStats.damage += match.damage;
                        avgStats.headshots += match.headshots;
                        avgStats.ping += match.ping;
                        avgStats.rank += match.rank;
                    }
                }
                // The float fields keep fractions, but money, score, ping and rank are ints, so
                // integer division truncates them. For example, ranks 1 and 2 sum to 3, and 3 / 2
                // gives 1.
                if (nummatches > 0)
                {
                    avgStats.FinalizeBaseAverages(nummatches);
                    avgStats.kills = avgStats.kills / nummatches;
                    avgStats.assists = avgStats.assists / nummatches;
                    avgStats.money = avgStats.money / nummatches;
                    avgStats.deaths = avgStats.deaths / nummatches;
                    avgStats.score = avgStats.score / nummatches;
                    avgStats.damage = avgStats.damage / nummatches;
                    avgStats.headshots = avgStats.headshots / nummatches;
                    avgStats.ping = avgStats.ping / nummatches;
                    avgStats.rank = avgStats.rank / nummatches;
                    avgStats.mvps = avgStats.mvps / nummatches;
                }
            }
            catch (Exception ex)
            {
                // After an error the caller gets a zeroed average and -1. wins keeps whatever it
                // had counted before the exception.
                Logger.Log(gamename + " stats Error: " + ex.Message, LogDetailLevel.Essential);
                avgStats = new CS2MatchStats();
                return -1;
            }
            return nummatches;
        }

        /// <summary>
        /// Returns the averages as JSON, or null when nothing is stored or too few matches qualify.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            CS2MatchStats baseMatch = new CS2MatchStats();
            List<CS2MatchStats> matches = baseMatch.ReadAllMatches(gameid);

            int wins = 0;

            if (matches == null || matches.Count == 0)
            {
                return null;
            }

            // The count must be strictly greater than MaxMatches. With MaxMatches 10, exactly 10
            // averaged matches still give null, and the -1 error result never passes.
            if (GetMatchAverages(matches, out baseMatch, out wins) > MaxMatches )
            {
                return JsonConvert.SerializeObject(baseMatch);
            }
            return null;
        }
    
		

		/// <summary>
		/// Builds the summary table shown for the latest match. Row 0 holds the titles, and rows 1
		/// to 11 each hold five cells: label, latest value, average, position among stored matches,
		/// and comparison value.
		/// </summary>
		public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<CS2MatchStats> res = new List<CS2Stats.CS2MatchStats>();

            // There are 25 slots, but only rows 0 to 11 (or 0 and 1 on the empty path) are filled.
            // The rest stay null, so consumers must skip null rows.
            rowstringlist = new List<string>[25];

            // Processing new events first makes sure the table includes any match that has just
            // ended, and the stored list is already written back before display.
            GetGameStats(out res);
            rowstringlist[0] = SetTitles();

            // When the game is no longer running, a trailing active match can never finish. It is
            // dropped and the list is saved without it, so it does not appear as the latest game.
            if (res != null && !IsGameActive(gamename, appinfoextendedlist))
            {
                // If the game is not active, then we need to remove the last match if it was still active
                if (res.Count > 0 && res[res.Count - 1].bMatchActive)
                {
                    res.RemoveAt(res.Count - 1);
                    var t = new CS2MatchStats();
                    t.WriteAllMatches(res,gameid); // Write the updated matches to cloud
                    // This is to ensure the last match is not active if the game is not running
                }
            }


            // Only row 1 is filled here, with the message in the middle of its five cells; row 0
            // keeps the titles.
            if (res == null || res.Count == 0)
            {
                // Set fihrst 5 lines to blank
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");

                return rowstringlist;
            }

            int wins = 0;
            float mvps = 0;
            CS2MatchStats minMatch = new CS2MatchStats();
            // This is the newest entry before any sorting. The reference stays valid after the
            // sorts below reorder res, so its values can be looked up in each ordering.
            CS2MatchStats lastGame = res[res.Count - 1];

            

            UpdateMatchStatus(lastGame.bMatchActive,lastGame.matchid);

            

            // minMatch receives the averages, not a minimum. nummatches counts only finished
            // matches within 90 days.
            int nummatches = GetMatchAverages(res, out minMatch, out wins);
            // Turns the average back into a total, for example 0.5 average over 4 matches gives 2
            // MVPs.
            mvps = minMatch.mvps * nummatches;
            int indScore = 0, indKills = 0, indmoney = 0, indAssists = 0, indDeaths = 0, indDamage = 0, indHeadShots = 0, indRank = 0, indPing = 0;
            // Each sort orders res so that position 1 is best, and FindIndex returns the first
            // entry equal to the latest value. Tied values therefore share the best position: with
            // scores 30, 25, 25, 10 and a latest score of 25, the index is 1, so the position is 2
            // of 4.
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.score.CompareTo(x.score); });
            indScore = res.FindIndex(a => a.score == lastGame.score) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.kills.CompareTo(x.kills); });
            indKills = res.FindIndex(a => a.kills == lastGame.kills) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.money.CompareTo(x.money); });
            indmoney = res.FindIndex(a => a.money == lastGame.money) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.assists.CompareTo(x.assists); });
            indAssists = res.FindIndex(a => a.assists == lastGame.assists) + 1;
            // Deaths sort ascending, because fewer deaths rank higher.
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return x.deaths.CompareTo(y.deaths); });
            indDeaths = res.FindIndex(a => a.deaths == lastGame.deaths) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.damage.CompareTo(x.damage); });
            indDamage = res.FindIndex(a => a.damage == lastGame.damage) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return y.headshots.CompareTo(x.headshots); });
            indHeadShots = res.FindIndex(a => a.headshots == lastGame.headshots) + 1;
            // Ping and rank also sort ascending, so the lowest ping or rank number is position 1.
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return x.ping.CompareTo(y.ping); });
            indPing = res.FindIndex(a => a.ping == lastGame.ping) + 1;
            res.Sort(delegate (CS2MatchStats x, CS2MatchStats y) { return x.rank.CompareTo(y.rank); });
            indRank = res.FindIndex(a => a.rank == lastGame.rank) + 1;

            // This is the handler-wide flag, not lastGame.bMatchActive. It relabels the second
            // header cell, so SetTitles must return at least two entries.
            if (bMatchActive)
            {
                rowstringlist[0][1] = "Current Match";
            };

            // Each case builds one row in a fixed order. Moving a case moves that row on screen,
            // because the row index is the position.
            for (int i = 1; i < 12; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 1:
                        rowstringlist[i].Add("Kills");
                        
                        rowstringlist[i].Add(lastGame.kills.ToString("F0"));
                        rowstringlist[i].Add(minMatch.kills.ToString("F1"));
                        rowstringlist[i].Add(indKills.ToString() + " of " + res.Count.ToString());
                        // The comparison column falls back to a two-space cell so every row keeps
                        // five entries.
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.kills.ToString("F1"));
                        else rowstringlist[i].Add("  ");
                        break;
                    case 2:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(lastGame.assists.ToString("F0"));
                        rowstringlist[i].Add(minMatch.assists.ToString("F1"));
                        rowstringlist[i].Add(indAssists.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.assists.ToString("F1"));
                        else rowstringlist[i].Add("  ");
                        break;
                    case 3:
                        rowstringlist[i].Add("Damage");
                        rowstringlist[i].Add(lastGame.damage.ToString("F0"));
                        rowstringlist[i].Add(minMatch.damage.ToString("F1"));
                        rowstringlist[i].Add(indDamage.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.damage.ToString("F1"));
                        else rowstringlist[i].Add("  ");
                        break;
                    case 4:
                        rowstringlist[i].Add("Deaths");
                        rowstringlist[i].Add(lastGame.deaths.ToString("F0"));
                        rowstringlist[i].Add(minMatch.deaths.ToString("F1"));
                        rowstringlist[i].Add(indDeaths.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.deaths.ToString("F1"));
                        else rowstringlist[i].Add("  ");
                        break;
                    case 5:
                        rowstringlist[i].Add("Head Shot Acc");
                        // Headshots show a percent sign in the latest and average cells; the
                        // comparison cell is shown without one.
                        rowstringlist[i].Add(lastGame.headshots.ToString("F1") + "%");
                        rowstringlist[i].Add(minMatch.headshots.ToString("F1") + "%");
                        rowstringlist[i].Add(indHeadShots.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.headshots.ToString("F1"));
                        else rowstringlist[i].Add("  ");
                        break;
                    case 6:
                        rowstringlist[i].Add("Money");
                        // Money, score and rank are ints, so they print with no decimal format,
                        // and their averages are already truncated.
                        rowstringlist[i].Add(lastGame.money.ToString());
                        rowstringlist[i].Add(minMatch.money.ToString());
                        rowstringlist[i].Add(indmoney.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.money.ToString());
                        else rowstringlist[i].Add("  ");
                        break;
                    case 7:
                        rowstringlist[i].Add("Score");
                        rowstringlist[i].Add(lastGame.score.ToString());
                        rowstringlist[i].Add(minMatch.score.ToString());
                        rowstringlist[i].Add(indScore.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.score.ToString());
                        else rowstringlist[i].Add("  ");
                        break;
                    case 8:
                        rowstringlist[i].Add("Rank");
                        rowstringlist[i].Add(lastGame.rank.ToString());
                        rowstringlist[i].Add(minMatch.rank.ToString());
                        rowstringlist[i].Add(indRank.ToString() + " of " + res.Count.ToString());
                        if (CompMatchStats != null) rowstringlist[i].Add(CompMatchStats.rank.ToString());
                        else rowstringlist[i].Add("  ");
                        break;
                    case 9:
                        rowstringlist[i].Add("Wins");
                        rowstringlist[i].Add(lastGame.bwin ? "1" : "0");
                        // wins only counts finished matches within 90 days, while the divisor is
                        // the full list count. For example, 3 wins over 8 stored matches shows as
                        // 37.5%.
                        double winRate = (double)wins / (double)res.Count;
                        rowstringlist[i].Add(winRate.ToString("P1"));
                        rowstringlist[i].Add($"{wins} / {res.Count}");
                        rowstringlist[i].Add("  ");
                        break;
                    case 10:
                        rowstringlist[i].Add("MVPs");
                        rowstringlist[i].Add(lastGame.mvps.ToString("F0"));
                        // The MVP rate uses the rebuilt total over the full list count: 2 MVPs
                        // over 8 matches shows as 25.0%.
                        double mvpRate = (double)mvps / (double)res.Count;
                        rowstringlist[i].Add(mvpRate.ToString("P1"));
                        rowstringlist[i].Add($"{mvps} / {res.Count}");
                        rowstringlist[i].Add("  ");
                        
                        break;
                    case 11:
                        rowstringlist[i].Add("Game Mode");
                        // The game mode comes from the latest match only; the remaining cells are
                        // padding to keep five per row.
                        rowstringlist[i].Add(lastGame.gamemode);
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add("");
                        break;
                }

            }
            return rowstringlist;
        }
        

        /// <summary>
        /// Builds the history table with one column per stored match, newest first. Row 0 holds the
        /// dates and rows 2 to 12 hold one stat each, with its label in the first cell.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<CS2MatchStats> res = new List<CS2Stats.CS2MatchStats>();

            rowstringlist = new List<string>[25]; 

            GetGameStats(out res);

            // Same stale-match cleanup as in GetMatchData, so both tables agree once the game has
            // stopped.
            if (res != null && !IsGameActive(gamename, appinfoextendedlist))
            {
                // If the game is not active, then we need to remove the last match if it was still active
                if (res.Count > 0 && res[res.Count - 1].bMatchActive)
                {
                    res.RemoveAt(res.Count - 1);
                    var t = new CS2MatchStats();
                    t.WriteAllMatches(res, gameid); // Write the updated matches to cloud
                                                    // This is to ensure the last match is not active if the game is not running
                }
            }

            if (res == null || res.Count == 0)
            {
                // Set fihrst 5 lines to blank
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");

                return rowstringlist;
            }
            // A new ordered copy is used, so res keeps its stored order; column 1 is always the
            // most recent match.
            List<CS2MatchStats> sortMatches = res.OrderByDescending(a => a.TimeStamp).ToList();
            CS2MatchStats minMatch = new CS2MatchStats();


            
            // Rows 0 to 12 all get a list, but no case handles row 1, so it stays an empty list
            // and acts as a spacer between the dates and the stats. Rows 13 to 24 remain null.
            for (int i = 0; i < 13; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:  // Date of match
                        // The blank first cell lines the date row up under the label column of the
                        // stat rows.
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            // matchDateTime is the date format string used by this handler; every
                            // column header comes from it.
                            rowstringlist[i].Add(sortMatches[j-1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:  // Kills
                        rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].kills.ToString("F0"));
                        }
                        break;
                    case 3:  // Assists
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].assists.ToString("F0"));
                        }
                        break;
                    case 4:  // Damage
                        rowstringlist[i].Add("Damage");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].damage.ToString("F0"));
                        }
                        break;
                    case 5:  // Deaths
                        rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].deaths.ToString("F0"));
                        }
                        break;
                    case 6:  // Head Shot Acc
                        rowstringlist[i].Add("Head Shot Acc");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].headshots.ToString("F1") + "%");
                        }
                        break;
                    case 7:  // Money
                        rowstringlist[i].Add("Money");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            // money is an int, and "F0" still formats it as a whole number with no
                            // decimals.
                            rowstringlist[i].Add(sortMatches[j-1].money.ToString("F0"));
                        }
                        break;
                    case 8:  // Score
                        rowstringlist[i].Add("Score");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].score.ToString("F0"));
                        }
                        break;
                    case 9:  // Rank
                        rowstringlist[i].Add("Rank");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].rank.ToString());
                        }
                        break;
                    case 10:  // Wins
                        rowstringlist[i].Add("Wins");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            // Wins print as 1 or 0, matching the Wins cell of the summary table.
                            rowstringlist[i].Add(sortMatches[j-1].bwin ? "1" : "0");
                        }
                        break;
                    case 11:  // MVPs
                        rowstringlist[i].Add("MVPs");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].mvps.ToString("F0"));
                        }
                        break;
                    case 12:  // Game Mode
                        rowstringlist[i].Add("Game Mode");
                        for (int j = 1; j <= sortMatches.Count; j++)
                        {
                            rowstringlist[i].Add(sortMatches[j-1].gamemode);
                        }
                        break;
                }
            }


            return rowstringlist;
		}


		/// <summary>
		/// Returns true when new game data existed and a stats handler was found; the result of the
		/// processing itself is not reflected.
		/// </summary>
		public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid))
            {
                List<CS2MatchStats> MatchStats = new List<CS2Stats.CS2MatchStats>();
                // The registered handler for this game name is used instead of this instance, so
                // its state is the one updated.
                var d = GetGameStatsHandler(this.gamename) as CS2Stats;
                if (d == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + this.gamename + " stats handler", LogDetailLevel.Essential);
                    return false;
                }
                else
                {
                    // The output list is discarded. The call is made for its side effects:
                    // finished matches are sent to the cloud and the updated list is written back.
                    d.GetGameStats(out MatchStats);

                    return true;
                }
            }
            return false;

        }

		/// <summary>
		/// Merges stored matches with new event records and returns the match count, or -1 on
		/// error. A match resumes if the last stored entry is active, starts on a new
		/// pseudo_match_id, takes snapshots from the local player's roster entries, and ends on
		/// match_outcome or match_end. Ended valid matches are appended, sent and notified; an
		/// unfinished one is appended as active. The list is written back only when at least one
		/// event was read.
		/// </summary>
		public int GetGameStats(out List<CS2MatchStats> CS2Matches)
        {
            int CS2Matchcnt = 0;
            try
            {
                CS2MatchStats baseMatchStats = new CS2MatchStats();
                // These are the matches saved by earlier runs, in stored order, so the last entry
                // is treated as the newest.
                CS2Matches = baseMatchStats.ReadAllMatches(gameid); // Local Matches

                // Records are replayed in list order. One batch may start and end several matches.
                List<GameData> CS2GameDataMatch = ReadGameData(gameid); // New game data (may include multiple matches)

                if (CS2Matches != null)
                {
                    CS2Matchcnt = CS2Matches.Count;
                }
                else
                {
                    CS2Matches = new List<CS2MatchStats>();
                }

                // inMatch tells the event loop whether a match is open. It starts true only when
                // the stored list ends with an active match.
                bool inMatch = false;
                int CS2Matchcnt1 = 0;
                if (CS2Matches.Count > 0)
                {
                    inMatch = CS2Matches[CS2Matches.Count - 1].bMatchActive;
                    CS2Matchcnt1 = CS2Matches.Count;
                }


                CS2MatchStats newMatchStats = null;
                string currentMatchId = "";

                // The unfinished match is taken out of the list and becomes the object that new
                // events update. Keeping its id means a repeated pseudo_match_id for the same
                // match continues it instead of starting over.
                if (inMatch)
                {
                    // Remove the last match if it is still active, we will rebuild/add it
                    CS2Matchcnt1 = CS2Matchcnt1 - 1;
                    newMatchStats = CS2Matches[CS2Matches.Count - 1];
                    currentMatchId = newMatchStats.matchid;
                    // Every active entry is removed, not just the last one, so the list only holds
                    // finished matches until the loop adds matches back.
                    CS2Matches.RemoveAll(a => a.bMatchActive == true);
                }

                // CS2Matchcnt1 tracks the number of matches the returned list will hold; it goes
                // up each time a match is appended below.
                Logger.Log($"Inside CS2 GetGameStats: {gameid} {gamename} inMatch: {inMatch} numMatches: {CS2Matchcnt1} CS2Matches: {CS2Matches.Count} ", LogDetailLevel.Verbose);

                // From here CS2Matchcnt counts processed records, plus extra steps for recognised
                // ones. Its only later use is the check that at least one record was read, and the
                // once-only log messages.
                CS2Matchcnt = 0;
                foreach (GameData GameDataItem in CS2GameDataMatch)
                {
                    CS2Matchcnt++;

                    // Each record is a JSON object with feature, key and value fields; a record
                    // that does not parse throws, and the outer catch returns -1.
                    JObject o1 = JObject.Parse(GameDataItem.JSONString);

                    string feature = o1.Value<string>("feature");
                    string key = o1.Value<string>("key");

                    // An empty key keeps the Contains and equality checks below from failing on
                    // records that have no key.
                    if (key == null) key = "";

                    if (feature == "match_info" && key == "pseudo_match_id")
                    {
                        string matchid = o1.Value<string>("value");  // We already know this happend, but we need it for code completeness
                        // An id equal to the open match's id is ignored, so repeated announcements
                        // do not reset the numbers gathered so far. A different id drops any
                        // unfinished object without saving it and starts a fresh one.
                        if (!string.IsNullOrEmpty(matchid) && currentMatchId != matchid)
                        {
                            Logger.Log("New CS2 Match Found: " + matchid, LogDetailLevel.Verbose);
                            CS2Matchcnt++; // Increment the match count
                            inMatch = true; // We are now in a match
                            currentMatchId = matchid; // Set the current match ID
                            newMatchStats = new CS2MatchStats(); // Always new for new match            
                            newMatchStats.matchid = currentMatchId; // Set the current match ID
                            newMatchStats.bMatchActive = true; // Set the match as active
                        }
                    }

                    // Records are only applied while a match is open, so roster and end events
                    // that arrive outside a match are ignored.
                    if (inMatch) // The roster feature is a workaround in CS2 for populating the strign
                    {
                        if (CS2Matchcnt == 1) Logger.Log("CS2 In match: " + currentMatchId, LogDetailLevel.Verbose);
                        // Any match_info key containing "roster" is treated as a player entry,
                        // whatever comes before or after that word.
                        if (feature == "match_info" && key.Contains("roster"))
                        {
                            try
                            {
                                string myRoster = o1.Value<string>("value");

                                if (!string.IsNullOrEmpty(myRoster))
                                {
                                    // This was a strange one, I dhave a string insdie of 
                                    // a value for a jason object, so need to parse that as an object.
                                    // also they use a single \ as the escpae character
                                    string roster = myRoster;
                                    // The value field is itself JSON text, so it is parsed a
                                    // second time to reach the player's fields.
                                    JObject oroster = JObject.Parse(roster);
                                    string islocal = oroster.Value<string>("is_local");
                                    // Only the entry flagged as the local player updates the
                                    // stats; other players' entries are parsed and skipped.
                                    if (!string.IsNullOrEmpty(islocal) && islocal.ToLower() == "true")
                                    {
                                        CS2Matchcnt++;

                                        // If there isn't a new match by now there is'nt going to be
                                        // because first thing we see new muist be local player
                                        if (newMatchStats == null)
                                        {
                                            // If we don't have a new match stats object, create one with the current match id
                                            newMatchStats = new CS2MatchStats();
                                            Logger.Log("First New CS2 Match Stats Found: " + roster, LogDetailLevel.Verbose);
                                        }

                                        // Each present field replaces the previous value rather
                                        // than adding to it, so the last roster snapshot before
                                        // the match ends decides the stored numbers.
                                        if (oroster.ContainsKey("team") && oroster["team"] != null)
                                        {
                                            newMatchStats.team = oroster.Value<string>("team");
                                        }

                                        if (oroster.ContainsKey("money") && oroster["money"] != null)
                                        {
                                            newMatchStats.money = oroster.Value<int>("money");
                                        }

                                        if (oroster.ContainsKey("ping") && oroster["ping"] != null)
                                        {
                                            newMatchStats.ping = oroster.Value<int>("ping");
                                        }

                                        if (oroster.ContainsKey("kills") && oroster["kills"] != null)
                                        {
                                            newMatchStats.kills = oroster.Value<int>("kills");
                                        }
                                        if (oroster.ContainsKey("assists") && oroster["assists"] != null)
                                        {
                                            newMatchStats.assists = oroster.Value<int>("assists");
                                        }

                                        if (oroster.ContainsKey("deaths") && oroster["deaths"] != null)
                                        {
                                            newMatchStats.deaths = oroster.Value<int>("deaths");
                                        }
                                        if (oroster.ContainsKey("mvps") && oroster["mvps"] != null)
                                        {
                                            newMatchStats.mvps = oroster.Value<int>("mvps");
                                        }
                                        if (oroster.ContainsKey("score") && oroster["score"] != null)
                                        {
                                            newMatchStats.score = oroster.Value<int>("score");
                                        }
                                        if (oroster.ContainsKey("damage") && oroster["damage"] != null)
                                        {
                                            newMatchStats.damage = oroster.Value<int>("damage");
                                        }
                                        if (oroster.ContainsKey("hs") && oroster["hs"] != null)
                                        {
                                            // The hs field is stored as headshots, which the
                                            // tables show as a percentage.
                                            newMatchStats.headshots = oroster.Value<int>("hs");
                                        }
                                        if (oroster.ContainsKey("rank") && oroster["rank"] != null)
                                        {
                                            newMatchStats.rank = oroster.Value<int>("rank");
                                        }
                                        // The match time follows the latest roster snapshot, and
                                        // is set again when the match ends.
                                        newMatchStats.TimeStamp = GameDataItem.TimeStamp; // Should already be set inside match processing
                                        newMatchStats.matchid = currentMatchId; // Set the current match ID
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad roster entry is logged and skipped; the loop goes on with
                                // the next record and the match stays open.
                                Logger.Log(gamename + " soecific stats Error: " + ex.Message, LogDetailLevel.Essential);
                            }
                        }
                        else if (feature == "match_info" && key == "game_mode")
                        {
                            // The game mode is only stored when a match object exists; otherwise
                            // the record has no effect.
                            if (newMatchStats != null) // If we have a new match stats object, set the game mode
                            {
                                CS2Matchcnt++;
                                newMatchStats.gamemode = o1.Value<string>("value");
                                continue;
                            }
                        }
                        else if (feature == "match_info" && key == "match_outcome") // There is a match End CMD also
                        {
                            if (newMatchStats != null)
                            {
                                CS2Matchcnt++;
                                // Only the exact value "win" sets bwin; any other outcome leaves
                                // the false default.
                                if (o1.Value<string>("value") == "win")
                                {
                                    newMatchStats.bwin = true; // Set the win status based on match outcome
                                }
                                // Closing the match before validation also means a later match_end
                                // record for the same match is not handled, because the inMatch
                                // block is skipped. In that case the end notification below is
                                // never sent.
                                inMatch = false;  // We are done with this match accumulation, looking for more
                                // A match whose counted stats are all zero is dropped and nothing
                                // is sent or stored for it.
                                if (!IsMatchValid(newMatchStats))
                                {
                                    // If the match is not valid, do not add it to the list
                                    newMatchStats = null; // Reset the new match stats for the next match
                                    continue;
                                }
                                Logger.Log(gamename + " game end found with Match Outcome, sent to cloud", LogDetailLevel.Essential);
                                newMatchStats.TimeStamp = GameDataItem.TimeStamp;
                                newMatchStats.bMatchActive = false; // Set the match as inactive
                                // The order is: update metrics, append to the list, then send the
                                // single match to the cloud. The full list is only written after
                                // the loop.
                                UIClient.UpdateSysMetrics(gamename, newMatchStats);
                                CS2Matches.Add(newMatchStats);
                                newMatchStats.SendCS2MatchToCloud(gameid);
                                newMatchStats = null; // Reset the new match stats for the next match
                                CS2Matchcnt1++;
                            }

						}
						else if (key == "match_end")
						{
							inMatch = false; // We are done with this match accumulation
                            if (newMatchStats != null)
                            {
                                CS2Matchcnt++;
                                if (!IsMatchValid(newMatchStats))  // Don;t add invalid matches do, will just create problems
                                {
                                    // If the match is not valid, do not add it to the list
                                    newMatchStats = null; // Reset the new match stats for the next match
                                    continue;
                                }
                                Logger.Log(gamename + " game end found with Match End, sent to cloud", LogDetailLevel.Essential);
                                newMatchStats.TimeStamp = GameDataItem.TimeStamp;
                                newMatchStats.bMatchActive = false; // Set the match as inactive
                                UIClient.UpdateSysMetrics(gamename, newMatchStats);
                                CS2Matches.Add(newMatchStats);
                                newMatchStats.SendCS2MatchToCloud(gameid);
                                // The end notification is sent only on this path, not when a match
                                // is closed by match_outcome.
                                UIClient.SendMatchEndNotification(gamename, gameid);
                                newMatchStats = null; // Reset the new match stats for the next match
                                CS2Matchcnt1++; // if we processed an end- game move the match counter
                            }
                        }
                        
                    }
                    else if (CS2Matchcnt == 1)
                    {
                        Logger.Log("CS2 not in match", LogDetailLevel.Verbose);
                    }
                }

                // A match still open after the last record is saved as active, so the next call
                // can resume it and the tables can mark it as the current match.
                if (inMatch && newMatchStats != null)
                {
                        Logger.Log($"{gamename} in game update. Current point value: {newMatchStats.score}", LogDetailLevel.Verbose);
                        newMatchStats.bMatchActive = true; // Set the match as active
                        // DateTime.MinValue means no roster snapshot set a time; the current time
                        // is used so age filters and ordering still work.
                        if (newMatchStats.TimeStamp == DateTime.MinValue)
                        {
                            newMatchStats.TimeStamp = DateTime.Now; // Set the timestamp to now
                        }
                        UIClient.UpdateSysMetrics(gamename, newMatchStats);
                        CS2Matches.Add(newMatchStats);
                        CS2Matchcnt1++;
                        newMatchStats = null;
                }

                // When no records were read, the stored list is left untouched.
                if (CS2Matchcnt > 0)
                {
                    Logger.Log($"{gamename} stats: {CS2Matches.Count} records written", LogDetailLevel.Verbose);
                    // Bad matches are removed from the same list that is written and returned to
                    // the caller, but CS2Matchcnt1 is not reduced.
                    this.RemoveBadMatches(CS2Matches); // Remove any matches that are not valid, e.g. all zeros etc.
                    baseMatchStats.WriteAllMatches(CS2Matches, gameid);
                }
                // This counts the stored finished matches, any new finished matches and the active
                // match if one was appended.
                return CS2Matchcnt1;
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message, LogDetailLevel.Essential);
                // After an error the caller gets a null list, so callers check for null before
                // using it.
                CS2Matches = null;
                return -1;
            }
        }

        // Helper method to determine a player's team
        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            // Returns the key of the first team whose member list holds the exact name, or the
            // text "-1" when no team does.
            foreach (KeyValuePair<string, List<string>> team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return "-1";
        }
        /// <summary>
        /// Returns false only when all nine counted stats are zero. Ping is not checked, so a match
        /// with nothing but a ping value is still rejected, while IsBadMatch treats such a match as
        /// good.
        /// </summary>
        private bool IsMatchValid(CS2MatchStats matchstats)
        {
            if ((matchstats.kills == 0) && (matchstats.score == 0) && (matchstats.damage == 0) 
                && (matchstats.headshots == 0) && (matchstats.money == 0) && (matchstats.rank == 0) 
                && (matchstats.mvps == 0) && (matchstats.assists == 0) && (matchstats.deaths == 0))
            { 
                return false; 
            }
            return true; // Match is invalid if all stats are zero
        }
        /// <summary>
        /// Finds the highest score and returns true only when the team name appears within that
        /// team's key and no other team shares the score. On a tie, for example {"CT": 8, "T": 8},
        /// the result is false. Aggregate throws on an empty dictionary, so callers must pass at
        /// least one team.
        /// </summary>
        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool tret = false;
            // Find the team with the highest score
            KeyValuePair<string, int> winningTeam = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            // Check if our player's team is the winning team
            tret = winningTeam.Key.Contains(teamname);
            // Ties are counted separately because Aggregate keeps only one of the equal entries.
            int maxScore = winningTeam.Value;
            var count = scores.Where(x => x.Value == maxScore).ToList().Count;
            if(count > 1) tret = false; // If there are ties for the highest score, we cannot determine a single winning team
            return tret;
        }

        /// <summary>
        /// Returns the score of the first team whose key contains the keyword, ignoring case; "ct"
        /// matches "CT Team".
        /// </summary>
        int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            // Find the team score by checking if any key contains the keyword
            foreach (var team in scores)
            {
                if (team.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return team.Value;
                }
            }
            // A missing team and a real score of 0 both return 0, so callers cannot tell them
            // apart.
            return 0; // Return 0 if team not found
        }


        /// <summary>
        /// Fills storage with made-up finished matches spread over the last daysBack days. It
        /// builds them in memory and writes the whole list once at the end.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches", LogDetailLevel.Verbose);
            List<CS2MatchStats> cs2matches = new List<CS2Stats.CS2MatchStats>();

            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random.Next excludes its upper bound, so kills run from 0 to 34 and rank from 1
                // to 9. Ids combine the current second with a number from 1000 to 9999, so matches
                // built in the same second differ only by that number.
                CS2MatchStats m = new CS2MatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"CS2_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",

                    bwin = _rng.NextDouble() < 0.5,
                    team = _rng.NextDouble() < 0.5 ? "Terrorists" : "Counter-Terrorists",
                    money = _rng.Next(1000, 16000),
                    kills = _rng.Next(0, 35),
                    assists = _rng.Next(0, 15),
                    deaths = _rng.Next(0, 30),
                    mvps = _rng.Next(0, 5),
                    score = _rng.Next(5, 40),
                    damage = _rng.Next(200, 4000),
                    headshots = _rng.Next(0, 25),
                    ping = _rng.Next(10, 120),
                    rank = _rng.Next(1, 10),
                    name = "TestPlayer",
                    gamemode = "Competitive"
                };

               
                // Shared telemetry fields are filled by the base type for each generated match
                // before it is added.
                PopulateTelemetry(m);
                cs2matches.Add(m);
            }

            // Sorted oldest first, the order the rest of the code assumes when it treats the last
            // entry as the newest.
            cs2matches = cs2matches.OrderBy(x => x.TimeStamp).ToList();
            var writer = new CS2MatchStats();
            writer.WriteAllMatches(cs2matches, gameid);
        }

        /// <summary>
        /// One player's numbers for one match, stored and sent through the generic IMatchStats
        /// helpers with this type as the type argument.
        /// </summary>
        public class CS2MatchStats : IMatchStats
        {
            

            /// <summary>
            /// The constructor does not set this, so a match whose events never report a mode keeps
            /// this default value.
            /// </summary>
            public string gamemode { get; set; } = "Deathmatch Dust II"; // usually always the same

            // Player Status            
            public bool bwin { get; set; }            
            public string team { get; set; }
            public int money { get; set; }
            /// <summary>
            /// Kill, assist, death, MVP, damage and headshot counts are floats so their averages
            /// can keep fractions; money, score, ping and rank stay ints and are truncated when
            /// averaged.
            /// </summary>
            public float kills { get; set; }
            public float assists { get; set; }
            public float deaths { get; set; }
            public float mvps { get; set; }
            public int score { get; set; }
            public float damage { get; set; }
            public float headshots { get; set; }
            public int ping { get; set; }
            public int rank { get; set; }
            public string name { get; set; }

            /// <summary>
            /// Sets every counter to zero and the strings to empty, so a new instance passes as bad
            /// in IsBadMatch until real values arrive.
            /// </summary>
            public CS2MatchStats()
            {
                bMatchActive = false;
                bwin = false;
                team = "";
                money = 0;
                kills = 0;
                assists = 0;
                deaths = 0;
                mvps = 0;
                score = 0;
                damage = 0f;
                headshots = 0f;
                ping = 0;
                rank = 0;
                name = "";
            }

            /// <summary>
            /// Returns a plain-text description of each field and whether higher or lower is
            /// better, as one combined string.
            /// </summary>
            public string GetFieldDescriptors()
            {
                return "Here are the field descriptions for match data: bwin - true of the match was won. Team - team player was onmoney - total money accumulated more is better." +
                    "kills - Total number of kills.  Higher is better." +
                    "Assists - kill assists. Higher is better" +
                    "Deaths - # of times a player died.  Lower is better." +
                    "mvps - 1 of the player was the most Valueable player.  Higher is better. " +
                    "score - total player score.  Higher is better. " +
                    "damage - Current players damage.  Lower is better." +
                    "headshots - percentage of total shots that are headshots.  Higher is better. " +
                    "ping - round trip packet time in miliseconds." +
                    "rank - player tank in match.  Lower is better.";
            }
            /// <summary>
            /// Reads only matches within DaysBack days, 90 unless given, which is the same window
            /// GetMatchAverages uses.
            /// </summary>
            public List<CS2MatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return base.ReadAllMatches<CS2MatchStats>(gameID, DaysBack);
            }

            /// <summary>
            /// Calls the generic base overload with this type as the type argument; the typed
            /// wrapper lets callers pass a list of this type directly.
            /// </summary>
            public bool WriteAllMatches(List<CS2MatchStats> cs2Matches, string gameID)
            {
                bool tret = this.WriteAllMatches<CS2MatchStats>(cs2Matches, gameID);
                return tret;
            }

            /// <summary>
            /// Sends only this single match; storing the full list is done separately by
            /// WriteAllMatches.
            /// </summary>
            public bool SendCS2MatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<CS2MatchStats>(gameID);
            }
        }
    } 
}
