using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// One program start for the game tests: its data folder and a connected dashboard socket.
/// </summary>
public sealed class GameProgram : IDisposable
{
    public ProgramHarness Program { get; } = new ProgramHarness();
    public UiSocket Ui { get; }

    public GameProgram()
    {
        Program.Start("/noui");
        Ui = Program.Connect("/ws/update");
        Assert.Equal("UpdateSocket", Ui.Ask("hello", "", "helloresponse"));
    }

    public void Dispose()
    {
        Ui.Dispose();
        Program.Dispose();
    }
}

/// <summary>
/// Game events sent with gamedata become matches per game: each game's handler reads them on the
/// next dashboard pass, writes &lt;gameid&gt;matches.json and tells the UI matchcomplete.
/// </summary>
[Collection("program")]
public class GameTests : IClassFixture<GameProgram>
{
    private readonly GameProgram run;

    public GameTests(GameProgram run)
    {
        this.run = run;
    }

    private static object E(string feature, string key, object value) => new { feature, key, value };

    // A JSON text, as the UI passes nested event values.
    private static string J(object value) => JsonConvert.SerializeObject(value);

    private void SendEvents(string gameId, params object[] events)
    {
        foreach (object e in events)
            run.Ui.Send("gamedata", J(new { GameID = gameId, JSONString = J(e) }));
    }

    private string MatchesFile(string gameId) => Path.Combine(run.Program.DataDir, gameId + "matches.json");

