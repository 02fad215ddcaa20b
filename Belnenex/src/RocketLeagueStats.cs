/*
 * Collects Rocket League match results for a stats display. GetGameStats reads the stored matches
 * and then replays the raw event records for this game id: it rebuilds the match in progress,
 * closes it on an end-of-match record, and writes the merged list back to storage. GetMatchData
 * and GetAllMatches both call GetGameStats first and turn the result into rows of strings: a
 * summary of the latest match beside averages, ranks and comparison figures, or one column per
 * match. The static maxPlayers value carries over between calls and sets the match type of each
 * new match, while the nested RLMatchStats class holds one match and passes storage and cloud
 * calls to its base type.
 */
using Newtonsoft.Json;
using Belnenex;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnenex
{
    /// <summary>
    /// Handler for this one game, created with the display name "Rocket League" and the id given to
    /// the base constructor. Every storage, comparison and cloud call in the class is keyed by that
    /// id.
    /// </summary>
    internal class RocketLeagueStats : SpecificGameInfo
    {
        public List<RLMatchStats> matchStats;
        /// <summary>
        /// Holds the last maxPlayers value parsed from the event stream. It is static, so every
        /// instance shares it and it survives between GetGameStats calls. A new match that starts
        /// before any maxPlayers record in the current replay therefore takes the value left over
        /// from an earlier one. For example, 6 gives a team size of 3 and a match type of "3v3".
        /// </summary>
        private static int maxPlayers = 0;
        /// <summary>
        /// Holds comparison figures that the constructor loads once. It stays null when no
        /// comparison record exists or deserializing it throws, and the last column of the summary
        /// rows then shows blanks.
        /// </summary>
        private RLMatchStats CompMatchStats = null;
        /// <summary>
        /// Reads the comparison record for this game id and deserializes it as a match. Any
        /// exception is logged and leaves CompMatchStats null, so building the handler never fails
        /// because of comparison data.
        /// </summary>
        public RocketLeagueStats() : base("Rocket League", "10798")
        {
            try
            {
                GameData cm= GetCompData(gameid);
                if (cm != null)
                {
                    CompMatchStats = JsonConvert.DeserializeObject<RLMatchStats>(cm.JSONString);
                }
            }
            catch (Exception e)
            {
                Logger.Log(gamename + " stats Error: " + e.Message);
            }
        }

        /// <summary>
        /// A match counts as bad when it is not an RLMatchStats, or when score, assists, saves,
        /// shots, goals and team score are all zero. Opponent score, mvp and the win flag are not
        /// checked, so a match where only the opponent scored still counts as bad.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            var rl = match as RLMatchStats;
            if (rl == null) return true;
            return rl.score == 0 && rl.assists == 0 && rl.saves == 0
                && rl.shots == 0 && rl.goals == 0 && rl.team_score == 0;
        }

        /// <summary>
        /// Creates a fresh RLMatchStats only to call the generic reader on it, and passes n through
        /// unchanged.
        /// </summary>
        public override string GetMatches(int n)
        {
            RLMatchStats rlms = new RLMatchStats();
            return rlms.ReadMatches<RLMatchStats>(gameid, n);
        }

        /// <summary>
        /// Sums every finished match from the last 90 days, then divides each figure by how many
        /// there were. It returns that count, 0 for a null or empty list, or -1 after an exception.
        /// Active and older matches are skipped and never add to wins. Example: two eligible
        /// matches with scores 300 and 500 and one win give avgStats.score 400, wins 1 and a return
        /// of 2. The base fields follow the same sum-then-divide order through AccumulateBaseFrom
        /// and FinalizeBaseAverages.
        /// </summary>
        public int GetMatchAverages(List<RLMatchStats> Matches, out RLMatchStats avgStats, out int wins)
        {
            int count = 0;
            wins = 0;
            // The out values are set before anything can throw, so every caller gets a non-null
            // avgStats even for empty input.
            avgStats = new RLMatchStats();
            try
            {
                if (Matches == null || Matches.Count == 0)
                {
                    return 0;           // No matches to perform average on
                }
                foreach (RLMatchStats rlms in Matches)
                {
                    // Matches still in progress are left out, so their partial figures never enter
                    // the sums or the win count.
                    if (!rlms.bMatchActive)
                    {
                        // We are now doing the averages only for the last 90 days to normalize the numbers
                        // since maxplayers can change over time and would skew the averages
                        if (rlms.TimeStamp < DateTime.Now.AddDays(-90))
                        {
                            continue;
                        }
                        if (rlms.bwin)
                        {
                            wins++;
                        }
                        count++;
                        avgStats.AccumulateBaseFrom(rlms);
                        avgStats.score += rlms.score;
                        avgStats.assists += rlms.assists;
                        avgStats.saves += rlms.saves;
                        avgStats.shots += rlms.shots;
                        avgStats.goals += rlms.goals;
                        avgStats.team_score += rlms.team_score;
                        avgStats.opponent_score += rlms.opponent_score;
                    }
                }
                // Guards against dividing by zero when every match was active or past the cutoff.
                // avgStats then stays all zeros and the method returns 0.
                if (count > 0)
                {
                    avgStats.FinalizeBaseAverages(count);
                    avgStats.score = avgStats.score / count;
                    avgStats.assists = avgStats.assists / count;
                    avgStats.saves = avgStats.saves / count;
                    avgStats.shots = avgStats.shots / count;
                    avgStats.goals = avgStats.goals / count;
                    avgStats.team_score = avgStats.team_score / count;
                    avgStats.opponent_score = avgStats.opponent_score / count; 
                }
            }
            catch (Exception e)
            {
                Logger.Log(gamename + " stats Error: " + e.Message);
                // Replaced with a fresh object so partial sums from before the failure are never
                // handed back as averages.
                avgStats = new RLMatchStats();
                return -1;
            }
            return count;
        }

        /// <summary>
        /// Reads the stored matches through the reader's default 90-day window and averages them.
        /// It returns JSON only when more than MaxMatches matches went into the average. Example:
        /// with MaxMatches 5, five eligible matches return null and six return the serialized
        /// averages. A -1 from a failed average also returns null whenever MaxMatches is not
        /// negative.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            RLMatchStats rlms = new RLMatchStats();
            List<RLMatchStats> rlmsl = rlms.ReadAllMatches(gameid);
            int wins = 0;
            if (rlmsl == null)
            {
                // A null read becomes an empty list. GetMatchAverages then returns 0, and the
                // method returns null below.
                rlmsl = new List<RLMatchStats>();
            }
            // This overwrites rlms with the averages object; the instance created above was needed
            // only to call ReadAllMatches.
            int count = GetMatchAverages(rlmsl, out rlms, out wins);
            if (count <= MaxMatches)
            {
                return null;
            }
            string AvgStatsString = JsonConvert.SerializeObject(rlms);
            return AvgStatsString;
        }
        /// <summary>
        /// Builds the summary table for the latest match. Row 0 holds the titles, and each of rows
        /// 1 to 10 holds a label, the latest value, the average, the latest match's rank among all
        /// listed matches, and the comparison value. GetGameStats runs first, so event records not
        /// yet merged are included. With no matches, only the titles and one row with the
        /// no-matches message in its middle cell are returned.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<RLMatchStats> rlmatches = new List<RLMatchStats>();
            // Allocates 25 slots, but only rows 0 to 10 are ever filled; the rest stay null.
            rowstringlist = new List<string>[25];
            GetGameStats(out rlmatches);
            rowstringlist[0] = SetTitles();
            
            if (rlmatches == null || rlmatches.Count == 0)
            {
                // Five cells, so the message row lines up with the five columns of the other rows.
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(S("Hdr_NoMatchesFound"));
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
                
            }

            int wins = 0;
            int mvpcount = 0;
            RLMatchStats avgStats;
            // The last element is treated as the latest match, matching GetGameStats, which
            // appends new matches at the end. It has to be read before the sorts below reorder the
            // list in place.
            RLMatchStats lastMatch = rlmatches[rlmatches.Count - 1];
            bMatchActive = lastMatch.bMatchActive;                           // is the match in progress
            UpdateMatchStatus(lastMatch.bMatchActive, lastMatch.matchid);

            // The count this returns is ignored. The averages use the opponent scores as stored,
            // before the loop below fills in zeros.
            GetMatchAverages(rlmatches, out avgStats, out wins);
            // get counts for roadcounts. We remove the backup opponent_score of 0 here for the counts
            foreach (RLMatchStats rlms in rlmatches)
            {
                // A stored opponent score of 0 is refilled from the team scores, in memory only;
                // nothing here writes it back. lastMatch shares these objects, so its displayed
                // opponent score and rank use the refilled value too.
                if (rlms.opponent_score == 0)
                {
                    rlms.opponent_score = FindOpponentScore(rlms.teamscores, rlms.teamname);
                }
                if (rlms.mvp)
                {
                    mvpcount++;
                }
            }
            // Each sort reorders rlmatches in place with the best value first. FindIndex then
            // finds the first match holding the latest match's value, so ties rank at the best
            // shared place. Example: scores 900, 700, 700, 500 with a latest score of 700 give
            // position 2. After these lines the list is no longer in time order.
            rlmatches.Sort((x, y) => y.score.CompareTo(x.score));
            int scoreposition = rlmatches.FindIndex(a => a.score == lastMatch.score) + 1;
            rlmatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assistsposition = rlmatches.FindIndex(a => a.assists == lastMatch.assists) + 1;
            rlmatches.Sort((x, y) => y.saves.CompareTo(x.saves));
            int savesposition = rlmatches.FindIndex(a => a.saves == lastMatch.saves) + 1;
            rlmatches.Sort((x, y) => y.shots.CompareTo(x.shots));
            int shotsposition = rlmatches.FindIndex(a => a.shots == lastMatch.shots) + 1;
            rlmatches.Sort((x, y) => y.goals.CompareTo(x.goals));
            int goalsposition = rlmatches.FindIndex(a => a.goals == lastMatch.goals) + 1;
            rlmatches.Sort((x, y) => y.team_score.CompareTo(x.team_score));
            int team_scoreposition = rlmatches.FindIndex(a => a.team_score == lastMatch.team_score) + 1;
            // Opponent score sorts ascending, because fewer goals conceded ranks higher.
            rlmatches.Sort((x, y) => x.opponent_score.CompareTo(y.opponent_score));
            int opponent_scoreposition = rlmatches.FindIndex(a => a.opponent_score == lastMatch.opponent_score) + 1;
            // Replaces the second title cell when the latest match is still running.
            if (bMatchActive)
            {
                rowstringlist[0][1] = S("Hdr_CurrentMatch");
            }
            // Rows 1 to 10 map to fixed statistics. Each case adds exactly five cells, so every
            // row lines up with the title row.
            for (int i = 1; i < 11; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i) {
                    case 1:
                        rowstringlist[i].Add(Label("score"));
                        // Latest values print with no decimals, while averages and comparison
                        // figures print with one.
                        rowstringlist[i].Add(lastMatch.score.ToString("F0"));
                        rowstringlist[i].Add(avgStats.score.ToString("F1"));
                        rowstringlist[i].Add(PosOf(scoreposition, rlmatches.Count));
                        // The comparison column shows blanks when no comparison data was loaded.
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.score.ToString("F1") : "  ");
                        break;
                    case 2:
                        rowstringlist[i].Add(Label("assists"));
                        rowstringlist[i].Add(lastMatch.assists.ToString("F0"));
                        rowstringlist[i].Add(avgStats.assists.ToString("F1"));
                        rowstringlist[i].Add(PosOf(assistsposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.assists.ToString("F1") : "  ");
                        break;
                    case 3:
                        rowstringlist[i].Add(Label("saves"));
                        rowstringlist[i].Add(lastMatch.saves.ToString("F0"));
                        rowstringlist[i].Add(avgStats.saves.ToString("F1"));
                        rowstringlist[i].Add(PosOf(savesposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.saves.ToString("F1") : "  ");
                        break;
                    case 4:
                        rowstringlist[i].Add(Label("shots"));
                        rowstringlist[i].Add(lastMatch.shots.ToString("F0"));
                        rowstringlist[i].Add(avgStats.shots.ToString("F1"));
                        rowstringlist[i].Add(PosOf(shotsposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.shots.ToString("F1") : "  ");
                        break;
                    case 5:
                        rowstringlist[i].Add(Label("goals"));
                        rowstringlist[i].Add(lastMatch.goals.ToString("F0"));
                        rowstringlist[i].Add(avgStats.goals.ToString("F1"));
                        rowstringlist[i].Add(PosOf(goalsposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.goals.ToString("F1") : "  ");
                        break;
                    case 6:
                        rowstringlist[i].Add(Label("team_score"));
                        rowstringlist[i].Add(lastMatch.team_score.ToString("F0"));
                        rowstringlist[i].Add(avgStats.team_score.ToString("F1"));
                        rowstringlist[i].Add(PosOf(team_scoreposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.team_score.ToString("F1") : "  ");
                        break;
                    case 7:
                        rowstringlist[i].Add(Label("opponent_score"));
                        rowstringlist[i].Add(lastMatch.opponent_score.ToString("F0"));
                        rowstringlist[i].Add(avgStats.opponent_score.ToString("F1"));
                        rowstringlist[i].Add(PosOf(opponent_scoreposition, rlmatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? CompMatchStats.opponent_score.ToString("F1") : "  ");
                        break;
                    case 8:
                        rowstringlist[i].Add(Label("win"));
                        rowstringlist[i].Add(lastMatch.bwin ? "1" : "0");
                        // Divides wins by the full number of listed matches, although
                        // GetMatchAverages counts wins only over finished matches from the last 90
                        // days. Example: 3 wins among 4 listed matches gives 0.75, which P1 prints
                        // as a percentage with one decimal. The next cell shows the same figures
                        // as "3 / 4".
                        double winper = (double)wins/rlmatches.Count;
                        rowstringlist[i].Add(winper.ToString("P1"));
                        rowstringlist[i].Add($"{wins} / {rlmatches.Count}");
                        rowstringlist[i].Add("  ");
                        break;
                    case 9:
                        rowstringlist[i].Add(Label("mvp"));
                        rowstringlist[i].Add(lastMatch.mvp ? "1" : "0");
                        // mvpcount covers every listed match, an active one included, so 1 MVP in
                        // 5 matches prints as 20.0 percent.
                        double mvper = (double)mvpcount/rlmatches.Count;
                        rowstringlist[i].Add(mvper.ToString("P1"));
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add("  ");
                        break;
                    case 10:
                        rowstringlist[i].Add(Label("matchtype"));
                        // matchtype stays null unless an event set it, so a single space is shown
                        // instead.
                        rowstringlist[i].Add(lastMatch.matchtype ?? " ");
                        rowstringlist[i].Add("  ");
                        rowstringlist[i].Add("  ");
                        rowstringlist[i].Add("  ");
                        break;
                }
            }
            return rowstringlist;
        }

        /// <summary>
        /// When NewGameData reports new records for this game id, this looks up the handler
        /// registered under this name and has it run GetGameStats. That replay sends each match
        /// that ends during it to the cloud. It returns true once the replay has run, whatever
        /// GetGameStats returned. It returns false when nothing is new or the handler is not of
        /// this type.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(this.gameid))
            {
                List<RLMatchStats> rlms = null;
                // The handler found by name is used instead of this instance. The cast yields null
                // when that name maps to a different handler type.
                RocketLeagueStats rlstats = GetGameStatsHandler(this.gamename) as RocketLeagueStats;
                if (rlstats == null)
                {
                    Logger.Log($"SendNewStatsToCloud: Error getting {this.gamename} stats handler");
                    return false;
                }
                rlstats.GetGameStats(out  rlms);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Merges the stored matches with the raw event records for this game id and returns the
        /// updated list through RLMatches. Any stored active match is taken out first, then each
        /// record is replayed in turn. A pseudo match id starts a match, me, roster and stats
        /// records fill in figures and team scores, and a gameState Finished or ended True record
        /// closes the match, storing and sending it when at least two teams were seen. It returns
        /// total_matches, or -1 with RLMatches null when an exception escapes the per-record
        /// handlers.
        /// </summary>
        public int GetGameStats(out List<RLMatchStats> RLMatches)
        {
            int result = 0;
            try
            {
                RLMatchStats rlms = new RLMatchStats();
                // A null read becomes an empty list, so the counts, RemoveAll and Add below can
                // run.
                RLMatches = rlms.ReadAllMatches(gameid);
                if(RLMatches == null)
                {
                    RLMatches = new List<RLMatchStats>();
                }
                // Each record is a JSON object with feature, category, key and value fields,
                // replayed in the order this list holds them.
                List<GameData> gdl = ReadGameData(gameid);
                RLMatchStats cms = null;
                bool bActiveMatch = false;
                if (RLMatches.Count > 0)
                {
                    // cms starts as the last stored match, active or not. Records change it only
                    // while bActiveMatch is true.
                    cms = RLMatches[RLMatches.Count - 1];
                    bActiveMatch = RLMatches[RLMatches.Count - 1].bMatchActive;
                }

                int total_matches = RLMatches.Count;
                string CurrentMatchid = "";         // Will be filled for Active Match. Don't remove last match if it's not the same
                // The active match is removed from the list but cms still refers to it. If the
                // replayed records carry the same pseudo match id, no new match starts and those
                // records keep updating this object, which is appended again at the end. A
                // different id replaces it, and the old active match is dropped.
                if (bActiveMatch && cms != null)
                {
                    if (!string.IsNullOrEmpty(cms.matchid))
                    {
                        CurrentMatchid = cms.matchid;
                    }
                    // RemoveActiveMatches
                    RLMatches.RemoveAll(a => a.bMatchActive);
                }
                int numgames = 0;
                // Counts every change to match data, not matches. Any value above zero makes the
                // method prune and write the list at the end.
                int newMatches = 0;
                foreach (GameData gd in gdl)
                {
                    numgames++;
                    string feature = null;
                    string category = null;
                    string key = null;
                    string value = null;
                    try
                    {
                        // Missing fields become empty strings, so the comparisons below never see
                        // null. A record that is not valid JSON is logged and skipped. value is
                        // taken with ToString, so nested objects and arrays arrive as JSON text
                        // for the roster and stats parsing.
                        JObject jobject = JObject.Parse(gd.JSONString);
                        feature = jobject.Value<string>("feature");
                        category = jobject.Value<string>("category");
                        key = jobject.Value<string>("key");
                        value = jobject["value"]?.ToString();
                        if (key == null)
                        {
                            key = "";
                        }
                        if (value == null)
                        {
                            value = "";
                        }
                        if (feature == null)
                        {
                            feature = "";
                        }
                        if (category == null)
                        {
                            category = "";
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(gamename + " stats Error: " + e.Message);
                        continue;
                    }
                    try
                    {
                        // A non-empty pseudo match id that differs from the current one starts a
                        // new active match with empty team maps and this record's timestamp. A
                        // repeat of the current id changes nothing. An empty id marks no match as
                        // active, so data records are ignored until a new id arrives.
                        if (feature == "match_info" && key == "pseudo_match_id")
                        {
                            if (!string.IsNullOrEmpty(value))
                            {
                                if (CurrentMatchid != value)
                                {
                                    newMatches++;
                                    // Setting bActiveMatch opens the data branches below for this
                                    // record and the ones after it.
                                    bActiveMatch = true;
                                    cms = new RLMatchStats();
                                    cms.teamslist = new Dictionary<string, List<string>>();
                                    cms.teamscores = new Dictionary<string, int>();
                                    cms.bMatchActive = true;
                                    cms.TimeStamp = gd.TimeStamp;
                                    // The match type comes from the static maxPlayers value. For
                                    // example, 4 gives a team size of 2 and "2v2", 5 rounds down
                                    // to the same, and 0 or 1 give a team size of 0 and "Unknown".
                                    cms.maxplayers = maxPlayers;
                                    int teamSize = maxPlayers / 2;
                                    if (teamSize > 0)
                                    {
                                        cms.matchtype = teamSize.ToString() + "v" + teamSize.ToString();
                                    }
                                    else
                                    {
                                        cms.matchtype = "Unknown";
                                    }
                                    CurrentMatchid = value; // start of new PseudoMatch
                                    cms.matchid = CurrentMatchid;
                                }
                            }
                            else
                            {
                                bActiveMatch = false;
                            }
                        }
                        else if(key == "maxPlayers")
                        {
                            int maxPlayerTemp = 0;
                            if (int.TryParse(value, out maxPlayerTemp))
                            {
                                maxPlayers = maxPlayerTemp;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(gamename + " stats Error: " + e.Message);
                        continue;
                    }
                    if (bActiveMatch)       // Allow initial scan of logfile to set match state
                    {
                        try
                        {
                            // me records take goals, score and team_score only when they parse as
                            // integers. The newest value replaces the old one without the increase
                            // check the roster and stats records use. Name and team overwrite
                            // directly.
                            if (feature == "me" && cms != null)
                            {
                                int intvalue = 0;
                                switch (key)
                                {
                                    case "goals":
                                        if (int.TryParse(value, out intvalue))
                                        {
                                            cms.goals = intvalue;
                                            // Each accepted field counts as a change so the list
                                            // gets written.
                                            newMatches++;
                                        }
                                        break;
                                    case "name":
                                        cms.name = value;
                                        newMatches++;
                                        break;
                                    case "team":
                                        cms.teamname = value;
                                        newMatches++;
                                        break;
                                    case "score":
                                        if (int.TryParse(value, out intvalue))
                                        {
                                            cms.score = intvalue;
                                            newMatches++;
                                        }
                                        break;
                                    case "team_score":
                                        if (int.TryParse(value, out intvalue))
                                        {
                                            cms.team_score = intvalue;
                                            if (!string.IsNullOrEmpty(cms.teamname))
                                            {
                                                // team_score is filed under the team only if a team
                                                // name is already known. A team record that arrives
                                                // later does not move the earlier score.
                                                cms.teamscores[cms.teamname] = intvalue;
                                            }
                                            newMatches++;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (key == "maxPlayers")
                            {
                                if (cms != null)
                                {
                                    int intvalue = 0;
                                    if (int.TryParse(value, out intvalue))
                                    {
                                        // The match takes the event's value directly. Team size is
                                        // half of it rounded down, and a result of 0 gives
                                        // "Unknown".
                                        cms.maxplayers = intvalue;
                                        int teamSize = intvalue / 2;
                                        if (teamSize > 0)
                                        {
                                            cms.matchtype = teamSize.ToString() + "v" + teamSize.ToString();
                                        }
                                        else
                                        {
                                            cms.matchtype = "Unknown";
                                        }
                                        newMatches++;
                                    }
                                }
                            }
                            else if (feature == "match_info" && key == "gameType")
                            {
                                if (cms != null)
                                {
                                    cms.gametype = value;
                                    // A gameType containing "Duel" forces "1v1" whatever
                                    // maxPlayers says, but a later maxPlayers record can overwrite
                                    // the type again.
                                    if (cms.gametype != null && cms.gametype.Contains("Duel"))
                                    {
                                        cms.matchtype = "1v1";
                                    }
                                    newMatches++;
                                }
                            }
                            else if (feature == "roster" && category == "playersinfo")
                            {
                                // Empty or unparsable player values are skipped without touching
                                // the match.
                                if (string.IsNullOrEmpty(value))
                                {
                                    continue;
                                }
                                JObject joplayer = null;
                                try
                                {
                                    joplayer = JObject.Parse(value);
                                }
                                catch (Exception e)
                                {
                                    Logger.Log(gamename + " stats Error parsing roster playersinfo: " + e.Message);
                                    continue;
                                }
                                if (joplayer == null)
                                {
                                    continue;
                                }
                                string local = joplayer.Value<string>("local");
                                if (local == null)
                                {
                                    local = "0";
                                }
                                // For the local player, each counting figure only ever rises: a
                                // parsed value replaces the stored one only when it is larger. So
                                // a higher earlier reading from a me or stats record is kept.
                                // Example: a stored score of 450 and a roster score of 300 leave
                                // 450.
                                if (local == "1" && cms != null)            // This is the local player
                                {
                                    newMatches++;
                                    int intvalue = 0;
                                    string jo_value = joplayer.Value<string>("score");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.score)
                                        {
                                            cms.score = intvalue;
                                        }
                                    }
                                    jo_value = joplayer.Value<string>("assists");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.assists)
                                        {
                                            cms.assists = intvalue;
                                        }
                                    }
                                    jo_value = joplayer.Value<string>("saves");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.saves)
                                        {
                                            cms.saves = intvalue;
                                        }
                                    }
                                    jo_value = joplayer.Value<string>("shots");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.shots)
                                        {
                                            cms.shots = intvalue;
                                        }
                                    }
                                    jo_value = joplayer.Value<string>("goals");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.goals)
                                        {
                                            cms.goals = intvalue;
                                        }
                                    }
                                    // mvp changes only when the field is present: "1" sets it true
                                    // and any other value sets it false.
                                    string jo_mvp = joplayer.Value<string>("mvp");
                                    if (!string.IsNullOrEmpty(jo_mvp))
                                    {
                                        cms.mvp = jo_mvp == "1";
                                    }
                                    string jo_name = joplayer.Value<string>("name");
                                    if (!string.IsNullOrEmpty(jo_name))
                                    {
                                        cms.name = jo_name;
                                    }
                                    string jo_teamname = joplayer.Value<string>("team");
                                    if (!string.IsNullOrEmpty(jo_teamname))
                                    {
                                        cms.teamname = jo_teamname;
                                    }
                                    jo_value = joplayer.Value<string>("team_score");
                                    if (int.TryParse(jo_value, out intvalue))
                                    {
                                        if (intvalue > cms.team_score)
                                        {
                                            cms.team_score = intvalue;
                                        }
                                        // teamscores gets the raw parsed team score, even when the
                                        // line above kept a larger stored team_score.
                                        if (!string.IsNullOrEmpty(cms.teamname))
                                        {
                                            cms.teamscores[cms.teamname] = intvalue;
                                        }
                                    }
                                    // player receives the record's key, not a display name.
                                    // FindTeamForPlayer later searches the team lists for this
                                    // value.
                                    cms.player = key;
                                }
                                else if(cms != null)            // Its a different player than me
                                {
                                    newMatches++;
                                    int intvalue = 0;
                                    string opTeamname = joplayer.Value<string>("team");
                                    if (!string.IsNullOrEmpty(opTeamname) && !string.IsNullOrEmpty(cms.teamname) && opTeamname != cms.teamname)
                                    {
                                        string jo_value = joplayer.Value<string>("team_score");
                                        if (int.TryParse(jo_value, out intvalue))
                                        {
                                            if (intvalue > cms.opponent_score)
                                            {
                                                cms.opponent_score = intvalue;
                                            }
                                            cms.teamscores[opTeamname] = intvalue;
                                        }
                                    }
                                }
                            }
                            else if (feature == "stats")
                            {
                                if (string.IsNullOrEmpty(value))
                                {
                                    continue;
                                }
                                JObject jstats = null;
                                try
                                {
                                    JArray jarray = JArray.Parse(value);
                                    if (jarray.Count > 0)
                                    {
                                        if (jarray[0] is JObject firstObj)
                                        {
                                            jstats = firstObj;
                                        }
                                    }
                                }
                                catch (Exception jex)
                                {
                                    // Older versions of Python do not wrap in an array
                                    // Newer version may include the player name but wrap in an array
                                    if (jex.Message != null)
                                    {
                                        jstats = JObject.Parse(value); // Backwards compatibility
                                    }
                                    else
                                    {
                                        jstats = JObject.Parse(value); // Backwards compatibility
                                    }
                                }
                                string teamname = "";
                                string playerName = "";
                                if (jstats != null)
                                {
                                    teamname = jstats.Value<string>("team") ?? "";
                                    playerName = jstats.Value<string>("player_name") ?? "";
                                }
                                // Every stats record adds its player to teamslist under its team,
                                // with "" used when the team or player name is missing, and stores
                                // that team's score. teamslist.Count later decides whether at
                                // least two teams were seen.
                                if (cms != null)
                                {
                                    if (!cms.teamslist.ContainsKey(teamname))
                                    {
                                        cms.teamslist[teamname] = new List<string>();
                                    }
                                    if (!cms.teamslist[teamname].Contains(playerName))
                                    {
                                        cms.teamslist[teamname].Add(playerName);
                                    }
                                    if (jstats != null) cms.teamscores[teamname] = jstats.Value<int>("team_score");
                                }
                                string local = null;
                                if (jstats != null)
                                {
                                    local = jstats.Value<string>("local");
                                }
                                if (!string.IsNullOrEmpty(local) && local == "1" && jstats != null)            // 1 refers to LocalPlayer
                                {
                                    newMatches++;
                                    if (cms == null)
                                    {
                                        cms = new RLMatchStats();
                                    }
                                    // Score, assists, saves and shots only rise, and a warning is
                                    // logged when a reading does not exceed the stored value.
                                    // Goals and team score rise without a warning. Name and team
                                    // name are filled only while they are still empty.
                                    if (jstats.Value<int>("score") > cms.score)
                                    {
                                        cms.score = jstats.Value<int>("score");
                                    }
                                    else
                                    {
                                        Logger.Log($"{gamename} stats Warning: Score did not increase {jstats.Value<int>("score")} <= {cms.score}");
                                    }
                                    if (jstats.Value<int>("assists") > cms.assists)
                                    {
                                        cms.assists = jstats.Value<int>("assists");
                                    }
                                    else
                                    {
                                        Logger.Log($"{gamename} stats Warning: Assists did not increase {jstats.Value<int>("assists")} <= {cms.assists}");
                                    }
                                    if (jstats.Value<int>("saves") > cms.saves)
                                    {
                                        cms.saves = jstats.Value<int>("saves");
                                    }
                                    else
                                    {
                                        Logger.Log($"{gamename} stats Warning: Saves did not increase {jstats.Value<int>("saves")} <= {cms.saves}");
                                    }
                                    if (jstats.Value<int>("shots") > cms.shots)
                                    {
                                        cms.shots = jstats.Value<int>("shots");
                                    }
                                    else
                                    {
                                        Logger.Log($"{gamename} stats Warning: Shots did not increase {jstats.Value<int>("shots")} <= {cms.shots}");
                                    }
                                    if (jstats.Value<int>("goals") > cms.goals)
                                    {
                                        cms.goals = jstats.Value<int>("goals");
                                    }
                                    if (!string.IsNullOrEmpty(jstats.Value<string>("mvp")))
                                    {
                                        cms.mvp = jstats.Value<string>("mvp") == "1";
                                    }
                                    if (string.IsNullOrEmpty(cms.name) && !string.IsNullOrEmpty(playerName))
                                    {
                                        cms.name = playerName;
                                    }
                                    if (string.IsNullOrEmpty(cms.teamname) && !string.IsNullOrEmpty(teamname))
                                    {
                                        cms.teamname = teamname;
                                    }
                                    if (jstats.Value<int>("team_score") > cms.team_score)
                                    {
                                        cms.team_score = jstats.Value<int>("team_score");
                                    }
                                    // As with roster records, the record key becomes the player
                                    // value used for the team lookup at match end.
                                    cms.player = key;
                                }
                            }
                            else if (key == "gameState" || key == "ended")
                            {
                                // Either key with either value ends the match, so gameState "True"
                                // or ended "Finished" also count.
                                if (value == "Finished" || value == "True")     // End of match
                                {
                                    if (cms != null)
                                    {
                                        // When team lists and scores exist, a missing team name is
                                        // looked up from the player value. With a team name known,
                                        // the win flag and both scores are recomputed from
                                        // teamscores, replacing the running values.
                                        if (cms.teamslist != null && cms.teamslist.Count > 0 && cms.teamscores != null)
                                        {
                                            if (string.IsNullOrEmpty(cms.teamname))
                                            {
                                                cms.teamname = FindTeamForPlayer(cms.teamslist, cms.player);
                                            }
                                            if (!string.IsNullOrEmpty(cms.teamname))
                                            {
                                                // The Count check keeps IsWinningTeam from running
                                                // Aggregate on an empty dictionary, which would
                                                // throw.
                                                cms.bwin = cms.teamscores.Count > 0 && IsWinningTeam(cms.teamscores, cms.teamname);
                                                cms.team_score = FindTeamScore(cms.teamscores, cms.teamname);
                                                cms.opponent_score = FindOpponentScore(cms.teamscores, cms.teamname);
                                            }
                                        }
                                        else                                // We may not have the TeamList detail but as we got the match info we can still record the match
                                        {
                                            // Without team lists the match is kept as a loss with
                                            // team score 0. The team is "Unknown" when no list
                                            // exists; otherwise it comes from the player lookup,
                                            // because teamscores was missing.
                                            if (cms.teamslist == null || cms.teamslist.Count == 0)
                                            {
                                                cms.teamname = "Unknown";
                                            }
                                            else
                                            {
                                                cms.teamname = FindTeamForPlayer(cms.teamslist, cms.player);
                                            }
                                            cms.bwin = false;
                                            cms.team_score = 0;
                                        }
                                        // Clearing the active flag lets GetMatchAverages include
                                        // this match from now on.
                                        cms.bMatchActive = false;
                                        cms.TimeStamp = gd.TimeStamp;           // Reset the timestamp to the end of the match
                                        Logger.Log($"Rocket League match_end event detected. teamslist count: {cms.teamslist?.Count ?? 0}");
                                        // With fewer than two teams the match is neither added to
                                        // the list nor sent. cms is cleared below, so the match is
                                        // gone. Otherwise it is added to the list before being
                                        // sent.
                                        if (cms.teamslist != null && cms.teamslist.Count > 1) // must be at least 2 teams
                                        {
                                            Logger.Log($"Rocket League match ended - sending notification for {gamename}");
                                            // Update the last match in memory
                                            UIClient.UpdateSysMetrics(gamename, cms);
                                            RLMatches.Add(cms);
                                            cms.SendRLMatchToCloud(gameid);
                                            // Send match notification to UI
                                            UIClient.SendMatchEndNotification(gamename, gameid);
                                            // The log shows the new total before total_matches is
                                            // incremented on the next line.
                                            Logger.Log($"Rocket League notification sent, total matches: {total_matches + 1}");
                                            total_matches++;
                                        }
                                        else
                                        {
                                            Logger.Log($"Rocket League match_end event ignored - invalid teams list");
                                        }
                                        // Clearing cms and the active flag makes records after the
                                        // end be ignored until the next pseudo match id.
                                        cms = null;
                                        newMatches++;
                                    }
                                    bActiveMatch = false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An error in one record is logged with its feature, category and key,
                            // and the replay goes on with the next record.
                            Logger.Log($"{gamename} stats Error Feature {feature} Category {category} Key {key}: {e.Message}"); 
                        }
                    }
                }
                // A match still open after the last record is appended as active and written with
                // the rest. The next call takes it out again and rebuilds it from the records.
                if (cms != null && bActiveMatch && cms.bMatchActive)
                {
                    UIClient.UpdateSysMetrics(gamename, cms);
                    RLMatches.Add(cms);
                    total_matches++;
                }
                // When no record changed anything, nothing is written, so a call with no new data
                // leaves storage as it was.
                if (newMatches > 0)
                {
                    // remove matches with no useful data
                    RemoveBadMatches(RLMatches);
                    rlms.WriteAllMatches(RLMatches, gameid);
                }
                // total_matches starts as the stored count, including any active match taken out
                // at the start. It rises by one for each stored end and for a trailing active
                // match.
                result = total_matches;
            }
            catch (Exception e)
            {
                Logger.Log(gamename + " stats Error: " + e.Message);
                RLMatches = null;
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// Builds the history table with one column per match, newest first. Row 0 holds timestamps
        /// and rows 1 to 10 hold the same statistics as the summary. A trailing active match is
        /// dropped only when the game is not reported as running, so a live match still appears
        /// while playing.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<RLMatchStats> rlmatches = new List<RLMatchStats>();
            rowstringlist = new List<string>[25];

            GetGameStats(out rlmatches);
            if (rlmatches != null && !IsGameActive(this.gamename, appinfoextendedlist))
            {
                if (rlmatches.Count > 0 && rlmatches[rlmatches.Count-1].bMatchActive)
                {
                    rlmatches.RemoveAt(rlmatches.Count - 1);     // Remove ActiveMatches
                }
            }
            if (rlmatches == null || rlmatches.Count == 0)
            {
                 // Unlike GetMatchData, this sets no title row 0 before returning the message row.
                 rowstringlist[1] = new List<string> { " ", " ", S("Hdr_NoMatchesFound"), " ", " " };
                 return rowstringlist;
            }
            // Sorted newest first, so the first data cell of each row is the most recent match.
            rlmatches = rlmatches.OrderByDescending(a => a.TimeStamp).ToList();
            // get counts for roadcounts. We remove the backup opponent_score of 0 here for the counts
            foreach (RLMatchStats rlms in rlmatches)
            {
                // Zero opponent scores are refilled from the team scores in memory only, the same
                // as in the summary table.
                if (rlms.opponent_score == 0)
                {
                    rlms.opponent_score = FindOpponentScore(rlms.teamscores, rlms.teamname);
                }
            }

            // Each row starts with a label cell followed by one cell per match in the same order.
            // So the same cell position in every row belongs to the same match.
            for (int i = 0; i < 11; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:     // Add date-time row first
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            // Timestamps use the shared matchDateTime format, one per column.
                            rowstringlist[i].Add(rlmatches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 1:
                        rowstringlist[i].Add(Label("score"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].score.ToString("F0"));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add(Label("assists"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].assists.ToString("F0"));
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add(Label("saves"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].saves.ToString("F0"));
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add(Label("shots"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].shots.ToString("F0"));
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add(Label("goals"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].goals.ToString("F0"));
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add(Label("team_score"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].team_score.ToString("F0"));
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add(Label("opponent_score"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].opponent_score.ToString("F0"));
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add(S("Hdr_WinLoss"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            // A tie is stored as not won, so it shows as L.
                            rowstringlist[i].Add(rlmatches[j - 1].bwin ? "W" : "L");
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add(Label("mvp"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].mvp ? S("Yes") : " ");
                        }
                        break;
                    case 10:
                        rowstringlist[i].Add(Label("matchtype"));
                        for (int j = 1; j <= rlmatches.Count; j++)
                        {
                            rowstringlist[i].Add(rlmatches[j - 1].matchtype ?? " ");
                        }
                        break;
                }
            }
            return rowstringlist;
        }
        /// <summary>
        /// Returns the first team whose player list contains playerName exactly, in the
        /// dictionary's enumeration order. Returns null when the name is null or appears in no
        /// list.
        /// </summary>
        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            if (playerName == null)
            {
                return null;
            }
            foreach (var team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return null; // Player not found in any team
        }
        /// <summary>
        /// Finds the top-scoring team; on equal scores Aggregate keeps the later entry. The result
        /// is a win only if that team's key contains teamname as a substring and no other team
        /// shares the top score. Example: {Blue: 3, Orange: 2} with "Blue" is a win, and {Blue: 2,
        /// Orange: 2} is not. Aggregate throws on an empty dictionary, so callers must pass at
        /// least one entry.
        /// </summary>
        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool bWin = false;
            KeyValuePair<string, int> maxTeam = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            bWin = maxTeam.Key.Contains(teamname);
            int maxScore = maxTeam.Value;
            var ties = scores.Where(x => x.Value == maxScore).ToList();
            if (ties.Count > 1)
            {
                bWin = false; // Tie
            }
            return bWin;
        }
        /// <summary>
        /// Returns the score of the first team whose name contains teamKeyword, ignoring case, or 0
        /// if none does. Example: a key of "Team Blue" matches "blue". An empty keyword matches the
        /// first entry, because IndexOf of an empty string returns 0. The end-of-match caller only
        /// passes non-empty names.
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
            return 0; // Team not found
        }
        /// <summary>
        /// Returns the first positive score of a team whose name does not contain teamKeyword,
        /// ignoring case, and 0 otherwise. Example: {Blue: 3, Orange: 1} with "blue" gives 1, but
        /// {Blue: 3, Orange: 0} gives 0 because zero scores are skipped. An empty keyword is found
        /// in every name, so it always yields 0.
        /// </summary>
        private int FindOpponentScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var kvp in scores)            
            {
                if (kvp.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) < 0 && kvp.Value > 0)
                {
                    return kvp.Value;
                }
            }
            return 0; // Opponent not found
        }

        /// <summary>
        /// Writes matchesPerGame made-up finished matches for this game id, each at a random time
        /// within daysBack days. They are sorted oldest first before writing, so the last element
        /// is the newest, as the rest of the class expects. Next's upper bound is exclusive, so
        /// score runs from 50 to 1199 and goals from 0 to 6. Win and mvp are drawn independently of
        /// the scores, opponent score stays 0 and the team maps stay empty.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");
            List<RLMatchStats> matches = new List<RLMatchStats>();
            for (int i = 0; i < matchesPerGame; i++)
            {
                var match = new RLMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"RL_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    score = _rng.Next(50, 1200),
                    assists = _rng.Next(0, 5),
                    saves = _rng.Next(0, 6),
                    shots = _rng.Next(1, 10),
                    goals = _rng.Next(0, 7),
                    team_score = _rng.Next(0, 7),
                    mvp = _rng.NextDouble() < 0.2,
                    bwin = _rng.NextDouble() < 0.5,
                    name = "TestPlayer",
                    player = "local_player",
                    teamname = _rng.NextDouble() < 0.5 ? "Blue" : "Orange"
                };
                PopulateTelemetry(match);
                matches.Add(match);
            }

            matches = matches.OrderBy(x => x.TimeStamp).ToList();
            var stats = new RLMatchStats();
            stats.WriteAllMatches(matches, gameid);
        }

        /// <summary>
        /// Holds one match record, stored and sent as JSON through the base helpers. The counting
        /// figures are doubles, which lets the same type carry the fractional averages built by
        /// GetMatchAverages.
        /// </summary>
        public class RLMatchStats : IMatchStats
        {
            public bool bwin;
            public double score;
            public double assists;
            public double saves;
            public double shots;
            public double goals;
            public bool mvp;
            public string name;
            public double team_score;
            public double opponent_score;
            /// <summary>
            /// Set from maxPlayers records; the constructor leaves it at 0.
            /// </summary>
            public double maxplayers;
            public int teams;
            /// <summary>
            /// Holds the key of the roster or stats record that identified the local player, not a
            /// display name.
            /// </summary>
            public string player;
            public string teamname;
            public string gametype;
            public string matchtype;
            public Dictionary<string, List<string>> teamslist; // contains dict of teamnames and list of players
            public Dictionary<string, int> teamscores; // contains dict of teamnames and their scores
            /// <summary>
            /// Creates empty team maps so the replay can add to them without null checks. gametype,
            /// matchtype and maxplayers keep their defaults of null, null and 0.
            /// </summary>
            public RLMatchStats()
            {
                teamslist = new Dictionary<string, List<string>>();
                teamscores = new Dictionary<string, int>();
                bMatchActive = false;
                bwin = false;
                score = 0;
                assists = 0;
                saves = 0;
                shots = 0;
                goals = 0;
                mvp = false;
                name = "";
                team_score = 0;
                teams = 0;
                player = "";
                teamname = "";
            }
            /// <summary>
            /// By default only the last 90 days are read, and GetMatchAvgs and GetGameStats both
            /// call it with that default.
            /// </summary>
            public List<RLMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return base.ReadAllMatches<RLMatchStats>(gameID, DaysBack);
            }
            public bool WriteAllMatches(List<RLMatchStats> rlMatches, string gameID)
            {
                return base.WriteAllMatches(rlMatches, gameID);
            }
            /// <summary>
            /// GetGameStats calls this once for each match that ends with at least two teams, after
            /// adding it to the list.
            /// </summary>
            public bool SendRLMatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<RLMatchStats>(gameID);
            }
        }
    }
}
