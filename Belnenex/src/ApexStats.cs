/*
 * Turns raw Apex Legends event records into per-match stat rows, keeps them in a stored match
 * list, and formats that list as string grids for display. GetGameStats does most of the work. It
 * loads stored matches from the last 90 days, replays raw events to open, fill and close matches,
 * sends each finished match to the cloud, and writes the merged list back. GetMatchData and
 * GetAllMatches both call it and then treat the last list entry as the latest match, dropping it
 * if it is still marked active while the game is not running. Mode and map names live in static
 * fields, so they carry over from one event batch to the next.
 */
namespace Belnenex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    internal class ApexStats : SpecificGameInfo
    {
        /// <summary>
        /// Latest game mode, mode name and map name seen in events. Because they are static, they
        /// survive across GetGameStats calls and instances. They are copied into a match only when
        /// its pseudo_match_id event arrives, so values that arrive after that event reach the next
        /// match, not the current one.
        /// </summary>
        static string gameMode = "";
        static string modeName = "";
        static string mapName = "";

        public List<ApexMatchStats> matchStats;
        /// <summary>
        /// Comparison stats loaded by the constructor. While this is null, the last column of
        /// GetMatchData shows blanks.
        /// </summary>
        ApexMatchStats CompMatchStats = null;

        /// <summary>
        /// Stats for one match. The same type is persisted through the generic read and write
        /// helpers and is also used as the accumulator for averages.
        /// </summary>
        public class ApexMatchStats : IMatchStats
        {
            /// <summary>
            /// The player and team totals start at -1 so the tabs handler in GetGameStats can tell
            /// that no count has been seen yet and take the first reading as the match total. Every
            /// other count starts at zero.
            /// </summary>
            public ApexMatchStats()
            {
                bMatchActive = false;
                bwin = false;
                totalplayers = -1;
                totalteams = -1;
                playersalive = 0;
                teamsalive = 0;
                kills = 0;
                squadkills = 0;
                assists = 0;
                damage = 0;
                rank = 0;
                cash = 0;
                ultimate_cooldown = 0;
                name = "";
                weapon = "";
            }

            /// <summary>
            /// These initializers also apply to rows deserialized from JSON that omit these keys,
            /// since the deserializer builds the object through this constructor before setting the
            /// keys that are present.
            /// </summary>
            public string gamemode { get; set; } = "#PL_TRIO";
            public string modename { get; set; } = "Trio";
            public string mapname { get; set; } = "World's Edge";
            public bool bwin { get; set; }
            public float totalteams { get; set; }
            public float totalplayers { get; set; }
            public float teamsalive { get; set; }
            public float playersalive { get; set; }
            public float kills { get; set; }
            public float squadkills { get; set; }
            public float ultimate_cooldown { get; set; }
            public float assists { get; set; }
            public float damage { get; set; }
            public float cash { get; set; }
            public float rank { get; set; }
            public string weapon;
            public string name;

            /// <summary>
            /// Typed wrapper over the generic reader. The default window of 90 days matches the one
            /// used when averaging.
            /// </summary>
            public List<ApexMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
                => this.ReadAllMatches<ApexMatchStats>(gameID, DaysBack);

            /// <summary>
            /// Typed wrapper that fixes the element type of the generic writer to ApexMatchStats.
            /// </summary>
            public bool WriteAllMatches(List<ApexMatchStats> apexMatches, string gameID)
                => this.WriteAllMatches<ApexMatchStats>(apexMatches, gameID);

            /// <summary>
            /// Typed wrapper that sends this match through the generic cloud sender.
            /// </summary>
            public bool SendApexMatchToCloud(string gameID)
                => this.SendMatchToCloud<ApexMatchStats>(gameID);
        }

        /// <summary>
        /// Loads comparison stats for this game. A failure while reading or deserializing is logged
        /// and leaves CompMatchStats null, so the error does not propagate out of this block.
        /// </summary>
        public ApexStats() : base("Apex Legends", "21566")
        {
            try
            {
                GameData jsondata = GetCompData(gameid);
                if (jsondata != null)
                {
                    // Fields missing from the comparison JSON keep the ApexMatchStats constructor
                    // values, so the totals stay at -1.
                    CompMatchStats = JsonConvert.DeserializeObject<ApexMatchStats>(jsondata.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Apex stats Error: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Reports a match as bad when it is not an ApexMatchStats, or when every count is empty.
        /// Empty means both totals and both alive counts are at or below zero, and kills, assists,
        /// damage and rank are all zero. A freshly constructed match (totals -1, the rest 0)
        /// therefore counts as bad, while the same match with a single kill does not.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            ApexMatchStats stats = match as ApexMatchStats;
            if (stats == null) return true;

            // Drop ghost rows: no telemetry of any kind.
            return (stats.totalplayers <= 0 &&
                    stats.totalteams <= 0 &&
                    stats.playersalive <= 0 &&
                    stats.teamsalive <= 0 &&
                    stats.kills == 0 &&
                    stats.assists == 0 &&
                    stats.damage == 0 &&
                    stats.rank == 0);
        }

        /// <summary>
        /// Returns the reader's string form of the latest n stored matches. The new instance only
        /// serves as the receiver of the generic call.
        /// </summary>
        public override string GetMatches(int n)
        {
            ApexMatchStats reader = new ApexMatchStats();
            return reader.ReadMatches<ApexMatchStats>(gameid, n);
        }

        /// <summary>
        /// Averages completed matches from the last 90 days into avgStats and counts the wins among
        /// them. It returns the number of matches averaged, or 0 for a null or empty list. After an
        /// exception it logs the error, resets avgStats to a fresh instance and returns -1.
        /// </summary>
        public int GetMatchAverages(List<ApexMatchStats> Matches, out ApexMatchStats avgStats, out int wins)
        {
            int numMatches = 0;
            avgStats = new ApexMatchStats();
            wins = 0;

            try
            {
                if (Matches == null || Matches.Count == 0)
                {
                    return 0;
                }

                // Calculate averages.
                foreach (var match in Matches)
                {
                    // Active matches are still filling up, and older rows fall outside the 90-day
                    // window. Both are left out of the sums and out of numMatches.
                    if (match.bMatchActive == true) continue;
                    if (match.TimeStamp < DateTime.Now.AddDays(-90)) continue;

                    if (match.bwin) wins++;
                    numMatches++;
                    avgStats.AccumulateBaseFrom(match);
                    // Example: two completed matches with kills 4 and 8 sum to 12 here and become
                    // 6 after the division below.
                    avgStats.kills += match.kills;
                    avgStats.squadkills += match.squadkills;
                    avgStats.assists += match.assists;
                    avgStats.rank += match.rank;
                    avgStats.damage += match.damage;
                    avgStats.totalteams += match.totalteams;
                    avgStats.totalplayers += match.totalplayers;
                    // teamsalive is summed like the other counts and divided below.
                    avgStats.teamsalive += match.teamsalive;
                    avgStats.playersalive += match.playersalive;
                    avgStats.ultimate_cooldown += match.ultimate_cooldown;
                    avgStats.cash += match.cash;
                }
                // Guards against dividing by zero when every match was skipped. In that case
                // avgStats keeps its constructor values.
                if (numMatches > 0)
                {
                    avgStats.FinalizeBaseAverages(numMatches);
                    avgStats.kills /= numMatches;
                    avgStats.squadkills /= numMatches;
                    avgStats.assists /= numMatches;
                    avgStats.rank /= numMatches;
                    avgStats.damage /= numMatches;
                    avgStats.cash /= numMatches;
                    avgStats.playersalive /= numMatches;
                    avgStats.teamsalive /= numMatches;
                    avgStats.ultimate_cooldown /= numMatches;
                    avgStats.totalplayers /= numMatches;
                    avgStats.totalteams /= numMatches;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                avgStats = new ApexMatchStats();
                return -1;
            }

            return numMatches;
        }

        /// <summary>
        /// Returns the averages as JSON only when more than MaxMatches matches were averaged,
        /// otherwise null. Example: with MaxMatches 5, five qualifying matches give null and six
        /// give a JSON string. For any non-negative MaxMatches, the error result of -1 also gives
        /// null.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            ApexMatchStats averageStats = new ApexMatchStats();
            // The instance created above only receives this call. GetMatchAverages replaces
            // averageStats through its out argument.
            List<ApexMatchStats> apexMatches = averageStats.ReadAllMatches(gameid, 90);

            // Get averages.
            int wins = 0;
            if (GetMatchAverages(apexMatches, out averageStats, out wins) <= MaxMatches)
            {
                return null;
            }

            return JsonConvert.SerializeObject(averageStats);
        }

        /// <summary>
        /// Builds the summary grid. Row 0 holds column titles. Rows 1 to 9 each hold a label, the
        /// latest match's value, the average, that value's position among stored matches, and the
        /// comparison value. Slots of the 25-row array that are not filled stay null.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<ApexMatchStats> ApexMatches = new();
            rowstringlist = new List<string>[25];
            // Refreshes the store from raw events before reading it. This can close matches and
            // send them to the cloud as a side effect.
            GetGameStats(out ApexMatches);

            Logger.Log("ApexLegends.GetMatchData total matches:" + ApexMatches.Count.ToString());

            rowstringlist[0] = SetTitles();

            if (ApexMatches == null || ApexMatches.Count == 0)
            {
                // The placeholder row puts the no-matches message in the middle of the five
                // columns.
                rowstringlist[1] = new List<string> { " ", " ", S("Hdr_NoMatchesFound"), " ", " " };
                return rowstringlist;
            }

            // With the game no longer running, a trailing match still marked active can't be
            // finished. It is dropped, and the shortened list is written back before display.
            if (IsGameActive(gamename, appinfoextendedlist) == false && ApexMatches.Count > 0)
            {
                if (ApexMatches[ApexMatches.Count - 1].bMatchActive)
                {
                    Logger.Log($"Apex Legends: Removing last match as it is still active and not completed: {ApexMatches[ApexMatches.Count - 1].TimeStamp}");
                    ApexMatches.RemoveAt(ApexMatches.Count - 1);
                    new ApexMatchStats().WriteAllMatches(ApexMatches, gameid);
                }
            }

            // Removing the active match may have left the list empty.
            if (ApexMatches.Count == 0)
            {
                rowstringlist[1] = new List<string> { " ", " ", S("Hdr_NoMatchesFound"), " ", " " };
                return rowstringlist;
            }

            int numMatches = 0;
            ApexMatchStats matchAverage = new();
            // Captured before the sorts below reorder the list, so lastGame keeps pointing at the
            // newest match.
            var lastGame = ApexMatches[ApexMatches.Count - 1];
            // Sets the instance flag that later switches the second title to the current-match
            // header.
            bMatchActive = ApexMatches[ApexMatches.Count - 1].bMatchActive;
            GetMatchAverages(ApexMatches, out matchAverage, out numMatches);
            // Passes the latest match's active flag and id on, read before the list is reordered.
            UpdateMatchStatus(ApexMatches[ApexMatches.Count - 1].bMatchActive, ApexMatches[ApexMatches.Count - 1].matchid);

            // Find positions
            ApexMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            // Each position is the 1-based index of the first entry equal to the latest value
            // after sorting, so ties share the best position. Example: kills 5, 3, 3, 1 with a
            // latest value of 3 give index 1, so position 2 of 4. Rank, players alive and teams
            // alive sort ascending, so their lowest value takes position 1.
            int positionKills = ApexMatches.FindIndex(a => a.kills == lastGame.kills) + 1;
            ApexMatches.Sort((x, y) => y.squadkills.CompareTo(x.squadkills));
            int positionSquadKills = ApexMatches.FindIndex(a => a.squadkills == lastGame.squadkills) + 1;
            ApexMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int positionAssists = ApexMatches.FindIndex(a => a.assists == lastGame.assists) + 1;
            ApexMatches.Sort((x, y) => y.damage.CompareTo(x.damage));
            int positionDamage = ApexMatches.FindIndex(a => a.damage == lastGame.damage) + 1;
            ApexMatches.Sort((x, y) => y.ultimate_cooldown.CompareTo(x.ultimate_cooldown));
            int positionUltimate_Cooldown = ApexMatches.FindIndex(a => a.ultimate_cooldown == lastGame.ultimate_cooldown) + 1;
            ApexMatches.Sort((x, y) => x.rank.CompareTo(y.rank));
            int positionRank = ApexMatches.FindIndex(a => a.rank == lastGame.rank) + 1;
            ApexMatches.Sort((x, y) => y.cash.CompareTo(x.cash));
            int positionCash = ApexMatches.FindIndex(a => a.cash == lastGame.cash) + 1;
            ApexMatches.Sort((x, y) => x.playersalive.CompareTo(y.playersalive));
            int positionPlayers = ApexMatches.FindIndex(a => a.playersalive == lastGame.playersalive) + 1;
            ApexMatches.Sort((x, y) => x.teamsalive.CompareTo(y.teamsalive));
            int positionTeams = ApexMatches.FindIndex(a => a.teamsalive == lastGame.teamsalive) + 1;
            ApexMatches.Sort((x, y) => y.totalplayers.CompareTo(x.totalplayers));
            int positionTotalPlayers = ApexMatches.FindIndex(a => a.totalplayers == lastGame.totalplayers) + 1;
            ApexMatches.Sort((x, y) => y.totalteams.CompareTo(x.totalteams));
            int positionTotalTeams = ApexMatches.FindIndex(a => a.totalteams == lastGame.totalteams) + 1;
            // Formats a position as the localized position-of-total text. The total is the full
            // list count, which includes an active match.
            string PosOf(int pos, int total) => F("Fmt_PosOfTotal", pos, total);

            if (bMatchActive)
            {
                rowstringlist[0][1] = S("Hdr_CurrentMatch");
            }

            // Rows are filled by index, one case per stat. The ultimate cooldown row leaves the
            // position column blank, and the game mode row fills only the first two columns.
            for (int i = 1; i < 10; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 1:
                        rowstringlist[i].Add(Label("kills"));
                        rowstringlist[i].Add($"{lastGame.kills:F0}");
                        rowstringlist[i].Add($"{matchAverage.kills:F1}");
                        rowstringlist[i].Add(PosOf(positionKills, ApexMatches.Count));
                        // Falls back to blanks when no comparison data was loaded.
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.kills:F1}" : "  ");
                        break;
                    case 2:
                        rowstringlist[i].Add(Label("assists"));
                        rowstringlist[i].Add($"{lastGame.assists:F0}");
                        rowstringlist[i].Add($"{matchAverage.assists:F1}");
                        rowstringlist[i].Add(PosOf(positionAssists, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.assists:F1}" : "  ");
                        break;
                    case 3:
                        rowstringlist[i].Add(Label("damage"));
                        rowstringlist[i].Add($"{lastGame.damage:F0}");
                        rowstringlist[i].Add($"{matchAverage.damage:F1}");
                        rowstringlist[i].Add(PosOf(positionDamage, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.damage:F1}" : "  ");
                        break;
                    case 4:
                        rowstringlist[i].Add(TwoLine(Label("playersalive")));
                        rowstringlist[i].Add($"{lastGame.playersalive:F0}");
                        rowstringlist[i].Add($"{matchAverage.playersalive:F1}");
                        rowstringlist[i].Add(PosOf(positionPlayers, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.playersalive:F1}" : "  ");
                        break;
                    case 5:
                        rowstringlist[i].Add(TwoLine(Label("teamsalive")));
                        rowstringlist[i].Add($"{lastGame.teamsalive:F0}");
                        rowstringlist[i].Add($"{matchAverage.teamsalive:F1}");
                        rowstringlist[i].Add(PosOf(positionTeams, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.teamsalive:F1}" : "  ");
                        break;
                    case 6:
                        rowstringlist[i].Add(TwoLine(Label("squadkills")));
                        rowstringlist[i].Add($"{lastGame.squadkills:F0}");
                        rowstringlist[i].Add($"{matchAverage.squadkills:F1}");
                        rowstringlist[i].Add(PosOf(positionSquadKills, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.squadkills:F1}" : "  ");
                        break;
                    case 7:
                        rowstringlist[i].Add(Label("rank"));
                        // Unlike the other rows, the latest value is shown as rank out of that
                        // match's total players, both truncated to integers.
                        rowstringlist[i].Add(F("Fmt_PosOfTotal", (int)lastGame.rank, (int)lastGame.totalplayers));
                        rowstringlist[i].Add($"{matchAverage.rank:F1}");
                        rowstringlist[i].Add(PosOf(positionRank, ApexMatches.Count));
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.rank:F1}" : "  ");
                        break;
                    case 8:
                        rowstringlist[i].Add(TwoLine(Label("ultimate_cooldown")));
                        // Cooldown values are shown with one decimal place and a percent sign
                        // appended.
                        rowstringlist[i].Add($"{lastGame.ultimate_cooldown:0.0}%");
                        rowstringlist[i].Add($"{matchAverage.ultimate_cooldown:0.0}%");
                        rowstringlist[i].Add($" ");
                        rowstringlist[i].Add(CompMatchStats != null ? $"{CompMatchStats.ultimate_cooldown:0.0}%" : "  ");
                        break;
                    case 9:
                        rowstringlist[i].Add("Game Mode");
                        rowstringlist[i].Add(lastGame.gamemode);
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add($"");
                        break;
                }
            }

            return rowstringlist;
        }

        /// <summary>
        /// Builds a history grid with one column per stored match, newest first after the sort
        /// below. Row 0 holds timestamps, rows 2 to 10 each hold one stat with its label in the
        /// first column, and row 1 is left as an empty list.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<ApexMatchStats> ApexMatches = new();
            rowstringlist = new List<string>[25];
            GetGameStats(out ApexMatches);

            if (ApexMatches == null)
            {
                ApexMatches = new();
            }

            Logger.Log("Apex Legends.GetAllMatches total matches:" + ApexMatches.Count.ToString());

            if (ApexMatches == null || ApexMatches.Count == 0)
            {
                rowstringlist[1] = new List<string> { " ", " ", S("Hdr_NoMatchesFound"), " ", " " };
                return rowstringlist;
            }

            // Same cleanup as in GetMatchData: a trailing active match is dropped and the list
            // rewritten when the game is not running.
            if (IsGameActive(gamename, appinfoextendedlist) == false && ApexMatches.Count > 0)
            {
                if (ApexMatches[ApexMatches.Count - 1].bMatchActive)
                {
                    ApexMatches.RemoveAt(ApexMatches.Count - 1);
                    new ApexMatchStats().WriteAllMatches(ApexMatches, gameid);
                }
            }
            // Reorders newest first for display. The write above happens before this sort, so the
            // sorted copy is only used to build the grid.
            ApexMatches = ApexMatches.OrderByDescending(a => a.TimeStamp).ToList();

            rowstringlist[0] = new List<string>();
            // Case 1 has no branch, so row 1 stays an empty list between the timestamp row and the
            // first stat row.
            for (int i = 0; i < 11; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            // Timestamps are formatted with the shared matchDateTime pattern.
                            rowstringlist[i].Add(ApexMatches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add(Label("kills"));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].kills:F0}");
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add(Label("assists"));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].assists:F0}");
                        }
                        break;
                    case 4:
                        rowstringlist[i].Add(Label("damage"));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].damage:F0}");
                        }
                        break;
                    case 5:
                        rowstringlist[i].Add(TwoLine(Label("playersalive")));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].playersalive:F0}");
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add(TwoLine(Label("teamsalive")));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].teamsalive:F0}");
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add(TwoLine(Label("squadkills")));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].squadkills:F0}");
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add(Label("rank"));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            // Rank cells read as the rank, the localized word for "of", then the
                            // match's total players.
                            rowstringlist[i].Add($"{ApexMatches[j - 1].rank} {F("Word_Of")} {ApexMatches[j - 1].totalplayers}");
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add(TwoLine(Label("ultimate_cooldown")));
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add($"{ApexMatches[j - 1].ultimate_cooldown:0.0}%");
                        }
                        break;
                    case 10:
                        rowstringlist[i].Add("Game Mode");
                        for (int j = 1; j <= ApexMatches.Count; j++)
                        {
                            rowstringlist[i].Add(ApexMatches[j - 1].gamemode);
                        }
                        break;
                }
            }

            return rowstringlist;
        }

        /// <summary>
        /// When new raw data exists for this game, runs GetGameStats on the handler returned for
        /// this game name. That call closes finished matches, sends them to the cloud and rewrites
        /// the store. It returns true once that handler ran, whatever count it produced. It returns
        /// false when there is no new data or the handler is not an ApexStats.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            Logger.Log("Apex Legends.SendNewStatsToCloud");

            if (IMatchStats.NewGameData(gameid) == true)
            {
                List<ApexMatchStats> ApexMatches = null;

                if (SpecificGameInfo.GetGameStatsHandler(gamename) is not ApexStats Apex)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }

                Apex.GetGameStats(out ApexMatches);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Merges stored matches with raw events and returns a running count of existing plus added
        /// matches, or -1 after an error, with the out list emptied. Stored matches keep their
        /// stored order. Matches finished while replaying events are appended, followed by any
        /// match still in progress, so the newest entry ends up last.
        /// </summary>
        public int GetGameStats(out List<ApexMatchStats> ApexMatches)
        {
            int numstatsread = 0;
            numstatsread++;
            Logger.Log("ApexLegends.GetGameStats");
            try
            {
                ApexMatchStats matchesofday = new ApexMatchStats();
                // Only stored matches within the last 90 days are loaded. A null result becomes an
                // empty list so the later Count and Add calls work.
                List<ApexMatchStats> DatabaseMatches = matchesofday.ReadAllMatches(gameid, DaysBack: 90);
                if (DatabaseMatches == null)
                {
                    ApexMatches = new List<ApexMatchStats>();
                }
                else
                {
                    ApexMatches = DatabaseMatches;
                }

                // Raw event records for this game. Each JSONString carries a feature, a key and a
                // value that is often itself a JSON string.
                List<GameData> AllStats = ReadGameData(gameid);

                if (ApexMatches != null)
                {
                    numstatsread = ApexMatches.Count;
                }
                else
                {
                    ApexMatches = new List<ApexMatchStats>();
                }

                bool bMatchActive = false;
                int numExistingMatches = 0;
                if (ApexMatches.Count > 0)
                {
                    bMatchActive = ApexMatches[ApexMatches.Count - 1].bMatchActive;
                    numExistingMatches = ApexMatches.Count;
                }
                ApexMatchStats newmatch = null;
                string activeMatchID = "";

                // Remove Any bMatchActive games
                if (bMatchActive)
                {
                    // A stored active match is taken out of the list and kept as newmatch along
                    // with its id. Replayed events then keep filling it, and a repeated
                    // pseudo_match_id with the same id does not start a new match. It is added
                    // back at the end, either closed or still active.
                    numExistingMatches -= 1;
                    newmatch = ApexMatches[ApexMatches.Count - 1];
                    activeMatchID = newmatch.matchid;
                    activeMatchID = newmatch.matchid;
                    ApexMatches.RemoveAll(a => a.bMatchActive == true);
                }

                // Reused as a counter of scanned events and processed updates. The store is
                // written at the end only when the counter is above zero, which happens whenever
                // at least one event is scanned.
                numstatsread = 0;
                foreach (GameData data in AllStats)
                {
                    numstatsread++;

                    JObject stats;
                    string feature;
                    string key;
                    try
                    {
                        // A record that isn't valid JSON is logged and skipped without stopping
                        // the scan.
                        stats = JObject.Parse(data.JSONString);
                        feature = stats.Value<string>("feature");
                        key = stats.Value<string>("key");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Apex specific stats Error: " + ex.Message);
                        continue;
                    }

                    // Detect the start of a match 
                    if (feature == "match_info" && key == "pseudo_match_id")
                    {
                        string newid = stats.Value<string>("value");
                        // A new non-empty id opens a fresh match seeded with the current mode and
                        // map names. An id equal to the active one is ignored. A different id
                        // arriving before the current match closes replaces newmatch, so the
                        // earlier unfinished object is not added to the list.
                        if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                        {
                            if (activeMatchID != newid)
                            {
                                Logger.Log("Apex Legends Match Started.");
                                bMatchActive = true;
                                activeMatchID = stats.Value<string>("value");

                                newmatch = new ApexMatchStats();
                                newmatch.matchid = activeMatchID;
                                newmatch.bMatchActive = true;
                                newmatch.gamemode = gameMode;
                                newmatch.modename = modeName;
                                newmatch.mapname = mapName;
                            }
                        }
                    }

                    // Get Apex Game Mode
                    if (feature == "match_info" && key == "game_mode")
                    {
                        // Mode and map events only update the static fields, whether or not a
                        // match is active. Empty values keep the previous ones.
                        string jsonString = stats.Value<string>("value");
                        if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                        {
                            gameMode = jsonString;
                        }
                    }

                    // Get Apex Mode Name
                    if (feature == "match_info" && key == "mode_name")
                    {
                        string jsonString = stats.Value<string>("value");
                        if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                        {
                            modeName = jsonString;
                        }
                    }

                    // Get Apex Map Name
                    if (feature == "match_info" && key == "map_name")
                    {
                        string jsonString = stats.Value<string>("value");
                        if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                        {
                            mapName = jsonString;
                        }
                    }

                    // Per-match stats are applied only while a match is open. The me, roster and
                    // tabs branches end with continue, so a record handled by one of them never
                    // reaches the checks after it.
                    if (bMatchActive == true)
                    {
                        // Collect Match Stats
                        if (feature == "me")
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                                {
                                    // The me value is a JSON object, and only ultimate_cooldown
                                    // and the weapon in use are read from it. Each later record
                                    // overwrites them, so the last values seen are the ones kept.
                                    string jsonString = stats.Value<string>("value");
                                    if (jsonString != null)
                                    {
                                        JObject CurrnetMatchJson = JObject.Parse(jsonString);
                                        numstatsread++;
                                        if (newmatch != null)
                                        {
                                            if (CurrnetMatchJson.ContainsKey("ultimate_cooldown") && CurrnetMatchJson["ultimate_cooldown"] != null)
                                            {
                                                newmatch.ultimate_cooldown = CurrnetMatchJson.Value<float>("ultimate_cooldown");
                                            }

                                            if (CurrnetMatchJson.ContainsKey("inUse") && CurrnetMatchJson["inUse"] != null)
                                            {
                                                newmatch.weapon = CurrnetMatchJson.Value<string>("inUse");
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(gamename + " specific stats Error: " + ex.Message);
                            }
                            continue;
                        }

                        if (feature == "roster")
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                                {
                                    string jsonString = stats.Value<string>("value");
                                    if (jsonString != null)
                                    {
                                        JObject CurrnetMatchJson = JObject.Parse(jsonString);
                                        string islocal = "0";
                                        if (CurrnetMatchJson.ContainsKey("is_local") && CurrnetMatchJson["is_local"] != null)
                                        {
                                            islocal = CurrnetMatchJson.Value<string>("is_local");
                                        }
                                        // Only the roster entry whose is_local is "1" sets the
                                        // player name. It creates a match object if none is open,
                                        // and entries for other players are ignored.
                                        if (string.IsNullOrEmpty(islocal) == false && islocal == "1")
                                        {
                                            numstatsread++;
                                            if (newmatch == null)
                                            {
                                                newmatch = new ApexMatchStats();
                                                Logger.Log("First New CS2 Match Stats Found: " + jsonString);
                                            }
                                            if (CurrnetMatchJson.ContainsKey("name") && CurrnetMatchJson["name"] != null)
                                            {
                                                newmatch.name = CurrnetMatchJson.Value<string>("name");
                                            }
                                        }
                                    }
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(gamename + " specific stats Error: " + ex.Message);
                                continue;
                            }
                        }

                        if (feature == "match_info" && key == "tabs")
                        {
                            try
                            {
                                // Tabs carry running counts. The players and teams values update
                                // the alive counts on every record and set the totals only while
                                // they are still -1, so the first reading becomes the total.
                                // Example: players 60 and then 12 leave totalplayers at 60 and
                                // playersalive at 12.
                                string jsonString = stats.Value<string>("value");
                                if (string.IsNullOrEmpty(jsonString) == false)
                                {
                                    JObject tabsJson = JObject.Parse(jsonString);
                                    if (newmatch != null)
                                    {
                                        if (tabsJson.ContainsKey("kills") && tabsJson["kills"] != null)
                                        {
                                            newmatch.kills = tabsJson.Value<float>("kills");
                                        }
                                        if (tabsJson.ContainsKey("assists") && tabsJson["assists"] != null)
                                        {
                                            newmatch.assists = tabsJson.Value<float>("assists");
                                        }
                                        if (tabsJson.ContainsKey("damage") && tabsJson["damage"] != null)
                                        {
                                            newmatch.damage = tabsJson.Value<float>("damage");
                                        }
                                        // Cash is tested through its string form, so a missing or
                                        // empty cash key leaves the previous value.
                                        if (string.IsNullOrEmpty(tabsJson.Value<string>("cash")) == false)
                                        {
                                            newmatch.cash = tabsJson.Value<float>("cash");
                                        }
                                        if (tabsJson.ContainsKey("teams") && tabsJson["teams"] != null)
                                        {
                                            newmatch.teamsalive = tabsJson.Value<float>("teams");
                                            // A match restored from the store already has its
                                            // total set, so later tabs only move the alive counts.
                                            if (newmatch.totalteams == -1)
                                            {
                                                newmatch.totalteams = tabsJson.Value<float>("teams");
                                            }
                                        }
                                        if (tabsJson.ContainsKey("players") && tabsJson["players"] != null)
                                        {
                                            newmatch.playersalive = tabsJson.Value<float>("players");
                                            if (newmatch.totalplayers == -1)
                                            {
                                                newmatch.totalplayers = tabsJson.Value<float>("players");
                                            }
                                        }
                                    }
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("CS2 soecific stats Error: " + ex.Message);
                                continue;
                            }
                        }

                        if (feature == "rank" && key == "victory")
                        {
                            // Victory sets bwin from a case-insensitive "true". Any other
                            // non-empty value clears it, and an empty value leaves it unchanged.
                            if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                            {
                                try
                                {
                                    if (newmatch != null)
                                    {
                                        string jsonString = stats.Value<string>("value");
                                        if (string.IsNullOrEmpty(jsonString) == false && jsonString.ToLower() == "true")
                                        {
                                            newmatch.bwin = true;
                                        }
                                        else
                                        {
                                            newmatch.bwin = false;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(gamename + " victory stats Error: " + ex.Message);
                                }
                            }
                        }
                        else if (key == "match_summary")
                        {
                            // This branch runs for any feature whose key is match_summary. It
                            // records rank, teams alive and squad kills, then closes the match the
                            // same way match_end does, but without the end notification.
                            if (string.IsNullOrEmpty(stats.Value<string>("value")) == false)
                            {
                                try
                                {
                                    string jsonString = stats.Value<string>("value");
                                    if (string.IsNullOrEmpty(jsonString) == false)
                                    {
                                        if (newmatch != null)
                                        {
                                            JObject summaryJson = JObject.Parse(jsonString);
                                            if (summaryJson.ContainsKey("rank") && summaryJson["rank"] != null)
                                            {
                                                newmatch.rank = summaryJson.Value<float>("rank");
                                            }
                                            if (summaryJson.ContainsKey("teams") && summaryJson["teams"] != null)
                                            {
                                                newmatch.teamsalive = summaryJson.Value<float>("teams");
                                            }

                                            if (summaryJson.ContainsKey("squadKills") && summaryJson["squadKills"] != null)
                                            {
                                                newmatch.squadkills = summaryJson.Value<float>("squadKills");
                                            }

                                            Logger.Log("Apex Legends Match Summary found, Rank = " + newmatch.rank.ToString() +
                                                " Squad Kills = " + newmatch.squadkills.ToString());

                                            // Closing stamps the match with the event's timestamp,
                                            // clears its active flag, appends it and sends it to
                                            // the cloud. Setting newmatch to null means a
                                            // match_end after the summary only clears bMatchActive
                                            // and doesn't add the match twice.
                                            bMatchActive = false;
                                            if (newmatch != null)
                                            {
                                                Logger.Log("Apex legends game end found, sent to cloud");
                                                numstatsread++;
                                                newmatch.TimeStamp = data.TimeStamp;
                                                newmatch.bMatchActive = false;
                                                UIClient.UpdateSysMetrics(gamename, newmatch);
                                                ApexMatches.Add(newmatch);
                                                newmatch.SendApexMatchToCloud(gameid);
                                                newmatch = null; // Discard so no more matches will be added after match end
                                                numExistingMatches++;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(gamename + " game end stats Error: " + ex.Message);
                                }
                            }
                        }
                        else if (key == "match_end")
                        {
                            // The match_end path closes the match like the summary path and also
                            // sends the match-end notification. Stats that never arrived keep
                            // their starting values, including totals of -1.
                            bMatchActive = false;
                            if (newmatch != null)
                            {
                                Logger.Log("Apex legends game end found, sent to cloud");
                                numstatsread++;
                                newmatch.TimeStamp = data.TimeStamp;
                                newmatch.bMatchActive = false;
                                UIClient.UpdateSysMetrics(gamename, newmatch);
                                ApexMatches.Add(newmatch);
                                newmatch.SendApexMatchToCloud(gameid);
                                UIClient.SendMatchEndNotification(gamename, gameid);
                                newmatch = null; // Discard so no more matches will be added after match end
                                numExistingMatches++;
                            }
                        }
                    } // Match Active
                } // For Loop

                // A match still open after the last event is appended as active and stamped with
                // the current time. Its rank is taken from the current players-alive count, so the
                // display has a value before the summary arrives.
                if (bMatchActive == true)
                {
                    if (newmatch != null)
                    {
                        numstatsread++;
                        newmatch.bMatchActive = true;
                        newmatch.rank = (int)newmatch.playersalive;
                        newmatch.TimeStamp = DateTime.Now;
                        UIClient.UpdateSysMetrics(gamename, newmatch);
                        ApexMatches.Add(newmatch);
                        numExistingMatches++;
                        newmatch = null;
                    }
                }

                // Bad matches are filtered out before the merged list is written back.
                if (numstatsread > 0)
                {
                    RemoveBadMatches(ApexMatches);
                    matchesofday.WriteAllMatches(ApexMatches, gameid);
                }

                return numExistingMatches;
            }
            catch (Exception ex)
            {
                Logger.Log("Apex stats Error: " + ex.Message);
                // On any error the out list is emptied so callers can still read Count, and -1
                // signals the failure.
                ApexMatches = new List<ApexMatchStats>();
                return -1;
            }
        }


        // Helper method to find the team for a player
        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            // Returns the key of the first team, in dictionary enumeration order, whose member
            // list contains the exact player name, or an empty string when none does.
            foreach (var team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return "";
        }

        /// <summary>
        /// Builds matchesPerGame synthetic completed matches and passes them to WriteAllMatches for
        /// this game. Random.Next excludes its upper bound, so teams range from 10 to 29, players
        /// from 40 to 59, kills from 0 to 11 and damage from 300 to 3499. A win forces rank 1;
        /// otherwise rank is drawn from 2 up to the player count.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log("Generating random Apex Legends matches for testing.");

            var list = new List<ApexMatchStats>();

            const string DefaultGameMode = "#PL_TRIO";
            const string DefaultModeName = "Trio";
            const string DefaultMapName = "World's Edge";

            // Uses the last mode and map names seen in real events when there are any, and
            // otherwise the same defaults that seed ApexMatchStats.
            string gm = !string.IsNullOrEmpty(gameMode) ? gameMode : DefaultGameMode;
            string mn = !string.IsNullOrEmpty(modeName) ? modeName : DefaultModeName;
            string map = !string.IsNullOrEmpty(mapName) ? mapName : DefaultMapName;

            string[] weapons = { "R-301", "Flatline", "Hemlok", "CAR SMG", "R-99", "Charge Rifle", "Devotion", "Wingman", "Peacekeeper", "Nemesis" };

            for (int i = 0; i < matchesPerGame; i++)
            {
                int totalTeams = _rng.Next(10, 30);
                int totalPlayers = _rng.Next(40, 60);
                // Alive counts are drawn from 1 up to the match's own totals, so they never exceed
                // them.
                int teamsAlive = _rng.Next(1, totalTeams + 1);
                int playersAlive = _rng.Next(1, totalPlayers + 1);

                // NextDouble is uniform in [0, 1), so about 15 of every 100 generated matches are
                // wins.
                bool win = _rng.NextDouble() < 0.15; // 15% chance of win

                var m = new ApexMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"APEX_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",

                    bwin = win,
                    totalteams = totalTeams,
                    totalplayers = totalPlayers,
                    teamsalive = teamsAlive,
                    playersalive = playersAlive,
                    kills = _rng.Next(0, 12),
                    squadkills = _rng.Next(0, 20),
                    assists = _rng.Next(0, 10),
                    damage = _rng.Next(300, 3500),
                    cash = _rng.Next(0, 5000),
                    rank = win ? 1 : _rng.Next(2, totalPlayers + 1),
                    ultimate_cooldown = (float)(_rng.NextDouble() * 100),

                    name = "TestPlayer",
                    weapon = weapons[_rng.Next(weapons.Length)],

                    gamemode = gm,
                    modename = mn,
                    mapname = map,
                };

                if (m.totalplayers <= 0) m.totalplayers = 60;
                if (m.totalteams <= 0) m.totalteams = 20;

                PopulateTelemetry(m);
                list.Add(m);
            }

            // Sorted oldest first, which is the order in which the display methods take the last
            // entry as the latest match.
            list = list.OrderBy(x => x.TimeStamp).ToList();
            new ApexMatchStats().WriteAllMatches(list, gameid);
        }

        /// <summary>
        /// Picks the entry with the highest score, keeping the later entry when two are equal, then
        /// checks whether its key contains teamname as a substring. Any tie at the top score gives
        /// false. Example: Alpha 3 and Bravo 5 with teamname Bravo give true, while Alpha 5 and
        /// Bravo 5 give false. Aggregate throws on an empty dictionary.
        /// </summary>
        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)
        {
            bool brtn = false;
            var maxScore = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            brtn = maxScore.Key.Contains(teamname);
            int maxScoreValue = maxScore.Value;

            // Check for ties
            var maxScores = scores.Where(x => x.Value == maxScoreValue).ToList();
            if (maxScores.Count > 1)
            {
                // A tie counts as no win
                brtn = false;
            }

            return brtn;
        }

        /// <summary>
        /// Returns the score of the first key that contains teamKeyword, ignoring case, in
        /// dictionary enumeration order. Returns 0 when no key matches.
        /// </summary>
        private int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var score in scores)
            {
                if (score.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return score.Value;
                }
            }
            return 0; // Default score if not found
        }
    }
}
