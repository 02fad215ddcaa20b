using System.Diagnostics;
using EvneZoService;
using Newtonsoft.Json.Linq;

/// <summary>
/// The program's command-line jobs, its start and shut-down, the UI server, the UI launch and
/// the service port.
/// </summary>
[Collection("program")]
public class ProgramTests
{
    [Fact]
    public void EncryptThenDecryptRoundTripsTextAndJsonFiles()
    {
        using var program = new ProgramHarness();
        string dir = Path.Combine(program.Home, "files");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "plain text");
        File.WriteAllText(Path.Combine(dir, "sub", "b.json"), "{\"x\":1}");
        File.WriteAllText(Path.Combine(dir, "c.log"), "left alone");

        program.Run("/encrypt", dir);
        Assert.Equal("NL01", File.ReadAllText(Path.Combine(dir, "a.txt")).Substring(0, 4));
        Assert.Equal("NL01", File.ReadAllText(Path.Combine(dir, "sub", "b.json")).Substring(0, 4));
        Assert.Equal("left alone", File.ReadAllText(Path.Combine(dir, "c.log")));

        program.Run("/decrypt", dir);
        Assert.Equal("plain text", File.ReadAllText(Path.Combine(dir, "a.txt")));
        Assert.Equal("{\"x\":1}", File.ReadAllText(Path.Combine(dir, "sub", "b.json")));
    }

    [Fact]
    public void EncryptWithoutDirectoryIsLoggedAndExits()
    {
        using var program = new ProgramHarness();
        Assert.Equal(0, program.Run("/encrypt"));
        Assert.Contains("/encrypt requires a directory argument.", program.LogText);
    }

    [Fact]
    public void CreateStatsWritesMatchesForEverySupportedGameAndAppStats()
    {
        using var program = new ProgramHarness();
        program.Run("/createstats");
        foreach (string id in new[] { "22730", "21216", "10798", "5426", "21640", "21566", "7314", "10844", "26840", "24890", "10826", "10906" })
        {
            var matches = JArray.Parse(File.ReadAllText(Path.Combine(program.DataDir, id + "matches.json")));
            Assert.NotEmpty(matches);
        }
        Assert.NotEmpty(JArray.Parse(File.ReadAllText(Path.Combine(program.DataDir, "AppStats.json"))));
    }

    [Fact]
    public void StartAnswersTheUiOnBothSocketsRefusesASecondCopyAndEndsOnAppClosing()
    {
        using var program = new ProgramHarness();
        program.Start("/noui");

        using (var update = program.Connect("/ws/update"))
        {
            Assert.Equal("UpdateSocket", update.Ask("hello", "", "helloresponse"));
            Assert.Equal("Dev", (string)JObject.Parse(update.Ask("getversion", "", "VersionInfo"))["Branch"]);
            Assert.NotNull(JObject.Parse(update.Ask("getwindowsize", "", "WindowSize"))["dpi"]);

            using var request = program.Connect("/ws/request");
            Assert.Equal("RequestSocket", request.Ask("hello", "", "helloresponse"));
            // Replies to getversion go to the update socket while one is connected.
            request.Send("getversion");
            Assert.NotNull(JObject.Parse(update.Receive("VersionInfo"))["Version"]);

            using (var second = Process.Start(program.StartInfo("/noui")))
            {
                Assert.True(second.WaitForExit(30_000));
            }
            Assert.Contains("Exiting duplicate.", program.LogText);

            update.Send("appclosing");
        }
        Assert.True(program.WaitForExit(30_000), "the program did not end after appclosing");
    }

    [Fact]
    public void StartLaunchesTheUiOnceAndTheUiSaysHello()
    {
        using var program = new ProgramHarness();
        string uiDir = Path.Combine(program.Home, "Next-Level-win32-x64");
        Directory.CreateDirectory(uiDir);
        string ui = Path.Combine(uiDir, "evnezo.exe");
        File.Copy(Path.Combine(ProgramHarness.RepoRoot, "stubs", "ui", "evnezo.exe"), ui);
        File.SetUnixFileMode(ui, File.GetUnixFileMode(ui) | UnixFileMode.UserExecute);
        string uiLog = Path.Combine(uiDir, "evnezo-standin.log");

        program.Start();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !(File.Exists(uiLog) && File.ReadAllText(uiLog).Contains("UpdateSocket")))
            Thread.Sleep(200);
        Assert.Contains("\"CommandType\":\"helloresponse\",\"Data\":\"UpdateSocket\"", File.ReadAllText(uiLog));
        // The UI is launched once the service and its UI server have started.
        Assert.True(program.LogText.IndexOf("Initialization complete") < program.LogText.IndexOf("RunUIEntry"), program.LogText);

        // A UI that runs already is not started again.
        program.Dispose();
        using var again = new ProgramHarness();
        Directory.CreateDirectory(Path.Combine(again.Home, "Next-Level-win32-x64"));
        ui = Path.Combine(again.Home, "Next-Level-win32-x64", "evnezo.exe");
        File.Copy(Path.Combine(ProgramHarness.RepoRoot, "stubs", "ui", "evnezo.exe"), ui);
        using var running = Process.Start(new ProcessStartInfo(ui) { UseShellExecute = false });
        try
        {
            Thread.Sleep(1000);
            again.Start();
            Assert.Contains("already runs", again.LogText);
            string log = File.ReadAllText(Path.Combine(again.Home, "Next-Level-win32-x64", "evnezo-standin.log"));
            Assert.Single(log.Split('\n'), line => line.StartsWith("started"));
        }
        finally
        {
            running.Kill();
        }
    }

    [Fact]
    public void ServicePortAnswersTheServiceInterfaceAndRefusesUnknownRequests()
    {
        using var program = new ProgramHarness();
        // A connect while the program is down fails, and does not stop a later one.
        Assert.False(ServiceInterface.ConnectToService());
        program.Start("/noui");

        Assert.True(ServiceInterface.ConnectToService());
        Assert.True(ServiceInterface.GetDataFromService("systemmetrics", out string viaGet));
        Assert.NotNull(JObject.Parse(viaGet)["OSName"]);
        Assert.True(ServiceInterface.SendCommandToService("systemmetrics", "", out string metrics));
        Assert.NotNull(JObject.Parse(metrics)["NumberOfCores"]);

        Assert.False(ServiceInterface.SendCommandToService("nosuchrequest", "", out string refused));
        Assert.Equal("failure", refused);
    }

    [Fact]
    public void DataCollectionChoiceSurvivesARestartAndIsTheOneTheLibrarySets()
    {
        using var program = new ProgramHarness();
        string Answer(string set = null)
        {
            program.Start("/noui");
            using var ui = program.Connect();
            string answer = ui.Ask("getdatacollection", "", "setDataCollection");
            if (set != null)
            {
                ui.Send("setdatacollection", set);
                Assert.Equal(set, ui.Ask("getdatacollection", "", "setDataCollection"));
            }
            program.Stop();
            return answer;
        }

        Assert.Equal("true", Answer("false"));
        Assert.Equal("false", Answer());

        // 001's PrivacySetting, called from this process on the program's home.
        string home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", program.Home);
        try
        {
            PrivacySetting.SetPolicy(Belnenex.PrivacyPolicy.Open);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
        Assert.Equal("true", Answer());
    }

    [Fact]
    public void SystemGuidOfTheReferralLinkIsTheSameInTwoStarts()
    {
        using var program = new ProgramHarness();
        string Link()
        {
            program.Start("/noui");
            using var ui = program.Connect();
            string link = (string)JObject.Parse(ui.Ask("getreferallink", "", "ReferralLink"))["message"];
            program.Stop();
            return link;
        }

        string first = Link();
        Assert.Contains("?guid=", first);
        Assert.Equal(first, Link());
    }

    [Fact]
    public void LibraryMemoryUsedOfOneSampleIsItsShareOfTheInstalledMemory()
    {
        var app = new AppInfo { totalMemory = 4000, Samples = 1 };
        Assert.Equal(75, app.GetMemoryUsed(16000));
    }

    [Fact]
    public void NamedPipeRelaysSignedUiMessagesAndRefusesBadSignatures()
    {
        using var program = new ProgramHarness();
        program.Start("/noui");
        using var update = program.Connect("/ws/update");
        update.Ask("hello", "", "helloresponse");

        string secretFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Harbor Works", "PipeSecret.bin");
        // Other users cannot read the secret that admits a pipe client.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(secretFile));
        byte[] secret = File.ReadAllBytes(secretFile);
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "EvneZoPipe", System.IO.Pipes.PipeDirection.InOut);
        pipe.Connect(10_000);
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var reader = new StreamReader(pipe);

        string Envelope(string payload, byte[] key)
        {
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string nonce = Guid.NewGuid().ToString("N");
            using var hmac = new System.Security.Cryptography.HMACSHA256(key);
            string sig = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("UIMessage" + payload + ts + nonce)));
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { Command = "UIMessage", Payload = payload, Timestamp = ts, Nonce = nonce, Signature = sig });
        }

        writer.WriteLine(Envelope("{\"CommandType\":\"hello\",\"Data\":\"\"}", new byte[32]));
        Assert.Equal("ERROR: Invalid signature", reader.ReadLine());

        writer.WriteLine(Envelope("{\"CommandType\":\"getwindowsize\",\"Data\":\"\"}", secret));
        string line;
        while ((line = reader.ReadLine()) != null && !line.Contains("WindowSize")) { }
        Assert.Equal("WindowSize", (string)JObject.Parse(line)["CommandType"]);
    }
}
