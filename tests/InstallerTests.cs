using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// One X server (Xvfb) for the installer tests: the uninstall question is a MessageBox.
/// </summary>
public sealed class XvfbFixture : IDisposable
{
    private readonly Process xvfb;

    public string Display { get; }

    public XvfbFixture()
    {
        // -displayfd makes Xvfb pick a free display and print its number.
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 800x600x24 -nolisten tcp")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        Display = ":" + xvfb.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        xvfb.Kill();
        xvfb.Dispose();
    }
}

/// <summary>
/// The installer's jobs (003 CustomActions), run the way the Windows installer runs them: through
/// examples/InstallerHost under Mono, with stubs/cmd.exe first on PATH and a fresh HOME and HKLM.
/// </summary>
public sealed class InstallerTests : IClassFixture<XvfbFixture>, IDisposable
{
    private static readonly string RepoRoot = FindRepoRoot();
    private static readonly string HostExe = Path.Combine(RepoRoot, "examples", "InstallerHost", "bin",
        typeof(InstallerTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration,
        "net48", "InstallerHost.exe");

    private readonly XvfbFixture x;
    private readonly string root = Directory.CreateTempSubdirectory("installer-").FullName;

    private string Home => Path.Combine(root, "home");
    private string Hkcu => Path.Combine(Home, ".mono", "registry", "CurrentUser");
    private string Hklm => Path.Combine(root, "registry", "LocalMachine");
    private string Target => Path.Combine(root, "Next Level");
    private string UiFolder => Path.Combine(Target, "Next-Level-win32-x64");
    private string DataFolder => Path.Combine(Home, ".config", "Next Level Labs");
    private string DesktopShortcut => Path.Combine(Home, "Desktop", "Next Level.lnk");
    private string ProgramLog => Path.Combine(Home, ".config", "Next Level Labs", "Belnenex.log");
    private string CmdLog => Path.Combine(root, "cmd.log");

    public InstallerTests(XvfbFixture x)
    {
        this.x = x;
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        Directory.CreateDirectory(Target);
        Directory.CreateDirectory(Path.Combine(root, "cwd"));
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        string cmd = Path.Combine(root, "bin", "cmd.exe");
        File.Copy(Path.Combine(RepoRoot, "stubs", "cmd.exe"), cmd);
        File.SetUnixFileMode(cmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void Install_unpacks_the_ui_and_writes_branch_shortcut_and_commands()
    {
        string zipPath = Path.Combine(Target, "nxtlvlui.zip");
        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("NorleVioLauncher.exe").Open())) w.Write("launcher");
            using (var w = new StreamWriter(zip.CreateEntry("resources/app.asar").Open())) w.Write("app");
        }

        var (code, output) = Run(null, "install", "targetdir=" + Target, "branch=Beta");

        Assert.True(code == 0, output);
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(UiFolder, "NorleVioLauncher.exe")));
        Assert.Equal("app", File.ReadAllText(Path.Combine(UiFolder, "resources", "app.asar")));
        Assert.False(File.Exists(zipPath));
        Assert.Equal("{ \"branch\": \"Beta\" }", File.ReadAllText(Path.Combine(Target, "branch.json")));
        Assert.Equal("Beta", RegValue(Hkcu, @"SOFTWARE\GalviTor", "Branch"));
        Assert.Equal(Path.Combine(Home, "Desktop"), RegValue(Hklm, @"SOFTWARE\TaltaNex\Next Level", "DesktopPath"));
        string[] shortcut = File.ReadAllLines(DesktopShortcut);
        Assert.Contains("TargetPath=" + Path.Combine(Target, "NorleVioLauncher.exe"), shortcut);
        Assert.Contains("Arguments=--showApp", shortcut);
        string commands = File.ReadAllText(CmdLog);
        Assert.Contains("taskkill /IM Belnenexfmwk.exe /F", commands);
        Assert.Contains("netsh advfirewall firewall delete rule name=BelneNex Localhost", commands);
        Assert.Contains("netsh advfirewall firewall add rule name=BelneNex Localhost dir=in action=allow program=" + Path.Combine(Target, "belnenex.exe"), commands);
        Assert.Contains("sc start evnezoservice", commands);
        Assert.Contains("Commit started", File.ReadAllText(ProgramLog));
    }

    [Fact]
    public void Release_branch_from_the_installer_downloads_prompts_and_encrypts_the_program_data()
    {
        using var cloud = new CloudStandInServer();
        using var program = new ProgramHarness(Home);
        var (code, output) = Run(null, "install", "targetdir=" + Target, "branch=Release");
        Assert.True(code == 0, output);

        cloud.PointAt(program);
        string folder = program.UseCopy();
        program.Start("/noui");
        using var ui = program.Connect();
        Assert.Equal("Release", (string)JObject.Parse(ui.Ask("getversion", "", "VersionInfo"))["Branch"]);
        string prompt = Path.Combine(program.DataDir, "ClassifierSystemPrompt_B.txt");
        Poll.Until(() => File.Exists(prompt), "the prompt download");
        Assert.Equal(File.ReadAllText(Path.Combine(CloudStandInServer.PromptDir, "ClassifierSystemPrompt_B.txt")), File.ReadAllText(prompt));
        // Start-up encryption: the program's folder and its data folder; written data files: NL01.
        Assert.StartsWith("NL01", File.ReadAllText(Path.Combine(folder, "belnenex.runtimeconfig.json")));
        Assert.StartsWith("NL01", File.ReadAllText(Path.Combine(program.DataDir, "PingHost.txt")));
        string comp = Path.Combine(program.DataDir, "CompGameMetrics.json");
        Poll.Until(() => File.Exists(comp), "CompGameMetrics.json");
        Assert.StartsWith("NL01", File.ReadAllText(comp));
    }

    [Fact]
    public void Rollback_after_install_without_desktop_icon()
    {
        var (code, output) = Run(null, "rollback", "targetdir=" + Target, "desktopicon=FALSE");

        Assert.True(code == 0, output);
        Assert.False(File.Exists(DesktopShortcut));
        Assert.Equal("{ \"branch\": \"Release\" }", File.ReadAllText(Path.Combine(Target, "branch.json")));
        string log = File.ReadAllText(ProgramLog);
        Assert.Contains("Rollback started", log);
        Assert.DoesNotContain("Commit started", log);
    }

    [Theory]
    [InlineData("Yes", true)]
    [InlineData("No", false)]
    [InlineData("KEEPDATA", true)]
    public void Uninstall_removes_the_ui_and_keeps_the_data_as_asked(string answer, bool dataKept)
    {
        Directory.CreateDirectory(UiFolder);
        File.WriteAllText(Path.Combine(UiFolder, "NorleVioLauncher.exe"), "launcher");
        Directory.CreateDirectory(DataFolder);
        // A match history as the program keeps it; the folder itself comes back with the log.
        string history = Path.Combine(DataFolder, "21640matches.json");
        File.WriteAllText(history, "[]");
        foreach (string name in new[] { "branch.json", "run.log", "notes.txt", "stats.csv" })
            File.WriteAllText(Path.Combine(Target, name), "");
        File.WriteAllText(DesktopShortcut, "");
        if (answer == "KEEPDATA")
        {
            // Mono's form of HKLM\SOFTWARE\EvneZo\UninstallContext KEEPDATA = 1 (DWORD).
            string key = Path.Combine(Hklm, "software", "evnezo", "uninstallcontext");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"KEEPDATA\" type=\"int\">1</value></values>");
        }
        // The UI runs while it is uninstalled.
        string uiExe = Path.Combine(root, "bin", "EvneZo.exe");
        File.Copy("/bin/sleep", uiExe);
        using Process ui = Process.Start(uiExe, "60");
        string[] keys = answer == "Yes" ? new[] { "Return" } : answer == "No" ? new[] { "Tab", "Return" } : null;

        var (code, output) = Run(keys, "uninstall", "targetdir=" + Target);

        Assert.True(code == 0, output);
        Assert.False(Directory.Exists(UiFolder));
        Assert.Equal(dataKept, File.Exists(history));
        Assert.Equal(new[] { "branch.json" }, Directory.GetFiles(Target).Select(Path.GetFileName));
        Assert.False(File.Exists(DesktopShortcut));
        Assert.Contains("sc delete evnezoservice", File.ReadAllText(CmdLog));
        Assert.True(ui.WaitForExit(5000), "the running UI was not ended");
    }

    [Fact]
    public void Uninstall_without_targetdir_fails()
    {
        var (code, output) = Run(null, "uninstall");

        Assert.Equal(1, code);
        Assert.Contains("ArgumentNullException", output);
    }

    /// <summary>
    /// Runs the host under Mono; keys, when given, answer the "Confirm Deletion" MessageBox. A
    /// MessageBox that nobody answers makes the run time out.
    /// </summary>
    private (int code, string output) Run(string[] keys, params string[] args)
    {
        var psi = new ProcessStartInfo("mono")
        {
            WorkingDirectory = Path.Combine(root, "cwd"),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add(HostExe);
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = Home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        psi.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        psi.Environment["PATH"] = Path.Combine(root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["CMD_STANDIN_LOG"] = CmdLog;
        psi.Environment["DISPLAY"] = x.Display;

        using Process host = Process.Start(psi);
        Task<string> stdout = host.StandardOutput.ReadToEndAsync();
        Task<string> stderr = host.StandardError.ReadToEndAsync();
        var clock = Stopwatch.StartNew();
        while (!host.WaitForExit(500))
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(60))
            {
                host.Kill(true);
                Assert.Fail("the host did not finish: " + stderr.Result);
            }
            string window = keys == null ? "" : Xdotool("search", "--name", "Confirm Deletion").Split('\n')[^1];
            if (window != "")
            {
                Thread.Sleep(500);
                Xdotool(["key", "--window", window, .. keys]);
                host.WaitForExit(2000);
            }
        }
        return (host.ExitCode, stdout.Result + stderr.Result);
    }

    private string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["DISPLAY"] = x.Display;
        using Process p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Mono keeps a registry key as a folder (lower-case names) with its values in values.xml.
    /// </summary>
    private static string RegValue(string hive, string key, string name)
    {
        string file = Path.Combine(hive, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        return XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;
    }

    private static string FindRepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}
