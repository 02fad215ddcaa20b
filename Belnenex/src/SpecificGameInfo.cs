/*
 * Keeps a registry of per-game statistics handlers and the shared logic they use.
 * GetGameStatsHandler looks up a handler by game name, or creates one, in a static
 * case-insensitive map, and the static entry points route through it: match strings, averages,
 * client and cloud updates, and test data. Instance methods take the row grid that subclasses fill
 * in, filter its rows against the game's stats dictionary JSON, render it as Markdown, and award
 * medals from rank cells. Labels are localised through a resource manager and per-field i18n
 * entries. Match history is read through IMatchStats by the handler's gameid, and competition
 * averages come from a local list that is refreshed weekly. Steam Web API helpers and response
 * types are provided for subclasses that query account stats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    /// <summary>
    /// Instance state such as the grid, awards and MatchID belongs to one handler. The registry
    /// keeps one instance per name key, so for cached games that state persists from one static
    /// call to the next.
    /// </summary>
    internal class SpecificGameInfo
    {
        /// <summary>
        /// Process-wide competition list. GetCompData replaces it on every call with the file
        /// contents or a server reply. It is null until the first call and an empty list afterwards
        /// when both sources fail.
        /// </summary>
        protected static List<GameData> compmatchdata = null;
        /// <summary>
        /// Holds the cached competition file's write time, or the moment of the last successful
        /// server refresh. It is DateTime.MinValue after a read failure, which is older than any
        /// seven-day cutoff and so forces a refresh.
        /// </summary>
        protected static DateTime ListAge = DateTime.MinValue;

        /// <summary>
        /// Handlers are keyed by the name they were requested or constructed with. The comparer
        /// ignores case, so names that differ only in case share one handler. The aggregate "all
        /// games" handler is never stored here.
        /// </summary>
        protected static Dictionary<string, SpecificGameInfo> gameStatsMap = new Dictionary<string, SpecificGameInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared generator serves every random test-data helper in this class.
        /// </summary>
        public static readonly Random _rng = new Random();

        /// <summary>
        /// The bulk update, last-game and test-data methods iterate this list, and IsSupportedGame
        /// checks it without regard to case. Each entry, lower-cased, has a matching case in
        /// GetGameStatsHandler, so every entry resolves to a handler. The switch also accepts a few
        /// names that are not listed, and the bulk methods never visit those.
        /// </summary>
        public static List<string> SupportedGames = new List<string>()
        {
            "Counter-Strike 2", "Fortnite", "Rocket League", "League of Legends",
            "Valorant", "Apex Legends", "Dota 2", "Overwatch 2", "2XKO", "Marvel Rivals",
            "Rainbow Six Siege X", "PUBG"
        };

        /// <summary>
        /// Set by UpdateMatchStatus. The base class only stores it; IsMatchActive looks at MatchID
        /// instead.
        /// </summary>
        protected bool bMatchActive = false;

        /// <summary>
        /// GetTitles returns this list as it is. SetTitles builds a separate list and does not
        /// assign it here.
        /// </summary>
        protected List<string> titles = new List<string>();
        /// <summary>
        /// Row grid with 25 slots, each null until something fills it. ApplyIgnoreItems and
        /// ToMarkdownTable treat the first non-empty slot as the header. GetAwardData reads rows
        /// from slot 1, taking column 1 as the value and column 3 as the rank text.
        /// </summary>
        protected List<string>[] rowstringlist = new List<string>[25];
        /// <summary>
        /// Parallel to rowstringlist: slot 0 collects overall awards and slot i holds the medals
        /// for grid row i.
        /// </summary>
        protected List<string>[] awards = new List<string>[25];
        /// <summary>
        /// Holds a DateTime format pattern, not a date value.
        /// </summary>
        protected string matchDateTime = "MMM dd hh:mm tt";
        /// <summary>
        /// Empty when no match is active. IsMatchActive treats any non-empty value as an active
        /// match.
        /// </summary>
        protected string MatchID = "";

        /// <summary>
        /// Key for match storage reads, stats dictionary lookups and competition lookups. The
        /// "None" default stays unless something assigns it.
        /// </summary>
        public string gameid = "None";
        public string gamename = "None";

        // ---------------------------------------------------------------
        // Strings, resolved against the verified UI language.
        // UILanguage.txt missing or "en" → resources are English, so
        // behaviour is unchanged for anyone who does not enable a language.
        // ---------------------------------------------------------------
        private static readonly ResourceManager Rm =
            new ResourceManager("Belnenex.Resources.UI", typeof(SpecificGameInfo).Assembly);

        /// <summary>
        /// Looks the key up for the current UI culture and returns the key itself when no resource
        /// exists, so callers never receive null.
        /// </summary>
        protected static string S(string key)
        {
            return Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;
        }

        /// <summary>
        /// Formats the localised pattern with args. A pattern that refers to more placeholders than
        /// args supplies throws FormatException, and nothing here catches it.
        /// </summary>
        protected static string F(string key, params object[] args)
        {
            return string.Format(S(key), args);
        }

        /// <summary>
        /// Registers this instance under gameName only when the map has no handler for that name
        /// yet. It then applies the culture named in the UILanguage file to both the UI culture and
        /// the formatting culture. Formatting culture affects number parsing in GetAwardData, date
        /// cells in the Markdown tables and title casing in ToTitle.
        /// </summary>
        public SpecificGameInfo(string gameName, string gameID)
        {
            gamename = gameName;
            gameid = gameID;

            // The first instance constructed for a name wins. GetGameStatsHandler later writes
            // through the indexer, which replaces the entry regardless.
            if (!gameStatsMap.ContainsKey(gameName))
                gameStatsMap[gameName] = this;

            // Apply the verified UI language the moment the host starts.
            try
            {
                string p = ProcessUtils.GetFullyQualifiedFileName("UILanguage.txt", false);
                if (System.IO.File.Exists(p))
                {
                    // Surrounding whitespace is trimmed, and an empty or blank file leaves the
                    // cultures as they are.
                    string c = AppFile.ReadAllText(p).Trim();
                    if (!string.IsNullOrWhiteSpace(c))
                    {
                        // GetCultureInfo throws CultureNotFoundException for an unknown name. The
                        // catch below swallows it, so the current cultures stay in place.
                        CultureInfo ci = CultureInfo.GetCultureInfo(c);
                        CultureInfo.CurrentUICulture = ci;
                        CultureInfo.CurrentCulture = ci;
                    }
                }
            }
            catch { /* fall back to English */ }
        }

        /// <summary>
        /// Leaves the instance out of the registry and skips the language file. gameid and gamename
        /// stay "None" unless they are set later.
        /// </summary>
        public SpecificGameInfo()
        { }

        /// <summary>
        /// Returns the cached handler for the name if there is one. Otherwise it creates a handler
        /// from the lower-cased name, stores it under the name exactly as passed, and returns it.
        /// Null or empty input and unknown names give null. Because the map ignores case, a later
        /// call with any casing finds the cached entry. The "all games" case is the exception: it
        /// builds a new GeneralGameData on every call and never caches it.
        /// </summary>
        public static SpecificGameInfo GetGameStatsHandler(string game)
        {
            Logger.Log("GetGameStatsHandler called for game: " + game);

            // Returning here keeps null away from the dictionary lookup, which would throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(game) == true)
                return null;

            // 1) Try exact dictionary match first
            SpecificGameInfo gamestats;
            if (gameStatsMap.TryGetValue(game, out gamestats))
                return gamestats;

            // 2) If not found, try friendly-name-based lookup by creating the correct handler
            switch (game.ToLower())
            {
                // Matching uses the lower-cased name while the cache key keeps the caller's
                // casing; the case-insensitive comparer makes the two equivalent. Each case stores
                // the new handler through the indexer, and the TryGetValue that follows reads it
                // straight back.
                case "valorant":
                    Logger.Log("GetGameStatsHandler: Creating new ValorantStats handler for game: " + game);
                    gameStatsMap[game] = new ValorantStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                // Both spellings create the same handler type. Because the key is the name as
                // passed, each spelling still gets its own cached instance with its own match
                // state.
                case "overwatch 2":
                case "overwatch":
                    Logger.Log("GetGameStatsHandler: Creating new Overwatch 2 handler for game: " + game);
                    gameStatsMap[game] = new OverwatchStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "rocket league":
                    Logger.Log("GetGameStatsHandler: Creating new Rocket League handler for game: " + game);
                    gameStatsMap[game] = new RocketLeagueStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "counter-strike 2":
                    Logger.Log("GetGameStatsHandler: Creating new CounterStrike League handler for game: " + game);
                    gameStatsMap[game] = new CS2Stats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "fortnite":
                    Logger.Log("GetGameStatsHandler: Creating new Fortnite handler for game: " + game);
                    gameStatsMap[game] = new FortniteStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "league of legends":
                    Logger.Log("GetGameStatsHandler: Creating new League of Legends handler for game: " + game);
                    gameStatsMap[game] = new LOLStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "apex legends":
                    Logger.Log("GetGameStatsHandler: Creating new Apex Legends League handler for game: " + game);
                    gameStatsMap[game] = new ApexStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "dota 2":
                    Logger.Log("GetGameStatsHandler: Creating new Dota 2 handler for game: " + game);
                    gameStatsMap[game] = new Dota2Stats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "marvel rivals":
                    Logger.Log("GetGameStatsHandler: Creating new Marvel Rivals handler for game: " + game);
                    gameStatsMap[game] = new MarvelRivalsStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "2xko":
                    Logger.Log("GetGameStatsHandler: Creating new 2XKO handler for game: " + game);
                    gameStatsMap[game] = new XKOStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;


                // As with the pair above, each spelling ends up with a separate cached instance.
                case "rainbow six siege":
                case "rainbow six siege x": // In case the later gets renamed back to "Rainbow Six Siege"?
                    Logger.Log("GetGameStatsHandler: Creating new Rainbow Six Siege X handler for game: " + game);
                    gameStatsMap[game] = new Rainbow6Stats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "pubg":
                    Logger.Log("GetGameStatsHandler: Creating new Rainbow Siege Six handler for game: " + game);
                    gameStatsMap[game] = new PUBGStats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "team fortress 2":
                    Logger.Log("GetGameStatsHandler: Creating new Team Fortress 2 handler for game: " + game);
                    gameStatsMap[game] = new TF2Stats();
                    gameStatsMap.TryGetValue(game, out gamestats);
                    return gamestats;

                case "all games":
                    Logger.Log("GetGameStatsHandler: Creating new All Games handler for game: " + game);
                    // The result is returned without caching. Any state it holds, such as MatchID
                    // or the grid, therefore starts fresh on every lookup, and each bulk caller
                    // works with a new instance.
                    return new GeneralGameData();
            }

            // 3) Not a known game
            Logger.Log("GetGameStatsHandler: Game not found in dictionary and unable to create handler: " + game);
            return null;
        }

        /// <summary>
        /// Returns the handler's GetMatches text. The result is null for an unknown name or when
        /// anything throws, and the exception message is logged.
        /// </summary>
        public static string GetMatchString(string GameName, int numMatches)
        {
            string ret = null;
            try
            {
                SpecificGameInfo gamestats = SpecificGameInfo.GetGameStatsHandler(GameName);
                if (gamestats != null)
                    ret = gamestats.GetMatches(numMatches);
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetMatches : " + ex.Message);
            }
            return ret;

        }
        /// <summary>
        /// Follows the same pattern as GetMatchString, but calls GetMatchAvgs. The base
        /// implementation of that method returns null.
        /// </summary>
        public static string GetAvgMatchStats(string GameName, int numMatches)
        {
            string ret = null;
            try
            {
                SpecificGameInfo gamestats = SpecificGameInfo.GetGameStatsHandler(GameName);
                if (gamestats != null)
                    ret = gamestats.GetMatchAvgs(numMatches);

            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetMatches : " + ex.Message);
            }
            return ret;

        }

        /// <summary>
        /// Loads up to daysBack days of matches for the handler's gameid and can drop records still
        /// flagged active. It then sorts newest first and can cut the list to take entries. An
        /// unknown game, a blank gameid or any exception gives an empty list, never null.
        /// </summary>
        public static List<IMatchStats> GetRecentMatchesForGame(
                string gameName,
                int daysBack = 90,
                bool includeActive = true,
                int? take = null)
        {
            var result = new List<IMatchStats>();

            try
            {
                // Resolve handler so we know the canonical gameid key for IMatchStats
                var handler = GetGameStatsHandler(gameName);
                // A handler still holding the "None" default passes this test and is read under
                // that key.
                if (handler == null || string.IsNullOrWhiteSpace(handler.gameid))
                    return result;

                // Read from the same backing store GetMatches() uses
                var all = new IMatchStats()
                                         .ReadAllMatches<IMatchStats>(handler.gameid, daysBack) ?? new List<IMatchStats>();

                if (!includeActive)
                {
                    // RemoveAll changes the list returned by the read, before any ordering is
                    // applied.
                    all.RemoveAll(m => m.bMatchActive);
                }

                // Newest first
                var ordered = all.OrderByDescending(m => m.TimeStamp);

                // A take of null, zero or a negative number returns everything. Example: with 12
                // matches loaded, take 5 gives the 5 newest and take 0 gives all 12.
                result = (take.HasValue && take.Value > 0)
                    ? ordered.Take(take.Value).ToList()
                    : ordered.ToList();
            }
            catch (Exception ex)
            {
                Logger.Log($"GetRecentMatchesForGame error for '{gameName}': {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns the newest finished match within 90 days, or null. Each call first asks the
        /// handler to push new stats to the cloud, so a lookup can trigger that work. Any exception
        /// is logged, and null is returned.
        /// </summary>
        public static IMatchStats GetLastestMatch(string gameName)
        {
            IMatchStats latestMatch = null;

            try
            {
                // Resolve handler so we know the canonical gameid key for IMatchStats
                var handler = GetGameStatsHandler(gameName);
                handler.SendNewStatsToCloud();

                if (handler == null || String.IsNullOrWhiteSpace(handler.gameid))
                    return latestMatch;

                // Active records are excluded here, unlike the default of GetRecentMatchesForGame,
                // so an in-progress match never counts as the latest one.
                latestMatch = (new IMatchStats()
                                     .ReadAllMatches<IMatchStats>(handler.gameid, 90) ?? new List<IMatchStats>())
                                     .Where(m => !m.bMatchActive)
                                     .OrderByDescending(m => m.TimeStamp)
                                     .FirstOrDefault();
                return latestMatch;
            }
            catch (Exception ex)
            {
                Logger.Log($"GetRecentMatchesForGame error for '{gameName}': {ex.Message}");
            }

            return latestMatch;
        }

        /// <summary>
        /// Scans the latest finished match of every supported game and returns the game whose match
        /// has the greatest timestamp. Only a strictly later time replaces the current best, so on
        /// a tie the earlier entry in SupportedGames wins. Returns an empty string when no game has
        /// a match. Each GetLastestMatch call also pushes stats to the cloud, so one call here does
        /// that for every supported game.
        /// </summary>
        public static string GetLastGamePlayed()
        {
            string best = null;
            DateTime? bestTime = null;

            foreach (var game in SupportedGames)
            {
                var match = GetLastestMatch(game);
                if (match == null) continue;

                if (bestTime == null || match.TimeStamp > bestTime.Value)
                {
                    bestTime = match.TimeStamp;
                    best = game;
                }
            }

            return best ?? string.Empty;
        }

        /// <summary>
        /// Builds a Markdown table with one column per match from the last 90 days, active ones
        /// included, newest first, and one row per system metric. Example: three matches give the
        /// header "| Metric | t1 | t2 | t3 |" and the separator "|--------|---|---|---|". Values of
        /// zero or below show as a dash.
        /// </summary>
        public static string GetMatchesSystemDataMarkdown(string gameName)
        {
            var matches = GetRecentMatchesForGame(gameName, daysBack: 90, includeActive: true);
            if (matches == null || matches.Count == 0)
                return $"No match data found for {gameName}.";

            matches = matches.OrderByDescending(m => m.TimeStamp).ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"## {gameName} — System Metrics");
            sb.AppendLine();

            // Header row
            sb.Append("| Metric |");
            foreach (var m in matches)
                sb.Append($" {m.TimeStamp:MMM dd hh:mm tt} |");
            sb.AppendLine();

            // Separator row
            sb.Append("|--------|");
            // The separator needs one cell per match, so Markdown sees the same column count as in
            // the header.
            foreach (var _ in matches)
                sb.Append("---|");
            sb.AppendLine();

            AppendMetricRow(sb, "Avg FPS", matches, m => FmtFps(m.AverageFPS));
            AppendMetricRow(sb, "Avg CPU %", matches, m => FmtPercent(m.AverageCPU));
            AppendMetricRow(sb, "Avg GPU %", matches, m => FmtPercent(m.AverageGPU));
            AppendMetricRow(sb, "Avg Memory (MB)", matches, m => FmtPercent(m.AverageMemoryUsed));
            AppendMetricRow(sb, "Avg Latency (ms)", matches, m => FmtMs(m.AverageLatency));
            AppendMetricRow(sb, "Avg Signal Strength (%)", matches, m => FmtPercent(m.AverageSignalStrength));

            return sb.ToString();
        }

        /// <summary>
        /// Writes the metric name, then one cell per match in the same order as the header, so each
        /// value sits under its timestamp.
        /// </summary>
        private static void AppendMetricRow(
            StringBuilder sb,
            string metricName,
            List<IMatchStats> matches,
            Func<IMatchStats, string> valueSelector)
        {
            sb.Append($"| {metricName} |");
            foreach (var m in matches)
                sb.Append($" {valueSelector(m)} |");
            sb.AppendLine();
        }

        /// <summary>
        /// Sets the rank direction for GetSystemMetricRank. CPU, GPU, latency and memory rank
        /// ascending, so the smallest value is position 1. FPS and every other name, signal
        /// strength included, rank descending.
        /// </summary>
        private static bool LowerIsBetter(string metric)
        {
            switch (metric)
            {
                case nameof(IMatchStats.AverageCPU):
                case nameof(IMatchStats.AverageGPU):
                case nameof(IMatchStats.AverageLatency):
                case nameof(IMatchStats.AverageMemoryUsed):
                    return true;

                case nameof(IMatchStats.AverageFPS):
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Zero, negative and NaN values render as a dash, because value &gt; 0f is false for NaN.
        /// Positive values keep up to two decimals in the current culture, e.g. 143.456 becomes
        /// "143.46" and 60 becomes "60".
        /// </summary>
        private static string FmtFps(float value)
        {
            return value > 0f ? value.ToString("0.##") : "—";
        }

        private static string FmtPercent(float value)
        {
            // At most one decimal is shown, e.g. 45.27 becomes "45.3" and 50 becomes "50".
            return value > 0f ? value.ToString("0.#") : "—";
        }

        private static string FmtMs(float value)
        {
            // MathF.Round rounds half to even, so 42.6 becomes "43" but 42.5 becomes "42".
            return value > 0f ? MathF.Round(value).ToString("0") : "—";
        }

        /// <summary>
        /// Renders the subclass's current-match grid as Markdown after ApplyIgnoreItems. Grid row 1
        /// acts as a sentinel: if any of its cells contains "No Match", in any case (which also
        /// covers "No Matches"), a fixed empty-state message is returned instead of a table. Grids
        /// with fewer than two rows, or with a null or empty row 1, skip the check.
        /// </summary>
        public virtual string GetMatchDataMarkdown(List<AppInfoExtended> appinfoextendedlist)
        {
            var rows = GetMatchData(appinfoextendedlist); // typed grid for the active GameID
            if (rows != null && rows.Length > 1 &&
                rows[1] != null && rows[1].Count > 0)
            {
                // "No Matches" / "No Match" signal an empty state.
                foreach (var cell in rows[1])
                {
                    var text = cell?.Trim() ?? string.Empty;
                    if (text.Contains("No Matches", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains("No Match", StringComparison.OrdinalIgnoreCase))
                    {
                        return "No match data available. Play a match to get started!";
                    }
                }
            }

            // Filtering runs after the sentinel check, so dropping row 1 during filtering cannot
            // hide the empty-state message.
            var filtered = ApplyIgnoreItems(rows);
            return ToMarkdownTable(filtered);
        }

        /// <summary>
        /// Works like GetMatchDataMarkdown, but over the full history grid from GetAllMatches.
        /// </summary>
        public virtual string GetAllMatchesMarkdown(List<AppInfoExtended> appinfoextendedlist)
        {
            var rows = GetAllMatches(appinfoextendedlist);
            if (rows != null && rows.Length > 1 &&
                rows[1] != null && rows[1].Count > 0)
            {
                foreach (var cell in rows[1])
                {
                    var text = cell?.Trim() ?? string.Empty;
                    if (text.Contains("No Matches", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains("No Match", StringComparison.OrdinalIgnoreCase))
                    {
                        return "No match data available. Play a match to get started!";
                    }
                }
            }

            var filtered = ApplyIgnoreItems(rows);
            return ToMarkdownTable(filtered);
        }

        /// <summary>
        /// Compares the last match's system metrics with the averages over the last
        /// {days} days, the metric's rank within that window and the competition average.
        /// Output is Markdown with one row per metric.
        /// </summary>
        public static string GetSystemMetricsComparisonMarkdown(string gameName, int days = 90)
        {
            // GetRecentMatchesForGame returns newest-first.
            var matches = GetRecentMatchesForGame(gameName, daysBack: 90, includeActive: true);
            // The match list always covers 90 days and days only narrows it, so a days value above
            // 90 behaves like 90.
            if (matches == null || matches.Count == 0)
                return $"No match data found for {gameName}.";

            // last is the newest of all loaded matches, active ones included, and is picked before
            // the days filter. Whenever recent is non-empty, last is therefore also in recent.
            var last = matches.OrderByDescending(m => m.TimeStamp).First();
            var recent = matches.Where(m => m.TimeStamp >= DateTime.UtcNow.AddDays(-days)).ToList();
            if (recent.Count == 0)
                return $"No match data in last {days} days for {gameName}.";

            // competition rollup (row for this GameID; null → blank column)
            CompSystemStats sz = null;
            var handler = GetGameStatsHandler(gameName);
            // gid is both the handler's storage key and the key searched in the competition list.
            string gid = handler.gameid;
            try
            {
                // The competition row's JSONString is parsed into CompSystemStats. A missing row,
                // blank JSON or a parse error leaves sz null, and the last column is then blank.
                string jsonString = handler.GetCompData(gid).JSONString; 
                if (! String.IsNullOrWhiteSpace(jsonString))
                    sz = Newtonsoft.Json.JsonConvert.DeserializeObject<CompSystemStats>(jsonString);;
            }
            catch { sz = null; }

            var sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine($"## {gameName} — System Performance Last Match");
            sb.AppendLine();

            sb.AppendLine("| Metric | Last Match | Avg Last 90 Days | Rank Last 90 Days | Competition Avg (90d) |");
            sb.AppendLine("|--------|------------|------------------|-------------------|----------------------|");

            // Each row calls RankSystem, which reloads the match list, so building this table
            // reads the match store seven times: once above and once per metric.
            AppendRow(sb, "Average FPS",
                FmtFps(last.AverageFPS),
                FmtFps(recent.Average(m => m.AverageFPS)),
                RankSystem(gameName, nameof(IMatchStats.AverageFPS), days),
                sz != null ? FmtFps(sz.AverageFPS) : "");

            AppendRow(sb, "CPU Usage %",
                FmtPercent(last.AverageCPU),
                FmtPercent(recent.Average(m => m.AverageCPU)),
                RankSystem(gameName, nameof(IMatchStats.AverageCPU), days),
                sz != null ? FmtPercent(sz.AverageCPU) : "");

            AppendRow(sb, "GPU Usage %",
                FmtPercent(last.AverageGPU),
                FmtPercent(recent.Average(m => m.AverageGPU)),
                RankSystem(gameName, nameof(IMatchStats.AverageGPU), days),
                sz != null ? FmtPercent(sz.AverageGPU) : "");

            AppendRow(sb, "Memory Usage %",
                FmtPercent(last.AverageMemoryUsed),
                FmtPercent(recent.Average(m => m.AverageMemoryUsed)),
                RankSystem(gameName, nameof(IMatchStats.AverageMemoryUsed), days),
                sz != null ? FmtPercent(sz.AverageMemoryUsed) : "");

            AppendRow(sb, "Latency (ms)",
                FmtMs(last.AverageLatency),
                FmtMs(recent.Average(m => m.AverageLatency)),
                RankSystem(gameName, nameof(IMatchStats.AverageLatency), days),
                sz != null ? FmtMs(sz.AverageLatency) : "");

            AppendRow(sb, "Signal Strength",
                FmtPercent(last.AverageSignalStrength),
                FmtPercent(recent.Average(m => m.AverageSignalStrength)),
                RankSystem(gameName, nameof(IMatchStats.AverageSignalStrength), days),
                sz != null ? FmtPercent(sz.AverageSignalStrength) : "");

            return sb.ToString();
        }

        /// <summary>
        /// Writes one five-cell row. An empty comp string leaves the competition cell blank.
        /// </summary>
        private static void AppendRow(StringBuilder sb, string metric, string last, string avg, string rank, string comp)
        {
            sb.AppendLine($"| {metric} | {last} | {avg} | {rank} | {comp} |");
        }

        /// <summary>
        /// These overloads take double, the type CompSystemStats uses. FPS is shown here with no
        /// decimals, while the float overload keeps up to two.
        /// </summary>
        private static string FmtFps(double v) => v > 0 ? v.ToString("0") : "—";
        private static string FmtPercent(double v) => v > 0 ? v.ToString("0.#") : "—";
        private static string FmtMs(double v) => v > 0 ? Math.Round(v).ToString("0") : "—";

        /// <summary>
        /// Example: (2, 7) becomes "2 of 7". A position of 0 becomes an empty cell.
        /// </summary>
        private static string RankSystem(string gameName, string metric, int days)
        {
            var (pos, total) = GetSystemMetricRank(gameName, metric, days);
            return pos > 0 ? $"{pos} of {total}" : "";
        }

        /// <summary>
        /// Ranks the newest match's value against all positive values in the window, after rounding
        /// each value half to even into an int. Example for FPS, where higher is better: rounded
        /// values 60, 90, 90 and 120 with last = 90 sort ascending, reverse to 120, 90, 90, 60, and
        /// FindIndex returns 1, so the result is (2, 4). If the last value rounds to zero or below,
        /// the result is (0, window count).
        /// </summary>
        private static (int Position, int Total) GetSystemMetricRank(string gameName, string metric, int days)
        {
            var matches = GetRecentMatchesForGame(gameName, daysBack: 90, includeActive: true);
            if (matches == null || matches.Count == 0) return (0, 0);

            var window = matches.Where(m => m.TimeStamp >= DateTime.UtcNow.AddDays(-days)).ToList();
            if (window.Count == 0) return (0, 0);

            var last = window.OrderByDescending(m => m.TimeStamp).First();

            // An unknown metric name maps to int.MinValue. The positive checks below exclude that
            // value, so an unrecognised metric always gets position 0.
            int ReadInt(IMatchStats m) => metric switch
            {
                nameof(IMatchStats.AverageFPS) => (int)Math.Round(m.AverageFPS),
                nameof(IMatchStats.AverageCPU) => (int)Math.Round(m.AverageCPU),
                nameof(IMatchStats.AverageGPU) => (int)Math.Round(m.AverageGPU),
                nameof(IMatchStats.AverageLatency) => (int)Math.Round(m.AverageLatency),
                nameof(IMatchStats.AverageMemoryUsed) => (int)Math.Round(m.AverageMemoryUsed),
                nameof(IMatchStats.AverageSignalStrength) => (int)Math.Round(m.AverageSignalStrength),
                _ => int.MinValue
            };

            int lastValue = ReadInt(last);
            if (float.IsNaN(lastValue) || lastValue <= 0) return (0, window.Count);

            bool lower = LowerIsBetter(metric);

            var sorted = window
                .Select(m => ReadInt(m))
                .Where(v => !float.IsNaN(v) && v > 0)
                .OrderBy(v => v)
                .ToList();

            // Reversing turns ascending order into descending for higher-is-better metrics, so
            // position 1 is always the best value.
            if (!lower) sorted.Reverse();

            // FindIndex returns the first equal value, so tied matches share the best of their
            // positions. lastValue is itself in the list, so it is always found here.
            int pos = sorted.FindIndex(v => v == lastValue);
            return pos < 0 ? (0, sorted.Count) : (pos + 1, sorted.Count);
        }

        /// <summary>
        /// Stores the active flag. MatchID keeps matchid only when the match is active and an id
        /// was given; in every other case it is cleared to empty, and IsMatchActive then reports
        /// false. The return value is the flag as passed, so it is true even when a null matchid
        /// leaves MatchID empty.
        /// </summary>
        public virtual bool UpdateMatchStatus(bool bactive, string matchid)
        {
            Logger.Log("Update Match Status: " + this.gamename + " bactive = " + bactive + " matchid = " + matchid);

            bMatchActive = bactive;
            if (bactive == true && matchid != null)
            {
                MatchID = matchid;
            }
            else
            {

                MatchID = "";
            }

            return bactive;
        }

        public virtual string GetActiveMatchID()
        {
            return MatchID;
        }

        /// <summary>
        /// Reads match text from storage by this handler's gameid, passing n through.
        /// </summary>
        public virtual string GetMatches(int n)
        {
            IMatchStats matchStats = new IMatchStats();
            return matchStats.ReadMatches<IMatchStats>(gameid, n);
        }

        // This function removes "bad" matches and extra active updates
        public virtual bool RemoveBadMatches<T>(List<T> allmatches) where T : IMatchStats
        {
            // Sorts oldest first and walks backwards, so RemoveAt never shifts an index that is
            // still to be visited. An active record survives only in the newest position; earlier
            // active records are extra in-progress updates and are removed. Finished records are
            // removed when IsBadMatch says so. Example: [done A, active B, active C] becomes [A,
            // C]. The list is changed in place, and the method returns true if anything was
            // removed.
            bool bBadMatches = false;

            allmatches.Sort((a, b) => a.TimeStamp.CompareTo(b.TimeStamp));

            for (int i = allmatches.Count - 1; i >= 0; i--)
            {
                // The check uses the current, shrinking Count. So when the newest record is
                // removed as bad, an active record just before it becomes the last one and is
                // kept.
                if (allmatches[i].bMatchActive && i != allmatches.Count - 1)
                {
                    // There is an extra update that needs to be removed
                    allmatches.RemoveAt(i);
                    bBadMatches = true;
                }
                else if (IsBadMatch(allmatches[i]) && allmatches[i].bMatchActive != true)
                {
                    // Either bad duration or endtime, or not enough samples
                    allmatches.RemoveAt(i);
                    bBadMatches = true;
                }
            }

            if (bBadMatches == true)
                allmatches.Sort((a, b) => a.TimeStamp.CompareTo(b.TimeStamp));

            return bBadMatches;
        }

        /// <summary>
        /// The base rule accepts every match. RemoveBadMatches consults it only for records not
        /// flagged active.
        /// </summary>
        public virtual bool IsBadMatch(IMatchStats match)
        {
            return false;
        }

        /// <summary>
        /// Filters the grid by the game's stats dictionary. The first non-empty row always passes
        /// as the header. Each later row passes only when its first cell, normalised, is a known
        /// label that is not marked ignoreItem. Surviving rows are packed to the front of a new
        /// array of the same length, with null slots at the end, and null or empty rows are
        /// dropped.
        /// </summary>
        protected List<string>[] ApplyIgnoreItems(List<string>[] rows)
        {
            if (rows == null)
                return rows;

            string json = IMatchStats.GetStatsDictionary(gameid);
            if (string.IsNullOrWhiteSpace(json))
                return rows;

            // Whitelist: only UI/metadata fields (defined in stats.*.json) pass through.
            // Other columns in the row data are treated as extraneous and dropped.
            BuildAllowedAndIgnoredSets(json, out var allowed, out var ignored);

            // No recognised labels means the JSON gave nothing to filter on, so the grid passes
            // through unchanged instead of being emptied.
            if (allowed.Count == 0)
                return rows;

            var filtered = new List<string>[rows.Length];
            int c = 0;

            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (r == null || r.Count == 0)
                    continue;

                // The first non-empty row becomes the header even when null rows come before it,
                // and its labels are not checked.
                if (c == 0)
                {
                    filtered[c++] = r;
                    continue;
                }

                // Normalising drops case, spaces and punctuation, so a row labelled "Avg. Kills"
                // matches a field written "avgKills" or "avg_kills".
                var key = Norm(r[0] ?? string.Empty);
                if (!allowed.Contains(key))
                    continue;                 // drop extraneous column

                if (ignored.Contains(key))
                    continue;                 // drop ignoreItem column

                filtered[c++] = r;

                if (c >= filtered.Length)
                    break;
            }

            return filtered;
        }

        // dictionary: JSON keys
        // array:      fields[].field (labels and/or canonical fields)
        private void BuildAllowedAndIgnoredSets(string json, out HashSet<string> allowed, out HashSet<string> ignored)
        {
            // For the fields-array form, each field name is added, together with its displayName
            // under the culture name, the two-letter language, en-US and en. Unlike EnsureLabels,
            // every one of those languages is added, not just the first found. For the dictionary
            // form, each key and its description are added. When ignoreItem is true, the same
            // variants also go into ignored. A parse error is logged and keeps whatever was
            // collected before it.
            allowed = new HashSet<string>(StringComparer.Ordinal);
            ignored = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                var root = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                var fields = root?["fields"] as Newtonsoft.Json.Linq.JArray;

                if (fields != null)
                {
                    var ci = CultureInfo.CurrentUICulture;
                    var langs = new[] { ci.Name, ci.TwoLetterISOLanguageName, "en-US", "en" };

                    foreach (Newtonsoft.Json.Linq.JObject f in fields.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        var fieldName = f["field"]?.ToString();
                        if (string.IsNullOrWhiteSpace(fieldName))
                            continue;

                        // A token that cannot convert to bool throws here. The catch at the end
                        // logs it and leaves the sets partly built.
                        bool ignoreItem = f["ignoreItem"]?.Value<bool>() == true;

                        AddLabelVariants(fieldName, allowed, ignored, ignoreItem);

                        var i18n = f["i18n"] as Newtonsoft.Json.Linq.JObject;
                        if (i18n != null)
                        {
                            foreach (var lang in langs)
                            {
                                // A missing language entry, or one that is not an object, yields
                                // null and is skipped.
                                var display = (i18n[lang] as Newtonsoft.Json.Linq.JObject)?["displayName"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(display))
                                    AddLabelVariants(display, allowed, ignored, ignoreItem);
                            }
                        }
                    }

                    // Returning here means an object that has a fields array never reaches the
                    // dictionary parse below.
                    return;
                }

                // Legacy dictionary format
                var map = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JObject>>(json);
                if (map == null)
                    return;

                foreach (var kvp in map)
                {
                    var key = kvp.Key;
                    var info = kvp.Value;
                    bool ignoreItem = info?["ignoreItem"]?.Value<bool>() == true;

                    AddLabelVariants(key, allowed, ignored, ignoreItem);

                    // Description text is normalised like a label, so a row whose first cell shows
                    // the description also matches.
                    var desc = kvp.Value?["description"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(desc))
                        AddLabelVariants(desc, allowed, ignored, ignoreItem);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"ApplyIgnoreItems(dict whitelist) failed for {gamename}: {ex.Message}");
            }
        }

        private void AddLabelVariants(
            string label,
            HashSet<string> allowed,
            HashSet<string> ignored,
            bool ignoreItem)
        {
            var normRaw = Norm(label);                    // "acs"
            var normTitle = Norm(ToTitle(label));       // "Acs" -> "acs"

            // Both forms are added because ToTitle also splits camelCase and underscores before
            // normalising. The set ignores the copy when the two come out the same.
            allowed.Add(normRaw);
            allowed.Add(normTitle);

            if (ignoreItem)
            {
                ignored.Add(normRaw);
                ignored.Add(normTitle);
            }
        }

        /// <summary>
        /// Lower-cases with the invariant culture and keeps only letters and digits, so "K/D Ratio"
        /// becomes "kdratio". Null or whitespace input gives an empty string.
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            var lower = s.ToLowerInvariant();
            return new string(lower.Where(char.IsLetterOrDigit).ToArray());
        }

        private HashSet<string> BuildIgnoredLabelSet(string json)
        {
            // Collects only the ignoreItem labels, from either JSON shape, without building an
            // allowed set. Display names and descriptions are added only in their raw normalised
            // form, not also title-cased.
            var ignored = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                var root = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                var fields = root?["fields"] as Newtonsoft.Json.Linq.JArray;

                if (fields != null)
                {
                    var ci = CultureInfo.CurrentUICulture;
                    var langs = new[] { ci.Name, ci.TwoLetterISOLanguageName, "en-US", "en" };

                    foreach (Newtonsoft.Json.Linq.JObject f in fields.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        bool ignore = f["ignoreItem"]?.Value<bool>() == true;
                        if (!ignore) continue;

                        var fieldName = f["field"]?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(fieldName))
                        {
                            ignored.Add(Norm(fieldName));
                            ignored.Add(Norm(ToTitle(fieldName)));
                        }

                        var i18n = f["i18n"] as Newtonsoft.Json.Linq.JObject;
                        if (i18n != null)
                        {
                            foreach (var lang in langs)
                            {
                                var display = (i18n[lang] as Newtonsoft.Json.Linq.JObject)?["displayName"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(display))
                                    ignored.Add(Norm(display));
                            }
                        }
                    }

                    return ignored;
                }

                var map = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JObject>>(json);
                if (map != null)
                {
                    foreach (var kvp in map)
                    {
                        var info = kvp.Value;
                        bool ignore = info?["ignoreItem"]?.Value<bool>() == true;
                        if (!ignore) continue;

                        var key = kvp.Key ?? string.Empty;
                        ignored.Add(Norm(key));
                        ignored.Add(Norm(ToTitle(key)));

                        var desc = kvp.Value?["description"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(desc))
                            ignored.Add(Norm(desc));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"ApplyIgnoreItems: dict parse failed for {gamename} ({gameid}): {ex.Message}");
            }

            return ignored;
        }

        /// <summary>
        /// Drops null and empty rows, then pads every row with empty cells to the width of the
        /// widest row, so each line has the same cell count. The first remaining row becomes the
        /// header. Example: rows of 3, 5 and 4 cells give five columns, the shorter rows padded by
        /// two and one cells.
        /// </summary>
        protected static string ToMarkdownTable(List<string>[] rows)
        {
            if (rows == null)
                return string.Empty;

            var cleaned = rows.Where(r => r != null && r.Count > 0).ToList();
            if (cleaned.Count == 0)
                return string.Empty;

            int maxCols = cleaned.Max(r => r.Count);

            var normalized = cleaned
                .Select(r =>
                {
                    // The padding goes into copies, so the caller's lists are never changed.
                    var copy = new List<string>(r);
                    while (copy.Count < maxCols) copy.Add(string.Empty);
                    return copy;
                })
                .ToList();

            var sb = new StringBuilder();

            // Header row
            sb.Append("| ");
            sb.Append(string.Join(" | ", normalized[0]));
            sb.AppendLine(" |");

            // Separator row
            sb.Append("|");
            for (int i = 0; i < maxCols; i++)
                sb.Append(" --- |");
            sb.AppendLine();

            // Body rows
            for (int r = 1; r < normalized.Count; r++)
            {
                sb.Append("| ");
                sb.Append(string.Join(" | ", normalized[r]));
                sb.AppendLine(" |");
            }

            return sb.ToString();
        }

        // For a game specific app, send these stats to the connected UI client
        public bool SendStatsToClient(List<AppInfoExtended> appInfoExtendedList, bool bAllMatches = false, string activeGame = null)
        {
            // Builds a MatchStats payload and sends it synchronously. In all-matches mode the full
            // history grid goes out as "matchInfo"; otherwise the current grid and the awards go
            // out as "updateMatchStats". The payload name is set only when activeGame is passed
            // in. Wait blocks until the send finishes and wraps any failure in an
            // AggregateException, which reaches the caller.
            MatchStats matchstats = new MatchStats();

            if (string.IsNullOrEmpty(activeGame))
                activeGame = gamename; // if no game passed use this game name
            else
                matchstats.name = activeGame;

            string mode = "updateMatchStats";

            if (bAllMatches == true)
            {
                mode = "matchInfo"; // update client match data table
                // In this mode no awards are set on the payload.
                matchstats.strings = ApplyIgnoreItems(GetAllMatches(appInfoExtendedList));
            }
            else
            {
                matchstats.strings = ApplyIgnoreItems(GetMatchData(appInfoExtendedList));
                // Awards are computed from rowstringlist after GetMatchData has run, so a subclass
                // that refreshes the grid there gets medals for the fresh rows.
                matchstats.awards = GetAwardData();
            }

            string responseString = Newtonsoft.Json.JsonConvert.SerializeObject(matchstats);
            UIClient.SendCommandToClientAsync(mode, responseString, true).Wait();

            return true;
        }


        // ------------------------------------------------------------
        // Returns true when a match with the given MatchID exists for
        // the given GameID.
        // ------------------------------------------------------------
        public static bool IsMatchIDValid(string gameID, string matchID)
        {
            if (string.IsNullOrEmpty(gameID) || string.IsNullOrEmpty(matchID))
                return false;

            try
            {
                // Look back 90 days, reading the IMatchStats records directly by GameID.
                var reader = new IMatchStats();
                var matches = reader.ReadAllMatches<IMatchStats>(gameID, 90);
                if (matches == null || matches.Count == 0)
                    return false;

                // The comparison ignores case and only covers the last 90 days, so an older id
                // counts as invalid.
                return matches.Any(m => string.Equals(m.matchid, matchID, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Logger.Log($"IsMatchIDValid error for GameID={gameID}, MatchID={matchID}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Active means the handler returns a non-empty match id. matchid stays null for an unknown
        /// game and, with the base GetActiveMatchID, is empty when no match is running.
        /// </summary>
        public static bool IsMatchActive(string game, out string matchid)
        {
            bool bActive = false;

            matchid = null;

            SpecificGameInfo gamestats = SpecificGameInfo.GetGameStatsHandler(game);

            if (gamestats != null)
            {
                matchid = gamestats.GetActiveMatchID();
                if(!string.IsNullOrEmpty(matchid))
                {
                    bActive = true;
                }
            }
            else
            {
                Logger.Log("IsMatchActive: Game not found in dictionary: " + game);
            }


            return bActive;
        }

        /// <summary>
        /// Checks only SupportedGames, ignoring case. Names that GetGameStatsHandler also accepts
        /// but that are not in the list return false.
        /// </summary>
        public static bool IsSupportedGame(string game)
        {
            bool ret = false;

            if (SupportedGames.Contains(game, StringComparer.OrdinalIgnoreCase))
                ret = true;

            return ret;
            
        }
        /// <summary>
        /// Asks each supported game's handler, then a new aggregate handler, to push new stats to
        /// the cloud. The results are ignored and the method always returns true. Because handlers
        /// are created on demand, the first call also fills the registry.
        /// </summary>
        public static bool UpdateAllGameStats()
        {
            bool bRet = true;

            foreach (string game in SupportedGames)
            {
                SpecificGameInfo gamestats = SpecificGameInfo.GetGameStatsHandler(game);

                if (gamestats != null)
                    gamestats.SendNewStatsToCloud(); // This will pull the latest match data and send it out
            }

            // Update all games data
            SpecificGameInfo allgamestats = GetGameStatsHandler("All Games");
            if (allgamestats != null)
                allgamestats.SendNewStatsToCloud();

            return bRet;
        }

        /// <summary>
        /// Uses the cached handler when one exists and passes game as the payload name. Otherwise
        /// it asks GetGameStatsHandler, which may create a handler, and passes null so the payload
        /// name stays unset. The "all games" name never hits the cache and always takes the second
        /// path. Returns true only when a handler sent its payload.
        /// </summary>
        public static bool UpdateClientStats(List<AppInfoExtended> appInfoExtendedList, string game, bool bAllMatches = false)
        {
            bool bRet = false;
            SpecificGameInfo gamestats;

            if (gameStatsMap.TryGetValue(game, out gamestats) == true)
            {
                if (gamestats.SendStatsToClient(appInfoExtendedList, bAllMatches, game))
                {
                    bRet = true;
                }
            }
            else
            {
               Logger.Log("UpdateClientStats: Game not found in dictionary:)" + game);
 
                // Not found in dictionary, try to get handler (may create a new one)
                gamestats = GetGameStatsHandler(game);
                if (gamestats != null )
                {
                    if(gamestats.SendStatsToClient(appInfoExtendedList, bAllMatches, null))
                    {
                        bRet = true;
                    }
                }
                else
                {
                    Logger.Log("UpdatClientStats for game " + game + " failed. Game not found in gameStatsMap and unable to create game - not supported - " + game);
                }
            }
            return bRet;
        }

        // update all client stats
        public static bool UpdateAllClientStats(List<AppInfoExtended> appInfoExtendedList, bool bAllMatches = false)
        {
            // A null list becomes an empty one, so handlers never receive null. For each supported
            // game, the game's own handler sends its payload without a name override, then a new
            // aggregate handler sends one named after that game, so the client gets two messages
            // per game. A send failure throws out of the loop; otherwise the method returns true.
            if (appInfoExtendedList == null)
                appInfoExtendedList = new List<AppInfoExtended>();

            // Update for each supported game
            foreach (string game in SupportedGames)
            {
                SpecificGameInfo gamestats = GetGameStatsHandler(game);

                if (gamestats != null) // Game specific handler reports this game
                    gamestats.SendStatsToClient(appInfoExtendedList, bAllMatches);

                // Now update all games
                gamestats = GetGameStatsHandler("All Games");
                if (gamestats != null) // Override base game class reports All Games
                    gamestats.SendStatsToClient(appInfoExtendedList, bAllMatches, game);
            }
            return true;
        }

        // Generates random matches for every supported game (testing only)
        public static bool GenerateRandomMatchesForAllGames(int matchesPerGame = 12, int daysBack = 30)
        {
            // Counts of zero or below fall back to 12 matches over 30 days. Each game runs in its
            // own try, so one failing handler does not stop the others. The success log reports
            // the requested count.
            if (matchesPerGame <= 0)
                matchesPerGame = 12;

            if (daysBack <= 0)
                daysBack = 30;

            try
            {
                foreach (string game in SupportedGames)
                {
                    SpecificGameInfo handler = GetGameStatsHandler(game);
                    if (handler == null || string.IsNullOrWhiteSpace(handler.gameid))
                        continue;

                    try
                    {
                        GenerateRandomMatchesForGame(handler, matchesPerGame, daysBack);
                        Logger.Log($"GenerateRandomMatchesForAllGames: Created {matchesPerGame} matches for {game} ({handler.gameid})");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("GenerateRandomMatchesForAllGames: error generating matches for " + game + ": " + ex.Message);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("GenerateRandomMatchesForAllGames: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The base handler has nothing to push and reports success.
        /// </summary>
        public virtual bool SendNewStatsToCloud()
        {
            return true;
        }

        /// <summary>
        /// GetAvgMatchStats passes this null on to its caller.
        /// </summary>
        public virtual string GetMatchAvgs(int MaxMatches)
        {
            return null;
        }

        public virtual bool UpdateTableData()
        {
            return true;
        }

        /// <summary>
        /// Returns the list itself, not a copy, so a caller that changes it changes this handler's
        /// titles.
        /// </summary>
        public virtual List<string> GetTitles()
        {
            return titles;
        }

        /// <summary>
        /// The base grid is rowstringlist as it is. While every slot is null, ApplyIgnoreItems
        /// keeps it all null and ToMarkdownTable returns an empty string.
        /// </summary>
        public virtual List<string>[] GetMatchData( List<AppInfoExtended> appinfoextendedlist)
        {
            return rowstringlist;
        }

        /// <summary>
        /// Builds medals from grid rows 1 to 24. A row gets no medal when it has fewer than four
        /// cells, has a "/" in column 3, has a zero value in column 1, or has a rank with a zero
        /// part. Example: "4 of 40" is exactly 10%, which gives gold; "7 of 40" is 17.5%, which
        /// gives silver; "4 of 8" gives nothing.
        /// </summary>
        public virtual List<string>[] GetAwardData()
        {

            //For the base class, just calculate some awards

            awards[0] = new List<string>(); // No general awards for base class

            for (int i = 1; i < 25; i++)
            {

                // Rows are expected to be contiguous from 1; the first null row ends the scan.
                if (rowstringlist[i] == null)
                    break;

                // Every visited row gets a list, possibly empty, so awards[i] stays aligned with
                // rowstringlist[i].
                awards[i] = new List<string>();

                if (rowstringlist[i] == null || rowstringlist[i].Count < 4)
                    continue;

                // if it has a fraction like 1/2, then skip it
                if ((rowstringlist[i][3] ?? string.Empty).Contains('/'))
                    continue;

                // Skip zero-value stats (e.g. "0" or "0.0") — no meaningful medal to award
                var rawValue = (rowstringlist[i][1] ?? string.Empty).Trim();
                // The literal checks catch common zero spellings with either decimal separator.
                // The parse below catches others, such as "0.00" or "0 %".
                bool isZeroValue =
                    rawValue == "0" ||
                    rawValue == "0.0" ||
                    rawValue == "0,0" ||
                    rawValue == "0.0%" ||
                    rawValue == "0,0%";

                if (!isZeroValue)
                {
                    var numericText = rawValue.Trim('%');
                    // The current culture is tried first, then the invariant culture. Under a
                    // comma-decimal culture "1,5" reads as 1.5. A value that fails both parses
                    // counts as non-zero.
                    if (double.TryParse(numericText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double numericValue) ||
                        double.TryParse(numericText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out numericValue))
                    {
                        // double.Epsilon is the smallest positive double, so this is in effect an
                        // exact zero test.
                        isZeroValue = Math.Abs(numericValue) < double.Epsilon;
                    }
                }

                if (isZeroValue)
                    continue;

                // Takes the first two digit runs that have at least one non-digit between them. "3
                // of 12" and "#3 (12)" both give 3 and 12; a cell with a single number does not
                // match and earns nothing.
                var match = Regex.Match(rowstringlist[i][3] ?? string.Empty, @"(\d+)\D+(\d+)");

                if (match.Success &&
                    int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num1) &&
                    int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int num2))
                {
                    // A zero position or total means nothing as a rank, and this check also keeps
                    // zero out of the percentile division.
                    if (num1 == 0 || num2 == 0)
                        continue;

                    bool gold, silver, bronze;
                    gold = silver = bronze = false;

                    // If the number is in the top 10% then gold, top 20% = silver, top 30% = bronze
                    double percentile = ((double)num1 / (double)num2) * 100.0;

                    // Positions 1, 2 and 3 win gold, silver and bronze whatever the total. Lower
                    // positions need a total above 10 and a percentile within 10%, 20% or 30%.
                    // Example: "5 of 20" is 25%, which gives bronze; "5 of 10" gives nothing
                    // because the total is not above 10.
                    if (num1 == 1 || ((percentile <= 10.0f || num1 <= 1) && num2 > 10))
                        awards[i].Add(S("Medal_Gold"));
                    else if (num1 == 2 || ((percentile <= 20.0f || num1 <= 2) && num2 > 10))
                        awards[i].Add(S("Medal_Silver"));
                    else if (num1 == 3 || ((percentile <= 30.0f || num1 <= 3) && num2 > 10))
                        awards[i].Add(S("Medal_Bronze"));

                    // Check for overall awards
                    if (i == 1)
                    {
                        // Only row 1's total drives overall awards. Exactly 100 adds the 100-match
                        // award; any multiple of 1000 adds the formatted award, e.g. 2000 gives
                        // F("Award_NMatchesFmt", 2000).
                        if (num2 == 100)
                            awards[0].Add(S("Award_100Matches"));
                        else if (num2 % 1000 == 0)
                            awards[0].Add(F("Award_NMatchesFmt", num2));
                    }
                }

            }
            return awards;
        }

        /// <summary>
        /// The base class returns the same grid as GetMatchData.
        /// </summary>
        public virtual List<string>[] GetAllMatches(List<AppInfoExtended> appinfoextendedlist)
        {

            return rowstringlist;
        }

        /// <summary>
        /// Row numbers are 1-based: row 1 is slot 0. A rownumber of 0, or above 25, throws
        /// IndexOutOfRangeException.
        /// </summary>
        public virtual List<string> GetRowData(int rownumber)
        {
            return rowstringlist[rownumber - 1];
        }

        public List<GameData> ReadGameData(string gameID)
        {
            GameData ret = new GameData();

            // Note: This will delete all the rows after reading them
            return ret.ReadGameDataDestructive(gameID); ;
        }

        /// <summary>
        /// Returns a new five-entry list and leaves the titles field unchanged.
        /// </summary>
        protected List<string> SetTitles()
        {
            List<string> titles = new List<string> { " ", S("Hdr_LastMatch"), S(""), S(""), S("")};
            return titles;
        }

        // Return true if the steam specified game is active
        public bool IsGameActive(string GameName, List<AppInfoExtended> appinfoextendedlist)
        {
            bool retval = false;

            try
            {
                if (appinfoextendedlist == null)
                    return false;

                foreach (AppInfoExtended process in appinfoextendedlist)
                {
                    if (process.IsRunning == true)
                    {
                        if (GameName.ToLower() == "league of legends" && process.Name.Contains("egends"))
                        {
                            Logger.Log("IsGameActive  Name=" + process.Name + " Friendly Name =" + process.FriendlyName + " Should be active = " + process.IsRunning);
                            retval = true;
                            break;
                        }
                        else if (process.FriendlyName != null)
                        {
                            if (process.FriendlyName.Contains("Halo") || process.Name.Contains("Halo"))
                            {
                                Logger.Log(GameName + "  " + process.FriendlyName + " found");
                            }

                            if (process.FriendlyName.ToLower() == GameName.ToLower())
                            {
                                Logger.Log(GameName + " is active");
                                retval = true;
                                break;
                            }

                        }
                    }
                }

                if(retval == false)
                    Logger.Log(GameName + " is not active" );
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in IsGameActive : " + ex.Message);
            }
            return retval;
        }

        /// <summary>
        /// Returns an int as it is and parses anything else from its ToString text. Boxed longs
        /// within int range parse normally, 3.5 gives 0, "99999999999" overflows and gives 0, and
        /// null or non-numeric text gives 0.
        /// </summary>
        public int TryInt(object value)
        {
            if (value == null) return 0;

            // If already numeric
            if (value is int i) return i;

            // Try parsing from string (but ignore failures)
            if (int.TryParse(value.ToString(), out int parsed))
                return parsed;

            // Fallback: return 0 instead of throwing
            return 0;
        }

        /// <summary>
        /// Counts the value in seconds (3600 per hour, 60 per minute) and drops leftover seconds:
        /// 3725 gives "01:02". Hours above 99 just widen the field, e.g. 360000 gives "100:00", and
        /// negative input puts minus signs in both parts.
        /// </summary>
        public string DurationToString(int duration)
        {
            int hours = duration / 3600;
            int remaining = duration % 3600;
            int minutes = remaining / 60;

            return $"{hours:D2}:{minutes:D2}";
        }


        /// <summary>
        /// Every call re-reads compmatchdata.json into the shared cache. It asks the server for a
        /// new list when the file is empty, fails to read or parse, or was last written more than
        /// seven days ago. A server reply that deserialises replaces the in-memory list, but it is
        /// written to the file, and ListAge reset, only when it has at least one entry. The method
        /// always returns a list, which is empty when nothing could be loaded.
        /// </summary>
        public List<GameData> GetCompData()
        {
            // Read the competition data from the local cache, refreshing it
            // from the server when it is missing or older than a week

            try
            {

                int numComps = 1; // by default assume only "ALL GAMES" entry so we know something wrong if we get less than 2 records
                string compMatches = "";

                try
                {
                    // GetLastWriteTime returns a far-past time, without throwing, for a missing
                    // file, and that also triggers the refresh below.
                    ListAge = System.IO.File.GetLastWriteTime(ProcessUtils.GetFullyQualifiedFileName("compmatchdata.json",true));
                    compMatches = AppFile.ReadAllText(ProcessUtils.GetFullyQualifiedFileName("compmatchdata.json",true));
                    compmatchdata = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GameData>>(compMatches);
                    if (compmatchdata != null)
                        numComps = compmatchdata.Count;
                }
                catch (Exception ex)
                {
                    Logger.Log("Exception in GetCompData : " + ex.Message);
                    ListAge = DateTime.MinValue;
                }

                // Example: a file written eight days ago is older than Now minus seven days, so
                // the server is asked even though the file parsed.
                if (String.IsNullOrEmpty(compMatches) || ListAge < DateTime.Now.AddDays(-7))
                {
                    numComps = 1;
                    // The reply is a status string plus raw JSON. Only "success" with non-null
                    // data is used; any other status is logged together with the data.
                    var (status, responseData) = SollaRioMain.ProcessRequest("compmatchdata","",true);

                    if (status == "success")
                    {
                        if (responseData != null)
                        {
                            compmatchdata = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GameData>>(responseData);
                            Logger.Log("GetCompData: Got new compmatchdata list: " + responseData);

                            // numComps was reset to 1 just above, so any non-empty reply is saved.
                            if (compmatchdata != null && compmatchdata.Count >= numComps)
                            {
                                ListAge = DateTime.Now;
                                EncryptedFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName("compmatchdata.json",true), responseData);
                            }
                        }
                    }
                    else
                    {
                        Logger.Log("Error in GetCompData : " + status + "  ResponseData: " + responseData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetCompData : " + ex.Message);
            }

            if(compmatchdata == null)
                compmatchdata = new List<GameData>();
            
            Logger.Log("GetCompData: Loaded data for " + compmatchdata.Count.ToString() + " competitive games");

            return compmatchdata;
        }

        /// <summary>
        /// Returns the first competition entry whose GameID is exactly equal, case included, or
        /// null. Each call goes through the full GetCompData load, file read included.
        /// </summary>
        public GameData GetCompData(string GameID)
        {
            GameData retdata = null;
            try
            {
                List<GameData> complist = GetCompData();
                foreach (GameData data in complist)
                {
                    if (data.GameID == GameID)
                    {
                        retdata = data;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Exception in GetCompData : " + ex.Message);
            }
            return retdata;
        }

        // Randomizes matches for testing. Override in each game subclass.
        public virtual void GenerateRandomMatches(int matchesPerGame, int daysBack)
        {
            // Default: no-op
        }

        // --- Make a single game class generate random fake stats ---
        private static void GenerateRandomMatchesForGame(SpecificGameInfo handler, int matchesPerGame, int daysBack)
        {
            handler.GenerateRandomMatches(matchesPerGame, daysBack);
        }

        // Generates a random timestamp within the last daysBack days 
        protected static DateTime RandomRecentTime(int daysBack)
        {
            // Picks a whole number of minutes in [0, daysBack × 1440), so 30 days reaches back at
            // most 43,199 minutes. A daysBack of zero or less clamps the bound to 1, so the result
            // is the current time.
            var now = DateTime.Now;
            int minutesBack = _rng.Next(0, Math.Max(1, daysBack * 24 * 60));
            return now.AddMinutes(-minutesBack);
        }

        /// <summary>
        /// Maps the [0, 1) range of NextDouble linearly onto the range from min to max.
        /// </summary>
        private static float RandFloat(float min, float max)
        {
            return (float)(_rng.NextDouble() * (max - min) + min);
        }

        // Fill the system stat fields that every IMatchStats record has 
        protected static void PopulateTelemetry(IMatchStats m)
        {
            // Current and average values come from separate ranges, so an average is not derived
            // from its current value. Memory is drawn between 2000 and 16000, and NextDouble below
            // 0.3 marks about 30% of records as on battery power.
            m.CurrentCPU = RandFloat(5f, 95f);
            m.AverageCPU = RandFloat(5f, 80f);

            m.CurrentFPS = RandFloat(30f, 240f);
            m.AverageFPS = RandFloat(30f, 144f);

            m.CurrentLatency = RandFloat(10f, 150f);
            m.AverageLatency = RandFloat(10f, 100f);

            m.CurrentGPU = RandFloat(5f, 99f);
            m.AverageGPU = RandFloat(5f, 85f);

            m.CurrenMemoryUsed = RandFloat(2000f, 16000f);
            m.AverageMemoryUsed = RandFloat(2000f, 16000f);

            m.CurrentSignalStrength = RandFloat(30f, 100f);
            m.AverageSignalStrength = RandFloat(30f, 100f);

            m.GPUName = "Test GPU";
            m.OnBatteryPower = _rng.NextDouble() < 0.3;
        }


        // ---------------------------------------------------------
        // Generate random matches locally for testing without any data from Servers.
        // ---------------------------------------------------------
        public bool GenerateFakeStats()
        {
            // For each supported game that has a handler, it first runs that handler's random
            // match generation, then builds one finished AppInfoExtended entry. The entry gets
            // random telemetry, a process id counting up from 5000 and a start time 10 to 119
            // minutes before now. The whole list is written as indented JSON to AppStats.json. Any
            // failure is logged and returns false.
            try
            {
                var list = new List<AppInfoExtended>();
                var now = DateTime.Now;
                int pid = 5000;

                foreach (var game in SpecificGameInfo.SupportedGames)
                {
                    // Get handler to call it's random match generator
                    var handler = GetGameStatsHandler(game);
                    if (handler == null)
                        continue;

                    handler.GenerateRandomMatches(12, 30);

                    // Falls back to the supported-game name when no friendly name is found for the
                    // gameid.
                    string friendlyName = ProcessUtils.GetFriendlyNameFromDictionary(handler.gameid) ?? game;
                    var item = new AppInfoExtended();

                    item.Id = 0;
                    item.GUID = Guid.NewGuid().ToString("N");
                    item.Name = handler.gameid;
                    item.FriendlyName = friendlyName;
                    item.ProcessID = pid++;
                    item.Path = "C:\\Games\\" + handler.gameid + "\\" + handler.gameid + ".exe";
                    item.FileName = handler.gameid + ".exe";

                    item.Starttime = now.AddMinutes(-_rng.Next(10, 120));
                    item.Endtime = now;

                    // Whole seconds between start and end, e.g. 45 minutes gives 2700.
                    item.Duration = (int)(item.Endtime - item.Starttime).TotalSeconds;
                    item.bIsGame = true;
                    item.bSupportedGame = true;

                    // Entries are written as not running, so IsGameActive reports these games as
                    // inactive.
                    item.IsRunning = false;
                    item.bInMatch = false;

                    item.FPS = _rng.Next(40, 200);
                    item.FPSSamples = _rng.Next(5, 20);

                    item.Latency = _rng.Next(20, 80);
                    item.LatencySamples = _rng.Next(5, 20);

                    item.Signal = _rng.Next(60, 100);
                    item.SignalSamples = _rng.Next(5, 20);

                    item.Memory = _rng.Next(2000, 6000);
                    item.CPU = _rng.Next(5, 70);
                    item.GPU = _rng.Next(5, 95).ToString();

                    item.AudioActiveCount = _rng.Next(0, 5);
                    item.Touched = false;
                    item.SampleRate = 30000;
                    item.SessionID = _rng.Next(1, 99999);

                    list.Add(item);
                }

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented);
                EncryptedFile.WriteAllText(ProcessUtils.GetFullyQualifiedFileName("AppStats.json", true), json);

                Logger.Log("GenerateFakeAppStates: Successfully wrote AppStats.json");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("GenerateFakeAppStates ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The shape expected inside a competition entry's JSONString. Newtonsoft matches property
        /// names without regard to case by default, and absent fields stay 0, which the Fmt helpers
        /// show as a dash.
        /// </summary>
        private sealed class CompSystemStats
        {
            public double AverageCPU { get; set; }
            public double AverageGPU { get; set; }
            public double AverageLatency { get; set; }
            public double AverageMemoryUsed { get; set; }
            public double AverageFPS { get; set; }
            public double AverageSignalStrength { get; set; }
        }

        // ---------------------------------------------------------------
        // Steam Web API support: resolves a vanity URL → SteamID64, reads the
        // player summary, the playtime for a game, and the account's stats and
        // achievements for a game.
        // ---------------------------------------------------------------
        public sealed class ResolveVanityResponse
        {
            /// <summary>
            /// The JsonPropertyName attributes map the lower-case JSON names in the endpoint's
            /// reply onto these properties.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("response")]
            public ResolveVanityInner Response { get; set; }

            public sealed class ResolveVanityInner
            {
                [System.Text.Json.Serialization.JsonPropertyName("success")]
                public int Success { get; set; }   // 1 = match, otherwise no match

                [System.Text.Json.Serialization.JsonPropertyName("steamid")]
                public string SteamId { get; set; }

                [System.Text.Json.Serialization.JsonPropertyName("message")]
                public string Message { get; set; }
            }
        }

        /// <summary>
        /// GetPlayerSummaryAsync takes the first element of Players; a null or empty array gives
        /// null.
        /// </summary>
        public sealed class PlayerSummariesResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("response")]
            public PlayerSummariesInner Response { get; set; }

            public sealed class PlayerSummariesInner
            {
                [System.Text.Json.Serialization.JsonPropertyName("players")]
                public PlayerSummary[] Players { get; set; }
            }
        }

        /// <summary>
        /// Only four summary fields are mapped. System.Text.Json ignores any other properties in
        /// the reply by default.
        /// </summary>
        public sealed class PlayerSummary
        {
            [System.Text.Json.Serialization.JsonPropertyName("steamid")]
            public string SteamId { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("personaname")]
            public string PersonaName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("profileurl")]
            public string ProfileUrl { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("avatarfull")]
            public string AvatarFull { get; set; }
        }

        /// <summary>
        /// GetPlaytimeMinutesAsync reads PlaytimeForever from the entry whose AppId matches the
        /// requested id.
        /// </summary>
        public sealed class OwnedGamesResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("response")]
            public OwnedGamesInner Response { get; set; }

            public sealed class OwnedGamesInner
            {
                [System.Text.Json.Serialization.JsonPropertyName("game_count")]
                public int GameCount { get; set; }

                [System.Text.Json.Serialization.JsonPropertyName("games")]
                public OwnedGame[] Games { get; set; }
            }

            public sealed class OwnedGame
            {
                [System.Text.Json.Serialization.JsonPropertyName("appid")]
                public int AppId { get; set; }

                [System.Text.Json.Serialization.JsonPropertyName("playtime_forever")]
                public int PlaytimeForever { get; set; }   // minutes
            }
        }

        /// <summary>
        /// Parsed with case-insensitive options in GetUserStatsForSteamAsync. PlayerStats is null
        /// when the reply has no playerstats object.
        /// </summary>
        public sealed class UserStatsForGameResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("playerstats")]
            public PlayerStats PlayerStats { get; set; }
        }

        /// <summary>
        /// The Tf2Stat and Tf2Achievement element types are used whatever app id was requested.
        /// </summary>
        public sealed class PlayerStats
        {
            [System.Text.Json.Serialization.JsonPropertyName("steamID")]
            public string SteamId { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("gameName")]
            public string GameName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("stats")]
            public Tf2Stat[] Stats { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("achievements")]
            public Tf2Achievement[] Achievements { get; set; }
        }

        /// <summary>
        /// Value is a long, so large counters fit without overflow.
        /// </summary>
        public sealed class Tf2Stat
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("value")]
            public long Value { get; set; }
        }

        /// <summary>
        /// Achieved and UnlockTime keep the raw numbers from the reply, without conversion.
        /// </summary>
        public sealed class Tf2Achievement
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("achieved")]
            public int Achieved { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("unlocktime")]
            public long UnlockTime { get; set; }
        }

        // ---------------------------------------------------------------
        // Label lookup: the verified language's displayName from the stats*.json `fields[]`,
        // with any per-game extras supplied by the subclass. Built lazily on first use
        // and rebuilt when the culture changes.
        // ---------------------------------------------------------------
        private Dictionary<string, string> _labels;
        /// <summary>
        /// Name of the UI culture that _labels was built for. When the current name differs,
        /// EnsureLabels rebuilds the lookup.
        /// </summary>
        private string _labelsCulture;

        /// <summary>
        /// Per-game extension point. Add fields the subclass presents that the
        /// stats*.json dictionary does not already define with its displayName
        /// under the chosen language.
        /// </summary>
        protected virtual void AddLabelFallbacks(Dictionary<string, string> labels) { }

        // Lazily build label lookup + fallbacks (keys as the subclass reads them)
        // for the verified language, falling back to English when not translated.
        protected void EnsureLabels()
        {
            // The cached lookup is reused only while the current UI culture name is unchanged. In
            // the fields format, each field maps to the first non-blank displayName among the
            // culture name, the two-letter language, en-US and en, otherwise to the field name.
            // Example: for de-DE, with "de" and "en" entries present, the "de" one wins. In the
            // legacy format, each key maps to its ToTitle form. The subclass hook runs last and
            // may add or overwrite entries.
            var ci = CultureInfo.CurrentUICulture;
            if (_labels != null && _labelsCulture == ci.Name) return;

            _labelsCulture = ci.Name;
            _labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string json = IMatchStats.GetStatsDictionary(gameid);

            // The format is chosen by a substring test. If the root's fields value is not an
            // array, nothing is added from it, and only the subclass fallbacks fill the lookup.
            if (!string.IsNullOrWhiteSpace(json) && json.Contains("\"fields\"", StringComparison.Ordinal))
            {
                // Modern format: fields[].field (canonical key) + fields[].i18n[lang].displayName
                var root = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                var fields = root?["fields"] as Newtonsoft.Json.Linq.JArray;
                string[] langs = { ci.Name, ci.TwoLetterISOLanguageName, "en-US", "en" };

                if (fields != null)
                {
                    foreach (var f in fields.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        var fieldName = f["field"]?.ToString();
                        if (string.IsNullOrWhiteSpace(fieldName)) continue;

                        string display = fieldName;
                        var i18n = f["i18n"] as Newtonsoft.Json.Linq.JObject;
                        if (i18n != null)
                        {
                            foreach (var lang in langs)
                            {
                                var d = (i18n[lang] as Newtonsoft.Json.Linq.JObject)?["displayName"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(d)) { display = d; break; }
                            }
                        }

                        _labels[fieldName] = display;
                    }
                }
            }
            else
            {
                // Legacy format: dictionary[name] : { description, ignoreItem }
                var map = string.IsNullOrWhiteSpace(json)
                    ? null
                    : Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JObject>>(json);

                if (map != null)
                {
                    foreach (var kvp in map)
                        _labels[kvp.Key] = ToTitle(kvp.Key);
                }
            }

            AddLabelFallbacks(_labels);
        }

        /// <summary>
        /// Keys match without regard to case. An unknown key falls back to ToTitle, e.g.
        /// "headshot_pct" gives "Headshot Pct".
        /// </summary>
        protected string Label(string fieldKey)
        {
            EnsureLabels();
            return _labels != null && _labels.TryGetValue(fieldKey, out var v) ? v : ToTitle(fieldKey);
        }

        /// <summary>
        /// Turns runs of underscores and hyphens into spaces, splits lower-to-upper camelCase
        /// boundaries, title-cases with the current culture and upper-cases " Id". Example:
        /// "playerId" becomes "player Id", then "Player Id", then "Player ID"; "match_id" becomes
        /// "Match ID". ToTitleCase leaves all-caps words such as "KDA" as they are, and null or
        /// whitespace input is returned unchanged.
        /// </summary>
        protected static string ToTitle(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            string t = System.Text.RegularExpressions.Regex.Replace(s, "[_\\-]+", " ");
            t = System.Text.RegularExpressions.Regex.Replace(t, "([a-z])([A-Z])", "$1 $2");
            t = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t);
            return t.Replace(" Id", " ID");
        }

        /// <summary>
        /// Breaks only at the last space: "Average Damage Per Round" becomes "Average Damage Per
        /// \nRound". A label with no space, or whose only space is at index 0, is returned
        /// unchanged.
        /// </summary>
        protected static string TwoLine(string label)
        {
            int i = label.LastIndexOf(' ');
            return i > 0 ? label[..i] + " \n" + label[(i + 1)..] : label;
        }

        /// <summary>
        /// GetAwardData reads the first digit run as the position. Text built here therefore ranks
        /// correctly there only while the localised pattern puts the position before the total.
        /// </summary>
        protected static string PosOf(int pos, int total)
        {
            return F("Fmt_PosOfTotal", pos, total);
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9, and a null string
        /// throws.
        /// </summary>
        private static bool IsAllDigits(string s) => s.All(char.IsDigit);

        /// <summary>
        /// Read once, when the type is first used. Each endpoint path is appended with a leading
        /// slash, so the stored base should not end in one.
        /// </summary>
        private static readonly string SteamAPIURL = SettingFile.Read("SteamAPIURL.txt", "https://api.steampowered.com");

        // ResolveVanityURL — returns SteamID64 or null.
        protected static async Task<string> ResolveVanityAsync(HttpClient http, string key, string vanity)
        {
            // The key and the vanity name are URL-escaped. The id is returned only when success is
            // 1 and a steamid is present. GetFromJsonAsync throws HttpRequestException on a
            // non-success HTTP status, and that exception reaches the caller.
            string url = $"{SteamAPIURL}/ISteamUser/ResolveVanityURL/v0001/"
                         + $"?key={Uri.EscapeDataString(key)}"
                         + $"&vanityurl={Uri.EscapeDataString(vanity)}";

            var j = await http.GetFromJsonAsync<ResolveVanityResponse>(url);

            if (j?.Response?.Success == 1 && !string.IsNullOrWhiteSpace(j.Response.SteamId))
                return j.Response.SteamId;

            return null;
        }

        // GetPlayerSummaries → persona card.
        protected static async Task<PlayerSummary> GetPlayerSummaryAsync(HttpClient http, string key, string GameID, string steamId64)
        {
            // steamId64 is sent as the only id, and only the first player in the reply is
            // returned. HTTP errors reach the caller as exceptions.
            string url = $"{SteamAPIURL}/ISteamUser/GetPlayerSummaries/v0002/"
                         + $"?key={Uri.EscapeDataString(key)}"
                         + $"&steamids={Uri.EscapeDataString(steamId64)}";

            var j = await http.GetFromJsonAsync<PlayerSummariesResponse>(url);
            return j?.Response?.Players?.FirstOrDefault();
        }

        // Steam Time for a game, in minutes; null when the account doesn't own the game,
        // -1 when the GameID is not a numeric app id.
        protected static async Task<int?> GetPlaytimeMinutesAsync(HttpClient http, string key, string GameID, string steamId64)
        {
            string url = $"{SteamAPIURL}/IPlayerService/GetOwnedGames/v0001/"
                         + $"?key={Uri.EscapeDataString(key)}"
                         + $"&steamid={Uri.EscapeDataString(steamId64)}"
                         + $"&include_appinfo=0"
                         + $"&appids_filter[0]={GameID}";

            var j = await http.GetFromJsonAsync<OwnedGamesResponse>(url);

            // The request has already been sent by this point. A non-numeric GameID only changes
            // the result to -1, and a numeric one returns the matching game's playtime, or null
            // when the reply does not list it.
            if (int.TryParse(GameID, out int id))
            {
                var g = j?.Response?.Games?.FirstOrDefault(game => game.AppId == id);
                return g?.PlaytimeForever;
            }

            return -1;
        }

        // Stats and unlocked achievements for a game.
        protected static async Task<UserStatsForGameResponse> GetUserStatsForSteamAsync(HttpClient http, string key, string GameID, string steamId64)
        {
            // Unlike the other helpers, this one checks the status itself and returns null for any
            // non-success reply instead of throwing. The body is parsed case-insensitively, and
            // malformed JSON still throws JsonException.
            string url = $"{SteamAPIURL}/ISteamUserStats/GetUserStatsForGame/v0002/"
                         + $"?appid={GameID}"
                         + $"&key={Uri.EscapeDataString(key)}"
                         + $"&steamid={Uri.EscapeDataString(steamId64)}";

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            using var res = await http.GetAsync(url);

            if (!res.IsSuccessStatusCode)
                return null;

            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<UserStatsForGameResponse>(json, options);
        }

    }
}
