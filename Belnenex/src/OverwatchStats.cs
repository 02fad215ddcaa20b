/*
 * Turns raw game event records, stored as JSON, into one stat record per match, writes those
 * records back to the match store, and builds the string tables the UI shows. GetGameStats is the
 * core step. It loads the stored matches and the pending events, resumes a match the store still
 * marks active, and walks the events: pseudo_match_id opens or closes a match, the local player's
 * roster entries fill its stats, and match_outcome sets the win and closes it. GetMatchData and
 * GetAllMatches both call GetGameStats before building their rows, so showing a table also
 * processes pending events and writes the store. GetMatchAverages feeds both the latest-match
 * table and GetMatchAvgs, and the CompMatchStats loaded in the constructor fills the comparison
 * column.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnenex
{
    /// <summary>
    /// Stats handler for one game; the base constructor receives the display name and an id, and
    /// the inherited gamename and gameid fields are what every read, write and log line below uses.
    /// </summary>
    internal class OverwatchStats : SpecificGameInfo
    {
        public List<OverwatchMatchStats> matchStats;
        /// <summary>
        /// Comparison stats deserialized once in the constructor; it stays null when no data comes
        /// back or loading fails, and GetMatchData then writes a blank cell in its fifth column
        /// instead.
        /// </summary>
        public OverwatchMatchStats CompMatchStats;

        public OverwatchStats() : base("Overwatch 2", "10844")
        {
            // Failures while fetching or deserializing are only logged, so the handler is still
            // constructed and simply has no comparison stats.
            try
            {
                GameData gd = null;
                gd = GetCompData(gameid);
                if(gd != null)
                {
                   CompMatchStats = JsonConvert.DeserializeObject<OverwatchMatchStats>(gd.JSONString);
                }            

            }
            catch (Exception e) { Logger.Log(gamename + " Error: " + e.Message); }

        }

        /// <summary>
        /// Anything that is not an OverwatchMatchStats counts as bad. A match whose team and every
        /// counted stat are still zero also counts as bad, for example one opened by a
        /// pseudo_match_id event that never received a local roster entry. bwin and the name fields
        /// are not checked.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            OverwatchMatchStats ms = match as OverwatchMatchStats;
            if (ms == null) return true;
            return ms.teamid == 0 && ms.kills == 0 && ms.deaths == 0 &&
                ms.damage == 0 && ms.assists == 0 && ms.healed == 0 && ms.mitigated == 0;
        }
        /// <summary>
        /// The new instance only gives access to the inherited generic reader; the JSON it returns
        /// is passed through unchanged.
        /// </summary>
        public override string GetMatches(int n)
        {
            OverwatchMatchStats ms = new OverwatchMatchStats();
            string json=null;
            json = ms.ReadMatches<OverwatchMatchStats>(gameid, n);

            return json;
        }
        /// <summary>
        /// Returns how many matches were averaged, or -1 after an exception, in which case avgStats
        /// is reset to a zeroed record. Each Overwatch-specific stat is summed and then divided
        /// with Math.Round, which rounds halves to even. For two matches with 3 and 4 kills, 7/2 =
        /// 3.5 gives 4; with 2 and 3 kills, 2.5 gives 2. wins counts only the matches that pass the
        /// filters below.
        /// </summary>
        public int GetMatchAverages(List<OverwatchStats.OverwatchMatchStats> Matches, out OverwatchStats.OverwatchMatchStats avgStats, out int wins)
        {
            int good = 0; wins = 0;
            avgStats = new OverwatchStats.OverwatchMatchStats();
            try
            {
                if (Matches == null || Matches.Count == 0)
                    return 0;
                foreach (OverwatchStats.OverwatchMatchStats ms in Matches)
                {
                    // Skips a match still in progress and anything older than 90 days from now, so
                    // neither affects the averages or the win count.
                    if (ms.bMatchActive) continue;
                    if (ms.TimeStamp < DateTime.Now.AddDays(-90.0)) continue;
                    if (ms.bwin) wins++;
                    good++;
                    // The inherited fields are summed by AccumulateBaseFrom and divided later by
                    // FinalizeBaseAverages. The fields below hold running sums in avgStats until
                    // the division step.
                    avgStats.AccumulateBaseFrom(ms);
                    avgStats.kills += ms.kills;
                    avgStats.deaths += ms.deaths;
                    avgStats.assists += ms.assists;
                    avgStats.damage += ms.damage;
                    avgStats.healed += ms.healed;
                    avgStats.mitigated += ms.mitigated;
                }
                // With no usable matches, avgStats stays all zeros and 0 is returned.
                if (good > 0)
                {
                    avgStats.FinalizeBaseAverages(good);
                    avgStats.kills = (int)Math.Round((double)avgStats.kills / good, 0);
                    avgStats.deaths = (int)Math.Round((double)avgStats.deaths / good, 0);
                    avgStats.assists = (int)Math.Round((double)avgStats.assists / good, 0);
                    avgStats.damage = (int)Math.Round((double)avgStats.damage / good, 0);
                    avgStats.healed = (int)Math.Round((double)avgStats.healed / good, 0);
                    avgStats.mitigated = (int)Math.Round((double)avgStats.mitigated / good, 0);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(gamename + " stats Error: " + ex.Message);
                avgStats = new OverwatchStats.OverwatchMatchStats();
                return -1;
            }
            return good;
        }

        /// <summary>
        /// Returns null unless more than MaxMatches matches were averaged. For example, with
        /// MaxMatches 5, five good matches give null and six give the JSON of the averages; a -1
        /// failure also gives null. Note that the local named OverwatchStats holds a match record,
        /// and the local named OverwatchMatchStats holds the list.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            OverwatchMatchStats OverwatchStats = new OverwatchMatchStats();
            int wins = 0;
            // The explicit 90 here matches the age cut-off inside GetMatchAverages.
            List<OverwatchMatchStats> OverwatchMatchStats = OverwatchStats.ReadAllMatches(gameid, 90);
                 
            if (OverwatchMatchStats == null)
                OverwatchMatchStats = new List<OverwatchMatchStats>();
            // The out parameter replaces the throwaway instance with the averaged record that is
            // serialized below.
            int good = GetMatchAverages(OverwatchMatchStats, out OverwatchStats, out wins);
            if (good <= MaxMatches) return null;
            return  JsonConvert.SerializeObject(OverwatchStats);
        }

        /// <summary>
        /// Builds the summary table. Row 0 holds the titles, and rows 1 to 8 hold one stat each
        /// with these columns: label, latest match value, average, rank as "n of total", and
        /// comparison value. The array has 25 slots, but only rows 0 to 8 are filled and the rest
        /// stay null. GetGameStats runs first, so pending events are processed and the store is
        /// written before anything is shown.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<OverwatchMatchStats> OverwatchMatches = new List<OverwatchMatchStats>();
            rowstringlist = new List<string>[25];
            GetGameStats(out OverwatchMatches);

            rowstringlist[0] = SetTitles();

            // The removal affects only this in-memory list, after GetGameStats has already written
            // the store.
            if ((OverwatchMatches != null) && (!IsGameActive(gamename, appinfoextendedlist))
                && (OverwatchMatches.Count > 0) && OverwatchMatches[OverwatchMatches.Count - 1].bMatchActive)
            {//if the computer goes to sleep when the game is on you'll get a phantom match back
             //this will catch this condition and not generate an error
                Logger.Log("Overwatch match is active but abandoned, removing last record from stats display");
                OverwatchMatches.RemoveAt(OverwatchMatches.Count - 1);
            }

            // This also covers a list emptied by the removal above; row 0 already holds the titles
            // from SetTitles.
            if (OverwatchMatches == null || OverwatchMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }

            int wins;
            OverwatchMatchStats AvgStats = new OverwatchMatchStats();
            // The last entry is taken as the latest game. The reference is kept before the sorts
            // below reorder the list, so the same record is used for every rank.
            OverwatchMatchStats lastGame = OverwatchMatches[OverwatchMatches.Count - 1];
            // bMatchActive, which is logged next and used to retitle column 1, is read after this
            // call.
            UpdateMatchStatus(lastGame.bMatchActive, lastGame.matchid);
            Logger.Log("Overwolf is match active = " + bMatchActive.ToString());
            // The return value is ignored; if averaging fails, AvgStats comes back zeroed and
            // zeros are shown.
            GetMatchAverages(OverwatchMatches, out AvgStats, out wins);
            // Each rank sorts the list in place and takes the first position holding the latest
            // game's value, plus one, so ties share the best rank. With kills sorted as 12, 9, 9,
            // 5 and a latest value of 9, the index is 1 and the rank is 2. Unlike the averages,
            // the ranks also count an active match.
            OverwatchMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            int index_kills = OverwatchMatches.FindIndex(a => a.kills == lastGame.kills) + 1;

            OverwatchMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int index_assists = OverwatchMatches.FindIndex(a => a.assists == lastGame.assists) + 1;

            OverwatchMatches.Sort((x, y) => y.damage.CompareTo(x.damage));
            int index_damage = OverwatchMatches.FindIndex(a => a.damage == lastGame.damage) + 1;

            OverwatchMatches.Sort((x, y) => y.healed.CompareTo(x.healed));
            int index_healed = OverwatchMatches.FindIndex(a => a.healed == lastGame.healed) + 1;

            OverwatchMatches.Sort((x, y) => y.mitigated.CompareTo(x.mitigated));
            int index_mitigated = OverwatchMatches.FindIndex(a => a.mitigated == lastGame.mitigated) + 1;

            // Deaths sort ascending, so fewer deaths give a better rank.
            OverwatchMatches.Sort((x, y) => (x.deaths.CompareTo(y.deaths)));
            int index_deaths = OverwatchMatches.FindIndex(a => a.deaths == lastGame.deaths) + 1;




            //now we need to format them for display in a 2d string array

            if (bMatchActive)
                rowstringlist[0][1] = "Current Match";

            // Each row gets exactly five cells so that all rows line up under the title columns.
            for (int i = 1; i < 9; i++)
            {
                rowstringlist[i] = new List<string>();

                switch (i)
                {
                    case 1:
                        rowstringlist[i].Add("Kills");
                        rowstringlist[i].Add(lastGame.kills.ToString());
                        rowstringlist[i].Add(AvgStats.kills.ToString());
                        rowstringlist[i].Add(index_kills.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.kills.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 2:
                        rowstringlist[i].Add("Deaths");
                        rowstringlist[i].Add(lastGame.deaths.ToString());
                        rowstringlist[i].Add(AvgStats.deaths.ToString());
                        rowstringlist[i].Add(index_deaths.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.deaths.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 3:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(lastGame.assists.ToString());
                        rowstringlist[i].Add(AvgStats.assists.ToString());
                        rowstringlist[i].Add(index_assists.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.assists.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 4:
                        rowstringlist[i].Add("Damage Dealt");
                        rowstringlist[i].Add(lastGame.damage.ToString());
                        rowstringlist[i].Add(AvgStats.damage.ToString());
                        rowstringlist[i].Add(index_damage.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.damage.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 5:
                        rowstringlist[i].Add("Healed");
                        rowstringlist[i].Add(lastGame.healed.ToString());
                        rowstringlist[i].Add(AvgStats.healed.ToString());
                        rowstringlist[i].Add(index_healed.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.healed.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 6:
                        rowstringlist[i].Add("Mitigated");
                        rowstringlist[i].Add(lastGame.mitigated.ToString());
                        rowstringlist[i].Add(AvgStats.mitigated.ToString());
                        rowstringlist[i].Add(index_mitigated.ToString() + " of " + OverwatchMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.mitigated.ToString());
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 7:
                        rowstringlist[i].Add("Win");
                        rowstringlist[i].Add(lastGame.bwin ? "1" : "0");
                        // wins comes from the filtered matches, while the divisor is the full list
                        // count. For example, 3 wins over 8 listed matches gives 0.375, which "P1"
                        // shows as a percentage with one decimal.
                        double wp = (double)wins / OverwatchMatches.Count;
                        rowstringlist[i].Add((wp).ToString("P1"));
                        rowstringlist[i].Add($"{wins} / {OverwatchMatches.Count}");
                        rowstringlist[i].Add("  ");
                        break;
                    case 8:
                        rowstringlist[i].Add("Hero Name");
                        // heroname is whatever the last local roster entry set, or "" when none
                        // did.
                        rowstringlist[i].Add(lastGame.heroname);
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add(" ");
                        rowstringlist[i].Add("  ");
                        break;
                }
            }


            return rowstringlist;
        }

        /// <summary>
        /// Builds the history grid with one column per match, newest first, and one row per stat.
        /// Every row starts with a label cell, so column j holds match j-1. Row 0 holds the
        /// timestamps formatted with matchDateTime. Row 1 gets an empty list, because no case
        /// matches it, and acts as a spacer. Like GetMatchData, it runs GetGameStats first.
        /// </summary>
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            List<OverwatchMatchStats> OverwatchMatches = new List<OverwatchMatchStats>();
            rowstringlist = new List<string>[25];
            GetGameStats(out OverwatchMatches);
            if (OverwatchMatches == null || OverwatchMatches.Count == 0)
            {
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                return rowstringlist;
            }
            // An active match appears here as well; GetGameStats gives it the current time when it
            // had none, so it usually sorts first.
            OverwatchMatches = OverwatchMatches.OrderByDescending(a => a.TimeStamp).ToList();
            for (int i = 0; i < 10; i++)
            {
                rowstringlist[i] = new List<string>();


                switch (i)
                {

                    case 0:
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;
                    case 2:
                        rowstringlist[i].Add("Kills");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].kills.ToString());
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].deaths.ToString());
                        }
                        break;

                    case 4:
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].assists.ToString());
                        }
                        break;

                    case 5:
                        rowstringlist[i].Add("Damage Dealt");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].damage.ToString());
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Healed");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].healed.ToString());
                        }
                        break;
                    case 7:
                        rowstringlist[i].Add("Mitigated");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].mitigated.ToString());
                        }
                        break;
                    case 8:
                        rowstringlist[i].Add("Win");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].bwin ? "W" : "L");
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Hero Name");
                        for (int j = 1; j <= OverwatchMatches.Count; j++)
                        {
                            rowstringlist[i].Add(OverwatchMatches[j - 1].heroname);
                        }
                        break;


                }
            }
            return rowstringlist;
        }



        /// <summary>
        /// Runs only when new game data exists for this game. It then processes events on the
        /// registered handler, and each match closed during that pass is sent to the cloud. Returns
        /// true once GetGameStats has run, whatever that method returned.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            if (IMatchStats.NewGameData(gameid))
            {
                List<OverwatchMatchStats> OverwatchMatches = null;
                // The handler is looked up by game name, so the events are processed on that
                // instance rather than on this one.
                OverwatchStats lstats = GetGameStatsHandler(gamename) as OverwatchStats;
                if (lstats == null)
                {
                    Logger.Log($"SendNewStatsToCloud: Error getting {gamename} stats handler");
                    return false;
                }
                lstats.GetGameStats(out OverwatchMatches);
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Merges stored matches with pending events and writes the result back to the store.
        /// Returns the running match count: the stored count, minus one when the last stored match
        /// is active, plus one per match added. For example, 10 stored with the last one active
        /// gives 9; closing that match and finishing one more gives 11. On an exception, the out
        /// list is null and -1 is returned, which callers treat as no matches.
        /// </summary>
        public int GetGameStats(out List<OverwatchMatchStats> OverwatchMatches)
        {
            int good = 0;
            try
            {
                OverwatchMatchStats lMatches = new OverwatchMatchStats();
                OverwatchMatches = lMatches.ReadAllMatches(gameid); //this grabs db matches 
                // Events are handled in the order returned. A null list throws in the foreach
                // below and ends in the catch.
                List<GameData> gds = ReadGameData(gameid);  //this grabs events collected in alevent framework

                if (OverwatchMatches != null)
                    good = OverwatchMatches.Count;
                else
                    OverwatchMatches = new List<OverwatchMatchStats>();

                bool lbMatchActive = false;
                int newmatches = 0;
                if (OverwatchMatches.Count > 0)
                {
                    lbMatchActive = OverwatchMatches[OverwatchMatches.Count - 1].bMatchActive;
                    newmatches += OverwatchMatches.Count;
                }


                OverwatchMatchStats ms = null;
                String matchid = "";

                // Resumes an unfinished match. Its record becomes ms and its id is remembered, so
                // a repeated start event with the same id keeps filling the same record. It is
                // taken out of the list and re-added only when it closes or at the end of the
                // scan.
                if (lbMatchActive)
                {
                    newmatches--; //an active match by definition is not a complete match so is incremented back down by 1
                    ms = OverwatchMatches[OverwatchMatches.Count - 1]; //set the matchstats to the last match in the list which is the active match
                    matchid = ms.matchid;
                    OverwatchMatches.RemoveAll(a => a.bMatchActive); //remove the active match from the list before sending to the db

                }

                // From here, good counts scanned events (plus match starts and outcomes) and only
                // decides whether the list is written at the end; with no events, nothing is
                // written.
                good = 0; //started at our existing db match counter so we can see how many new ones we actually have
                good = 0; //reset to zero for the scan event
                foreach (GameData gd in gds)
                {//here is where we will scan through all the events that were previously placed into the database by alevents that we need to parse into
                    //match stats entries and appened them to the database

                    good++;
                    // Malformed JSON throws here and aborts the whole call through the outer
                    // catch, so nothing is written on that call.
                    JObject jobj = JObject.Parse(gd.JSONString);
                    // Value<string> gives null for a missing property, so an event without feature
                    // matches none of the branches.
                    string feature = jobj.Value<string>("feature");
                    string key = jobj.Value<string>("key");
                    if (key == null)
                        key = "";

                    // An empty pseudo_match_id value marks the end of a match; a non-empty value
                    // marks the start of the match with that id.
                    if (feature == "match_info" && key == "pseudo_match_id")
                    {
                        string value = jobj.Value<string>("value");
                        if (string.IsNullOrEmpty(value))
                        {//game end logic
                            // Closes the open match: stamps it with the event time, appends it,
                            // sends it to the cloud and raises the end notification. lbMatchActive
                            // is left true here, but with ms null, later roster or outcome events
                            // for it change nothing.
                            if (lbMatchActive && ms != null)
                            {
                                ms.TimeStamp = gd.TimeStamp;
                                ms.bMatchActive = false;
                                UIClient.UpdateSysMetrics(gamename, ms);
                                OverwatchMatches.Add(ms);
                                ms.SendOverwatchMatchToCloud(gameid);
                                UIClient.SendMatchEndNotification(gamename, gameid);
                                ms = null;
                                newmatches++;
                            }
                        }
                        else
                        {//game start logic
                            if (matchid != value)
                            {//create new match
                                Logger.Log("New Overwatch Match Found: " + value);
                                good++;
                                lbMatchActive = true;
                                matchid = value;
                                ms = new OverwatchMatchStats();
                                ms.matchid = matchid;
                                ms.bMatchActive = true;
                            }
                        }
                    }
                    else if (lbMatchActive)
                    {//now we search for and parse the various events that make up a current match instance

                        // Roster values are nested JSON. Only the entry whose is_local is "true"
                        // (in any case) updates ms. Each field is overwritten only when present
                        // and non-empty, so later entries replace the totals rather than add to
                        // them: kills 3 then kills 5 leaves 5. A non-numeric count throws inside
                        // Value<int> and is caught by the inner catch, so the scan goes on with
                        // the next event.
                        if (feature == "roster")
                        {
                            try
                            {
                                string v = jobj.Value<string>("value");
                                // continue inside the try skips to the next event.
                                if (string.IsNullOrEmpty(v))
                                    continue;
                                JObject jroster = JObject.Parse(v);
                                if (key == "roster_4")
                                    Logger.Log(key + " " + v);
                                string loc = jroster.Value<string>("is_local");
                                if (string.IsNullOrEmpty(loc) || loc.ToLower() != "true")
                                    continue;
                                if (ms == null)
                                    continue;
                                if(!string.IsNullOrEmpty(jroster.Value<string>("player_name")))
                                    ms.name = jroster.Value<string>("player_name");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("battlenet_tag")))
                                    ms.battletag = jroster.Value<string>("battlenet_tag");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("team")))
                                    ms.teamid = jroster.Value<int>("team");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("hero_name")))
                                    ms.heroname = jroster.Value<string>("hero_name");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("hero_role")))
                                    ms.herorole = jroster.Value<string>("hero_role");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("kills")))
                                    ms.kills = jroster.Value<int>("kills");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("deaths")))
                                    ms.deaths = jroster.Value<int>("deaths");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("assists")))
                                    ms.assists = jroster.Value<int>("assists");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("damage")))
                                    ms.damage = jroster.Value<int>("damage");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("healed")))
                                    ms.healed = jroster.Value<int>("healed");
                                if (!string.IsNullOrEmpty(jroster.Value<string>("mitigated")))
                                    ms.mitigated = jroster.Value<int>("mitigated");

                            }
                            catch (Exception e) { Logger.Log("Overwatch container = key soecific stats Error: " + e.Message); }

                        }
                        else if (feature == "match_info" && key == "match_outcome")
                        {//a value of 1 or victory marks a win
                            try
                            {
                                string v = jobj.Value<string>("value");
                                good++;
                                lbMatchActive = false;
                                if (ms != null)
                                {
                                    if (!string.IsNullOrEmpty(v))
                                    {
                                        if (v == "1" || v.ToLower() == "victory")
                                            ms.bwin = true;
                                    }
                                    Logger.Log("Overwatch game end found, sent to cloud");
                                    // This branch does the same close-out steps as the empty
                                    // pseudo_match_id branch, and setting ms to null keeps a later
                                    // end event from adding the match twice.
                                    ms.TimeStamp = gd.TimeStamp;
                                    ms.bMatchActive = false;
                                    UIClient.UpdateSysMetrics(gamename, ms);
                                    OverwatchMatches.Add(ms);
                                    ms.SendOverwatchMatchToCloud(gameid);
                                    UIClient.SendMatchEndNotification(gamename, gameid);
                                    ms = null;
                                    newmatches++;
                                }

                            }
                            catch (Exception e) { Logger.Log("Overwatch soecific stats Error: " + e.Message); }
                        }



                    }
                }
                // A match still open after the scan is appended as active, not sent to the cloud,
                // and given the current time if it never had one; the next call resumes it through
                // the check on the last stored match.
                if (lbMatchActive && ms != null)
                {
                    Logger.Log("Overwatch in game update. ");
                    ms.bMatchActive = true;
                    if (ms.TimeStamp == DateTime.MinValue)
                        ms.TimeStamp = DateTime.Now;
                    UIClient.UpdateSysMetrics(gamename, ms);
                    OverwatchMatches.Add(ms);
                    newmatches++;
                    ms = null;
                }
                // The log line counts the list before RemoveBadMatches runs, and the full list,
                // including older stored matches, is passed to WriteAllMatches.
                if (good > 0)
                {
                    Logger.Log($"{gamename}: {OverwatchMatches.Count} records written");
                    RemoveBadMatches(OverwatchMatches);
                    lMatches.WriteAllMatches(OverwatchMatches, gameid);
                }
                return newmatches;
            }
            catch (Exception ex)
            {
                // A null out list tells callers such as GetMatchData to show "No Matches Found".
                Logger.Log(gamename + " Error: " + ex.Message);
                OverwatchMatches = null;
                return -1;
            }
        }

        /// <summary>
        /// Fills the store with generated test matches for the game. Random.Next upper bounds are
        /// exclusive, so kills run from 0 to 39, teamid is 1 or 2, and roughly half the matches are
        /// wins. The list is sorted by time, oldest first, before being written.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");
            List<OverwatchMatchStats> OverwatchMatches = new List<OverwatchMatchStats>();

            string[] heroRoles = { "Tank", "Damage", "Support" };

            for (int i = 0; i < matchesPerGame; i++)
            {
                var ms = new OverwatchMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),

                    matchid = $"OW_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    battletag = "Test#1234",
                    heroname = "MERCY",
                    herorole = heroRoles[_rng.Next(heroRoles.Length)],
                    teamid = _rng.Next(1, 3),

                    kills = _rng.Next(0, 40),
                    deaths = _rng.Next(0, 30),
                    damage = _rng.Next(2000, 60000),
                    assists = _rng.Next(0, 30),
                    healed = _rng.Next(0, 60000),
                    mitigated = _rng.Next(0, 40000),
                    bwin = _rng.NextDouble() < 0.5
                };

                PopulateTelemetry(ms);
                OverwatchMatches.Add(ms);
            }

            // Keep DB-friendly order
            OverwatchMatches = OverwatchMatches.OrderBy(x => x.TimeStamp).ToList();

            var writer = new OverwatchMatchStats();
            writer.WriteAllMatches(OverwatchMatches, gameid);
        }

        // match stat helper class -----------------------------
        public class OverwatchMatchStats : IMatchStats
        {
            /// <summary>
            /// Per-match record. It is stored and sent as JSON through the inherited generic
            /// helpers, and it is also used as the averaged record and the comparison record.
            /// </summary>
            public bool bwin { get; set; }
            public string name { get; set; }
            public string battletag { get; set; }
            public string heroname { get; set; }
            public string herorole { get; set; }
            public int teamid { get; set; }
            public int kills { get; set; }
            public int deaths { get; set; }
            public int damage { get; set; }
            public int assists { get; set; }
            public int healed { get; set; }
            public int mitigated { get; set; }
            /// <summary>
            /// Strings start as "" and counts as 0, so IsBadMatch's zero test holds for any match
            /// never filled. Json.NET calls this constructor before setting values, so fields
            /// missing from the JSON keep these defaults.
            /// </summary>
            public OverwatchMatchStats()
            {
                bMatchActive = false;
                bwin = false;
                name = "";
                battletag = "";
                heroname = "";
                herorole = "";
                teamid = 0;
                kills = 0;
                deaths = 0;
                damage = 0;
                assists = 0;
                healed = 0;
                mitigated = 0;
            }

            /// <summary>
            /// GetGameStats relies on the default age limit of 90 days when loading stored matches.
            /// </summary>
            public List<OverwatchMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return base.ReadAllMatches<OverwatchMatchStats>(gameID, DaysBack);
            }

            public bool WriteAllMatches(List<OverwatchMatchStats> overwatchMatches, string gameID)
            {
                return base.WriteAllMatches<OverwatchMatchStats>(overwatchMatches, gameID);
            }

            /// <summary>
            /// Sends this single record, which GetGameStats calls at the moment a match closes.
            /// </summary>
            public bool SendOverwatchMatchToCloud(string gameID)
            {
                return base.SendMatchToCloud<OverwatchMatchStats>(gameID);
            }
        }
    }
}
