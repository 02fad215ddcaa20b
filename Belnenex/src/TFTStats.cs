/*
 * Turns stored game-event records into a statistics table for the game named in the base
 * constructor. GetMatchData calls GetGameStats, which walks the records from ReadGameData(gameid)
 * and parses each one as JSON with feature, category, key and val fields. From match-id and
 * active-player entries it builds a TFTMatchStats, and it logs the event payloads it finds.
 * GetMatchData then averages each counter over the returned matches, ranks the last match against
 * them for each counter, and fills rowstringlist with a header row and ten stat rows. The nested
 * Ability through ValueData classes give the shape Newtonsoft.Json fills from an active-player
 * payload, and the three private helpers look up team membership, winners and scores in
 * dictionaries keyed by team name.
 */
using Microsoft.ApplicationInsights;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    internal class TFTStats : SpecificGameInfo
    {
        public static List<LOLMatchStats> matchStats;


        /// <summary>
        /// Per-match counters. The constructor zeroes every counter and sets name to an empty
        /// string, but leaves matchID null until GetGameStats copies a match id into it.
        /// </summary>
        public class TFTMatchStats
        {

            public string name;
            public string matchID;

            /// <summary>
            /// Set by GetGameStats on the match it adds after reading all records; GetMatchData
            /// uses it to title the second header column "Current Match".
            /// </summary>
            public bool bMatchActive { get; set; }
            public bool bwin { get; set; }
            public int kills { get; set; }
            public int championkills { get; set; }
            public int dreagonkills { get; set; }
            public int hordekills { get; set; }
            public int deaths { get; set; }
            public int championassists { get; set; }
            public int dragonassists { get; set; }
            public int assists { get; set; }
            public int firstblood { get; set; }
            public int rank { get; set; }

            public TFTMatchStats()
            {
                bMatchActive = false;
                bwin = false;
                championkills = 0;
                dreagonkills = 0;
                hordekills = 0;
                kills = 0;
                deaths = 0;
                championassists = 0;
                dragonassists = 0;
                assists = 0;
                firstblood = 0;
                rank = 0;
                name = "";
            }
        }

        /// <summary>
        /// One ability entry inside Abilities, reached from ValueData when the active-player JSON
        /// is deserialized.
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
        /// Root type for the active_player payload. Newtonsoft.Json fills its properties and the
        /// nested Abilities, ChampionStats and FullRunes from matching JSON names and leaves absent
        /// ones at their defaults. Only RiotIdGameName is read in this class.
        /// </summary>
        public class ValueData
        {
            public Abilities Abilities { get; set; }
            public ChampionStats ChampionStats { get; set; }
            public float CurrentGold { get; set; }
            public FullRunes FullRunes { get; set; }
            public int Level { get; set; }
            public string RiotId { get; set; }
            public string RiotIdGameName { get; set; }
            public string RiotIdTagLine { get; set; }
            public string SummonerName { get; set; }
            public bool TeamRelativeColors { get; set; }
        }

        /// <summary>
        /// Hands the base class a display name and an id string; nothing else is set up here.
        /// </summary>
        public TFTStats() : base("Team Fight Tactics", "0001")
        {
        }
        /// <summary>
        /// Builds the table as a header row plus ten stat rows of five cells each. Returns null
        /// when GetGameStats yields a null or empty list, including after its exception path sets
        /// the list to null; otherwise it fills rowstringlist in place and returns it.
        /// </summary>
        public override List<string>[]  GetMatchData(List<AppInfoExtended> appinfoextendedlist)
        {
            int wins = 0;

            List<TFTMatchStats> TFTmatches = new List<TFTMatchStats>();
            // The list created above is replaced by the out argument. The int result of
            // GetGameStats, termcounter or -1, is not used here, so a failure shows up only as a
            // null list.
            GetGameStats(out TFTmatches);

            if (TFTmatches == null || TFTmatches.Count == 0)
            {
                return null;
            }

            wins = 0;
            TFTMatchStats Averages = new TFTMatchStats();
            // Taken before any sort because the Sort calls below reorder TFTmatches in place;
            // capturing the last element first keeps every comparison against the same match.
            TFTMatchStats lastGame = TFTmatches[TFTmatches.Count - 1];
            bool bcurrentGame = false;

            // Sums each counter into Averages and notes whether any match is still flagged active;
            // the sums are divided afterwards.
            foreach (TFTMatchStats Game in TFTmatches)
            {
                if (Game.bMatchActive)
                    bcurrentGame = true;
                if (Game.bwin)
                    wins++;
                Averages.kills = Averages.kills + Game.kills;
                Averages.championkills = Averages.championkills + Game.championkills;
                Averages.dreagonkills = Averages.dreagonkills + Game.dreagonkills;
                Averages.hordekills = Averages.hordekills + Game.hordekills;
                Averages.deaths = Averages.deaths + Game.deaths;
                Averages.championassists = Averages.championassists + Game.championassists;
                Averages.dragonassists = Averages.dragonassists + Game.dragonassists;
                Averages.assists = Averages.assists + Game.assists;
                Averages.firstblood = Averages.firstblood + Game.firstblood;
                Averages.rank = Averages.rank + Game.rank;
            }
            if (TFTmatches.Count == 0)
            {
                Averages.kills = 0;
                Averages.championkills = 0;
                Averages.dreagonkills = 0;
                Averages.hordekills = 0;
                Averages.deaths = 0;
                Averages.championassists = 0;
                Averages.dragonassists = 0;
                Averages.assists = 0;
                Averages.rank = 0;
                Averages.firstblood = 0;
            }
            else
            {
                // Integer division truncates: kills of 7, 4 and 2 over three matches sum to 13,
                // and 13 / 3 gives 4. The sums are int, so they are bounded by int's range.
                Averages.kills = Averages.kills / TFTmatches.Count;
                Averages.championkills = Averages.championkills / TFTmatches.Count;
                Averages.dreagonkills = Averages.dreagonkills / TFTmatches.Count;
                Averages.hordekills = Averages.hordekills / TFTmatches.Count;
                Averages.deaths = Averages.deaths / TFTmatches.Count;
                Averages.championassists = Averages.championassists / TFTmatches.Count;
                Averages.dragonassists = Averages.dragonassists / TFTmatches.Count;
                Averages.assists = Averages.assists / TFTmatches.Count;
                Averages.rank = Averages.rank / TFTmatches.Count;
                Averages.firstblood = Averages.firstblood / TFTmatches.Count;
            }
            
            // Each stat is ranked by sorting the whole list and finding the first entry whose
            // value equals the last match's, so ties share the best position. With kills 9, 5, 5,
            // 2 and a last match of 5, FindIndex returns 1 and korank is 2. The last match is
            // itself in the list, so FindIndex cannot return -1.
            TFTmatches.Sort((x, y) => y.kills.CompareTo(x.kills));
            int korank = TFTmatches.FindIndex(a => a.kills == lastGame.kills) + 1;

            TFTmatches.Sort((x, y) => y.championkills.CompareTo(x.championkills));
            int ckrank = TFTmatches.FindIndex(a => a.championkills == lastGame.championkills) + 1;

            TFTmatches.Sort((x, y) => y.dreagonkills.CompareTo(x.dreagonkills));
            int drkrank = TFTmatches.FindIndex(a => a.dreagonkills == lastGame.dreagonkills) + 1;

            TFTmatches.Sort((x, y) => y.hordekills.CompareTo(x.hordekills));
            int hkrank = TFTmatches.FindIndex(a => a.hordekills == lastGame.hordekills) + 1;

            // Deaths sort ascending, so the fewest deaths ranks first, unlike the descending kill
            // and assist sorts.
            TFTmatches.Sort((x, y) => x.deaths.CompareTo(y.deaths));
            int drank = TFTmatches.FindIndex(a => a.deaths == lastGame.deaths) + 1;

            TFTmatches.Sort((x, y) => y.championassists.CompareTo(x.championassists));
            int charank = TFTmatches.FindIndex(a => a.championassists == lastGame.championassists) + 1;

            TFTmatches.Sort((x, y) => y.dragonassists.CompareTo(x.dragonassists));
            int drarank = TFTmatches.FindIndex(a => a.dragonassists == lastGame.dragonassists) + 1;

            TFTmatches.Sort((x, y) => y.assists.CompareTo(x.assists));
            int assrank = TFTmatches.FindIndex(a => a.assists == lastGame.assists) + 1;

            // rank also sorts ascending, so the lowest rank value gets position 1.
            TFTmatches.Sort((x, y) => x.rank.CompareTo(y.rank));
            int rrank = TFTmatches.FindIndex(a => a.rank == lastGame.rank) + 1;

            TFTmatches.Sort((x, y) => y.firstblood.CompareTo(x.firstblood));
            int fbrank = TFTmatches.FindIndex(a => a.firstblood == lastGame.firstblood) + 1;

            // Writes indices 0 to 10, so rowstringlist must already hold at least 11 slots or this
            // throws. Each slot is replaced with a fresh list, which discards any rows from a
            // previous call.
            for (int i = 0; i < 11; i++)
            {
                rowstringlist[i] = new List<string>();
                switch (i)
                {
                    // Header row: a blank corner cell, then the column titles. The second title
                    // depends on whether any collected match had bMatchActive set.
                    case 0:
                        rowstringlist[i].Add(" ");
                        if (bcurrentGame)
                            rowstringlist[i].Add("Current Match");
                        else
                            rowstringlist[i].Add("Last Match");
                        rowstringlist[i].Add("Avg Last 10 matches");
                        rowstringlist[i].Add("Rank Lat 10 matches");
                        rowstringlist[i].Add("Competition Average");
                        break;

                    // Each stat row holds the label, the last match's value, the truncated
                    // average, the position among all matches and a two-space cell, in that order.
                    case 1:
                        rowstringlist[i].Add("Champion Kills");
                        rowstringlist[i].Add(lastGame.championkills.ToString());
                        rowstringlist[i].Add(Averages.championkills.ToString());
                        rowstringlist[i].Add(ckrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 2:
                        rowstringlist[i].Add("Dragon Kills");
                        rowstringlist[i].Add(lastGame.dreagonkills.ToString());
                        rowstringlist[i].Add(Averages.dreagonkills.ToString());
                        rowstringlist[i].Add(drkrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 3:
                        rowstringlist[i].Add("Horde Kills");
                        rowstringlist[i].Add(lastGame.hordekills.ToString());
                        rowstringlist[i].Add(Averages.hordekills.ToString());
                        rowstringlist[i].Add(hkrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 4:
                        rowstringlist[i].Add("Total Kills");
                        rowstringlist[i].Add(lastGame.kills.ToString());
                        rowstringlist[i].Add(Averages.kills.ToString());
                        rowstringlist[i].Add(korank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 5:
                        rowstringlist[i].Add("Deaths");
                        rowstringlist[i].Add(lastGame.deaths.ToString());
                        rowstringlist[i].Add(Averages.deaths.ToString());
                        rowstringlist[i].Add(drank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 6:
                        rowstringlist[i].Add("First Blood");
                        rowstringlist[i].Add(lastGame.firstblood.ToString());
                        rowstringlist[i].Add(Averages.firstblood.ToString());
                        rowstringlist[i].Add(fbrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 7:
                        rowstringlist[i].Add("Champion Assists");
                        rowstringlist[i].Add(lastGame.championassists.ToString());
                        rowstringlist[i].Add(Averages.championassists.ToString());
                        rowstringlist[i].Add(charank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 8:
                        rowstringlist[i].Add("Dragon Assists");
                        rowstringlist[i].Add(lastGame.dragonassists.ToString());
                        rowstringlist[i].Add(Averages.dragonassists.ToString());
                        rowstringlist[i].Add(drarank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 9:
                        rowstringlist[i].Add("Assists");
                        rowstringlist[i].Add(lastGame.assists.ToString());
                        rowstringlist[i].Add(Averages.assists.ToString());
                        rowstringlist[i].Add(assrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");
                        break;
                    case 10:
                        rowstringlist[i].Add("Rank");
                        // This cell prints the latest rank.
                        rowstringlist[i].Add(lastGame.rank.ToString());
                        rowstringlist[i].Add(Averages.rank.ToString());
                        // The position comes from the ascending sort, so "1 of n" means the last
                        // match had the lowest rank value among them.
                        rowstringlist[i].Add(rrank.ToString() + " of " + TFTmatches.Count.ToString());
                        rowstringlist[i].Add("  ");

                        break;
                    default:
                        break;
                }
            }
            
            return rowstringlist;
        }

        /// <summary>
        /// Returns termcounter, which counts each events payload parsed plus one when a match is
        /// added, or -1 after any exception, in which case TFTMatches is null. Only one
        /// TFTMatchStats can reach the list: the single Add runs once after the loop, for whichever
        /// object is current at the end.
        /// </summary>
        public int GetGameStats(out List<TFTMatchStats> TFTMatches)
        {
            int counter = 0;
            int termcounter = 0;
            try
            {
                List<GameData> gamedata = new List<GameData>();
                // Each GameData record holds one JSON object in JSONString, and the records are
                // parsed one at a time below.
                gamedata = ReadGameData(gameid);


                bool bGameSummary = false;
                TFTMatchStats? gamestats = null;

                TFTMatches = new List<TFTMatchStats>();

                string matchid = "";

                counter = 0;
                foreach (GameData gamerecord in gamedata)
                {
                    // Incremented before parsing, so the catch reports the 1-based position of the
                    // failing record.
                    counter++;
                    if (counter == 137)
                    {
                        Logger.Log("This is the record");
                    }

                    // Parse the JSON string
                    JToken jsonObject = JObject.Parse(gamerecord.JSONString);
                    // Value<string> gives null for a missing field, and null never equals the
                    // literals below, so such a record matches no branch. A record that is not
                    // valid JSON makes JObject.Parse throw, which ends the whole walk in the
                    // catch.
                    string feature = jsonObject.Value<string>("feature");
                    string category = jsonObject.Value<string>("category");
                    string key = jsonObject.Value<string>("key");
                    string value = jsonObject.Value<string>("val");
                    // Set on every record, so the live_client_data checks below run even before
                    // any match id has been seen.
                    bGameSummary = true;

                    if (feature == "match_info" && category == "match_info" && key == "pseudo_match_id" && !string.IsNullOrEmpty(value))
                    {
                        // Repeated records with the same id keep the current object. A new id
                        // replaces it, and the replaced object is never added, so only the match
                        // current at the end of the data is kept.
                        if (matchid != value)
                        {
                            bGameSummary = true;
                            matchid = value;
                            gamestats = new TFTStats.TFTMatchStats();
                            gamestats.matchID = matchid;
                        }
                    }
                    if (bGameSummary)
                    {
                        if (feature == "live_client_data" && category == "live_client_data" && key == "active_player" && !string.IsNullOrEmpty(value))
                        {
                            var activePlayerObject = JsonConvert.DeserializeObject<TFTStats.ValueData>(value);
                            if (activePlayerObject != null)
                            {
                                // An active-player record that comes before any match id still
                                // gets an object, and that object's matchID stays null.
                                if (gamestats == null)
                                    gamestats = new TFTStats.TFTMatchStats();
                                // If the payload lacks RiotIdGameName, name becomes null rather
                                // than the constructor's empty string.
                                gamestats.name = activePlayerObject.RiotIdGameName;
                                Logger.Log("Active Player = " + gamestats.name);
                            }
                        }
                        else if (feature == "live_client_data" && category == "live_client_data" && key == "events" && !string.IsNullOrEmpty(value))
                        {
                            // Parse the "val" value as JSON
                            JObject jsonValue = JObject.Parse(value);
                            Logger.Log("Grabbing events");

                            // Check if "Events" array exists and process each event
                            if (jsonValue != null)
                            {
                                // Value<JArray> yields null when Events is absent, and termcounter
                                // still counts this payload.
                                JArray events = jsonValue.Value<JArray>("Events");
                                termcounter++;
                                if (events != null)
                                {
                                    // Casting each element to JObject throws if Events holds a
                                    // non-object item, which sends control to the catch.
                                    foreach (JObject eventObj in events)
                                    {
                                        Logger.Log($" EventName: {eventObj["EventName"]}");
                                        foreach (JProperty eventProperty in eventObj.Properties())
                                        {
                                            // EventName is already logged on the line above, and
                                            // EventID and EventTime are left out of the property
                                            // dump.
                                            if (eventProperty.Name != "EventID" && eventProperty.Name != "EventName" && eventProperty.Name != "EventTime")
                                                Logger.Log($"    {eventProperty.Name}: {eventProperty.Value}");
                                        }
                                    }
                                }
                            }
                            Logger.Log("Done grabbing events");
                        }
                    }
                }
                // bGameSummary is false only when there were no records, since every pass of the
                // loop sets it.
                if (bGameSummary)
                {
                    if (gamestats != null)
                    {
                        // The one kept match is marked active, which makes GetMatchData title its
                        // column "Current Match".
                        gamestats.bMatchActive = true;
                        TFTMatches.Add(gamestats);
                        termcounter++;
                        gamestats = null;
                    }
                }
                return termcounter;
            }
            catch (Exception ex)
            {
                // counter is the 1-based index of the record being processed when the exception
                // arose. All partial results are dropped.
                Logger.Log($"TFT stats Error on record {counter}: {ex.Message}");
                TFTMatches = null;
                counter++;

            }
            return -1;
        }
        /// <summary>
        /// Returns the key of the first team, in dictionary enumeration order, whose member list
        /// holds playerName by exact string equality. The string "-1" means no team was found.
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
            return "-1";
        }
        /// <summary>
        /// The top-scoring team counts as the winner only if its key contains teamname as a
        /// case-sensitive substring and no other team shares that score. With {"Blue team": 3, "Red
        /// team": 5} and "Red" the result is true; with both teams at 5 it is false. Aggregate
        /// throws InvalidOperationException on an empty dictionary.
        /// </summary>
        private bool IsWinningTeam(Dictionary<string, int> scores, string teamname)

        {
            bool retval = false;
            // On equal values the comparison keeps y, the later pair; the tie check below makes
            // that choice irrelevant to the result.
            var maxScorePair = scores.Aggregate((x, y) => x.Value > y.Value ? x : y);
            retval = maxScorePair.Key.Contains(teamname);
            int maxScore = maxScorePair.Value;
            var maxScorePairs = scores.Where(x => x.Value == maxScore).ToList();
            if (maxScorePairs.Count > 1)
            {
                // Multiple teams have the same max score, return false
                retval = false;
            }




            return retval;
        }

        /// <summary>
        /// Searches the keys in enumeration order for a case-insensitive substring, so "red"
        /// matches "Red team". A missing team returns 0, the same value as a team that scored 0.
        /// </summary>
        private int FindTeamScore(Dictionary<string, int> scores, string teamKeyword)
        {
            foreach (var pair in scores)
            {
                if (pair.Key.IndexOf(teamKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return pair.Value; // Team found
                }
            }
            return 0; // Team not found
        }
    }


}
