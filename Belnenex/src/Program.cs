/*
 * Starts the elevated background host and, once its server reports ready, launches the desktop UI
 * executable. Main first handles the /encrypt and /decrypt maintenance switches and exits.
 * Otherwise it exits as a duplicate instance, handles /createstats, and requires administrator
 * rights. It then encrypts startup files in release builds, applies a UI culture override, sets up
 * telemetry for unhandled exceptions, and starts PCLabsMain. After RunUI, Main blocks in a
 * one-second polling loop until PCLabsMain.NotStopped turns false, so that flag governs how long
 * the process lives.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.DataContracts;

using System;
using System.Runtime;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using static Belnenex.Logger;
using System.Management;
using System.Security.Principal;
using System.ComponentModel;
using System.Globalization;

namespace Belnenex
{
    class Program
    {
        /// <summary>
        /// OnStart is called on this instance only after the admin check and telemetry setup in
        /// Main have succeeded.
        /// </summary>
        static PCLabsMain objPCLabsMain = new PCLabsMain();

        /// <summary>
        /// Read by the unhandled-exception handler, which skips reporting while this is still null.
        /// </summary>
        private static TelemetryClient telemetryClient;

        /// The main entry point for the application.
        [STAThread]
        static void Main(string[] args)
        {
            // Maintenance switches run before the duplicate-process check, so /encrypt or /decrypt
            // works even while another instance is running, and they never start the host or the
            // UI.
            if (TryHandleMaintenanceArgs(args))
            {
                return;
            }

            // Counts every process with this executable's name, including this one, so a count
            // above 1 means another copy exists. Example: one running instance plus this one gives
            // 2, and this copy exits.
            int procCount = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
            if (procCount > 1)
            {
                Log($"Belnenex is already running, num processes = {procCount}. Exiting duplicate.");
                return;
            }

            // Created outside the try so its version fields can still be logged after a startup
            // failure.
            VersionInfo versionInfo = new();

            try
            {
                if (args.Length > 0)
                {
                    foreach (var arg in args)
                    {
                        Log("Belnenex arg - " + arg);
                        // Matched case-insensitively, and it returns before the admin check, so
                        // stats generation works without elevation.
                        if (arg.ToLower() == "/createstats")
                        {
                            Log("Belnenex creating stats and exiting.");

                            var spGameInfo = new SpecificGameInfo();
                            spGameInfo.GenerateFakeStats();
                            return;
                        }
                    }
                }

                // Every later step (file encryption, telemetry and the host start) requires
                // elevation. A non-admin run logs and returns without entering the wait loop.
                if (!IsAdministrator())
                {
                    Log("Belnenex is not running as Admin");
                    return;
                }

                // Only release builds run the startup encryption pass, and it runs before any file
                // below is read.
                if (versionInfo.IsReleaseBuild)
                {
                    EnsureStartupTextAndJsonEncrypted();
                }

                try
                {
                    // An optional file holding a culture name such as fr-FR sets the UI culture. A
                    // missing or blank file, or an unknown name, leaves the system culture in
                    // place, because GetCultureInfo throws on unknown names and the catch swallows
                    // it.
                    var uiLanguageFile = ProcessUtils.GetFullyQualifiedFileName("UILanguage.txt", false);
                    if (System.IO.File.Exists(uiLanguageFile))
                    {
                        string uiCulture = AppFile.ReadAllText(uiLanguageFile).Trim();
                        if (!string.IsNullOrWhiteSpace(uiCulture))
                        {
                            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(uiCulture);
                        }
                    }
                }
                catch
                {
                    // Ignore locale override errors and use system UI culture.
                }

                // Initialize Application Insights
                TelemetryConfiguration configuration = TelemetryConfiguration.CreateDefault();
                configuration.ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000000";
                telemetryClient = new TelemetryClient(configuration);
                // The component version is the branch text followed directly by the version text,
                // with no separator; for example, branch main and version 1.2 give main1.2.
                telemetryClient.Context.Component.Version = versionInfo.Branch + versionInfo.Version;

                telemetryClient.Context.Component.Version = versionInfo.Branch + versionInfo.Version;
                // The handler is attached only after the client exists. Exceptions thrown earlier
                // in Main are instead caught by the surrounding try.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Log("Belnenex is running as Admin");
                // The host receives the same raw arguments. The readiness check below runs only
                // after OnStart has returned.
                objPCLabsMain.OnStart(args);
                Log("Belnenex Initialization complete");

                // The UI launches only when the server reports ready; otherwise the host keeps
                // running without a UI. Marker lines with round-trip UTC timestamps record either
                // outcome.
                if (PCLabsMain.IsServerReady())
                {
                    Log($"STARTUP_MARKER: UILaunchRequested utc={DateTime.UtcNow:O} reason=ServerReady");
                    RunUI(args);
                }
                else
                {
                    Log($"STARTUP_MARKER: UILaunchSkipped utc={DateTime.UtcNow:O} reason=ServerNotReady");
                    Log("RunUI skipped because server readiness check failed.");
                }

            }
            catch (Exception ex)
            {
                // Startup failures are only logged. Execution falls through to the version log and
                // the wait loop, so the process stays alive until NotStopped turns false.
                Log("Belnenex Main: " + ex.Message);
            }

            Log("Belnenex version: " + versionInfo.Version + " Branch: " + versionInfo.Branch + " Build Date: " + versionInfo.BuildDate);

            // Keeps the main thread alive by polling once per second. The exit condition is
            // changed elsewhere through PCLabsMain.NotStopped.
            while (PCLabsMain.NotStopped)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Gate for all work in Main after argument handling.
        /// </summary>
        private static bool IsAdministrator()
        {
            // WindowsIdentity exists on Windows only; elsewhere the same question is whether this
            // process is privileged (root).
            if (!OperatingSystem.IsWindows())
                return Environment.IsPrivilegedProcess;
            // The identity wraps an operating-system token, so it is disposed when the method
            // ends.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Reports the exception and flushes, then sleeps one second to give the flush time to
        /// send. When ExceptionObject is not an Exception, the as-cast yields null, and that null
        /// is what gets passed on.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            if (telemetryClient != null)
            {
                telemetryClient.TrackException(ex);
                telemetryClient.Flush();
            }

            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Chooses the UI executable and its flags, then hands both to
        /// ProcessUtils.EnsureEvneZoRunsAsAdmin. Flags come from a developer marker file if
        /// present, else from a running launcher's arguments, else empty. Any /noui argument stops
        /// the launch.
        /// </summary>
        private static void RunUI(string[] args)
        {
            try
            {
                Log($"STARTUP_MARKER: RunUIEntry utc={DateTime.UtcNow:O}");
                Log("+++++In OnStart. " + DateTime.Now.ToString());

                string Flags = "";
                // When the developer marker file exists, fixed developer flags are used, and the
                // launcher's arguments are never copied.
                string devFile = ProcessUtils.GetFullyQualifiedFileName("OverwolfDev.txt", true);
                if (System.IO.File.Exists(devFile))
                {
                    Flags = " --owepm-packages-url=https://electronapi-qa.overwolf.com/packages --showApp";
                }

                // The relative path resolves against the current working directory. The fixed
                // installed path replaces it whenever that file exists.
                string ElectronFile = @".\Next-Level-win32-x64\evnezo.exe";
                string installFile = @"c:\Program Files\Examplesoft\EvneZo\Next-Level-win32-x64\evnezo.exe";
                if (System.IO.File.Exists(installFile))
                {
                    ElectronFile = installFile;
                }

                    // Each argument is compared case-insensitively. A match returns before any
                    // launcher lookup or launch.
                    if (args.Length > 0)
                    {
                        foreach (var arg in args)
                        {
                            if (arg.ToLower() == "/noui")
                            {
                                Log($"RunUI: Not launching UI, /NoUI argument found.");
                                return;
                            }
                        }
                    }

                // When several launcher processes are running, only the first one returned is
                // considered.
                Process[] processes = Process.GetProcessesByName("NorlevioLauncher");
                if (processes.Length > 0)
                {
                    // Get the first instance
                    Process process = processes[0];
                    // Arguments are copied from a running NorlevioLauncher only when the developer
                    // flags file did not already set Flags. The developer flags take precedence.
                    // Only a launcher installed below this program's folder, which only
                    // administrators can write, hands on its arguments to the elevated UI.
                    string launcherPath = "";
                    // Reading MainModule can throw for a process this one cannot inspect. The path
                    // then stays empty, the StartsWith check fails, and no arguments are copied.
                    try { launcherPath = process.MainModule?.FileName ?? ""; }
                    catch (Exception ex) { Log("RunUI: " + ex.Message); }
                    if (string.IsNullOrEmpty(Flags) && launcherPath.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                        Flags = GetArgumentsForProcess((uint)process.Id);
                }

                // GetArgumentsForProcess returns null when it finds nothing, so Flags is
                // normalised to an empty string before Trim is called on it.
                if (string.IsNullOrEmpty(Flags))
                    Flags = "";


                // Flags are trimmed because both the developer flags and copied arguments may
                // begin with a space.
                ProcessUtils.EnsureEvneZoRunsAsAdmin(Flags.Trim(), ElectronFile);
                Log($"STARTUP_MARKER: RunUIEnsureAdminInvoked utc={DateTime.UtcNow:O}");

                Log($"OnStart: Not launching UI, NorleVioLauncher not found.");
            }
            catch (Exception ex)
            {
                Log("RunUI: " + ex.Message);
                Log("RunUI: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Looks up a process's command line through WMI and returns the text after the executable
        /// part: after the closing quote if the line starts with a quote, otherwise after the first
        /// space. Example: "C:\a b\x.exe" --foo returns --foo, and x.exe alone returns an empty
        /// string. It returns null when no row has a readable command line or the query throws.
        /// </summary>
        public static string GetArgumentsForProcess(uint processId)
        {
            try
            {
                // Query WMI for the process ID
                string query = $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}";
                using var searcher = new System.Management.ManagementObjectSearcher(query);
                foreach (System.Management.ManagementObject process in searcher.Get())
                {
                    string commandLine = process["CommandLine"]?.ToString();
                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        // Extract the arguments (remove the process path if included)
                        int index = -1;

                        if (commandLine.StartsWith("\""))
                        {
                            index = commandLine.IndexOf("\"", 1);
                            if (index != -1 && index < commandLine.Length - 1)
                            {
                                return commandLine.Substring(index + 1).Trim();
                            }
                        }
                        else
                        {
                            index = commandLine.IndexOf(' ');
                            if (index != -1 && index < commandLine.Length - 1)
                            {
                                return commandLine.Substring(index + 1).Trim();
                            }
                        }

                        // Reached when the executable part fills the whole line, or when an
                        // opening quote is never closed.
                        return string.Empty; // No arguments found
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error retrieving command line: " + ex.Message);
            }

            return null; // Process not found
        }


        /// <summary>
        /// Returns true when a maintenance switch was found, telling Main to exit without starting
        /// anything. Only the first /encrypt or /decrypt is acted on, and the next argument is its
        /// directory. A missing directory is logged but still counts as handled.
        /// </summary>
        private static bool TryHandleMaintenanceArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "/encrypt", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                    {
                        Log("/encrypt requires a directory argument.");
                        return true;
                    }

                    string encryptRootDirectory = args[i + 1];
                    try
                    {
                        // The recursive pass returns a file count that is logged. An exception is
                        // logged instead of ending the program, and the switch still counts as
                        // handled.
                        int encryptedCount = AppFile.EncryptDirectoryTextAndJson(encryptRootDirectory, recurse: true);
                        Log("/encrypt complete. Encrypted files: " + encryptedCount + " Directory: " + encryptRootDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log("/encrypt failed for directory " + encryptRootDirectory + ": " + ex.Message);
                    }

                    return true;
                }

                if (string.Equals(args[i], "/decrypt", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                    {
                        Log("/decrypt requires a directory argument.");
                        return true;
                    }

                    string decryptRootDirectory = args[i + 1];
                    try
                    {
                        int decryptedCount = AppFile.DecryptDirectoryTextAndJson(decryptRootDirectory, recurse: true);
                        Log("/decrypt complete. Decrypted files: " + decryptedCount + " Directory: " + decryptRootDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log("/decrypt failed for directory " + decryptRootDirectory + ": " + ex.Message);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the recursive pass over the install folder, then over a fixed subfolder of the
        /// roaming application-data folder. Each pass has its own try, so a failure in the first
        /// still lets the second run.
        /// </summary>
        private static void EnsureStartupTextAndJsonEncrypted()
        {
            try
            {
                string installDirectory = AppDomain.CurrentDomain.BaseDirectory;
                int encryptedInstallCount = AppFile.EncryptDirectoryTextAndJson(installDirectory, recurse: true);
                Log("Startup encryption complete for install directory. Encrypted files: " + encryptedInstallCount + " Directory: " + installDirectory);
            }
            catch (Exception ex)
            {
                Log("Startup encryption failed for install directory: " + ex.Message);
            }

            try
            {
                string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Next Level Labs");
                // Creating the folder first keeps the pass from failing on a fresh profile.
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(appDataDirectory);

                int encryptedAppDataCount = AppFile.EncryptDirectoryTextAndJson(appDataDirectory, recurse: true);
                Log("Startup encryption complete for appdata directory. Encrypted files: " + encryptedAppDataCount + " Directory: " + appDataDirectory);
            }
            catch (Exception ex)
            {
                Log("Startup encryption failed for appdata directory: " + ex.Message);
            }
        }
    }
}
