using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using EvneZoService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The jobs that read this machine: the hardware inventory, the sampling pass with game detection,
/// and the RealTime sensors.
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
        program.Start("/noui");

        var sysMet = JObject.Parse(File.ReadAllText(Path.Combine(program.DataDir, "SysMet.json")));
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

    [Fact]
    public void AKnownGameIsDetectedItsFramesAreCountedAndItsRecordIsClosedAndKeptWhenItEnds()
    {
        using var program = new ProgramHarness();
        // The game: a shell under Valorant's process name that presents about 60 frames a second
        // to the PresentMon stand-in.
        string game = Path.Combine(program.Home, "VALORANT-Win64-Shipping");
        File.Copy("/bin/bash", game);
        File.SetUnixFileMode(game, File.GetUnixFileMode(game) | UnixFileMode.UserExecute);
        using var gameProcess = Process.Start(game, new[] { "-c", "mkdir -p /tmp/presentmon-standin; while :; do echo >> /tmp/presentmon-standin/$$; sleep 0.016; done" });
        try
        {
            program.Start("/noui");
            var started = DateTime.UtcNow;
            string appStats = Path.Combine(program.DataDir, "AppStats.json");
            JObject record() => (JObject)JArray.Parse(File.ReadAllText(appStats)).Single(r => (int)r["ProcessID"] == gameProcess.Id);

            // The first pass at start finds it as a known game.
            Assert.Equal("Valorant", (string)record()["FriendlyName"]);
            Assert.True((bool)record()["bIsGame"]);

            using var ui = program.Connect();
            ui.Send("getgames");
            Assert.Contains("Valorant", ui.Receive("updateGameList"));
            Assert.Contains("FPS", ui.Receive("updateMetrics"));

            // The game ends a few seconds before the next pass (30 s after the first one).
            while (DateTime.UtcNow < started.AddSeconds(24))
                Thread.Sleep(200);
            gameProcess.Kill();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline && !(bool)record()["Touched"])
                Thread.Sleep(500);

            var closed = record();
            Assert.True((bool)closed["Touched"]);
            Assert.False((bool)closed["IsRunning"]);
            Assert.Equal(1, (int)closed["FPSSamples"]);
            Assert.InRange((int)closed["FPS"], 10, 120);
            Assert.Equal(1, (int)closed["Samples"]);
            Assert.True((double)closed["totalMemory"] > 0);
            Assert.True((double)closed["totalCPU"] >= 0);
        }
        finally
        {
            if (!gameProcess.HasExited)
                gameProcess.Kill();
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