    /// <summary>
    /// Sends the events, runs a dashboard pass (the Post Game Report tab updates the UI, which
    /// runs every handler), waits for the game's matchcomplete and returns its finished match.
    /// </summary>
    private JObject Play(string gameId, params object[] events)
    {
        int before = Finished(gameId).Count;
        SendEvents(gameId, events);
        run.Ui.Send("setactivetab", "Post Game Report");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (run.Ui.Receive("matchcomplete") != gameId)
            Assert.True(DateTime.UtcNow < deadline, "no matchcomplete for " + gameId);
        // The handler writes the matches file after it has told the UI.
        while (Finished(gameId).Count == before && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal(before + 1, Finished(gameId).Count);
        Assert.False(File.Exists(Path.Combine(run.Program.DataDir, gameId + ".json")), "the events were not read");
        return Finished(gameId).Last();
    }

    /// <summary>
    /// The row labels of one of a game's dashboard tables (updateMatchStats: the last match,
    /// matchInfo: all matches), as the dashboard gets them when it selects the game.
    /// </summary>
    private List<string> Rows(string game, string table)
    {
        // The UI's messages are handled in turn: what earlier passes sent comes before this reply.
        run.Ui.Ask("getversion", "", "VersionInfo");
        run.Ui.Send("setcurrentgame", game);
        return JToken.Parse(run.Ui.Receive(table))["strings"].Where(r => r.HasValues).Select(r => (string)r[0]).ToList();
    }

    private List<JObject> Finished(string gameId)
    {
        try { return JArray.Parse(File.ReadAllText(MatchesFile(gameId))).OfType<JObject>().Where(m => !(bool)m["bMatchActive"]).ToList(); }
        catch (IOException) { return new List<JObject>(); }
    }

    [Fact]
    public void CounterStrike2()
    {
        var m = Play("22730", E("match_info", "pseudo_match_id", "cs2-1"),
            E("match_info", "roster_3", J(new { is_local = "true", kills = "12", deaths = "5", score = "30" })),
            E("match_info", "match_outcome", "win"));
        Assert.Equal(("cs2-1", 12f, 5f, 30f, true), ((string)m["matchid"], (float)m["kills"], (float)m["deaths"], (float)m["score"], (bool)m["bwin"]));
    }

    [Fact]
    public void Fortnite()
    {
        var m = Play("21216", E("match_info", "pseudo_match_id", "fn-1"), E("kill", "kills", 6), E("me", "total_shots", 40),
            E("match_info", "match_stats", J(new { place = "3", elimination = "7", assist = "2" })), E("phase", "phase", "lobby"));
        Assert.Equal(("fn-1", 7f, 2f, 40f, 3), ((string)m["matchid"], (float)m["kills"], (float)m["assists"], (float)m["shots"], (int)m["rank"]));
    }

    [Fact]
    public void RocketLeague()
    {
        var m = Play("10798", E("match_info", "pseudo_match_id", "rl-1"),
            E("stats", "player_0", J(new[] { new { team = "Blue", player_name = "Me", local = "1", score = "420", goals = "3", saves = "2", shots = "5", assists = "1", team_score = "3" } })),
            E("stats", "player_1", J(new[] { new { team = "Orange", player_name = "Them", local = "0", score = "100", team_score = "1" } })),
            E("match_info", "gameState", "Finished"));
        Assert.Equal(("rl-1", 420.0, 3.0, 2.0, true, 1.0), ((string)m["matchid"], (double)m["score"], (double)m["goals"], (double)m["saves"], (bool)m["bwin"], (double)m["opponent_score"]));
        Assert.Contains("Win", Rows("Rocket League", "updateMatchStats"));
    }

    [Fact]
    public void LeagueOfLegends()
    {
        var m = Play("5426", E("matchState", "matchStart", "true"),
            E("live_client_data", "active_player", J(new { RiotIdGameName = "Me" })),
            E("live_client_data", "events", J(new { Events = new object[] {
                new { EventName = "ChampionKill", KillerName = "Me", VictimName = "Them", Assisters = new string[0] },
                new { EventName = "ChampionKill", KillerName = "Them", VictimName = "Me", Assisters = new[] { "Other" } },
                new { EventName = "GameEnd", Result = "Win", EventTime = 1500.5 } } })));
        Assert.Equal(("Me", 1f, 1f, 1f, true, 1500), ((string)m["name"], (float)m["championkills"], (float)m["kills"], (float)m["deaths"], (bool)m["bwin"], (int)m["duration"]));
    }

    [Fact]
    public void Valorant()
    {
        var m = Play("21640", E("match_info", "pseudo_match_id", "val-1"),
            E("match_info", "scoreboard_0", J(new { is_local = "true", kills = "15", deaths = "9", assists = "4", character = "Sage" })),
            E("match_info", "score", J(new { won = "13", lost = "7" })),
            E("match_info", "match_outcome", "victory"));
        Assert.Equal(("val-1", 15f, 9f, "Sage", 13f, "victory"), ((string)m["matchid"], (float)m["kills"], (float)m["deaths"], (string)m["character"], (float)m["round_wins"], (string)m["outcome"]));
    }

    [Fact]
    public void ApexLegends()
    {
        // A "me" value that is a plain string, not a JSON object, is skipped.
        var m = Play("21566", E("match_info", "pseudo_match_id", "apex-1"), E("me", "name", "Me"),
            E("match_info", "tabs", J(new { kills = "4", assists = "2", damage = "850", teams = "20", players = "60" })),
            E("match_info", "match_summary", J(new { rank = "3", teams = "20", squadKills = "9" })));
        Assert.Equal(("apex-1", 4f, 850f, 3f, 9f), ((string)m["matchid"], (float)m["kills"], (float)m["damage"], (float)m["rank"], (float)m["squadkills"]));
    }

    [Fact]
    public void Dota2()
    {
        // A playing state in the middle of the match keeps the open match.
        var m = Play("7314", E("match_info", "pseudo_match_id", "dota-1"), E("me", "team", "radiant"),
            E("game_state_changed", "game_state", "playing"), E("kill", "kill", new { kills = 5, kill_streak = 3 }), E("death", "death", new { deaths = 2 }),
            E("match_info", "match_ended", new { winner = "radiant" }));
        Assert.Equal(("dota-1", 5, 2, 3, true), ((string)m["matchid"], (int)m["kills"], (int)m["deaths"], (int)m["longestkillstreak"], (bool)m["bwin"]));
    }

    [Fact]
    public void Overwatch2()
    {
        var m = Play("10844", E("match_info", "pseudo_match_id", "ow-1"),
            E("roster", "roster_0", J(new { is_local = "true", kills = "9", deaths = "4", damage = "7000", hero_name = "MERCY" })),
            E("match_info", "match_outcome", "victory"));
        Assert.Equal(("ow-1", 9, 4, 7000, true), ((string)m["matchid"], (int)m["kills"], (int)m["deaths"], (int)m["damage"], (bool)m["bwin"]));
        Assert.Contains("Win", Rows("Overwatch 2", "updateMatchStats"));
    }

    [Fact]
    public void TwoXKO()
    {
        var m = Play("26840", E("match_info", "match_start", ""), E("match_info", "score", J(new { local = 2, enemy = 1 })),
            E("match_info", "local_hits_combo", "12"), E("match_info", "match_outcome", "victory"));
        Assert.Equal((2f, 1f, 12f, true), ((float)m["score"], (float)m["enemyscore"], (float)m["hero1maxcombo"], (bool)m["bwin"]));
    }

    [Fact]
    public void MarvelRivals()
    {
        var m = Play("24890", E("match_info", "match_start", ""),
            E("match_info", "roster_0", J(new { is_local = "true", kills = "11", deaths = "3", assists = "5", character_name = "Storm", team = "1" })),
            E("match_info", "player_stats", J(new { damage_dealt = "15000", total_heal = "200" })),
            E("match_info", "match_outcome", "victory"), E("match_info", "match_end", ""));
        Assert.Equal((11f, 3f, "Storm", 15000f, true), ((float)m["kills"], (float)m["deaths"], (string)m["character_name"], (float)m["damage_dealt"], (bool)m["bwin"]));
        Assert.Contains("Wins", Rows("Marvel Rivals", "matchInfo"));
    }

    [Fact]
    public void RainbowSixSiege()
    {
        var m = Play("10826", E("match_info", "match_start", ""), E("kill", "kill", ""), E("kill", "kill", ""), E("kill", "headshot", ""),
            E("death", "death", ""), E("match_info", "matchOutcome", "victory"), E("match_info", "match_end", ""));
        Assert.Equal((2f, 1f, 1f, true), ((float)m["kills"], (float)m["headshots"], (float)m["deaths"], (bool)m["bwin"]));
    }

    [Fact]
    public void PUBG()
    {
        var m = Play("10906", E("match_info", "pseudo_match_id", "pubg-1"), E("me", "name", "Me"),
            E("kill", "kills", new { name = "kill", data = 4 }), E("me", "total_damage_dealt", 466.5), E("stats", "headshots", 2),
            E("kill", "kills", new { name = "dead" }));
        Assert.Equal(("pubg-1", "Me", 4f, 466.5f, 2f), ((string)m["matchid"], (string)m["name"], (float)m["kills"], (float)m["damage"], (float)m["headshots"]));
    }

    [Fact]
    public void EventsOfAnUnknownGameOrMalformedJsonAreLoggedAndLeaveTheMatchesAlone()
    {
        Play("21640", E("match_info", "pseudo_match_id", "val-keep"),
            E("match_info", "scoreboard_0", J(new { is_local = "true", kills = "3" })), E("match_info", "match_outcome", "defeat"));
        string before = File.ReadAllText(MatchesFile("21640"));

        SendEvents("99999", E("match_info", "pseudo_match_id", "x"));
        run.Ui.Send("gamedata", "{not json");
        run.Ui.Send("gamedata", J(new { GameID = "21640", JSONString = "{\"feature\":\"match_info\",\"key\":" }));
        run.Ui.Send("setactivetab", "Post Game Report");
        // The UI's messages are handled in turn: once getversion is answered the pass is done.
        run.Ui.Ask("getversion", "", "VersionInfo");

        Assert.Equal(before, File.ReadAllText(MatchesFile("21640")));
        Assert.False(File.Exists(Path.Combine(run.Program.DataDir, "99999.json")));
        Assert.False(File.Exists(Path.Combine(run.Program.DataDir, "21640.json")));
        string log = run.Program.LogText;
        Assert.Contains("StoreGameData: unknown game 99999", log);
        Assert.Equal(2, log.Split("ProcessRequest gamedata Error").Length - 1);
    }
}

/// <summary>
/// The dashboard commands, answered from the matches and app records /createstats writes.
/// </summary>
[Collection("program")]
public class DashboardTests
{
    // Reads replies until one of the command whose JSON payload passes the test arrives.
    private static JToken Await(UiSocket ui, string command, Func<JToken, bool> test)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            JToken data = JToken.Parse(ui.Receive(command));
            if (test(data)) return data;
            Assert.True(DateTime.UtcNow < deadline, "no matching " + command);
        }
    }

    private static List<string> RowLabels(JToken stats) => stats["strings"].Where(r => r.HasValues).Select(r => (string)r[0]).ToList();

    [Fact]
    public void DashboardCommandsAnswerFromCreateStatsDataAndResetDataClearsIt()
    {
        using var program = new ProgramHarness();
        program.Run("/createstats");
        program.Start("/noui");
        using var ui = program.Connect();
        ui.Ask("hello", "", "helloresponse");

        var catalog = JArray.Parse(ui.Ask("getsupportedgames", "", "SupportedGames"));
        Assert.Equal(12, catalog.Count);
        Assert.Contains(catalog, g => (string)g["label"] == "Valorant" && (string)g["gameid"] == "21640" && (string)g["supported"] == "Yes");

        ui.Send("getgames");
        var list = Await(ui, "updateGameList", l => true);
        Assert.Contains(list["games"], g => (string)g["value"] == "Valorant" && (string)g["gameID"] == "21640");
        Assert.Equal("All Games", (string)list["games"].Last["value"]);

        // The 12 matches /createstats wrote for Valorant make the metrics and the match tables.
        ui.Send("setcurrentgame", "Valorant");
        var metrics = Await(ui, "updateMetrics", m => (string)m["metrics"][0]["name"] == "Valorant");
        Assert.Equal(12, (int)metrics["metrics"][0]["totalsessions"]);
        Assert.Contains("Kills", RowLabels(Await(ui, "updateMatchStats", s => true)));
        var all = Await(ui, "matchInfo", s => true);
        Assert.Equal(13, all["strings"].First(r => (string)r[0] == "Kills").Count());

        Assert.Equal("21640", (string)JObject.Parse(ui.Ask("getcurrentgame", "", "setCurrentGame"))["gameID"]);
        ui.Send("getmetrics");
        Await(ui, "updateMetrics", m => (string)m["metrics"][0]["name"] == "Valorant");
        ui.Send("getmatchinfo");
        Await(ui, "matchInfo", s => RowLabels(s).Contains("Kills"));
        ui.Send("getgamedata");
        Await(ui, "matchInfo", s => RowLabels(s).Contains("Kills"));
        Assert.Contains((string)JObject.Parse(ui.Ask("getlastplayedgame", "", "setLastPlayedGame"))["value"], catalog.Select(g => (string)g["label"]));
        ui.Send("setactivepage", "Game Performance");
        ui.Send("setactivetab", "Post Game Report");
        Await(ui, "updateGameList", l => true);

        // "All Games" lists every game that has matches.
        ui.Send("setcurrentgame", "All Games");
        var games = Await(ui, "matchInfo", s => (string)s["name"] == "All Games");
        Assert.Equal(catalog.Select(g => (string)g["label"]).OrderBy(x => x), RowLabels(games).Skip(1).OrderBy(x => x));

        ui.Send("setcurrentgame", "Valorant");
        Await(ui, "matchInfo", s => RowLabels(s).Contains("Kills"));
        ui.Send("resetdata");
        Assert.Equal("All Games", (string)Await(ui, "setCurrentGame", g => true)["value"]);
        Assert.Empty(Directory.GetFiles(program.DataDir, "*matches.json"));
        ui.Send("getmatchinfo");
        Assert.Contains("No Matches Found", Await(ui, "matchInfo", s => (string)s["name"] == "All Games")["strings"][1].Select(c => (string)c));
    }
}
