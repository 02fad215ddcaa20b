using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The cloud stand-in (stubs/CloudStandIn), run from its bin folder once per test class; the
/// program is pointed at it by its URL setting files.
/// </summary>
public class CloudStandInServer : IDisposable
{
    public static readonly string Executable = Path.Combine(ProgramHarness.RepoRoot, "stubs", "CloudStandIn", "bin", ProgramHarness.Configuration, "net10.0", "CloudStandIn");
    public static readonly string PromptDir = Path.Combine(ProgramHarness.RepoRoot, "Belnenex", "Data");
    private static readonly HttpClient http = new HttpClient();
    private readonly Process process;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("cloud-standin-").FullName;
    public int Port { get; }
    public string Url => "http://127.0.0.1:" + Port;

    public CloudStandInServer() : this(0) { }

    protected CloudStandInServer(int ollamaPort)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var psi = new ProcessStartInfo(Executable) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "--port", Port.ToString(), "--ollama-port", ollamaPort.ToString(), "--data", DataDir, "--prompts", PromptDir })
            psi.ArgumentList.Add(arg);
        process = Process.Start(psi);
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                http.GetAsync(Url + "/api/Auth/check-username?username=x").Result.EnsureSuccessStatusCode();
                break;
            }
            catch when (DateTime.UtcNow < deadline && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Writes the program's URL settings (cloud, prompt CDN, Steam) into its data folder.
    /// </summary>
    public void PointAt(ProgramHarness program)
    {
        File.WriteAllText(Path.Combine(program.DataDir, "CloudServerURL.txt"), Url);
        File.WriteAllText(Path.Combine(program.DataDir, "PromptCDNURL.txt"), Url + "/downloads");
        File.WriteAllText(Path.Combine(program.DataDir, "SteamAPIURL.txt"), Url);
    }

    /// <summary>
    /// The records the stand-in kept under one request or command name.
    /// </summary>
    public List<JObject> Kept(string name)
    {
        string file = Path.Combine(DataDir, "kept", name + ".jsonl");
        return File.Exists(file) ? File.ReadAllLines(file).Where(l => l != "").Select(JObject.Parse).ToList() : new List<JObject>();
    }

    /// <summary>
    /// Waits until a kept record of the name matches.
    /// </summary>
    public JObject WaitForKept(string name, Func<JObject, bool> match, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var found = Kept(name).LastOrDefault(match);
            if (found != null)
                return found;
            Assert.True(DateTime.UtcNow < deadline, "nothing kept for " + name);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Posts a cloud request as the program does (EvneZoRequest with CommandInfo).
    /// </summary>
    public string Request(string request, object data)
    {
        var body = JsonConvert.SerializeObject(new { Guid = "test", Request = request, Data = JsonConvert.SerializeObject(data) });
        return http.PostAsync(Url + "/api/Metrics/EvneZoRequest", new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
    }

    public void Dispose()
    {
        try
        {
            process.Kill();
            process.WaitForExit(10_000);
        }
        catch { }
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

/// <summary>
/// Waits for a file or log condition with a deadline.
/// </summary>
public static class Poll
{
    public static void Until(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}

/// <summary>
/// Account, referral, game-service IDs, comment, UI events, data collection, comparison data,
/// upgrade, prompt download and TF2's Steam stats, each from the program's start against the
/// cloud stand-in.
/// </summary>
[Collection("program")]
public class CloudTests : IClassFixture<CloudStandInServer>
{
    private readonly CloudStandInServer cloud;

    public CloudTests(CloudStandInServer cloud)
    {
        this.cloud = cloud;
    }

    private ProgramHarness Start()
    {
        var program = new ProgramHarness();
        cloud.PointAt(program);
        program.Start("/noui");
        return program;
    }

    private static JObject Response(string data) => JObject.Parse(data);

    [Fact]
    public void AccountSignUpLogInProfilePasswordAndLogOut()
    {
        using var program = Start();
        using var ui = program.Connect();
        string name = "ann" + Guid.NewGuid().ToString("N").Substring(0, 6);

        Assert.Equal("true", ui.Ask("checkusername", name, "usernameAvailable"));
        var created = Response(ui.Ask("createuser", JsonConvert.SerializeObject(new { Name = name, Email = name + "@example.org", Password = "first-pw" }), "CreateUserResponse"));
        Assert.True((bool)created["successful"], created.ToString());
        Assert.Equal("false", ui.Ask("checkusername", name, "usernameAvailable"));
        Assert.False((bool)Response(ui.Ask("createuser", JsonConvert.SerializeObject(new { Name = name, Password = "x" }), "CreateUserResponse"))["successful"]);

        var refused = Response(ui.Ask("login", JsonConvert.SerializeObject(new { Name = name, Password = "wrong" }), "LoginUserResponse"));
        Assert.False((bool)refused["successful"]);
        Assert.Contains("Wrong user name or password", (string)refused["message"]);

        var login = Response(ui.Ask("login", JsonConvert.SerializeObject(new { Name = name, Password = "first-pw" }), "LoginUserResponse"));
        Assert.True((bool)login["successful"], login.ToString());
        Assert.Equal("Logged in as " + name + ".", (string)login["message"]);
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(program.DataDir, "userinfo.json")));
        Assert.False(string.IsNullOrEmpty((string)saved["Token"]));
        Assert.NotEqual("first-pw", (string)saved["Password"]);
        Assert.NotEmpty(Convert.FromBase64String((string)saved["Password"]));

        var user = JObject.Parse(ui.Ask("getuser", "", "UserInfo"));
        Assert.Equal(name, (string)user["Name"]);
        Assert.Equal("first-pw", (string)user["Password"]);
        Assert.Equal((string)saved["Token"], (string)user["Token"]);

        Assert.True((bool)Response(ui.Ask("updateuser", JsonConvert.SerializeObject(new { Email = "new@example.org" }), "UpdateUserResponse"))["successful"]);
        Assert.Equal("new@example.org", (string)JObject.Parse(ui.Ask("getuser", "", "UserInfo"))["Email"]);

        var changed = Response(ui.Ask("changepassword", JsonConvert.SerializeObject(new { Name = name, Password = "second-pw", Token = (string)user["Token"] }), "ChangePasswordResponse"));
        Assert.True((bool)changed["successful"], changed.ToString());
        Assert.False((bool)Response(ui.Ask("login", JsonConvert.SerializeObject(new { Name = name, Password = "first-pw" }), "LoginUserResponse"))["successful"]);
        Assert.True((bool)Response(ui.Ask("login", JsonConvert.SerializeObject(new { Name = name, Password = "second-pw" }), "LoginUserResponse"))["successful"]);

        Assert.True((bool)Response(ui.Ask("logout", "", "LogoutUserResponse"))["successful"]);
        saved = JObject.Parse(File.ReadAllText(Path.Combine(program.DataDir, "userinfo.json")));
        Assert.Null((string)saved["Token"]);
        Assert.Equal(name, (string)saved["Name"]);
        // Without a token the password cannot be changed.
        Assert.False((bool)Response(ui.Ask("changepassword", "", "ChangePasswordResponse"))["successful"]);
    }

    [Fact]
    public void GoogleSignUpThenGoogleLogIn()
    {
        using var program = Start();
        using var ui = program.Connect();
        string email = "gina" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.org";

        var created = Response(ui.Ask("googlecreateuser", JsonConvert.SerializeObject(new { Email = email, Name = email.Split('@')[0] }), "CreateUserResponse"));
        Assert.True((bool)created["successful"], created.ToString());
        var login = Response(ui.Ask("googlelogin", JsonConvert.SerializeObject(new { Email = email }), "LoginUserResponse"));
        Assert.Equal("Logged in as " + email.Split('@')[0] + ".", (string)login["message"]);
        Assert.Equal(email, (string)JObject.Parse(ui.Ask("getuser", "", "UserInfo"))["Email"]);
        Assert.False((bool)Response(ui.Ask("googlelogin", "{}", "LoginUserResponse"))["successful"]);
    }

    [Fact]
    public void ReferralGameServiceIdsCommentAndUiEvent()
    {
        using var program = Start();
        using var ui = program.Connect();

        var referral = Response(ui.Ask("getreferallink", "", "ReferralLink"));
        Assert.True((bool)referral["successful"]);
        Assert.Matches("^Brightpath Friend Referral Link: https://invites.brightpath.example\\?guid=[0-9a-f]{32}&branch=Dev$", (string)referral["message"]);

        ui.Send("setgameserviceid", JsonConvert.SerializeObject(new { Name = "Steam", ID = "76561" }));
        Assert.Equal("76561", (string)JObject.Parse(ui.Ask("getgameserviceid", "{\"Name\":\"Steam\"}", "GameServiceID"))["ID"]);
        Assert.Equal("Service Not Found", ui.Ask("getgameserviceid", "{\"Name\":\"Epic\"}", "GameServiceID"));
        Assert.Contains("76561", File.ReadAllText(Path.Combine(program.DataDir, "GameServiceID.json")));

        Assert.Equal("Success", ui.Ask("sendcomment", JsonConvert.SerializeObject(new { Comment = "Nice tool", Rating = 4, Type = "Beta" }), "CommentSent"));
        var comment = cloud.WaitForKept("AddBetaComment", c => (string)c["Comment"] == "Nice tool");
        Assert.Equal(4, (int)comment["Rating"]);
        Assert.Matches("^[0-9a-f]{32}$", (string)comment["Guid"]);

        ui.Send("uievent", JsonConvert.SerializeObject(new { EventName = "OpenedTab", Data = "Dashboard" }));
        var uiEvent = JObject.Parse((string)cloud.WaitForKept("uievent", e => ((string)e["Data"]).Contains("OpenedTab"))["Data"]);
        Assert.Equal("Dashboard", (string)uiEvent["Data"]);
        Assert.False(string.IsNullOrEmpty((string)uiEvent["GUID"]));
    }

    [Fact]
    public void DataCollectionOffStopsTheAiAnalysis()
    {
        using var program = Start();
        using var ui = program.Connect();

        Assert.Equal("true", ui.Ask("getdatacollection", "", "setDataCollection"));
        ui.Send("setdatacollection", "false");
        Assert.Equal("false", ui.Ask("getdatacollection", "", "setDataCollection"));
        string reply = ui.Ask("getgameanalysis", JsonConvert.SerializeObject(new { Query = "How did I do?" }), "gameaianalysis");
        Assert.Contains("allow data sharing", reply);
        Assert.Empty(cloud.Kept("llmclassifier").Where(r => ((string)r["Data"]).Contains("How did I do?")));
    }

    [Fact]
    public void StartTakesComparisonDataFromTheCloudAndSkipsPromptDownloadOffTheReleaseBranch()
    {
        // What other players' programs sent before: match system records and Valorant matches.
        cloud.Request("MatchSystemInfo", new { Name = "Valorant", AverageFPS = "100.0", AverageCPU = "40.0 %", AverageGPU = "70.0 %", AverageLatency = "20.0", AverageSignalStrength = "90.0 %", AverageMemoryUsed = "30.0 %", Duration = 600 });
        cloud.Request("MatchSystemInfo", new { Name = "Valorant", AverageFPS = "140.0", AverageCPU = "60.0 %", AverageGPU = "90.0 %", AverageLatency = "40.0", AverageSignalStrength = "70.0 %", AverageMemoryUsed = "50.0 %", Duration = 1200 });
        cloud.Request("matchdata", new { GameID = "21640", RecordType = "MatchData", JSONString = "{\"kills\":10,\"deaths\":4}" });
        cloud.Request("matchdata", new { GameID = "21640", RecordType = "MatchData", JSONString = "{\"kills\":20,\"deaths\":8}" });

        using var program = Start();
        string compFile = Path.Combine(program.DataDir, "CompGameMetrics.json");
        Poll.Until(() => File.Exists(compFile), "CompGameMetrics.json");
        var comp = JArray.Parse(File.ReadAllText(compFile));
        var valorant = comp.Single(g => (string)g["GameName"] == "Valorant");
        Assert.Equal(120, (int)valorant["FPS"]);
        Assert.Equal(50.0, (double)valorant["CPU"]);
        Assert.Equal(900, (int)valorant["AllGamesTime"]);
        Assert.Equal("All Games", (string)comp.Last["GameName"]);

        // Per game, when its stats handler first loads: the dashboard's game selection.
        using var ui = program.Connect();
        ui.Send("setcurrentgame", "Valorant");
        string matchFile = Path.Combine(program.DataDir, "compmatchdata.json");
        Poll.Until(() => File.Exists(matchFile), "compmatchdata.json");
        var perGame = JArray.Parse(File.ReadAllText(matchFile)).Single(g => (string)g["GameID"] == "21640");
        var averages = JObject.Parse((string)perGame["JSONString"]);
        Assert.Equal(15.0, (double)averages["kills"]);
        Assert.Equal(6.0, (double)averages["deaths"]);

        Poll.Until(() => program.LogText.Contains("skipping cloud prompt download because this is not a release build. Branch=Dev"), "the prompt download decision");
        Assert.False(File.Exists(Path.Combine(program.DataDir, "ClassifierSystemPrompt_B.txt")));
    }

    [Fact]
    public void UpgradeStatusFollowsTheBuildDateAndUnsignedInstallersAreRefused()
    {
        using var program = Start();
        using var ui = program.Connect();
        File.WriteAllText(Path.Combine(cloud.DataDir, "setup.bin"), "not a signed installer");

        File.WriteAllText(Path.Combine(cloud.DataDir, "upgrade.json"), "{\"Version\":\"05/01/2026 10:00\",\"File\":\"setup.bin\"}");
        Assert.Equal("False", ui.Ask("getupgradestatus", "", "UpgradeAvailable"));
        File.WriteAllText(Path.Combine(cloud.DataDir, "upgrade.json"), "{\"Version\":\"06/01/2026 10:00\",\"File\":\"setup.bin\"}");
        Assert.Equal("True", ui.Ask("getupgradestatus", "", "UpgradeAvailable"));

        Assert.Equal("failure: Signature Verification Failed.", ui.Ask("upgradebuild", "", "UpgradeBuild"));
        Assert.Contains("Upgrade downloaded successfully (22 bytes).", program.LogText);

        File.WriteAllText(Path.Combine(program.DataDir, "BypassSignatureCheck.txt"), "");
        ui.Send("upgradebuild");
        Assert.Equal("", ui.Receive("UpgradeDownloadComplete"));
        Assert.Equal("success", ui.Receive("UpgradeBuild"));
        Assert.Contains("Bypassing signature verification", program.LogText);

        // A release build leaves the marker aside and still refuses the unsigned installer.
        program.Dispose();
        using var release = new ProgramHarness();
        string branchKey = Path.Combine(release.Home, ".mono", "registry", "CurrentUser", "software", "galvitor");
        Directory.CreateDirectory(branchKey);
        File.WriteAllText(Path.Combine(branchKey, "values.xml"), "<values><value name=\"Branch\" type=\"string\">Release</value></values>");
        cloud.PointAt(release);
        File.WriteAllText(Path.Combine(release.DataDir, "BypassSignatureCheck.txt"), "");
        release.UseCopy();
        release.Start("/noui");
        using var releaseUi = release.Connect();
        Assert.Equal("failure: Signature Verification Failed.", releaseUi.Ask("upgradebuild", "", "UpgradeBuild"));
    }

    [Fact]
    public void TeamFortress2SteamStatsBecomeAMatch()
    {
        using var program = new ProgramHarness();
        cloud.PointAt(program);
        File.WriteAllText(Path.Combine(program.DataDir, "SteamID.txt"), "76561190000000440");
        File.WriteAllText(Path.Combine(program.DataDir, "SteamAPIKey.txt"), "test-key");
        // The totals seen last time, and Steam's totals now: 10 minutes of Scout with 5 kills more.
        File.WriteAllText(Path.Combine(program.DataDir, "TFT2LastStats.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["Scout"] = new { name = "Scout", character_type = "Scout", kills = 20, assists = 2, damage_dealt = 3000, duration = 1200 },
            ["Soldier"] = new { name = "Soldier", character_type = "Soldier", kills = 3, duration = 100 },
        }));
        Directory.CreateDirectory(Path.Combine(cloud.DataDir, "steam"));
        File.WriteAllText(Path.Combine(cloud.DataDir, "steam", "76561190000000440_440.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["Scout.accum.iNumberOfKills"] = 25, ["Scout.accum.iKillAssists"] = 2, ["Scout.accum.iDamageDealt"] = 4000, ["Scout.accum.iPlayTime"] = 1800,
            ["Soldier.accum.iNumberOfKills"] = 3, ["Soldier.accum.iPlayTime"] = 100, ["Scout.max.iNumberOfKills"] = 9,
        }));
        program.Start("/noui");
        using var ui = program.Connect();
        // Selecting the game loads its handler, which reads Steam, diffs the totals and keeps the match.
        ui.Send("setcurrentgame", "Team Fortress 2");
        ui.Send("getmatchinfo", "");
        string matches = Path.Combine(program.DataDir, "440matches.json");
        Poll.Until(() => File.Exists(matches), "440matches.json");
        var match = JArray.Parse(File.ReadAllText(matches)).Single();
        Assert.Equal("Scout", (string)match["character_type"]);
        Assert.Equal(5.0, (double)match["kills"]);
        Assert.Equal(1000.0, (double)match["damage_dealt"]);
        Assert.Equal(600.0, (double)match["duration"]);
        // The new totals are the baseline now, and the match went to the cloud.
        Assert.Equal(25.0, (double)JObject.Parse(File.ReadAllText(Path.Combine(program.DataDir, "TFT2LastStats.json")))["Scout"]["kills"]);
        var upload = JObject.Parse((string)cloud.WaitForKept("matchdata", r => ((string)r["Data"]).Contains("\"GameID\":\"440\""))["Data"]);
        Assert.Equal(5.0, (double)JObject.Parse((string)upload["JSONString"])["kills"]);
    }
}
