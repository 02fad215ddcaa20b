/*
 * Turns recorded game event records into per-match stat records for one game, stores them, and
 * builds text tables that compare the latest match with earlier ones. GetGameStats does the core
 * work: it loads the stored matches, replays the raw event records in order, opens and closes
 * match records as start and end events arrive, sends each closed match to the cloud, and writes
 * the merged list back. GetMatchData and GetAllMatches call GetGameStats first, so every table
 * refresh also processes any new events, and both then fill the shared rowstringlist with rows of
 * strings. GetMatchAverages drops active and stale matches before averaging, and its result feeds
 * both the summary table and GetMatchAvgs. Dota2MatchStats is the stored record, and a comparison
 * record loaded at construction supplies an extra column.
 */
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Belnenex
{
    /// <summary>
    /// Each table method replaces rowstringlist with a new 25-slot array, so a caller holding an
    /// earlier result keeps its own array while the field points at the newest one.
    /// </summary>
    internal class Dota2Stats : SpecificGameInfo
    {
        public List<Dota2MatchStats> matchStats;
        /// <summary>
        /// Deserialized once in the constructor. It stays null when there is no comparison data or
        /// loading fails, and the summary table then puts a two-space cell in its last column.
        /// </summary>
        public Dota2MatchStats CompMatchStats; // for comparison
        /// <summary>
        /// gameid is read here after the base constructor has run, so the comparison lookup uses
        /// this game's id. Any failure, including JSON that cannot be deserialized, is logged and
        /// leaves CompMatchStats null instead of stopping construction.
        /// </summary>
        public Dota2Stats() : base("Dota 2","7314")
        {
            try
            {
                GameData gdata = GetCompData(gameid);
                if (gdata != null)
                {
                    // The comparison data is a JSON string in the same shape as a stored match, so
                    // it deserializes straight into a Dota2MatchStats. When GetCompData returns
                    // null this is skipped and the field keeps its null default.
                    CompMatchStats = Newtonsoft.Json.JsonConvert.DeserializeObject<Dota2MatchStats>(gdata.JSONString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Dota2 stats Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Delegates to the record type's generic ReadMatches with this game's id and n. The new
        /// instance exists only so that instance method can be reached.
        /// </summary>
        public override string GetMatches(int n)
        {
            Dota2MatchStats Dota2Stat = new Dota2MatchStats();
            return Dota2Stat.ReadMatches<Dota2MatchStats>(gameid,n);
        }

        /// <summary>
        /// Averages every numeric stat over the finished matches stamped within the last 90 days
        /// and counts wins among them. The return value is the number of matches averaged. Each
        /// field is first summed in the avgStats field itself and then divided by count with
        /// integer division, which truncates: kills of 7, 8 and 10 sum to 25, and 25 / 3 gives 8.
        /// On any exception it logs, sets avgStats to null and returns 0, so callers must allow for
        /// a null record.
        /// </summary>
        public int GetMatchAverages(List<Dota2MatchStats> Matches, out Dota2MatchStats avgStats,out int wins)
        {
            int count = 0;
            // wins and avgStats are assigned before the try, so both out values are set on every
            // path, including the early return for an empty list.
            wins = 0; 
            avgStats = new Dota2MatchStats();
            try
            {
                // A null or empty list returns 0 with an all-zero record and zero wins. The
                // explicit zeroes leave the fields as the constructor already sets them.
                if (Matches == null || Matches.Count == 0)
                {
                    avgStats.gold = 0;
                    avgStats.gold_reliable = 0;
                    avgStats.gold_unreliable = 0;
                    avgStats.kills = 0;
                    avgStats.current_killstreak = 0;
                    avgStats.longestkillstreak = 0;
                    avgStats.assists = 0;
                    avgStats.deaths = 0;
                    avgStats.last_hits = 0;
                    avgStats.denies = 0;
                    avgStats.xpm = 0;
                    avgStats.gpm = 0;
                    avgStats.hero_level = 0;
                    avgStats.respawns = 0;
                    avgStats.totalherodamage = 0;
                    avgStats.totaltowerdamage = 0;
                    avgStats.maxhealth = 0;
                    avgStats.maxmana = 0;
                    return 0; // Handle empty list case
                }
                foreach (Dota2MatchStats match in Matches)
                {
                    // An active match is excluded, so an in-progress record never affects the
                    // averages or the win count.
                    if (match.bMatchActive)
                        continue;

                    // A match stamped earlier than the current local time minus 90 days is left
                    // out. One stamped exactly at the cut-off is kept, because the test is
                    // strictly less-than.
                    if (match.TimeStamp < DateTime.Now.AddDays(-90))
                        continue;

                    // Wins are counted only among matches that pass both filters, so wins can
                    // never exceed the returned count.
                    if (match.bwin)
                        wins++;
                    count++;

                    // AccumulateBaseFrom is called once for each counted match, in step with the
                    // per-field sums below. FinalizeBaseAverages later receives the same count.
                    avgStats.AccumulateBaseFrom(match);

                    avgStats.gold += match.gold;
                    avgStats.gold_reliable += match.gold_reliable;
                    avgStats.gold_unreliable += match.gold_unreliable;
                    avgStats.kills += match.kills;
                    avgStats.current_killstreak += match.current_killstreak;
                    avgStats.longestkillstreak += match.longestkillstreak;
                    avgStats.assists += match.assists;
                    avgStats.deaths += match.deaths;
                    avgStats.last_hits += match.last_hits;
                    avgStats.denies += match.denies;
                    avgStats.xpm += match.xpm;
                    avgStats.gpm += match.gpm;
                    avgStats.hero_level += match.hero_level;
                    avgStats.respawns += match.respawns;
                    avgStats.totalherodamage += match.totalherodamage;
                    avgStats.totaltowerdamage += match.totaltowerdamage;
                    avgStats.maxhealth += match.maxhealth;
                    avgStats.maxmana += match.maxmana;
                }

                // If every match was filtered out, count stays 0 and the fields still hold their
                // zero starting values. The division is skipped, and an all-zero record is
                // returned with 0.
                if (count > 0)
                {
                    avgStats.FinalizeBaseAverages(count);

                    avgStats.gold = avgStats.gold / count;
                    avgStats.gold_reliable = avgStats.gold_reliable / count;
                    avgStats.gold_unreliable = avgStats.gold_unreliable / count;
                    avgStats.kills = avgStats.kills / count;
                    avgStats.current_killstreak = avgStats.current_killstreak / count;
                    avgStats.longestkillstreak = avgStats.longestkillstreak / count;
                    avgStats.assists = avgStats.assists / count;
                    avgStats.deaths = avgStats.deaths / count;
                    avgStats.last_hits = avgStats.last_hits / count;
                    avgStats.denies = avgStats.denies / count;
                    avgStats.xpm = avgStats.xpm / count;
                    avgStats.gpm = avgStats.gpm / count;
                    avgStats.hero_level = avgStats.hero_level / count;
                    avgStats.respawns = avgStats.respawns / count;
                    avgStats.totalherodamage = avgStats.totalherodamage / count;
                    avgStats.totaltowerdamage = avgStats.totaltowerdamage / count;
                    avgStats.maxhealth = avgStats.maxhealth / count;
                    avgStats.maxmana = avgStats.maxmana / count;
                }

            }
            catch (Exception ex)
            {
                // The gamename prefix comes from the handler, so this log line names whichever
                // game the handler was built for.
                Logger.Log(gamename + " stats Error: " + ex.Message);
                avgStats = null;
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Reads the stored matches with a DaysBack argument of 90. It returns the averaged record
        /// as JSON only when more than MaxMatches matches were averaged. For example, with
        /// MaxMatches 5, five qualifying matches return null and six return JSON.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            Dota2MatchStats Dota2stat = new Dota2MatchStats();
            int matchCount = 0;
            List<Dota2MatchStats> Matches = Dota2stat.ReadAllMatches(gameid,90);
            // GetMatchAverages returns 0 after a failure, so that case also ends in null. The
            // Dota2stat instance used for reading is replaced here by the out record before it is
            // serialized.
            if (GetMatchAverages(Matches, out Dota2stat, out matchCount) > MaxMatches)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(Dota2stat);
            }
            return null;
        }

        /// <summary>
        /// A match counts as bad when it is not a Dota2MatchStats (a failed cast or a null input)
        /// or when all 18 numeric stats checked here are zero. Current health, mana and damage, and
        /// text fields such as hero and team, are not checked, so a record with only those set
        /// still counts as bad. One non-zero stat, such as a single respawn, is enough to keep the
        /// record.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            Dota2MatchStats Dota2Match = match as Dota2MatchStats;
            if (Dota2Match == null)
                return true;
            return (Dota2Match.gold == 0 &&
                    Dota2Match.gold_reliable == 0 &&
                    Dota2Match.gold_unreliable == 0 &&
                    Dota2Match.kills == 0 &&
                    Dota2Match.current_killstreak == 0 &&
                    Dota2Match.longestkillstreak == 0 &&
                    Dota2Match.assists == 0 &&
                    Dota2Match.deaths == 0 &&
                    Dota2Match.last_hits == 0 &&
                    Dota2Match.denies == 0 &&
                    Dota2Match.xpm == 0 &&
                    Dota2Match.gpm == 0 &&
                    Dota2Match.hero_level == 0 &&
                    Dota2Match.respawns == 0 &&
                    Dota2Match.totalherodamage == 0 &&
                    Dota2Match.totaltowerdamage == 0 &&
                    Dota2Match.maxhealth == 0 &&
                    Dota2Match.maxmana == 0);
        }

        /// <summary>
        /// Builds the summary table. Slot 0 holds the column titles, and slots 1 to 16 hold one
        /// stat each as label, last-match value, average, rank and comparison value. GetGameStats
        /// runs first, so building the table also processes pending event records and may write
        /// matches to storage and send them to the cloud. When there are no matches, only slots 0
        /// and 1 are set, and slot 1 holds a single "No Matches Found" row padded to five cells.
        /// </summary>
        public override List<String>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            // Twenty-five slots are allocated, but at most 17 are filled here. The remaining slots
            // stay null, and consumers must skip them.
            rowstringlist = new List<String>[25];
            List<Dota2MatchStats> Dota2Matches = new List<Dota2MatchStats>();
            // The out value replaces the empty list. GetGameStats sets it to null when it fails,
            // and the null checks below cover that case.
            GetGameStats(out Dota2Matches);
            rowstringlist[0] = SetTitles();
            // When the last entry is still marked active but IsGameActive reports the game is not
            // running, that entry is dropped from this table only. The list then ends with the
            // most recent finished match, which becomes lastGame.
            if (Dota2Matches != null && !IsGameActive(gamename, appinfoextendedlist) && Dota2Matches.Count > 0 && Dota2Matches[Dota2Matches.Count - 1].bMatchActive)
            {
                Dota2Matches.RemoveAt(Dota2Matches.Count - 1);
            }

            if (Dota2Matches == null || Dota2Matches.Count == 0)
            {
                rowstringlist[1] = new List<String>();
                rowstringlist[1].Add(" "); // place holder for comparison stat video
                rowstringlist[1].Add(" "); // place holder for name
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" "); // place holder for sorting
                rowstringlist[1].Add(" "); // place holder for sorting
                return rowstringlist;
            }
            int matchcount = 0;
            Dota2MatchStats avgStats = new Dota2MatchStats();
            // lastGame is taken before any sorting, so it is the final entry as GetGameStats
            // returned it; GetGameStats appends a still-open match at the end. The reference stays
            // valid while the list is reordered below.
            Dota2MatchStats lastGame = Dota2Matches[Dota2Matches.Count - 1];
            // The last entry's active flag and id are passed on before the table is built. The
            // bMatchActive logged here and tested further down is the handler's own field, not
            // lastGame's.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);
            Logger.Log("Dota2 is match active = " + bMatchActive.ToString());
            // Averages cover only finished matches within 90 days, while the ranks below count
            // every entry in the list. With 10 entries of which one is active, the averages cover
            // at most 9 matches but the ranks read "of 10".
            GetMatchAverages(Dota2Matches, out avgStats, out matchcount);

            // After an exception GetMatchAverages leaves avgStats null. An empty record is put in
            // its place so the rows show zero averages instead of throwing.
            if (avgStats == null)
                avgStats = new Dota2MatchStats();

            // Each rank sorts the list by one stat, best first, and takes the first index holding
            // lastGame's value, plus one. Ties share the best position: with gold values 900, 700,
            // 700, 500 and lastGame at 700, the rank is 2. List.Sort is not stable, but the order
            // among equal values does not change the first index of that value.
            Dota2Matches.Sort((x, y) => y.gold.CompareTo(x.gold));
            int gold_Rank = Dota2Matches.FindIndex(a => a.gold == lastGame.gold) + 1;

            Dota2Matches.Sort((x, y) => y.gold_reliable.CompareTo(x.gold_reliable));
            int goldreliable_Rank = Dota2Matches.FindIndex(a => a.gold_reliable == lastGame.gold_reliable) + 1;

            Dota2Matches.Sort((x, y) => y.gold_unreliable.CompareTo(x.gold_unreliable));
            int goldunreliable_Rank = Dota2Matches.FindIndex(a => a.gold_unreliable == lastGame.gold_unreliable) + 1;

            Dota2Matches.Sort((x, y) => y.kills.CompareTo(x.kills));
            int kills_Rank = Dota2Matches.FindIndex(a => a.kills == lastGame.kills) + 1;

            Dota2Matches.Sort((x, y) => y.longestkillstreak.CompareTo(x.longestkillstreak));
            int longestkillstreak_Rank = Dota2Matches.FindIndex(a => a.longestkillstreak == lastGame.longestkillstreak) + 1;

            Dota2Matches.Sort((x, y) => y.denies.CompareTo(x.denies));
            int denies_Rank = Dota2Matches.FindIndex(a => a.denies == lastGame.denies) + 1;

            // Deaths sort ascending, so rank 1 means the fewest deaths. With deaths 2, 4, 4, 9 and
            // lastGame at 9, the rank is 4.
            Dota2Matches.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            int deaths_Rank = Dota2Matches.FindIndex(a => a.deaths == lastGame.deaths) + 1;

            Dota2Matches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assists_Rank = Dota2Matches.FindIndex(a => a.assists == lastGame.assists) + 1;

            Dota2Matches.Sort((x, y) => y.xpm.CompareTo(x.xpm));
            int xpm_Rank = Dota2Matches.FindIndex(a => a.xpm == lastGame.xpm) + 1;

            Dota2Matches.Sort((x, y) => y.gpm.CompareTo(x.gpm));
            int gpm_Rank = Dota2Matches.FindIndex(a => a.gpm == lastGame.gpm) + 1;

            Dota2Matches.Sort((x, y) => y.hero_level.CompareTo(x.hero_level));
            int hero_level_Rank = Dota2Matches.FindIndex(a => a.hero_level == lastGame.hero_level) + 1;

            // Respawns also rank lowest first, the same way as deaths.
            Dota2Matches.Sort((x, y) => x.respawns.CompareTo(y.respawns));
            int respawns_Rank = Dota2Matches.FindIndex(a => a.respawns == lastGame.respawns) + 1;

            Dota2Matches.Sort((x, y) => y.last_hits.CompareTo(x.last_hits));
            int last_hits_Rank = Dota2Matches.FindIndex(a => a.last_hits == lastGame.last_hits) + 1;

            Dota2Matches.Sort((x, y) => y.totalherodamage.CompareTo(x.totalherodamage));
            int totalherodamage_Rank = Dota2Matches.FindIndex(a => a.totalherodamage == lastGame.totalherodamage) + 1;

            Dota2Matches.Sort((x, y) => y.totaltowerdamage.CompareTo(x.totaltowerdamage));
            int totaltowerdamage_Rank = Dota2Matches.FindIndex(a => a.totaltowerdamage == lastGame.totaltowerdamage) + 1;

            Dota2Matches.Sort((x, y) => y.maxhealth.CompareTo(x.maxhealth));
            int maxhealth_Rank = Dota2Matches.FindIndex(a => a.maxhealth == lastGame.maxhealth) + 1;

            // When the handler's flag says a match is running, the second title cell is renamed so
            // the last-match column reads as the current match. This indexes the list returned by
            // SetTitles, which must therefore have at least two entries.
            if (bMatchActive)
                rowstringlist[0][1] = "Current Match";

            // Rows 1 to 16 follow a fixed display order that differs from the order in which the
            // ranks were computed. Every row has five cells, so columns stay aligned. The fifth
            // cell holds the comparison record's value, or two spaces when there is none.
            for (int ct = 1; ct < 17; ct++)
            {
                rowstringlist[ct] = new List<String>();
                switch (ct)
                {
                    case 1:
                        rowstringlist[ct].Add("Kills");
                        rowstringlist[ct].Add(lastGame.kills.ToString());
                        rowstringlist[ct].Add(avgStats.kills.ToString());
                        rowstringlist[ct].Add(kills_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.kills.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 2:
                        rowstringlist[ct].Add("Deaths");
                        rowstringlist[ct].Add(lastGame.deaths.ToString());
                        rowstringlist[ct].Add(avgStats.deaths.ToString());
                        rowstringlist[ct].Add(deaths_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.deaths.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 3:
                        rowstringlist[ct].Add("Assists");
                        rowstringlist[ct].Add(lastGame.assists.ToString());
                        rowstringlist[ct].Add(avgStats.assists.ToString());
                        rowstringlist[ct].Add(assists_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.assists.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 4:
                        rowstringlist[ct].Add("Tower Damage");
                        rowstringlist[ct].Add(lastGame.totaltowerdamage.ToString());
                        rowstringlist[ct].Add(avgStats.totaltowerdamage.ToString());
                        rowstringlist[ct].Add(totaltowerdamage_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.totaltowerdamage.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 5:
                        rowstringlist[ct].Add("Hero Damage");
                        rowstringlist[ct].Add(lastGame.totalherodamage.ToString());
                        rowstringlist[ct].Add(avgStats.totalherodamage.ToString());
                        rowstringlist[ct].Add(totalherodamage_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.totalherodamage.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 6:
                        rowstringlist[ct].Add("Gold");
                        rowstringlist[ct].Add(lastGame.gold.ToString());
                        rowstringlist[ct].Add(avgStats.gold.ToString());
                        rowstringlist[ct].Add(gold_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.gold.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 7:
                        rowstringlist[ct].Add("Gold Reliable");
                        rowstringlist[ct].Add(lastGame.gold_reliable.ToString());
                        rowstringlist[ct].Add(avgStats.gold_reliable.ToString());
                        rowstringlist[ct].Add(goldreliable_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.gold_reliable.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 8:
                        rowstringlist[ct].Add("Gold Unreliable");
                        rowstringlist[ct].Add(lastGame.gold_unreliable.ToString());
                        rowstringlist[ct].Add(avgStats.gold_unreliable.ToString());
                        rowstringlist[ct].Add(goldunreliable_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.gold_unreliable.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 9:
                        rowstringlist[ct].Add("Longest Kill Streak");
                        rowstringlist[ct].Add(lastGame.longestkillstreak.ToString());
                        rowstringlist[ct].Add(avgStats.longestkillstreak.ToString());
                        rowstringlist[ct].Add(longestkillstreak_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.longestkillstreak.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 10:
                        rowstringlist[ct].Add("Denies");
                        rowstringlist[ct].Add(lastGame.denies.ToString());
                        rowstringlist[ct].Add(avgStats.denies.ToString());
                        rowstringlist[ct].Add(denies_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.denies.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    // This row shows last_hits under its own label and puts a single space in the
                    // rank cell instead of a rank.
                    case 11:
                        rowstringlist[ct].Add("Final Blows");
                        rowstringlist[ct].Add(lastGame.last_hits.ToString());
                        rowstringlist[ct].Add(avgStats.last_hits.ToString());
                        rowstringlist[ct].Add(" ");
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.last_hits.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 12:
                        rowstringlist[ct].Add("XPM");
                        rowstringlist[ct].Add(lastGame.xpm.ToString());
                        rowstringlist[ct].Add(avgStats.xpm.ToString());
                        rowstringlist[ct].Add(xpm_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.xpm.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 13:
                        rowstringlist[ct].Add("GPM");
                        rowstringlist[ct].Add(lastGame.gpm.ToString());
                        rowstringlist[ct].Add(avgStats.gpm.ToString());
                        rowstringlist[ct].Add(gpm_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.gpm.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 14:
                        rowstringlist[ct].Add("Hero Level");
                        rowstringlist[ct].Add(lastGame.hero_level.ToString());
                        rowstringlist[ct].Add(avgStats.hero_level.ToString());
                        rowstringlist[ct].Add(hero_level_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.hero_level.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 15:
                        rowstringlist[ct].Add("Respawns");
                        rowstringlist[ct].Add(lastGame.respawns.ToString());
                        rowstringlist[ct].Add(avgStats.respawns.ToString());
                        rowstringlist[ct].Add(respawns_Rank.ToString() + " of " + Dota2Matches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[ct].Add(CompMatchStats.respawns.ToString());
                        else
                            rowstringlist[ct].Add("  ");
                        break;
                    case 16:
                        // The record constructor never sets hero, so it stays null until a hero
                        // event arrives. The empty string is written back into the lastGame object
                        // itself, not into a copy.
                        if (lastGame.hero == null)
                            lastGame.hero = "";
                        // The hero row has no average, rank or comparison value. Its last three
                        // cells are blanks, which keeps the row at five cells.
                        rowstringlist[ct].Add("Hero");
                        rowstringlist[ct].Add(lastGame.hero);
                        rowstringlist[ct].Add(" ");
                        rowstringlist[ct].Add(" ");
                        rowstringlist[ct].Add("  ");
                        break;
                }
            }
            return rowstringlist;
        }

        /// <summary>
        /// Builds the full history table. Row 0 holds the time stamps, row 1 is an empty list, and
        /// rows 2 to 17 each hold a label followed by one value per match. Like GetMatchData, it
        /// calls GetGameStats first, so event records are processed as a side effect. Unlike
        /// GetMatchData, it keeps active entries, computes no averages or ranks, and with no
        /// matches sets only slot 1, leaving slot 0 null.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            rowstringlist = new List<String>[25];
            List<Dota2MatchStats> Dota2Matches = new List<Dota2MatchStats>();
            GetGameStats(out Dota2Matches);
            if (Dota2Matches == null || Dota2Matches.Count == 0)
            {
                rowstringlist[1] = new List<String>();
                rowstringlist[1].Add(" "); // place holder for comparison stat video
                rowstringlist[1].Add(" "); // place holder for name
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" "); // place holder for sorting
                rowstringlist[1].Add(" "); // place holder for sorting
                return rowstringlist;
            }
            // Every row walks this same newest-first list, so column 1 of each row is the most
            // recent match and column j is the j-th newest, keeping the rows aligned.
            Dota2Matches = Dota2Matches.OrderByDescending(a => a.TimeStamp).ToList(); // sort by TimeStamp so we can get the last games stats
            Dota2MatchStats avgStats = new Dota2MatchStats();

            for (int ct = 0; ct < 18; ct++)
            {
                rowstringlist[ct] = new List<String>();
                switch (ct)
                {
                    case 0:
                        // The blank first cell sits above the labels of the other rows, so each
                        // time stamp lines up with that match's values. Each stamp uses the
                        // matchDateTime format string.
                        rowstringlist[ct].Add(" "); // place holder for comparison stat video
                        // Each loop uses a 1-based j and reads index j - 1, so every row gets
                        // exactly Count values after its first cell.
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[ct].Add("Kills");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].kills.ToString());
                        }
                        break;
                    case 3:
                        rowstringlist[ct].Add("Deaths");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].deaths.ToString());
                        }
                        break;
                    case 4:
                        rowstringlist[ct].Add("Assists");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].assists.ToString());
                        }
                        break;
                    case 5:
                        rowstringlist[ct].Add("Tower Damage");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].totaltowerdamage.ToString());
                        }
                        break;
                    case 6:
                        rowstringlist[ct].Add("Hero Damage");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].totalherodamage.ToString());
                        }
                        break;
                    case 7:
                        rowstringlist[ct].Add("Gold");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].gold.ToString());
                        }
                        break;
                    case 8:
                        rowstringlist[ct].Add("Gold Reliable");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].gold_reliable.ToString());
                        }
                        break;
                    case 9:
                        rowstringlist[ct].Add("Gold Unreliable");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].gold_unreliable.ToString());
                        }
                        break;
                    case 10:
                        rowstringlist[ct].Add("Longest Kill Streak");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].longestkillstreak.ToString());
                        }
                        break;
                    case 11:
                        rowstringlist[ct].Add("Denies");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].denies.ToString());
                        }
                        break;
                    case 12:
                        rowstringlist[ct].Add("Last Hits");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].last_hits.ToString());
                        }
                        break;
                    case 13:
                        rowstringlist[ct].Add("XPM");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].xpm.ToString());
                        }
                        break;
                    case 14:
                        rowstringlist[ct].Add("GPM");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].gpm.ToString());
                        }
                        break;
                    case 15:
                        rowstringlist[ct].Add("Hero Level");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].hero_level.ToString());
                        }
                        break;
                    case 16:
                        rowstringlist[ct].Add("Respawns");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            rowstringlist[ct].Add(Dota2Matches[j - 1].respawns.ToString());
                        }
                        break;
                    case 17:
                        rowstringlist[ct].Add("Hero");
                        for (int j = 1; j <= Dota2Matches.Count; j++)
                        {
                            // A missing hero becomes an empty cell instead of a null entry,
                            // keeping this row the same length as the others.
                            rowstringlist[ct].Add(Dota2Matches[j - 1].hero ?? "");
                        }
                        break;
                }
            }
            return rowstringlist;
        }

        /// <summary>
        /// Returns false when IMatchStats reports no new game data for this id, or when no handler
        /// of this type is registered under gamename. Otherwise it processes the data through the
        /// registered handler and returns true.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {

            if (IMatchStats.NewGameData(gameid))
            {
                List<Dota2MatchStats> matches = null;
                // The registered handler is used instead of this instance. A registered handler of
                // another type casts to null and ends the call with false.
                Dota2Stats handler = GetGameStatsHandler(gamename) as Dota2Stats;
                if (handler == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }
                // GetGameStats does the sending itself as it closes matches, so the out list is
                // not used here. True is returned even when GetGameStats fails and returns -1.
                handler.GetGameStats(out matches);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Merges stored matches with new event records and returns how many matches the merged
        /// list holds, counting a still-open one, or -1 on failure. A match restored as open keeps
        /// collecting stats from the events. Start events open a record, end events or a new id
        /// close it, and each closed record is added, shown in the UI and sent to the cloud. When
        /// any event record was read, the merged list is cleaned with RemoveBadMatches and written
        /// back for this game id.
        /// </summary>
        public int GetGameStats(out List<Dota2MatchStats> Dota2Matches)
        {
            int recordcount = 0;
            try
            {
                Dota2MatchStats Dota2Stat = new Dota2MatchStats();
                // Stored matches are read with a DaysBack of 90. The raw event records are then
                // read for the same id and handled strictly in the order they are returned.
                Dota2Matches = Dota2Stat.ReadAllMatches(gameid,90);
                List<GameData> gameData = ReadGameData(gameid);

                if (Dota2Matches != null)
                {
                    recordcount = Dota2Matches.Count;
                }
                else
                {
                    Dota2Matches = new List<Dota2MatchStats>();
                }

                bool bInMatch = false;
                int matchCount = 0;
                // Only the last stored entry decides whether a match is still open. matchCount
                // starts at the number of stored entries and drops by one for that open match. It
                // is counted again when the match closes or when it is still open at the end.
                if (Dota2Matches.Count > 0)
                {
                    bInMatch = Dota2Matches[Dota2Matches.Count - 1].bMatchActive;
                    matchCount = Dota2Matches.Count;
                }
                Dota2MatchStats? Matchstat = null;
                string matchid = "";
                if (bInMatch)
                {
                    matchCount--;
                    Matchstat = Dota2Matches[Dota2Matches.Count - 1];
                    matchid = Matchstat.matchid;
                    // Every entry flagged active is removed, not only the last. The last one lives
                    // on in Matchstat and is added back when it closes or at the end if still
                    // open, so it is not duplicated in the written list.
                    Dota2Matches.RemoveAll(a => a.bMatchActive); // remove any active matches from the list
                }
                recordcount = 0;

                // From here recordcount counts event records, with extra increments for match
                // starts and ends. Only whether it ends above zero matters, because that decides
                // whether the list is written.
                recordcount = 0;
                foreach (GameData gamedata in gameData)
                {
                    recordcount++;
                    // Each record's JSONString is an object with feature, key and value fields.
                    // Parsing happens outside the per-branch try blocks, so a record that cannot
                    // be parsed throws to the outer handler, which returns -1 and writes nothing.
                    var json = JObject.Parse(gamedata.JSONString);
                    var feature = json.Value<string>("feature");
                    var key = json.Value<string>("key");
                    // A pseudo_match_id event marks a match start and carries its id in value.
                    if (feature == "match_info" && key == "pseudo_match_id")
                    {
                        var matchIdVal = json.Value<string>("value");
                        if (!String.IsNullOrEmpty(matchIdVal))
                        {
                            // The old record takes this event's time stamp as its end, so its
                            // TimeStamp is when the next match began. bwin keeps whatever value it
                            // had, since no winner arrived. The old record is counted in
                            // matchCount just like a match closed by an end event.
                            if (matchid != matchIdVal && bInMatch)
                            {
                                // We have a new match but  old one has not been closed. 
                                // Close the old one and start a new one
                                bInMatch = false;
                                Logger.Log("Dota2 ending game because new matcvh found.");
                                Matchstat.TimeStamp = gamedata.TimeStamp;
                                Matchstat.bMatchActive = false;
                                UIClient.UpdateSysMetrics(gamename, Matchstat); // make sure we update the UI metrics
                                Dota2Matches.Add(Matchstat);
                                Matchstat.SendDota2MatchToCloud(gameid);
                                Matchstat = null;
                                matchCount++;
                            }

                            // If the id equals the open match's id, the existing record stays in
                            // place. Events for a match already being tracked, including one
                            // restored from storage, keep updating that same record.
                            Logger.Log($"New " + gamename + " Match Found: " + matchIdVal);
                            recordcount++;
                            bInMatch = true;
                            matchid = matchIdVal;
                            // A start event for a new id begins a fresh record. Values gathered
                            // before it for an earlier match do not carry over.
                            if (Matchstat == null || Matchstat.matchid != matchid)
                                Matchstat = new Dota2MatchStats();
                            Matchstat.matchid = matchid;
                            Matchstat.bMatchActive = true;
                        }
                        else
                        {
                            // An empty or missing id drops any open record without closing, saving
                            // or sending it. Stat events are then ignored until another start
                            // event arrives.
                            Logger.Log("Dota2 match_info pseudo_match_id is null");
                            Matchstat = null;
                            bInMatch = false;
                        }
                    }
                    // sometimes we dont get pseudo_match_id, so we need to check for the match start
                    else if (feature == "game_state_changed" && key == "game_state")
                    {
                        // A "playing" state opens a match only when none is open, so repeated
                        // "playing" events during a match do not reset it. The id is the current
                        // local time as text, not the event's own time stamp.
                        var val = json.Value<string>("value");
                        if (val == "playing" && (!bInMatch || Matchstat == null))
                        {
                            Logger.Log("New Dota2 Match Found: ");
                            recordcount++;
                            bInMatch = true;
                            DateTime now = DateTime.Now;
                            matchid = now.ToString();
                            Matchstat = new Dota2MatchStats();
                            Matchstat.matchid = matchid;
                            Matchstat.bMatchActive = true;

                        }
                    }
                    else if (bInMatch)
                    {
                        // Events reach these branches only while a match is open. "me" events set
                        // identity fields, a "match_ended" key closes the match, events whose
                        // feature equals their key carry stat objects, and "damage" events carry a
                        // nested JSON string.
                        if (feature == "me")
                        {
                            try
                            {
                                if (Matchstat != null)
                                {
                                    // The value is read as a string and used for steam_id, hero
                                    // and team. Other "me" keys are ignored.
                                    var strValue = json.Value<string>("value");

                                    switch (key)
                                    {
                                        case "steam_id":
                                            Matchstat.steamid = strValue;
                                            break;
                                        case "hero":
                                            Matchstat.hero = strValue;
                                            break;
                                        case "team":
                                            Matchstat.team = strValue;
                                            break;


                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Dota2 soecific stats Error: " + ex.Message);
                            }
                        }
                        else if (key == "match_ended") // some times the game does not set feature == "match_info" correctly
                        {
                            // The key alone triggers the end, whatever the feature, and only while
                            // a record exists. The winner is compared exactly with the team string
                            // from the "me" event. A match whose team was never received stays a
                            // loss, because null never equals a string, not even the empty one.
                            if (Matchstat != null)
                            {
                                recordcount++;
                                if (json["value"] is JObject data && data["winner"] != null)
                                {
                                    string win = data.Value<string>("winner");
                                    if (win == null) 
                                        win = "";
                                    if (data != null && Matchstat.team == win)
                                    {
                                        Matchstat.bwin = true;
                                    }
                                }
                                // The end event's time stamp becomes the match's TimeStamp, which
                                // the 90-day filter and the newest-first ordering use later. After
                                // being added and sent, the match-end notification goes out, and
                                // Matchstat is cleared so later stat events are ignored.
                                bInMatch = false;
                                Logger.Log("Dota2 game end found, sent to cloud");
                                Matchstat.TimeStamp = gamedata.TimeStamp;
                                Matchstat.bMatchActive = false;
                                UIClient.UpdateSysMetrics(gamename, Matchstat); // make sure we update the UI metrics
                                Dota2Matches.Add(Matchstat);
                                Matchstat.SendDota2MatchToCloud(gameid);
                                UIClient.SendMatchEndNotification(gamename, gameid);
                                Matchstat = null;
                                matchCount++;
                            }
                        }
                        else if (feature == key)
                        {

                            try
                            {
                                // A null value skips straight to the next event record. A value
                                // that is not a JSON object is ignored without logging.
                                if (json["value"] == null)
                                    continue;
                                else if (json["value"] is JObject data)
                                {
                                    if (data != null && Matchstat != null)
                                    {
                                        // Most stats overwrite the record with the totals carried
                                        // by the event, so only the latest event for each stat
                                        // matters. respawns instead counts hero_respawned events,
                                        // and longestkillstreak keeps the highest kill_streak
                                        // seen. For example, kill_streak events of 3, 5 and 0
                                        // leave current_killstreak at 0 and longestkillstreak at
                                        // 5.
                                        switch (key)
                                        {
                                            case "gold":
                                                // Each field is set only when its own key is
                                                // present, so an event carrying only gold_reliable
                                                // leaves gold and gold_unreliable as they were.
                                                if (data["gold"] != null)
                                                {
                                                    Matchstat.gold = data.Value<int>("gold");
                                                }
                                                if (data["gold_reliable"] != null)
                                                {
                                                    Matchstat.gold_reliable = data.Value<int>("gold_reliable");
                                                }
                                                if (data["gold_unreliable"] != null)
                                                {
                                                    Matchstat.gold_unreliable = data.Value<int>("gold_unreliable");
                                                }
                                                break;
                                            case "kill":
                                                if (data["kills"] != null)
                                                {
                                                    Matchstat.kills = data.Value<int>("kills");
                                                }
                                                if (data["kill_streak"] != null)
                                                {
                                                    Matchstat.current_killstreak = data.Value<int>("kill_streak");
                                                    if (Matchstat.current_killstreak > Matchstat.longestkillstreak)
                                                    {
                                                        Matchstat.longestkillstreak = Matchstat.current_killstreak;
                                                    }
                                                }
                                                break;
                                            case "assist":
                                                if (data["assists"] != null)
                                                {
                                                    Matchstat.assists = data.Value<int>("assists");
                                                }
                                                break;
                                            case "death":
                                                if (data["deaths"] != null)
                                                {
                                                    Matchstat.deaths = data.Value<int>("deaths");
                                                }
                                                break;
                                            case "cs":
                                                if (data["last_hits"] != null)
                                                {
                                                    Matchstat.last_hits = data.Value<int>("last_hits");
                                                }
                                                if (data["denies"] != null)
                                                {
                                                    Matchstat.denies = data.Value<int>("denies");
                                                }
                                                break;
                                            case "xpm":
                                                if (data["xpm"] != null)
                                                {
                                                    Matchstat.xpm = data.Value<int>("xpm");
                                                }
                                                break;
                                            case "gpm":
                                                if (data["gpm"] != null)
                                                {
                                                    Matchstat.gpm = data.Value<int>("gpm");
                                                }
                                                break;
                                            case "hero_leveled_up":
                                                if (data["hero_level"] != null)
                                                {
                                                    Matchstat.hero_level = data.Value<int>("hero_level");
                                                }
                                                break;
                                            case "hero_respawned":
                                                // Each hero_respawned event adds one, and the
                                                // contents of its data object are not read.
                                                Matchstat.respawns++;
                                                break;
                                            case "hero_ability_skilled":
                                                if (data["name"] != null)
                                                {
                                                    Matchstat.name = data.Value<string>("name");
                                                }
                                                break;
                                            case "hero_health_mana_info":
                                                if (data["health"] != null)
                                                {
                                                    Matchstat.currenthealth = data.Value<int>("health");
                                                }
                                                if (data["max_health"] != null)
                                                {
                                                    Matchstat.maxhealth = data.Value<int>("max_health");
                                                }
                                                if (data["mana"] != null)
                                                {
                                                    Matchstat.currentmana = data.Value<int>("mana");
                                                }
                                                if (data["max_mana"] != null)
                                                {
                                                    Matchstat.maxmana = data.Value<int>("max_mana");
                                                }
                                                break;

                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Dota2 container = key soecific stats Error: " + ex.Message);
                            }
                        }
                        else if (feature == "damage")
                        {
                            try
                            {
                                // Unlike the stat events, a damage value is a JSON string that is
                                // parsed a second time. Any failure while reading or parsing it is
                                // caught and logged for this record only, and processing continues
                                // with the next record.
                                string jsonbody = json.Value<string>("value");
                                if (Matchstat != null && jsonbody != null)
                                {
                                    var values = JObject.Parse(jsonbody);

                                    switch (key)
                                    {
                                        case "damage_dealt_hero":
                                            {
                                                if (values["total_damage"] != null)
                                                {
                                                    // Tower and hero damage take the event's running
                                                    // totals, so the last damage event of each kind sets
                                                    // the stored value.
                                                    Matchstat.totalherodamage = values.Value<int>("total_damage");
                                                }
                                                if (values["current_damage"] != null)
                                                {
                                                    Matchstat.currentherodamage = values.Value<int>("current_damage");
                                                }

                                                break;
                                            }
                                        case "damage_dealt_tower":
                                            {
                                                if (values["total_damage"] != null)
                                                {
                                                    Matchstat.totaltowerdamage = values.Value<int>("total_damage");
                                                }
                                                if (values["current_damage"] != null)
                                                {
                                                    Matchstat.currenttowerdamage = values.Value<int>("current_damage");
                                                }

                                                break;
                                            }

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Dota2 container = key soecific stats Error: " + ex.Message);
                            }
                        }
                    }
                }

                // A match still open after all records is appended as active, so it is written to
                // storage and restored as the open match on the next call. Its TimeStamp is set
                // only while it still has the default value. It therefore keeps the time of the
                // first call that saw it open until an end event replaces it.
                if (bInMatch && Matchstat != null)
                {
                    Logger.Log("Dota2 in game update. ");
                    Matchstat.bMatchActive = true;
                    if (Matchstat.TimeStamp == DateTime.MinValue)
                        Matchstat.TimeStamp = DateTime.Now; // set the time stamp to now if it is not set
                    UIClient.UpdateSysMetrics(gamename, Matchstat);
                    Dota2Matches.Add(Matchstat); //if we are in a match, we need to make sure it is added to the list of Dota2 matches
                    matchCount++;
                    Matchstat = null; // clear the Dota2MatchStats for the next game
                }
                // Writing happens only when at least one event record was read, so a call with no
                // new events changes nothing in storage. RemoveBadMatches runs on the final list,
                // after any open match has been appended.
                if (recordcount > 0)
                {
                    Logger.Log($"Dota2 stats: {Dota2Matches.Count} records written");
                    RemoveBadMatches(Dota2Matches);
                    Dota2Stat.WriteAllMatches(Dota2Matches, gameid);
                }
                // For example, five stored entries with the last one open start matchCount at 4,
                // and an end event for that match raises it to 5. With no match open at the end, 5
                // is returned.
                return matchCount;
            }
            catch (Exception ex)
            {
                // On failure the out list is nulled and -1 returned. Matches already sent to the
                // cloud during this call are not written to storage.
                Logger.Log("Dota2 stats Error: " + ex.Message);
                Dota2Matches = null;
                return -1;
            }
        }

        /// <summary>
        /// Fills storage for this game with matchesPerGame generated finished matches, time stamps
        /// spread by RandomRecentTime over daysBack. The list is written with WriteAllMatches like
        /// real matches.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches for gameid {gameid}");
            List<Dota2MatchStats> matches = new List<Dota2MatchStats>();

            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random.Next excludes its upper bound, so kills fall between 0 and 29 and
                // hero_level between 1 and 29. Gold is at least 2000, so IsBadMatch never rejects
                // a generated match. Values are drawn separately, so gold need not match its
                // reliable and unreliable parts. The matchid uses the generation time to the
                // second plus a random number, not the match's own TimeStamp.
                Dota2MatchStats d2stats = new Dota2MatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"D2_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    team = "Radiant",
                    hero = "TestHero",
                    gold = _rng.Next(2000, 25000),
                    gold_reliable = _rng.Next(500, 10000),
                    gold_unreliable = _rng.Next(500, 10000),
                    kills = _rng.Next(0, 30),
                    current_killstreak = _rng.Next(0, 10),
                    longestkillstreak = _rng.Next(0, 10),
                    assists = _rng.Next(0, 25),
                    deaths = _rng.Next(0, 20),
                    last_hits = _rng.Next(0, 400),
                    denies = _rng.Next(0, 50),
                    xpm = _rng.Next(200, 900),
                    gpm = _rng.Next(200, 900),
                    hero_level = _rng.Next(1, 30),
                    respawns = _rng.Next(0, 10),
                    totalherodamage = _rng.Next(5000, 80000),
                    currentherodamage = _rng.Next(1000, 20000),
                    totaltowerdamage = _rng.Next(0, 30000),
                    currenttowerdamage = _rng.Next(0, 10000),
                    maxhealth = _rng.Next(1000, 4000),
                    currenthealth = _rng.Next(0, 3000),
                    maxmana = _rng.Next(500, 2500),
                    currentmana = _rng.Next(0, 2500)
                };
                // PopulateTelemetry runs on each generated record before it joins the list.
                PopulateTelemetry(d2stats);
                matches.Add(d2stats);
            }

            // Sorted oldest first before writing, the same order GetGameStats produces by
            // appending matches as they close.
            matches = matches.OrderBy(x => x.TimeStamp).ToList();
            new Dota2MatchStats().WriteAllMatches(matches, gameid);
        }

        /// <summary>
        /// Stored per-match record, serialized to and from JSON by Newtonsoft. bMatchActive,
        /// TimeStamp and matchid, used on it throughout, come from IMatchStats.
        /// </summary>
        public class Dota2MatchStats : IMatchStats
        {
            /// <summary>
            /// A public field instead of a property. Newtonsoft serializes public fields by
            /// default, so it is stored with the rest.
            /// </summary>
            public string name;
            /// <summary>
            /// Set only by a match_ended event whose winner equals team, and never cleared
            /// afterwards.
            /// </summary>
            public bool bwin { get; set; } // true if the match was a win
            public string steamid { get; set; }
            public string team { get; set; }
            public string hero { get; set; }
            public int gold { get; set; }
            public int gold_reliable { get; set; }
            public int gold_unreliable { get; set; }
            public int kills { get; set; }
            public int current_killstreak { get; set; }
            public int longestkillstreak { get; set; }
            public int assists { get; set; }
            public int deaths { get; set; }
            public int last_hits { get; set; }
            public int denies { get; set; }
            public int xpm { get; set; }
            public int gpm { get; set; }
            public int hero_level { get; set; }
            public int respawns { get; set; }
            public int totalherodamage { get; set; }
            public int currentherodamage { get; set; }
            public int totaltowerdamage { get; set; }
            public int currenttowerdamage { get; set; }
            public int maxhealth { get; set; }
            public int currenthealth { get; set; }
            public int maxmana { get; set; }
            public int currentmana { get; set; }
            /// <summary>
            /// Numeric stats start at zero and name at empty, while steamid, team and hero stay
            /// null until events set them. The hero row and the win check both allow for those
            /// nulls.
            /// </summary>
            public Dota2MatchStats()
            {
                this.bMatchActive = false; // set to true when a match is active
                bwin = false; // default to false
                name = "";
                gold = 0;
                gold_reliable = 0;
                gold_unreliable = 0;
                kills = 0;
                current_killstreak = 0;
                longestkillstreak = 0;
                assists = 0;
                deaths = 0;
                last_hits = 0;
                denies = 0;
                xpm = 0;
                gpm = 0;
                hero_level = 0;
                respawns = 0;
                totalherodamage = 0;
                currentherodamage = 0;
                totaltowerdamage = 0;
                currenttowerdamage = 0;
                maxhealth = 0;
                currenthealth = 0;
                maxmana = 0;
                currentmana = 0;
            }
            /// <summary>
            /// DaysBack defaults to 90, the same window every caller in this class passes
            /// explicitly. The wrapper fixes the generic type so callers get a typed list.
            /// </summary>
            public List<Dota2MatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<Dota2MatchStats>(gameID, DaysBack);
            }
            /// <summary>
            /// Writes the whole given list for the game id, as GetGameStats and
            /// GenerateRandomMatches do after building their lists.
            /// </summary>
            public bool WriteAllMatches(List<Dota2MatchStats> dota2Matches, string gameID)
            {
                return WriteAllMatches<Dota2MatchStats>(dota2Matches, gameID);
            }
            /// <summary>
            /// Sends this record for the given game id. GetGameStats calls it once for each match
            /// it closes, whether the match ended normally or was replaced by a new id.
            /// </summary>
            public bool SendDota2MatchToCloud(string gameID)
            {
                return SendMatchToCloud<Dota2MatchStats>(gameID);
            }

        }
    }
}
