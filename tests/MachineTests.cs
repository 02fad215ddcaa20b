using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using EvneZoService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The jobs that read this machine: the hardware inventory, the sampling pass with game detection,
/// the new-game notification, and the RealTime sensors.
/// </summary>
[Collection("program")]
public class MachineTests
{
    private static string CpuInfo(string key) =>
        File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith(key)).Split(':')[1].Trim();

    [Fact]
    public void StartRecordsThisMachinesInventoryAndSamplesEvenWhenThePingHostDoesNotResolve()
    {
        using var program = new ProgramHarness();
        File.WriteAllText(Path.Combine(program.DataDir, "PingHost.txt"), "no..such..host");
        // A clock speed kept from an earlier start keeps its value.
        File.WriteAllText(Path.Combine(program.DataDir, "SysMet.json"), "{\"MaxClockSpeed\":\"3.5 GHz\"}");
        program.Start("/noui");

        var sysMet = JObject.Parse(File.ReadAllText(Path.Combine(program.DataDir, "SysMet.json")));
        Assert.Equal("3.50 GHz", (string)sysMet["MaxClockSpeed"]);
        Assert.Equal(CpuInfo("model name"), (string)sysMet["ProcessorName"]);
        Assert.Equal(File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor")).ToString(), (string)sysMet["NumberOfThreads"]);
        long memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(memTotalKb * 1024 / 1073741824 + 1 + " GB", (string)sysMet["TotalPhysicalMemory"]);
        string prettyName = File.ReadLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"');
        Assert.Equal(prettyName, (string)sysMet["OSName"]);
        Assert.Equal(new DriveInfo("/").TotalSize / 1024 / 1024 / 1024 + " GB", (string)sysMet["DiskSize"]);

        // systemmetrics on the service port, sent as ServiceInterface sends it (its one connection
        // per process belongs to ProgramTests).
        using var service = new ClientWebSocket();
        service.ConnectAsync(new Uri("ws://127.0.0.1:5004/ws/"), CancellationToken.None).Wait(10_000);
        string request = JsonConvert.SerializeObject(new ServiceRequest("systemmetrics", "", 1, true));
        service.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10_000);
        var buffer = new byte[1 << 20];
        var received = service.ReceiveAsync(buffer, CancellationToken.None).Result;
        var reply = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
        Assert.Equal(CpuInfo("model name"), (string)JObject.Parse((string)reply["responseData"])["ProcessorName"]);

        // The first sampling pass ran to its end although neither ping could resolve its host.
        Assert.Contains("GetInternetLatency: no..such..host", program.LogText);
        Assert.Contains("Update Data: Leaving UpdateData", program.LogText);
        Assert.DoesNotContain("Update Data Error 1", program.LogText);
    }

    /// <summary>
    /// Starts a copy of bash under a process name, running the given script.
    /// </summary>
    private static Process StartAs(ProgramHarness program, string name, string script)
    {
        string path = Path.Combine(program.Home, name);
        if (!File.Exists(path))
            File.Copy("/bin/bash", path);
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        return Process.Start(path, new[] { "-c", script });
    }

    [Fact]
    public void AKnownGameIsDetectedItsFramesAndCpuAreCountedAndItsRecordIsClosedAndKeptWhenItEnds()
    {
        using var program = new ProgramHarness();
        // The game: a shell under Team Fortress 2's process name (a known game the catalog does not
        // list, so the dashboard shows its sessions' metrics) that keeps a core busy and presents a
        // frame to the PresentMon stand-in every 16 ms.
        var gameStarted = DateTime.UtcNow;
        using var gameProcess = StartAs(program, "tf_win64", "mkdir -p /tmp/presentmon-standin; while :; do echo >> /tmp/presentmon-standin/$$; s=${EPOCHREALTIME/./}; while (( ${EPOCHREALTIME/./} - s < 16000 )); do :; done; done");
        double cpuShare = 100.0 / File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor"));
        try
        {
            program.Start("/noui");
            string appStats = Path.Combine(program.DataDir, "AppStats.json");
            JObject record() => (JObject)JArray.Parse(File.ReadAllText(appStats)).Single(r => (int)r["ProcessID"] == gameProcess.Id);

            // The first pass at start finds it as a known game.
            Assert.Equal("Team Fortress 2", (string)record()["FriendlyName"]);
            Assert.True((bool)record()["bIsGame"]);

            using var ui = program.Connect();
            ui.Send("getgames");
            Assert.Contains("Team Fortress 2", ui.Receive("updateGameList"));

            // The first pass that samples frames (the one at start comes too soon after PresentMon
            // started) shows the rate the game presented.
            JToken fps;
            do
                fps = JObject.Parse(ui.Receive("updateMetrics", 60))["metrics"].First(m => (string)m["metric"] == "FPS")["value"];
            while ((double)fps <= 0);
            double rate = File.ReadLines("/tmp/presentmon-standin/" + gameProcess.Id).Count() / (DateTime.UtcNow - gameStarted).TotalSeconds;
            Assert.InRange((double)fps, rate * 0.8, rate * 1.2);

            gameProcess.Kill();
            var deadline = DateTime.UtcNow.AddSeconds(45);
            while (DateTime.UtcNow < deadline && !(bool)record()["Touched"])
                Thread.Sleep(500);

            var closed = record();
            Assert.True((bool)closed["Touched"]);
            Assert.False((bool)closed["IsRunning"]);
            Assert.InRange((double)closed["FPS"] / (int)closed["FPSSamples"], rate * 0.8, rate * 1.2);
            Assert.True((double)closed["totalMemory"] > 0);
            Assert.InRange((double)closed["totalCPU"] / (int)closed["Samples"], cpuShare * 0.8, 100);
        }
        finally
        {
            if (!gameProcess.HasExited)
                gameProcess.Kill();
        }
    }

    [Fact]
    public void AGameThatStartsIsAnnouncedToTheUiAndProcessesNotKnownAsGamesAreNot()
    {
        using var program = new ProgramHarness();
        const string loop = "while :; do sleep 1; done";
        // Valorant was played before (it runs when the program starts), so it is on the UI's list.
        var processes = new List<Process> { StartAs(program, "VALORANT-Win64-Shipping", loop) };
        try
        {
            program.Start("/noui");
            using var ui = program.Connect();
            ui.Send("getgames");
            Assert.Contains("Valorant", ui.Receive("updateGameList"));
            ui.Send("setcurrentgame", "All Games"); // the game's start must select it again

            // A process on KnownNotGames and one not on the known list (named as a catalog game);
            // the detector looks every second, then the game starts again.
            processes.Add(StartAs(program, "steam", loop));
            processes.Add(StartAs(program, "Fortnite", loop));
            Thread.Sleep(2500);
            processes.Add(StartAs(program, "VALORANT-Win64-Shipping", loop));

            var notify = JObject.Parse(ui.Receive("notifyNewGame"));
            Assert.Equal(("Valorant", "21640", 0, 0), ((string)notify["label"], (string)notify["gameID"], (int)notify["width"], (int)notify["height"]));
            Assert.Equal("Valorant", (string)JObject.Parse(ui.Ask("getcurrentgame", "", "setCurrentGame"))["value"]);
        }
        finally
        {
            processes.ForEach(p => p.Kill());
        }
    }

    [Fact]
    public void TheRealTimeTabReceivesThisMachinesSensors()
    {
        using var program = new ProgramHarness();
        program.Start("/noui");
        using var ui = program.Connect();
        Assert.Equal("UpdateSocket", ui.Ask("hello", "", "helloresponse"));

        // The sensor timer's first tick (5 s after the UI client starts) only sets the sensors up;
        // the tab is chosen after it, as a user does.
        string line = program.LogText.Split('\n').First(l => l.Contains("UIClient Constructor"));
        var uiClientStarted = DateTime.ParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        while (DateTime.Now < uiClientStarted.AddSeconds(6))
            Thread.Sleep(200);

        var sensors = JArray.Parse(ui.Ask("setactivetab", "RealTime", "updateRTInfo", 20));
        int cores = File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor"));
        var clocks = sensors.Where(s => (string)s["Group"] == "CPU" && ((string)s["Name"]).StartsWith("CPU Core #")).ToList();
        Assert.Equal(cores, clocks.Count);
        Assert.All(clocks, c => Assert.EndsWith(" mhz", (string)c["Value"]));
    }
}
