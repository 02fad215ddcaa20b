using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Runs the built program (its own executable, so the duplicate check sees its name) in a fresh
/// home folder, and talks to its UI server as the Electron UI does.
/// </summary>
public sealed class ProgramHarness : IDisposable
{
    public static readonly string RepoRoot = FindRoot();
    public static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    public static readonly string ProgramDir = Path.Combine(RepoRoot, "Belnenex", "bin", Configuration, "net10.0");
    public static readonly string Executable = Path.Combine(ProgramDir, "belnenex");

    public string Home { get; }
    public string DataDir => Path.Combine(Home, ".config", "Next Level Labs");
    public string LogText => File.Exists(Path.Combine(DataDir, "Belnenex.log")) ? File.ReadAllText(Path.Combine(DataDir, "Belnenex.log")) : "";
    public Process Process { get; private set; }
    public int Port { get; private set; }

    // The program allows one copy per machine and the service port is fixed, so runs of the
    // program from any test process on this machine take turns.
    private readonly FileStream machineLock = TakeMachineLock();
    private string executable = Executable;

    /// <summary>
    /// A fresh home folder, or the given one (e.g. one an installer ran in).
    /// </summary>
    public ProgramHarness(string home = null)
    {
        Home = home ?? Directory.CreateTempSubdirectory("belnenex-").FullName;
        Directory.CreateDirectory(DataDir);
        // The latency ping goes to this machine, not to the hosts the program names.
        File.WriteAllText(Path.Combine(DataDir, "PingHost.txt"), "127.0.0.1");
    }

    private static FileStream TakeMachineLock()
    {
        var deadline = DateTime.UtcNow.AddMinutes(20);
        while (true)
        {
            try
            {
                return new FileStream(Path.Combine(Path.GetTempPath(), "belnenex-tests.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(500);
            }
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Program.sln not found");
    }

    /// <summary>
    /// From now on runs the program from a copy of its folder in Home, and returns the copy: a
    /// start on a release branch encrypts every .txt and .json below the program's own folder.
    /// </summary>
    public string UseCopy()
    {
        string copy = Path.Combine(Home, "program");
        using (var cp = System.Diagnostics.Process.Start("cp", new[] { "-a", ProgramDir, copy }))
            cp.WaitForExit();
        executable = Path.Combine(copy, "belnenex");
        return copy;
    }

    public ProcessStartInfo StartInfo(params string[] args)
    {
        var psi = new ProcessStartInfo(executable) { WorkingDirectory = Home, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = Home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        return psi;
    }

    /// <summary>
    /// Runs a command-line job to its end and returns the exit code.
    /// </summary>
    public int Run(params string[] args)
    {
        using var p = System.Diagnostics.Process.Start(StartInfo(args));
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "the program did not end");
        return p.ExitCode;
    }

    /// <summary>
    /// Starts the program and waits until its UI server listens; a start after Stop reads only
    /// the new part of the log.
    /// </summary>
    public void Start(params string[] args)
    {
        int from = LogText.Length;
        Process = System.Diagnostics.Process.Start(StartInfo(args));
        Process.StandardOutput.ReadToEndAsync();
        Process.StandardError.ReadToEndAsync();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline && !LogText.Substring(from).Contains("Belnenex Initialization complete"))
        {
            Assert.False(Process.HasExited, "the program ended during start-up:\n" + LogText);
            Thread.Sleep(200);
        }
        string marker = "IPv4 prefix: http://127.0.0.1:";
        string log = LogText.Substring(from);
        int at = log.LastIndexOf(marker);
        Assert.True(at >= 0, "the UI server did not start:\n" + log);
        Port = int.Parse(log.Substring(at + marker.Length).Split('/')[0]);
    }

    public UiSocket Connect(string path = "/ws/update")
    {
        var socket = new ClientWebSocket();
        socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}{path}"), CancellationToken.None).Wait(10_000);
        return new UiSocket(socket, path);
    }

    public bool WaitForExit(int milliseconds) => Process.WaitForExit(milliseconds);

    /// <summary>
    /// Ends the program at once, as a power cut would; what it keeps must be on disk already.
    /// </summary>
    public void Stop()
    {
        Process.Kill(true);
        Process.WaitForExit(10_000);
    }

    public void Dispose()
    {
        try
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill(true);
                Process.WaitForExit(10_000);
            }
        }
        catch { }
        try { Directory.Delete(Home, true); } catch { }
        machineLock.Dispose();
    }
}

/// <summary>
/// One UI connection: /ws/update takes {CommandType, Data}, /ws/request takes {type, data}.
/// Replies are {CommandType, Data}.
/// </summary>
public sealed class UiSocket : IDisposable
{
    private readonly ClientWebSocket socket;
    private readonly string path;

    public UiSocket(ClientWebSocket socket, string path)
    {
        this.socket = socket;
        this.path = path;
    }

    public void Send(string command, string data = "")
    {
        object message = path == "/ws/update" ? new { CommandType = command, Data = data } : new { type = command, data };
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait(10_000);
    }

    /// <summary>
    /// Reads replies until one with the given command arrives and returns its Data.
    /// </summary>
    public string Receive(string command, int seconds = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var buffer = new byte[1 << 20];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(buffer, cts.Token).GetAwaiter().GetResult();
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new Xunit.Sdk.XunitException("the server closed the socket while waiting for " + command);
            var reply = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            if ((string)reply["CommandType"] == command)
                return (string)reply["Data"];
        }
    }

    public string Ask(string command, string data, string replyCommand, int seconds = 30)
    {
        Send(command, data);
        return Receive(replyCommand, seconds);
    }

    public void Dispose() => socket.Dispose();
}
