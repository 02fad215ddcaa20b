/*
 * Turns raw League of Legends telemetry records into per-match statistics for one player, stores
 * them, and formats them as display rows. GetGameStats is the hub. It loads the saved match list
 * and resumes a match left active. It then replays each raw record (match start, active-player
 * name, event lists) into a LOLMatchStats, and on a game end it appends the finished match, sends
 * it to the cloud, notifies the UI and rewrites the saved list. GetMatchData and GetAllMatches
 * call GetGameStats first and then fill rowstringlist. An unfinished match is kept as the last
 * list element with bMatchActive set, and the display code depends on that position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    /// <summary>
    /// Game handler for League of Legends, built on SpecificGameInfo. The fields it reads but does
    /// not declare (gameid, gamename, rowstringlist, bMatchActive, matchDateTime, _rng) come from
    /// the base class.
    /// </summary>
    internal class LOLStats : SpecificGameInfo
    {

        public List<LOLMatchStats> matchStats;   // matches we have accumulated
        /// <summary>
        /// Composite reference stats, shown as the last column of GetMatchData. It is loaded once,
        /// when the handler is built, and stays null if there is no composite record or it fails to
        /// parse.
        /// </summary>
        public LOLMatchStats CompMatchStats;    // Composite match stats

        /// <summary>
        /// Loads the composite stats for this game id; the handler is still built if loading fails.
        /// </summary>
        public LOLStats() : base("League of Legends", "5426") 
        {
            // create the composite match stats
            try
            {
                // GetCompData can return null, and then CompMatchStats stays unset.
                GameData gameData = GetCompData(gameid);
                if (gameData != null)
                {
                    // The stored JSON must use the LOLMatchStats member names, because Newtonsoft
                    // maps the properties by name.
                    CompMatchStats = JsonConvert.DeserializeObject<LOLMatchStats>(gameData.JSONString);
                }
            }
            catch (Exception ex)
            {
                // Any error here is only logged, so a bad composite record leaves CompMatchStats
                // null instead of stopping the handler from being built.
                Logger.Log( "LOL stats Error: " + ex.Message);
                
            }

        }

        /// <summary>
        /// Wrapper for the JSON inside a "live_client_data"/"events" record. Events can be null if
        /// the payload has no Events array, and GetGameStats checks for that before looping.
        /// </summary>
        public class EventContainer
        {
            [JsonProperty("Events")]
            public List<GameEvent> Events { get; set; }
        }


        /// <summary>
        /// One in-game event. Each event type fills only some of these members; the rest stay null
        /// or zero, so the handling code tests KillerName, VictimName, Recipient or KillStreak
        /// depending on the EventName.
        /// </summary>
        public class GameEvent
        {
            [JsonProperty("EventID")]
            public int EventID { get; set; }

            [JsonProperty("EventName")]
            public string EventName { get; set; }

            [JsonProperty("InhibKilled")]
            public string InhibKilled { get; set; }

            /// <summary>
            /// Used only by the FirstBlood case, which credits the player named here instead of
            /// KillerName.
            /// </summary>
            [JsonProperty("Recipient")]
            public string Recipient { get; set; }

            /// <summary>
            /// Seconds from the start of the game; for GameEnd the value is truncated to an int and
            /// stored as the match duration.
            /// </summary>
            [JsonProperty("EventTime")]
            public double EventTime { get; set; }  // use double since it's not whole seconds

            [JsonProperty("KillerName")]
            public string KillerName { get; set; }

            [JsonProperty("VictimName")]
            public string VictimName { get; set; }

            /// <summary>
            /// Names of the players who assisted. GetGameStats credits an assist when the player's
            /// name is in this list, using exact, case-sensitive string equality.
            /// </summary>
            [JsonProperty("Assisters")]
            public List<string> Assisters { get; set; }

            [JsonProperty("DragonType")]
            public string DragonType { get; set; }

            // NEW for GameEnd event
            [JsonProperty("Result")]
            public string Result { get; set; }

            // NEW for Multikill events
            [JsonProperty("KillStreak")]
            public int? KillStreak { get; set; }
        }

        /// <summary>
        /// This class and the nested types after it describe the "active_player" payload so that it
        /// deserializes into typed objects; GetGameStats only reads the player's game name from it.
        /// </summary>
        public class Ability
        {
            public int AbilityLevel { get; set; }
            public string DisplayName { get; set; }
            public string Id { get; set; }
            public string RawDescription { get; set; }
            public string RawDisplayName { get; set; }
        }

        public class Abilities
        {
            public Ability E { get; set; }
            public Ability Passive { get; set; }
            public Ability Q { get; set; }
            public Ability R { get; set; }
            public Ability W { get; set; }
        }

        public class ChampionStats
        {
            public double AbilityHaste { get; set; }
            public double Armor { get; set; }
        }

        public class Rune
        {
            public string DisplayName { get; set; }
            public int Id { get; set; }
            public string RawDescription { get; set; }
            public string RawDisplayName { get; set; }
        }

        public class FullRunes
        {
            public List<Rune> GeneralRunes { get; set; }
            public Rune Keystone { get; set; }
            public RuneTree PrimaryRuneTree { get; set; }
            public RuneTree SecondaryRuneTree { get; set; }
            public List<StatRune> StatRunes { get; set; }
        }

        public class RuneTree
        {
            public string DisplayName { get; set; }
            public int Id { get; set; }
            public string RawDescription { get; set; }
            public string RawDisplayName { get; set; }
        }

        public class StatRune
        {
            public int Id { get; set; }
            public string RawDescription { get; set; }
        }

        /// <summary>
        /// Root of the deserialized "active_player" value. Only RiotIdGameName is used, as the name
        /// that event killer, victim, assister and recipient names are compared against.
        /// </summary>
        public class ValueData
        {
            public Abilities Abilities { get; set; }
            public ChampionStats ChampionStats { get; set; }
            public float CurrentGold { get; set; }
            public FullRunes FullRunes { get; set; }
            public int Level { get; set; }
            public string RiotId { get; set; }
            /// <summary>
            /// Becomes LOLMatchStats.name when it is not null; a null value leaves any existing
            /// name unchanged.
            /// </summary>
            public string RiotIdGameName { get; set; }
            public string RiotIdTagLine { get; set; }
            public string SummonerName { get; set; }
            public bool TeamRelativeColors { get; set; }
        }

        /// <summary>
        /// One match's totals for the tracked player. The counters are floats so that the same type
        /// can also hold fractional averages. bMatchActive, matchid and TimeStamp come from
        /// IMatchStats.
        /// </summary>
        public class LOLMatchStats : IMatchStats
        {
            /// <summary>
            /// Player name matched against event names; it starts as an empty string, not null.
            /// </summary>
            public string name;
            public bool bwin { get; set;}
            /// <summary>
            /// Sum over every kill category: champion, dragon, inhibitor, turret and horde. For
            /// example, 3 champion kills plus 1 turret kill give kills = 4.
            /// </summary>
            public float kills {get; set;}
            public float championkills { get; set; }
            public float dragonkills { get; set; }
            public float hordekills { get; set; }
            public float inhibitorkills { get; set; }
            public float turretkills { get; set; }
            public float deaths { get; set; }
            public float championassists { get; set; }
            public float dragonassists { get; set; }
            public float turretassists { get; set; }
            public float inhibitorassists { get; set; }
            public float hordeassists { get; set; }
            /// <summary>
            /// Sum over every assist category, built the same way as kills.
            /// </summary>
            public float assists { get; set; }
            /// <summary>
            /// 0 or 1 for a single match, so the averaged value reads as a fraction of matches; 2
            /// first bloods in 5 matches gives 0.4.
            /// </summary>
            public float firstblood { get; set; }
            public float firstbrick { get; set; }
            /// <summary>
            /// Whole seconds. Because this is an int, averaging it uses integer division.
            /// </summary>
            public int duration { get; set; }
            public float longestkillstreak { get; set;}
            /// <summary>
            /// Only GenerateRandomMatches sets rank here; match processing leaves it at 0.
            /// </summary>
            public int rank { get; set; }

            /// <summary>
            /// Starts a new match as inactive, lost and zeroed. Counters not assigned here (turret
            /// and horde assists, for example) are float fields and are zero by default anyway.
            /// </summary>
            public LOLMatchStats()
            {
                bMatchActive = false;
                bwin = false;
                championkills = 0;
                dragonkills = 0;
                hordekills = 0;
                inhibitorkills = 0;
                kills = 0;
                longestkillstreak = 0;
                deaths = 0;
                championassists = 0;
                dragonassists = 0;
                assists = 0;
                firstblood = 0;
                firstbrick = 0;
                duration = 0;
                rank = 0;
                name = "";
            }

            /// <summary>
            /// Typed entry point to the generic loader; DaysBack defaults to 90 and is passed
            /// through unchanged.
            /// </summary>
            public List<LOLMatchStats> ReadAllMatches(string gameID, int DaysBack = 90)
            {
                return ReadAllMatches<LOLMatchStats>(gameID, DaysBack);
            }

            // Write all the matches to the logfile
            public bool WriteAllMatches(List<LOLMatchStats> lolMatches, string gameID)
            {
                // Writes the given list, not this instance, so callers make a throwaway
                // LOLMatchStats just to reach this method.
                return WriteAllMatches<LOLMatchStats>(lolMatches, gameID);
            }

            /// <summary>
            /// Sends this instance for the given game id; GetGameStats calls it only after a match
            /// is finished and its result, duration and timestamp are set.
            /// </summary>
            public bool SendLOLMatchToCloud(string gameID)
            {
                return SendMatchToCloud<LOLMatchStats>(gameID);
            }
        }

        /// <summary>
        /// A match is bad when it is not a LOLMatchStats, or when every counter listed below and
        /// duration are zero. Fields outside the list, such as turretkills, turretassists,
        /// hordeassists or bwin, do not affect the result.
        /// </summary>
        public override bool IsBadMatch(IMatchStats match)
        {
            var myMatch = match as LOLMatchStats;
            // A null match also fails the 'as' cast and is reported as bad.
            if (myMatch == null) return true; // If it's not the correct type, it's bad

            // For example, a match whose only nonzero value is turretkills = 1 still returns true,
            // because turretkills is not part of this test.
            return myMatch.championkills == 0 &&
                   myMatch.dragonkills == 0 &&
                   myMatch.hordekills == 0 &&
                   myMatch.inhibitorkills == 0 &&
                   myMatch.kills == 0 &&
                   myMatch.longestkillstreak == 0 &&
                   myMatch.deaths == 0 &&
                   myMatch.championassists == 0 &&
                   myMatch.dragonassists == 0 &&
                   myMatch.assists == 0 &&
                   myMatch.firstblood == 0 &&
                   myMatch.firstbrick == 0 &&
                   myMatch.duration == 0;
        } 

        /// <summary>
        /// Returns the text the shared ReadMatches&lt;T&gt; produces for n matches of this game id;
        /// no parsing happens here.
        /// </summary>
        public override string GetMatches(int n)
        {

            LOLMatchStats oMatchStats = new LOLMatchStats();
            string s = oMatchStats.ReadMatches<LOLMatchStats>(gameid, n);
            return s;
        }

        /// <summary>
        /// Computes per-match averages over matches that are finished and newer than 90 days. The
        /// return value is the number of matches used, 0 for a null or empty list, or -1 on an
        /// exception. wins counts wins among the matches used.
        /// </summary>
        public int GetMatchAverages(List<LOLMatchStats> Matches, out LOLMatchStats avgStats, out int wins)
        {
            int MatchCnt = 0;
            // The out parameters are assigned before the try, so they hold a value on every return
            // path.
            wins = 0;
            avgStats = new LOLMatchStats();

            try
            {

                // With no input, avgStats stays a zeroed match and wins stays 0.
                if (Matches == null || Matches.Count == 0) return 0;

                foreach (LOLMatchStats Match in Matches)
                {
                    // An unfinished match would pull the averages toward partial totals, so it is
                    // left out.
                    if (Match.bMatchActive)
                    {
                        // skip active matches
                        continue;
                    }

                    // skip matches older than 90 days
                    if (Match.TimeStamp < DateTime.Now.AddDays(-90))
                    {
                        // The 90-day cutoff is measured from the clock at call time, so the same
                        // stored list can give different averages on different days.
                        continue;
                    }

                    // wins counts only matches that passed both filters, so it can be smaller than
                    // the list count shown beside it in GetMatchData.
                    if (Match.bwin) wins++;
                    MatchCnt++;
                    // Adds up whatever base-class fields the shared accumulator handles;
                    // FinalizeBaseAverages below must get the same MatchCnt so that the base and
                    // LOL fields are averaged over the same set.
                    avgStats.AccumulateBaseFrom(Match);
                    avgStats.kills += Match.kills;
                    avgStats.championkills += Match.championkills;
                    avgStats.dragonkills += Match.dragonkills;
                    avgStats.hordekills += Match.hordekills;
                    avgStats.turretkills += Match.turretkills;
                    avgStats.inhibitorkills += Match.inhibitorkills;
                    avgStats.deaths += Match.deaths;
                    avgStats.championassists += Match.championassists;
                    avgStats.dragonassists += Match.dragonassists;
                    avgStats.hordeassists += Match.hordeassists;
                    avgStats.turretassists += Match.turretassists;
                    avgStats.inhibitorassists += Match.inhibitorassists;
                    avgStats.assists += Match.assists;
                    avgStats.firstblood += Match.firstblood;
                    avgStats.firstbrick += Match.firstbrick;
                    avgStats.duration += Match.duration;
                    avgStats.longestkillstreak += Match.longestkillstreak;
                    
                }

                // Without this guard, a list in which every match was skipped would divide by
                // zero; in that case avgStats stays all zeros and the method returns 0.
                if (MatchCnt > 0)
                {
                    avgStats.FinalizeBaseAverages(MatchCnt);
                    avgStats.kills /= MatchCnt;
                    avgStats.championkills /= MatchCnt;
                    avgStats.dragonkills /= MatchCnt;
                    avgStats.hordekills /= MatchCnt;
                    avgStats.turretkills /= MatchCnt;
                    avgStats.inhibitorkills /= MatchCnt;
                    avgStats.deaths /= MatchCnt;
                    avgStats.championassists /= MatchCnt;
                    avgStats.dragonassists /= MatchCnt;
                    avgStats.hordeassists /= MatchCnt;
                    avgStats.turretassists /= MatchCnt;
                    avgStats.inhibitorassists /= MatchCnt;
                    avgStats.assists /= MatchCnt;
                    avgStats.firstblood /= MatchCnt;
                    avgStats.firstbrick /= MatchCnt;
                    avgStats.longestkillstreak /= MatchCnt;
                    // Integer division on duration: totals of 1800 and 1801 seconds over 2 matches
                    // give 1800, not 1800.5.
                    avgStats.duration /= MatchCnt;
                }
            }
            catch (Exception ex)
            {
                // Any error during accumulation lands here, including a null element in Matches.
                Logger.Log( gamename + " stats Error: " + ex.Message);

                // The partial sums are thrown away, but wins keeps whatever it had counted up to
                // the failure.
                avgStats = new LOLMatchStats();
                return -1;
            }

            return MatchCnt;
        }

        /// <summary>
        /// Returns the averages as JSON only when more than MaxMatches matches qualify. Otherwise
        /// it returns null, and a failed load also returns null.
        /// </summary>
        public override string GetMatchAvgs(int MaxMatches)
        {
            LOLMatchStats oMatchStats = new LOLMatchStats();

            // Gather all available matches
            List<LOLMatchStats> Matches = oMatchStats.ReadAllMatches(gameid);
            // A null load returns null right away, before any averaging.
            if(Matches == null) return null;

            int wins;
            // The count must exceed MaxMatches: with MaxMatches = 5, exactly 5 qualifying matches
            // return null and 6 return JSON. A result of -1 or 0 also returns null.
            if (GetMatchAverages(Matches, out oMatchStats, out wins) <= MaxMatches)
            {
                return null;
            }

            // Calculate averages based on those matches
            string s = JsonConvert.SerializeObject(oMatchStats);

            return s;
        }


        /// <summary>
        /// Builds the summary table: a title row, then one row per statistic with the latest
        /// match's value, the average, its rank among all stored matches, and the composite value.
        /// GetGameStats runs first, so new raw data is processed before anything is shown.
        /// </summary>
        public override List<string>[] GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            List<LOLMatchStats> LOLMatches = new List<LOLMatchStats>();   // matches we need to process

            // 25 slots are allocated; at most rows 0 to 17 are filled, and the rest stay null.
            rowstringlist = new List<string>[25];

            // Retrieve the Data for this game.
            GetGameStats(out LOLMatches);

            // Set up the title row
            rowstringlist[0] = SetTitles();

            // If the game is no longer running but the last stored match is still marked active,
            // that match was left unfinished. It is dropped so that it is neither shown as current
            // nor kept as an open match. The null check comes first because GetGameStats returns a
            // null list on failure.
            if(LOLMatches != null && !IsGameActive(gamename, appinfoextendedlist) && LOLMatches.Count > 0 && LOLMatches[LOLMatches.Count-1].bMatchActive)
            {
                Logger.Log("Removing orphaned record from LOL matches");
                // Remove the last record if it is still active
                LOLMatches.RemoveAt(LOLMatches.Count - 1);
                Logger.Log("Removed orphaned record");

                // save the new list
                LOLMatchStats dbfm = new LOLMatchStats();
                // The shortened list is saved at once, so the orphaned match is also gone from
                // storage.
                dbfm.WriteAllMatches(LOLMatches, gameid);

            }

            // If no data found, return the default no data rowstrings
            if (LOLMatches == null || LOLMatches.Count == 0)
            {
                // Placeholder row under the title: five cells with the message in the middle
                // column.
                rowstringlist[1] = new List<string>();
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add("No Matches Found");
                rowstringlist[1].Add(" ");
                rowstringlist[1].Add(" ");

                return rowstringlist;
            }


            // retrieve the last match
            int wins=0;
            LOLMatchStats matchAvgs = new LOLMatchStats();
            // Taken as the last element before any sorting. GetGameStats keeps an unfinished
            // match, or the most recently finished one it processed, at the end of the list, and
            // the sorts below reorder the list in place.
            var latestMatch = LOLMatches[LOLMatches.Count - 1];

            // Passes the latest match's active flag and id on to the base class; the handler's own
            // bMatchActive, logged next, decides whether column 1 is retitled further down.
            UpdateMatchStatus(latestMatch.bMatchActive, latestMatch.matchid);
            Logger.Log("League of legends is match active = " + bMatchActive.ToString());

            // calculate the averages
            GetMatchAverages(LOLMatches, out matchAvgs, out wins);

            // Find the rank of the latest match for each statistic

            // Sort by kills descending
            LOLMatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            // Rank is the first position, counting from 1, of a match whose value equals the
            // latest match's, so ties get the best rank. For kills sorted as 10, 7, 7, 3 with the
            // latest match at 7, FindIndex returns 1 and the rank is 2.
            int iKills = LOLMatches.FindIndex(a => a.kills == latestMatch.kills) + 1;

            // Sort by ChampionKills descending
            LOLMatches.Sort((x, y) => y.championkills.CompareTo(x.championkills));
            int iChampionKills = LOLMatches.FindIndex(a => a.championkills == latestMatch.championkills) + 1;

            // Sort by dragonkills descending
            LOLMatches.Sort((x, y) => y.dragonkills.CompareTo(x.dragonkills));
            int iDragonKills = LOLMatches.FindIndex(a => a.dragonkills == latestMatch.dragonkills) + 1;

            // Sort by HordeKills descending
            LOLMatches.Sort((x, y) => y.hordekills.CompareTo(x.hordekills));
            int iHordeKills = LOLMatches.FindIndex(a => a.hordekills == latestMatch.hordekills) + 1;

            // Sort by TurretKills descending
            LOLMatches.Sort((x, y) => y.turretkills.CompareTo(x.turretkills));
            int iTurretKills = LOLMatches.FindIndex(a => a.turretkills == latestMatch.turretkills) + 1;

            // Sort by InhibitorKills descending
            LOLMatches.Sort((x, y) => y.inhibitorkills.CompareTo(x.inhibitorkills));
            int iInhibitorKills = LOLMatches.FindIndex(a => a.inhibitorkills == latestMatch.inhibitorkills) + 1;

            // Sort by deaths ascending
            LOLMatches.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            // Deaths are sorted ascending, so fewer deaths rank better: for 1, 4, 6, a latest
            // value of 4 ranks 2.
            int iDeaths = LOLMatches.FindIndex(a => a.deaths == latestMatch.deaths) + 1;

            // Sort by championassists descending
            LOLMatches.Sort((x, y) => y.championassists.CompareTo(x.championassists));
            int iChampionAssists = LOLMatches.FindIndex(a => a.championassists == latestMatch.championassists) + 1;

            // Sort by dragonassists descending
            LOLMatches.Sort((x, y) => y.dragonassists.CompareTo(x.dragonassists));
            int iDragonAssists = LOLMatches.FindIndex(a => a.dragonassists == latestMatch.dragonassists) + 1;

            // Sort by turretassists descending
            LOLMatches.Sort((x, y) => y.turretassists.CompareTo(x.turretassists));
            int iTurretAssists = LOLMatches.FindIndex(a => a.turretassists == latestMatch.turretassists) + 1;

            // Sort by hordeassists descending
            LOLMatches.Sort((x, y) => y.hordeassists.CompareTo(x.hordeassists));
            int iHordeAssists = LOLMatches.FindIndex(a => a.hordeassists == latestMatch.hordeassists) + 1;

            // Sort by inhibitorassists descending
            LOLMatches.Sort((x, y) => y.inhibitorassists.CompareTo(x.inhibitorassists));
            int iInhibitorAssists = LOLMatches.FindIndex(a => a.inhibitorassists == latestMatch.inhibitorassists) + 1;

            // Sort by assists descending
            LOLMatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int iAssists = LOLMatches.FindIndex(a => a.assists == latestMatch.assists) + 1;

            // Sort by longestkillstreak descending
            LOLMatches.Sort((x, y) => y.longestkillstreak.CompareTo(x.longestkillstreak));
            int ilongestkillstreak = LOLMatches.FindIndex(a => a.longestkillstreak == latestMatch.longestkillstreak) + 1;

            // Sort by firstblood descending
            LOLMatches.Sort((x, y) => y.firstblood.CompareTo(x.firstblood));
            int ifirstblood = LOLMatches.FindIndex(a => a.firstblood == latestMatch.firstblood) + 1;

            // Sort by firstbrick descending
            LOLMatches.Sort((x, y) => y.firstbrick.CompareTo(x.firstbrick));
            int ifirstbrick = LOLMatches.FindIndex(a => a.firstbrick == latestMatch.firstbrick) + 1;

            // Sort by duration descending
            LOLMatches.Sort((x, y) => y.duration.CompareTo(x.duration));
            // After this last sort the list is ordered by duration; from here on only its Count is
            // used.
            int iduration = LOLMatches.FindIndex(a => a.duration == latestMatch.duration) + 1;

            // Fill in the stat name / lastmatch / average / ranking

            if (bMatchActive)
            {
                // The title row comes from SetTitles; while a match is running, its second column
                // is renamed to show that the values are live.
                rowstringlist[0][1] = "Current Match";
            }

            // Rows 1 to 17, each with five cells: name, latest match (F0, no decimals), average
            // (F1), "rank of count", and composite (F1), or a blank when there is no composite.
            for (int i = 1; i < 18; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 1:
                       
                        rowstringlist[i].Add("Champion Kills");
                        rowstringlist[i].Add(latestMatch.championkills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.championkills.ToString("F1"));
                        // The count includes every stored match, unfinished and older-than-90-day
                        // ones too, even though the average column skips those.
                        rowstringlist[i].Add(iChampionKills.ToString() + " of " + LOLMatches.Count.ToString());
                        // With no composite data the cell holds two spaces, so the row still has
                        // five cells.
                        if(CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.championkills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");

                        break;
                    case 2:
                        rowstringlist[i].Add("Dragon Kills");
                        rowstringlist[i].Add(latestMatch.dragonkills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.dragonkills.ToString("F1"));
                        rowstringlist[i].Add(iDragonKills.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.dragonkills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 3:
                        rowstringlist[i].Add("Horde Kills");
                        rowstringlist[i].Add(latestMatch.hordekills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.hordekills.ToString("F1"));
                        rowstringlist[i].Add(iHordeKills.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.hordekills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 4:
                        rowstringlist[i].Add("Turret Kills");
                        rowstringlist[i].Add(latestMatch.turretkills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.turretkills.ToString("F1"));
                        rowstringlist[i].Add(iTurretKills.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.turretkills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 5:
                        rowstringlist[i].Add("Inhibitor Kills");
                        rowstringlist[i].Add(latestMatch.inhibitorkills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.inhibitorkills.ToString("F1"));
                        rowstringlist[i].Add(iInhibitorKills.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.inhibitorkills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 6:
                        rowstringlist[i].Add("Total Kills");
                        rowstringlist[i].Add(latestMatch.kills.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.kills.ToString("F1"));
                        rowstringlist[i].Add(iKills.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.kills.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 7:
                        rowstringlist[i].Add("longest Kill Streak");
                        rowstringlist[i].Add(latestMatch.longestkillstreak.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.longestkillstreak.ToString("F1"));
                        rowstringlist[i].Add(ilongestkillstreak.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.longestkillstreak.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 8:
                        rowstringlist[i].Add("Deaths");
                        rowstringlist[i].Add(latestMatch.deaths.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.deaths.ToString("F1"));
                        rowstringlist[i].Add(iDeaths.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.deaths.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
               
                    case 9:
                        rowstringlist[i].Add("First Blood");
                        rowstringlist[i].Add(latestMatch.firstblood.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.firstblood.ToString("F1"));
                        rowstringlist[i].Add(ifirstblood.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.firstblood.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 10:
                        rowstringlist[i].Add("First Brick");
                        rowstringlist[i].Add(latestMatch.firstbrick.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.firstbrick.ToString("F1"));
                        rowstringlist[i].Add(ifirstbrick.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.firstbrick.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
            
                    case 11:
                        rowstringlist[i].Add("Champion Assists");
                        rowstringlist[i].Add(latestMatch.championassists.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.championassists.ToString("F1"));
                        rowstringlist[i].Add(iChampionAssists.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.championassists.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 12:
                        rowstringlist[i].Add("Dragon Assists");
                        rowstringlist[i].Add(latestMatch.dragonassists.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.dragonassists.ToString("F1"));
                        rowstringlist[i].Add(iDragonAssists.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.dragonassists.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 13:
                        rowstringlist[i].Add("Turret Assists");
                        rowstringlist[i].Add(latestMatch.turretassists.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.turretassists.ToString("F1"));
                        rowstringlist[i].Add(iTurretAssists.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.turretassists.ToString("F0"));
                        else
                            rowstringlist[i].Add("  ");
                        break;
                    case 14:
                        rowstringlist[i].Add("Inhibitor Assists");
                        rowstringlist[i].Add(latestMatch.inhibitorassists.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.inhibitorassists.ToString("F1"));
                        rowstringlist[i].Add(iInhibitorAssists.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.inhibitorassists.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 15:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(latestMatch.assists.ToString("F0"));
                        rowstringlist[i].Add(matchAvgs.assists.ToString("F1"));
                        rowstringlist[i].Add(iAssists.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add(CompMatchStats.assists.ToString("F1"));
                        else
                            rowstringlist[i].Add("  ");
                        break;

                    case 16:
                        rowstringlist[i].Add("Win");
                        // Win is shown as 1 or 0 because bwin is a bool; this row has no average
                        // or composite value.
                        rowstringlist[i].Add(latestMatch.bwin ? "1" : "0");
                        rowstringlist[i].Add("  ");
                        // Shows wins over total matches, for example "3 / 8"; wins comes from
                        // GetMatchAverages' filtered set, while the total is the full list count.
                        rowstringlist[i].Add($"{wins} / {LOLMatches.Count}");
                        rowstringlist[i].Add("  ");
                        break;

                    case 17:
                        rowstringlist[i].Add("Duration");
                        // Duration cells use DurationToString; the average is the integer-divided
                        // seconds from GetMatchAverages.
                        rowstringlist[i].Add(DurationToString(latestMatch.duration));
                        rowstringlist[i].Add(DurationToString(matchAvgs.duration));
                        rowstringlist[i].Add(iduration.ToString() + " of " + LOLMatches.Count.ToString());
                        if (CompMatchStats != null)
                            rowstringlist[i].Add( DurationToString(CompMatchStats.duration)); 
                        else
                            rowstringlist[i].Add("  ");
                        break;
                }
            }

            // The same rowstringlist instance is stored on the handler and also returned.
            return rowstringlist;
        }


        /// <summary>
        /// Get all matches and format them for display
        /// </summary>
        /// <param name="appinfoextendedlist"></param>
        /// <returns></returns>
        ///
        public override List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {
            // Builds a transposed table: row 0 holds match dates and each later row holds one
            // statistic, with one column per stored match, newest first. GetGameStats runs first,
            // as in GetMatchData.
            List<LOLMatchStats> LOLMatches = new List<LOLMatchStats>();   // matches we need to process

            // 25 slots; rows 0 to 17 get lists and the remaining slots stay null.
            rowstringlist = new List<string>[25];

            // Retrieve the Data for this game.
            GetGameStats(out LOLMatches);

            // No Data, then return
            if (LOLMatches == null || LOLMatches.Count == 0)
            {
                // There is no title row in this view, so the no-data message goes in row 0 instead
                // of row 1.
                rowstringlist[0] = new List<string>();
                rowstringlist[0].Add(" ");
                rowstringlist[0].Add(" ");
                rowstringlist[0].Add("No Matches Found");
                rowstringlist[0].Add(" ");
                rowstringlist[0].Add(" ");

                return rowstringlist;
            }

            // Need to order by the TimeStamp
            LOLMatches = LOLMatches.OrderByDescending(a => a.TimeStamp).ToList();

            LOLMatchStats lastGame = new LOLMatchStats();
            

            // Fill in the stat name / matches by date
            for (int i = 0; i < 18; i++)
            {
                // Every index gets a new list before the switch; index 1 has no case, so row 1
                // stays an empty list that separates the dates from the statistics.
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    case 0:
                        rowstringlist[i].Add(" ");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            // Column headers come from each match's TimeStamp in the base class's
                            // matchDateTime format; column j holds match j-1, after the
                            // newest-first ordering above.
                            rowstringlist[i].Add(LOLMatches[j - 1].TimeStamp.ToString(matchDateTime));
                        }
                        break;

                    case 2:

                        rowstringlist[i].Add("Champion Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            // Values use default float formatting, with no F0/F1, so whole counts
                            // print without decimals.
                            rowstringlist[i].Add(LOLMatches[j - 1].championkills.ToString());
                        }
                        break;
                    case 3:
                        rowstringlist[i].Add("Dragon Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].dragonkills.ToString());
                        }
                        break;

                    case 4:
                        rowstringlist[i].Add("Horde Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].hordekills.ToString());
                        }
                        break;

                    case 5:
                        rowstringlist[i].Add("Turret Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].turretkills.ToString());
                        }
                        break;
                    case 6:
                        rowstringlist[i].Add("Inhibitor Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].inhibitorkills.ToString());
                        }
                        break;

                    case 7:
                        rowstringlist[i].Add("Total Kills");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].kills.ToString());
                        }
                        break;
                    case 8:
                        // The label has an embedded line break.
                        rowstringlist[i].Add("Longest Kill \n Streak");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].longestkillstreak.ToString());
                        }
                        break;
                    case 9:
                        rowstringlist[i].Add("Deaths");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].deaths.ToString());
                        }
                        break;
                                       

                    case 10:
                        rowstringlist[i].Add("First Blood");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].firstblood.ToString());
                        }
                        break;

                    case 11:
                        rowstringlist[i].Add("Champion Assists");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].championassists.ToString());
                        }
                        break;
                    case 12:
                        rowstringlist[i].Add("Dragon Assists");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].dragonassists.ToString());
                        }
                        break;

                    case 13:
                        rowstringlist[i].Add("Turret Assists");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].turretassists.ToString());
                        }
                        break;
                    case 14:
                        rowstringlist[i].Add("Inhibitor Assists");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].inhibitorassists.ToString());
                        }
                        break;
                    
                    case 15:
                        rowstringlist[i].Add("Assists");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            rowstringlist[i].Add(LOLMatches[j - 1].assists.ToString());
                        }
                        break;

                    case 16:
                        rowstringlist[i].Add("Win");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            // Win is written as 1 or 0, as in the summary table.
                            rowstringlist[i].Add(LOLMatches[j - 1].bwin ? "1" : "0");
                        }
                        break;

               
                    case 17:
                        rowstringlist[i].Add("Duration");
                        for (int j = 1; j <= LOLMatches.Count; j++)
                        {
                            // Duration is the only per-match value that goes through
                            // DurationToString.
                            rowstringlist[i].Add( DurationToString( LOLMatches[j - 1].duration ));
                        }
                        break;
                }
            }

            return rowstringlist;
        }

        /// <summary>
        /// Runs a processing pass only when the shared check reports new raw data for this game id.
        /// The pass goes through the handler registered under gamename, not through this instance.
        /// </summary>
        public override bool SendNewStatsToCloud()
        {
            // Are there new game stats?
            if (IMatchStats.NewGameData(gameid))
            {
                List<LOLMatchStats> Matches = null;
                // A lookup that does not yield a LOLStats is logged and reported as false.
                LOLStats? lolStatsHandler = GetGameStatsHandler(gamename) as LOLStats;

                if (lolStatsHandler == null)
                {
                    Logger.Log("SendNewStatsToCloud: Error getting " + gamename + " stats handler");
                    return false;
                }
                // Processing sends each match that finishes during the pass to the cloud.
                // GetGameStats' result is not checked, so true means only that new data existed
                // and a handler was found.
                lolStatsHandler.GetGameStats(out Matches);
                return true;
            }
            return false;
        }

        // Get the stats for the match
        public int GetGameStats(out List<LOLMatchStats> LOLMatches)
        {
            // ReadRecordCount first counts changes made during this pass, which decides whether
            // the file is rewritten; at the end it is replaced by the final list size, which is
            // returned.
            int ReadRecordCount = 0;

            try
            {
                Logger.Log("GetGameStats: League of Legends");
                LOLMatchStats lolStats = new LOLMatchStats();
                // Stored matches from the default 90-day window.
                LOLMatches = lolStats.ReadAllMatches(gameid);

                // Raw telemetry records for the game. Each one is parsed as JSON with "feature"
                // and "key" fields, plus a "value" string for live client data.
                List<GameData> gamedatalist = ReadGameData(gameid);

                // A failed load becomes an empty list, so all later code can add to it.
                if (LOLMatches != null) ReadRecordCount = LOLMatches.Count;
                else LOLMatches = new List<LOLMatchStats>();

                bool bInMatch = false;
                string MatchID = "";

                int OrigCount = 0;

                if (LOLMatches.Count > 0)
                {
                    // The saved list ends in a match still marked active, so replay continues that
                    // match instead of starting fresh.
                    bInMatch = LOLMatches[LOLMatches.Count - 1].bMatchActive;
                    OrigCount = LOLMatches.Count;
                    MatchID = LOLMatches[LOLMatches.Count - 1].matchid;
                }

                // prepare to start processing new entries.
                // if already in a match, this will need to match 
                LOLMatchStats? matchStats = null;


                // Resuming: the last record becomes the working match and every active record is
                // removed from the list. It goes back in at the end only if it is still active
                // after the replay, or when a GameEnd finishes it.
                if (bInMatch)
                {
                    OrigCount--;
                    // remove the LAST LOLMatchStats record from LoLMatch list and add it into the matchStats variable
                    matchStats = LOLMatches[LOLMatches.Count - 1];

                    // Remove the LAST LOLMatchStats  record from LOLMatches
                    LOLMatches.RemoveAll(a => a.bMatchActive);

                }

                // Now pull back through all records starting at the lowest time increment
                ReadRecordCount = 0;

                int i = 0;
                foreach (GameData gamedata in gamedatalist)
                {
                    i++;
                    // A record that is not valid JSON throws here, which ends the whole pass in
                    // the catch: nothing is written and the caller gets a null list.
                    JObject json = JObject.Parse(gamedata.JSONString);

                    string feature = json.Value<string>("feature");
                    // A missing key becomes an empty string, so the comparisons below fail cleanly
                    // instead of comparing against null.
                    string key = json.Value<string>("key") ?? "";

                    // A matchStart record opens a new working match; it does not count as a change
                    // by itself.
                    if (feature == "matchState" && key == "matchStart")
                    {
                        bInMatch = true;

                        DateTime dt = DateTime.Now;
                        // The id is the current local time in the default string format, so two
                        // starts within the same second get the same id.
                        MatchID = dt.ToString();


                        // This replaces any working match, so a match that was still open is
                        // discarded without being added to the list.
                        matchStats = new LOLMatchStats();
                        matchStats.matchid = MatchID;
                        matchStats.bMatchActive = true;


                        Logger.Log("Legaue of Legends Match Started: " + MatchID);
                    }
                    else if (feature == "live_client_data" && key == "active_player")
                    {
                        // The payload is a JSON string stored inside the record, not a nested
                        // object, so it is read as a string and parsed a second time.
                        string activePlayerJson = json.Value<string>("value");
                        if (!string.IsNullOrEmpty(activePlayerJson))
                        {
                            // Optional unescape
                            activePlayerJson = Regex.Unescape(activePlayerJson);

                            // Only the player's game name is taken from the active-player data.
                            var activePlayer = JsonConvert.DeserializeObject<ValueData>(activePlayerJson);
                            if (activePlayer?.RiotIdGameName != null)
                            {
                                // If no match is open yet, a placeholder object is made to hold
                                // the name. It is inactive and has no id until a GameStart or
                                // matchStart replaces it.
                                if (matchStats == null)
                                    matchStats = new LOLMatchStats();
                                matchStats.name = activePlayer.RiotIdGameName;
                                Logger.Log("Active Player = " + matchStats.name);
                            }
                        }
                    }
                    else if (feature == "live_client_data" && key == "events")
                    {
                        // Events that arrive before any match object exists are skipped and
                        // counted as nothing.
                        if (matchStats == null)
                        {
                            Logger.Log("LiveClientData for League without being in a game.");
                            // This will happen when League starts bc the JSON will be collecting and indicating the player is not yet in game.
                            continue;
                        }
                        string liveClientDataValue = json.Value<string>("value");
                        if (!string.IsNullOrEmpty(liveClientDataValue))
                        {
                            Logger.Log("Live client data for match : " + matchStats.matchid + " Match active = " + matchStats.bMatchActive.ToString());

                            var eventContainer = JsonConvert.DeserializeObject<EventContainer>(liveClientDataValue);

                            // Each events record is treated as the full event history so far. The
                            // counters are zeroed and rebuilt from the whole list, so replaying
                            // earlier events again gives the same totals. longestkillstreak, bwin,
                            // duration and name are not reset here.
                            matchStats.deaths = 0;
                            matchStats.assists = 0;
                            matchStats.championassists = 0;
                            matchStats.kills = 0;
                            matchStats.championkills = 0;
                            matchStats.dragonassists = 0;
                            matchStats.dragonkills = 0;
                            matchStats.inhibitorassists = 0;
                            matchStats.inhibitorkills = 0;
                            matchStats.turretassists = 0;
                            matchStats.turretkills = 0;
                            matchStats.hordeassists = 0;
                            matchStats.hordekills = 0;
                            matchStats.firstbrick = 0;
                            matchStats.firstblood = 0;

                            // The outer branch already ensures matchStats is not null here, but a
                            // GameEnd inside the loop sets it to null, so each case checks again.
                            if (eventContainer != null && eventContainer.Events != null && matchStats != null)
                            {
                                foreach (var evt in eventContainer.Events)
                                {
                                    Logger.Log($"EventID: {evt.EventID}, EventName: {evt.EventName}, EventTime: {evt.EventTime}");

                                    switch (evt.EventName)
                                    {
                                        //handle multikill events elsewhere
                                        case "ChampionKill":

                                            if (matchStats != null)
                                            {
                                                Logger.Log("    Killer: " + evt.KillerName + ", Victim: " + evt.VictimName);

                                                // Check if this event has assisters
                                                if (evt.Assisters != null && evt.Assisters.Count > 0)
                                                {
                                                    // A null name is replaced before it is used in
                                                    // Contains.
                                                    if (matchStats.name == null) matchStats.name = "unknown";

                                                    // if username is included in the list of assisters, increment assists
                                                    if (evt.Assisters.Contains(matchStats.name))
                                                    {
                                                        matchStats.assists++;
                                                        matchStats.championassists++;
                                                    }
                                                }

                                                // A kill is credited only on an exact match with the
                                                // player name; an empty name matches only events
                                                // whose KillerName is also empty.
                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.kills++;
                                                    matchStats.championkills++;
                                                }
                                                if (evt.VictimName == matchStats.name)
                                                {
                                                    matchStats.deaths++;
                                                }
                                            }

                                            // This counter rises even when matchStats is null
                                            // after a GameEnd earlier in the same list.
                                            ReadRecordCount++;
                                            break;
                                        case "DragonKill":
                                            if (matchStats != null)
                                            {
                                                // Check if this event has assisters
                                                if (evt.Assisters != null && evt.Assisters.Count > 0 && matchStats.name != null)
                                                {
                                                    // if username is included in the list of assisters, increment assists
                                                    if (evt.Assisters.Contains(matchStats.name))
                                                    {
                                                        matchStats.assists++;
                                                        matchStats.dragonassists++;
                                                    }
                                                }

                                                // Dragon kills feed both dragonkills and the overall
                                                // kills total, as the other objective cases do.
                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.kills++;
                                                    matchStats.dragonkills++;
                                                }

                                                ReadRecordCount++;
                                            }
                                            break;
                                        case "InhibKilled":
                                            if (matchStats != null)
                                            {

                                                // Check if this event has assisters
                                                if (evt.Assisters != null && evt.Assisters.Count > 0 && matchStats.name != null)
                                                {
                                                    // if username is included in the list of assisters, increment assists
                                                    if (evt.Assisters.Contains(matchStats.name))
                                                    {
                                                        matchStats.assists++;
                                                        matchStats.inhibitorassists++;
                                                    }
                                                }

                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.kills++;
                                                    matchStats.inhibitorkills++;
                                                }
                                            }
                                            // Counted outside the null check, so an inhibitor
                                            // event that follows a GameEnd in the same list still
                                            // counts as a change.
                                            ReadRecordCount++;
                                            break;
                                        case "TurretKilled":
                                            if (matchStats != null)
                                            {

                                                // Check if this event has assisters
                                                if (evt.Assisters != null && evt.Assisters.Count > 0 && matchStats.name != null)
                                                {
                                                    // if username is included in the list of assisters, increment assists
                                                    if (evt.Assisters.Contains(matchStats.name))
                                                    {
                                                        matchStats.assists++;
                                                        matchStats.turretassists++;
                                                    }
                                                }

                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.kills++;
                                                    matchStats.turretkills++;
                                                }
                                            }
                                            ReadRecordCount++;
                                            break;

                                        case "HordeKill":
                                            if (matchStats != null)
                                            {
                                                // Check if this event has assisters
                                                if (evt.Assisters != null && evt.Assisters.Count > 0 && matchStats.name != null)
                                                {
                                                    // if username is included in the list of assisters, increment assists
                                                    if (evt.Assisters.Contains(matchStats.name))
                                                    {
                                                        matchStats.assists++;
                                                        matchStats.hordeassists++;
                                                    }
                                                }

                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.kills++;
                                                    matchStats.hordekills++;
                                                }

                                                ReadRecordCount++;
                                            }
                                            break;

                                        case "FirstBlood":
                                            if (matchStats != null)
                                            {
                                                // First blood is credited through Recipient instead
                                                // of KillerName.
                                                if (evt.Recipient == matchStats.name)
                                                {
                                                    matchStats.firstblood++;
                                                }

                                                ReadRecordCount++;
                                            }
                                            break;

                                        case "FirstBrick":
                                            if (matchStats != null)
                                            {
                                                // First brick is credited through KillerName.
                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    matchStats.firstbrick++;
                                                }

                                                ReadRecordCount++;
                                            }
                                            break;

                                        case "Multikill":
                                            if (matchStats != null)
                                            {
                                                if (evt.KillerName == matchStats.name)
                                                {
                                                    if (evt.KillStreak.HasValue)
                                                    {
                                                        // Only the player's own multikills are used, and
                                                        // only a larger streak replaces the stored one.
                                                        // Streaks of 2 then 4 then 3 leave 4; the value also
                                                        // survives the counter reset above.
                                                        if (evt.KillStreak.Value > matchStats.longestkillstreak)
                                                            matchStats.longestkillstreak = evt.KillStreak.Value;
                                                    }
                                                }

                                                ReadRecordCount++;
                                            }
                                            break;

                                        case "GameStart":
                                            // Because the event list is replayed in full each
                                            // time, GameStart shows up again in later records. The
                                            // bInMatch guard makes it create a match only once,
                                            // and a GameStart after a matchStart, or in a resumed
                                            // match, is ignored.
                                            if (!bInMatch)
                                            {
                                                bInMatch = true;

                                                DateTime dt = DateTime.Now;
                                                MatchID = dt.ToString();


                                                // A new object replaces any name-only placeholder,
                                                // so a name set on the placeholder is not carried
                                                // over; a later active_player record sets it again.
                                                matchStats = new LOLMatchStats();
                                                matchStats.matchid = MatchID;
                                                matchStats.bMatchActive = true;

                                                Logger.Log("Legaue of Legends Game Started: " + MatchID);

                                                ReadRecordCount++;
                                            }
                                            break;

                                        case "GameEnd":
                                            // The match is marked closed even when there is no
                                            // working match to finish.
                                            bInMatch = false;
                                            if (matchStats != null)
                                            {
                                                if (evt.Result == "Win")
                                                {
                                                    matchStats.bwin = true;
                                                }

                                                // The cast truncates: an EventTime of 1834.7 seconds
                                                // gives a duration of 1834.
                                                matchStats.duration = (int)(evt.EventTime);
                                                // The finished match is stamped with the raw
                                                // record's time, not the current clock.
                                                matchStats.TimeStamp = gamedata.TimeStamp;
                                                matchStats.bMatchActive = false;

                                                UIClient.UpdateSysMetrics(gamename, matchStats);
                                                // Finished matches are appended in processing order,
                                                // after the stored ones; the list is not sorted by
                                                // time here.
                                                LOLMatches.Add(matchStats);

                                                // Each finished match is sent once, when its GameEnd
                                                // is processed, before the working match is cleared.
                                                matchStats.SendLOLMatchToCloud(gameid);

                                                UIClient.SendMatchEndNotification(gamename, gameid);
                                                Logger.Log("Legaue of Legends Game Ended: " + MatchID);
                                                // Clearing the working match makes the rest of this
                                                // list, and later events records, skip match updates
                                                // until a new match object is created.
                                                matchStats = null;
                                                ReadRecordCount++;
                                            }
                                            else
                                            {
                                                // A GameEnd with no open match only produces a log
                                                // entry.
                                                Logger.Log("Legaue of Legends Game Ended but no match data found: " + MatchID);
                                            }
                                            break;

                                        default:
                                            Logger.Log("Uncaptured Game Event: " + evt.EventName);
                                            break;
                                    }
                                }
                            }
                            // While the match is active, count a record and update its timestamp
                            if (matchStats != null)
                            {
                                // Records that arrive while the match is open count as changes and
                                // move the match's timestamp forward to the latest record seen.
                                if (matchStats.bMatchActive)
                                {
                                    // there was an event, so write a record
                                    ReadRecordCount++;
                                    matchStats.TimeStamp = gamedata.TimeStamp;
                                }
                            }
                        }
                    }

                }

                // Handle situation where the last match in the logfiles end in a match still in progress

                if (bInMatch && matchStats != null)
                {
                    // The records ran out during a match, so the working match is saved as an
                    // unfinished entry; the counter is raised so that it gets written.
                    ReadRecordCount++;
                    matchStats.bMatchActive = true;
                    // An unfinished match is stamped with the current clock, not the last record's
                    // time.
                    matchStats.TimeStamp = DateTime.Now;

                    UIClient.UpdateSysMetrics(gamename, matchStats);

                    // Appended last, which keeps the unfinished match at the end of the list where
                    // GetMatchData and the next GetGameStats call look for it.
                    LOLMatches.Add(matchStats);

                    OrigCount++;

                    matchStats = null;
                }

                // Update the Data file
                if (ReadRecordCount > 0)
                {
                    // Bad matches are removed only when something changed, right before the whole
                    // list is written back.
                    this.RemoveBadMatches(LOLMatches);
                    lolStats.WriteAllMatches(LOLMatches, this.gameid);
                }

                // The caller gets the final list size, not the number of changes made during this
                // pass.
                ReadRecordCount = LOLMatches.Count;
            }
            catch (Exception ex)
            {
                // The number in this message is the change counter at the moment of failure, not a
                // position in the raw data.
                Logger.Log($"{gamename} stats Error on record {ReadRecordCount}: {ex.Message}");

                // On failure the out list is null, and callers check for that before using it.
                LOLMatches = null;
                return -1;
            }

            return ReadRecordCount;
        }

        /// <summary>
        /// Returns the key of the first team, in dictionary enumeration order, whose member list
        /// contains the name exactly, or "-1" when no team does.
        /// </summary>
        private string FindTeamForPlayer(Dictionary<string, List<string>> teams, string playerName)
        {
            foreach (var team in teams)
            {
                if (team.Value.Contains(playerName))
                {
                    return team.Key;
                }
            }
            return "-1"; // Player not found in any team
        }

        /// <summary>
        /// Fills storage with random test matches for this game, each stamped at a random time
        /// within daysBack days.
        /// </summary>
        public override void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            Logger.Log($"Generating {matchesPerGame} random {gamename} matches...");

            
            List<LOLMatchStats> LOLMatches = new List<LOLMatchStats>();   // matches we need to process


            for (int i = 0; i < matchesPerGame; i++)
            {
                // Random.Next excludes its upper bound, so championkills runs from 0 to 24 and
                // duration from 900 to 2399 seconds. First blood and first brick are each 1 with a
                // chance of about 0.2. kills is drawn on its own, so it need not equal the sum of
                // the per-category kills. Within one run every id shares the same timestamp and
                // differs only in its four-digit random suffix.
                var match = new LOLMatchStats
                {
                    bMatchActive = false,
                    TimeStamp = RandomRecentTime(daysBack),
                    matchid = $"LOL_{DateTime.Now:yyyyMMddHHmmss}_{_rng.Next(1000, 9999)}",
                    name = "TestPlayer",
                    championkills = _rng.Next(0, 25),
                    dragonkills = _rng.Next(0, 5),
                    hordekills = _rng.Next(0, 5),
                    inhibitorkills = _rng.Next(0, 5),
                    turretkills = _rng.Next(0, 8),
                    deaths = _rng.Next(0, 20),
                    championassists = _rng.Next(0, 20),
                    dragonassists = _rng.Next(0, 10),
                    turretassists = _rng.Next(0, 10),
                    inhibitorassists = _rng.Next(0, 10),
                    hordeassists = _rng.Next(0, 10),
                    assists = _rng.Next(0, 25),
                    firstblood = _rng.NextDouble() < 0.2 ? 1 : 0,
                    firstbrick = _rng.NextDouble() < 0.2 ? 1 : 0,
                    longestkillstreak = _rng.Next(0, 10),
                    duration = _rng.Next(900, 2400),
                    rank = _rng.Next(1, 10),
                    kills = _rng.Next(0, 25)
                    };

                // Each generated match goes through PopulateTelemetry before it is added to the
                // list.
                PopulateTelemetry(match);
                LOLMatches.Add(match);
            }

            // Sort the matches by timestamp
            LOLMatches = LOLMatches.OrderBy(x => x.TimeStamp).ToList();

            // create a dummy match object to access the client write routines
            LOLMatchStats dbmatch = new LOLMatchStats();
            // The list is sorted oldest first before writing, the same order in which GetGameStats
            // appends matches, and a throwaway instance is used only to reach the write routine.
            dbmatch.WriteAllMatches(LOLMatches, gameid);
        }
    }

}
