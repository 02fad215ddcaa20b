/*
 * Installer custom actions for a Windows setup. Install stops the running UI and service, unpacks
 * the UI archive, creates shortcuts, a loopback firewall rule, an auto-start service and branch
 * settings. Uninstall removes most of that and may open a feedback page. Nearly every step shells
 * out through ExecuteCommand to cmd.exe, sc, netsh, taskkill or PowerShell and logs through
 * Logger, and most failures are caught and logged so the installer keeps going. The desktop folder
 * used at install time is saved under HKLM by SaveDesktopPath and read back by GetSavedDesktopPath
 * during uninstall, and anything that must appear in the logged-on user's session is started
 * through a Task Scheduler task built by CreateAndRunScheduledTask.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using Microsoft.Win32.TaskScheduler;
using task = Microsoft.Win32.TaskScheduler.Task;


/// <summary>
/// RunInstaller(true) lets installer tooling discover this class and call its Install, Commit,
/// Rollback and Uninstall overrides.
/// </summary>
[System.ComponentModel.RunInstaller(true)]
public class CustomActions : Installer
{
    /// <summary>
    /// Fixed name of the scheduled task used by CreateAndRunScheduledTask; because the name never
    /// changes, each run deletes and replaces the task left by the previous one.
    /// </summary>
    string taskName = "NorleVioTask";

    // Import required Win32 API functions for session management
    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    /// <summary>
    /// Releases buffers that WTSQuerySessionInformation allocates; GetDomainUserForSession calls it
    /// after each successful query.
    /// </summary>
    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr pMemory);

    /// <summary>
    /// Returns the session attached to the physical console, or 0xFFFFFFFF when none is attached,
    /// which reads as -1 through the int return type and is what callers test for.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern int WTSGetActiveConsoleSessionId();

    enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7
    }

    public override void Install(System.Collections.IDictionary stateSaver)
    {
        base.Install(stateSaver);
        Logger.Log("Install started");
        
        string serviceName = "evnezoservice";
        // Missing parameters get defaults: an empty targetdir makes every path below relative to
        // the current directory, desktopicon defaults to TRUE and branch to Release.
        string targetDirectory = Context.Parameters["targetdir"] ?? "";
        string desktopIcon = Context.Parameters["desktopicon"] ?? "TRUE";
        string branch = Context.Parameters["branch"] ?? "Release";

        string serviceExePath = Path.Combine(targetDirectory, "evnezoservice.exe");
        string belnenexPath = Path.Combine(targetDirectory, "belnenex.exe");
        string zipPath = Path.Combine(targetDirectory, "nxtlvlui.zip");
        // UnzipUI expands nxtlvlui.zip into this folder, replacing the whole folder on every
        // install.
        string extractPath = Path.Combine(targetDirectory, "Next-Level-win32-x64");
        string uiFolderPath = Path.Combine(extractPath, "NorleVioLauncher.exe");
        string belneNexFmwkPath = Path.Combine(targetDirectory, "Belnenexfmwk.exe");

        try
        {

            // Show version for debugging

            Logger.Log("Running install custom action. Version: " + GetDllVersion());

            // Log all parameters

            foreach (string key in Context.Parameters.Keys)
            {
                // Every parameter key and value goes to the log, the main record for diagnosing a
                // failed install.
                Logger.Log($"Key: {key} Value: {Context.Parameters[key]}");
            }

            // stop the UI

            for (int i = 0; i < 10; i++)
            {
                // Polls once per second for up to ten seconds and stops as soon as no UI process
                // is found; a forced taskkill is issued at the fourth check (i == 3, about four
                // seconds in) and again at the last one (i == 9).
                Thread.Sleep(1000);
                Process[] runningProcesses = Process.GetProcessesByName("EvneZo");
                if (runningProcesses.Length != 0)
                {
                    Logger.Log("EvneZo is still running");
                }
                else
                {
                    Logger.Log("EvneZo is not running");
                    break;
                }
                if (i == 3)
                {
                    Logger.Log("trying to kill EvneZo");
                    ExecuteCommand("taskkill /IM EvneZo.exe /F");
                }
                if (i == 9)
                {
                    Logger.Log("unable to kill EvneZo");
                    ExecuteCommand("taskkill /IM EvneZo.exe /F");
                }
            }

            // Stop the service if it exists


            StopServiceAndWait("EvneZoService", false);
            // StopServiceAndWait is called with bDelete false, so the service stays registered and
            // the creation step below is skipped. The framework process is then force-killed, and
            // the next loop gives the service process up to ten more seconds to disappear before
            // UnzipUI replaces files in the target folder.
            ExecuteCommand("taskkill /IM Belnenexfmwk.exe /F");
            


            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(1000);
                Process[] runningProcesses = Process.GetProcessesByName("EvneZoService");
                if (runningProcesses.Length != 0)
                {
                    Logger.Log("EvneZoService is still running");
                }
                else
                {
                    Logger.Log("EvneZoService is not running");
                    break;
                }
            }


            // Unzip the UI and place it in the target directory
            UnzipUI(zipPath, extractPath);

            try
            {
                // The archive is removed once extracted; a failure to delete it is only logged,
                // and if the zip never existed there is nothing to delete.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

            }
            catch (Exception ex)
            {
                Logger.Log("Error deleting file " + zipPath + ": " + ex.Message);
            }

            // Only an explicit FALSE, in any letter case, suppresses the desktop shortcut; any
            // other value, including the default TRUE, creates it. The Programs menu shortcut is
            // made in both branches because CreateDesktopShortcut always writes it.
            if (!String.IsNullOrEmpty(desktopIcon) && desktopIcon.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log("Skipping desktop shortcut creation as DESKTOPICON is not TRUE");
                CreateDesktopShortcut("Next Level", targetDirectory, "NorleVioLauncher.exe", "--showApp", false);
            }
            else
            {
                CreateDesktopShortcut("Next Level", targetDirectory, "NorleVioLauncher.exe", "--showApp", true);
            }

            // Always create an autolaunch shortcut
            CreateStartupShortcut("Next Level", targetDirectory, "NorleVioLauncher.exe", "");


            // Create or Delete and Create the firewall rule
            string ruleName = "BelneNex Localhost";
            // The rule is deleted before it is added so that repeated installs do not accumulate
            // several rules with the same name.
            ExecuteCommand($"netsh advfirewall firewall delete rule name=\"{ruleName}\"");
            ExecuteCommand($"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow program=\"{belnenexPath}\" enable=yes profile=private,domain localip=127.0.0.1 remoteip=127.0.0.1");

            // Check if the service exists
            try
            {
                // Service names are compared case-insensitively, the same way the Service Control
                // Manager treats them.
                bool serviceExists = ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));

                if (!serviceExists)
                {
                    Logger.Log($"Service '{serviceName}' not found. Creating...");
                    // Creates an auto-start service running as LocalSystem; sc needs the space
                    // after each "option=" as written. The failure policy restarts the service
                    // 5000 ms after each of the first three failures and resets the failure count
                    // after 86400 seconds (one day) without failures.
                    ExecuteCommand($"sc create {serviceName} binPath= \"{serviceExePath}\" start= auto obj= \"LocalSystem\"");
                    ExecuteCommand($"sc failure {serviceName} reset= 86400 actions= restart/5000/restart/5000/restart/5000");
                    Logger.Log($"Service '{serviceName}' created successfully.");
                }
                else
                {
                    Logger.Log($"Service '{serviceName}' already exists. Skipping creation.");
                }

                // Start the service
                ExecuteCommand($"sc start {serviceName}");

            }
            catch (Exception ex)
            {
                Logger.Log($"Error checking or creating service '{serviceName}': {ex.Message}");
            }

            // Start the service
            ExecuteCommand($"sc start {serviceName}");

            // Write branch to registry
            Logger.Log($"The Current branch is {branch}");
            try
            {

                // Registry.CurrentUser is the hive of the account the installer process runs
                // under, which is not necessarily the logged-on user's hive.
                using (RegistryKey cuUserKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\GalviTor"))
                {
                    cuUserKey.SetValue("Branch", branch, RegistryValueKind.String);
                }

            }
            catch (Exception ex)
            {
                Logger.Log($"Error writing branch to registry: {ex.Message}");
            }

            // Write branch to branch.json in target directory
            try
            {
                string branchFilePath = Path.Combine(targetDirectory, "branch.json");
                // The JSON is built by concatenation, so branch Release gives { "branch":
                // "Release" }; the file is overwritten on every install.
                File.WriteAllText(branchFilePath, "{ \"branch\": \"" + branch + "\" }");
                Logger.Log($"Branch written to branch.json: {branchFilePath}");
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to write branch.json: {ex.Message}");
            }


        }

        catch (Exception ex)
        {
            // Any exception not handled by an inner block lands here and is only logged, so
            // Install never reports failure to the installer and no rollback follows.
            Logger.Log("Error during installation: " + ex.Message);
        }
        Logger.Log("Install completed");
    }
    /// <summary>
    /// Commit and Rollback only call the base class and log the assembly version; Install records
    /// nothing in stateSaver for them to undo.
    /// </summary>
    public override void Commit(System.Collections.IDictionary savedState)
    {
        base.Commit(savedState);
        Logger.Log("Commit started Version: " + GetDllVersion());
    }
    public override void Rollback(System.Collections.IDictionary savedState)
    {
        base.Rollback(savedState);
        Logger.Log("Rollback started Version: " + GetDllVersion());
    }
    public override void Uninstall(System.Collections.IDictionary savedState)
    {
        base.Uninstall(savedState);
        Logger.Log("Uninstall started");
        string serviceName = "evnezoservice";
        string targetDirectory = Context.Parameters["targetdir"];
        string serviceExePath = Path.Combine(targetDirectory, "evnezoservice.exe");
        string extractPath = Path.Combine(targetDirectory, "Next-Level-win32-x64");
        // Per-user data folder under the roaming AppData of the account running the uninstaller;
        // it is removed unless the registry flag or the user chooses to keep data.
        string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Next Level Labs");

        bool isKeepDataSet = false;
        bool isSuppresSurveySet = false;



        // Flags come from an optional HKLM key; a missing key or missing values leave both flags
        // false, and a stored DWORD of 1 turns a flag on.
        using (var boolKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvneZo\UninstallContext"))
                {
            if (boolKey != null){
               isKeepDataSet = (int)boolKey.GetValue("KEEPDATA", 0) == 1;
               isSuppresSurveySet = (int)boolKey.GetValue("SUPRESSSURVEY", 0) == 1;
           }
        }



        try
        {



            Logger.Log("Runing uninstall custom action. Version: " + GetDllVersion());
            Logger.Log("KEEPDATA parameter: \'"+isKeepDataSet+"\' interpreted as \'"+isKeepDataSet+"\'");
            Logger.Log("SUPRESSSURVEY parameter: \'"+isSuppresSurveySet+"\' interpreted as \'"+isSuppresSurveySet+"\'");
            Logger.Log($"TargetDir: \'{targetDirectory}\'");

            // The service is stopped and deleted before the files are removed, so nothing holds
            // evnezoservice.exe open.
            StopServiceAndWait(serviceName);
            // Then the UI process is force-killed and three seconds are allowed for its handles to
            // close before any folders are removed.
            ExecuteCommand($"sc delete {serviceName}");
            ExecuteCommand($"taskkill /IM EvneZo.exe /F");
            Thread.Sleep(3000);

            try
            {
                if (Directory.Exists(extractPath))
                {
                    Logger.Log("Deleting directory: " + extractPath);
                    Directory.Delete(extractPath, true);
                }

                if (!isKeepDataSet)
                {
                    // MessageBoxOptions.ServiceNotification shows the dialog on the active desktop
                    // even when the calling process has no interactive desktop of its own.
                    // Answering Yes keeps data and No deletes it; the prompt appears only when
                    // KEEPDATA was not already set.
                    if (MessageBox.Show("Do you want to keep all your game history?", "Confirm Deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification) == DialogResult.No)
                    {
                        isKeepDataSet = false;
                    }
                    else
                    {
                        isKeepDataSet = true;
                    }
                }
                



                if (isKeepDataSet) 
                {
                    Logger.Log("Keeping user data as per installer parameter.");
                }
                else if  (!isKeepDataSet){
                if (Directory.Exists(appFolder))
                    {
                        Logger.Log("Deleting directory: " + appFolder);
                        Directory.Delete(appFolder, true);
                    }
                
                }
                else
                {
                    Logger.Log("No uninstaller parameter for KEEPDATA, asking user.");
                }
            }
            catch (Exception ex)
            {
                // The message names extractPath, but this catch also handles failures while
                // deleting appFolder.
                Logger.Log("Error deleting directory " + extractPath + ": " + ex.Message);
            }

            // Retries deleting the service executable once per second, up to 20 attempts, and
            // leaves on the first success or when the file is already gone. From i == 11 onward,
            // after about twelve failed attempts, each failure also force-kills the service and
            // framework processes that may still hold the file open.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    if (File.Exists(serviceExePath))
                    {
                        File.Delete(serviceExePath);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error deleting file " + serviceExePath + ": " + ex.Message);
                }

                Thread.Sleep(1000);
                if (i > 10)
                {
                    Logger.Log("Now trying to kill the service and framework");
                    ExecuteCommand("taskkill /IM EvneZoService.exe /F");
                    ExecuteCommand("taskkill /IM Belnenexfmwk.exe /F");
                }

            }
            // RemoveShortcuts also clears the saved DesktopPath value in HKLM.
            RemoveShortcuts("Next Level");
            // Only files directly inside the target folder are removed, not files in its
            // subfolders.
            DeleteFilesWithExtension(targetDirectory, "log");
            DeleteFilesWithExtension(targetDirectory, "csv");
            DeleteFilesWithExtension(targetDirectory, "txt");


        }

        catch (Exception ex)
        {
            Logger.Log("Error during uninstall: " + ex.Message);
        }
        Logger.Log("Uninstall completed");

        // Launch the survey page on uninstall unless SUPRESSSURVEY is set
        try
        {
            // The survey runs after the completion log line, in its own try block, so an error
            // here cannot interrupt the cleanup above.
            if (!isSuppresSurveySet)
            {
                LaunchUrlInActiveUserSession("https://survey.example/uninstall");
            }
            else
            {
                Logger.Log("Skipping feedback form because this is an upgrade.");
            }
    }
        catch (Exception ex)
        {

         Logger.Log("Error in Uninstall: " + ex.Message);
        }
    }




    /// <summary>
    /// Opens a URL as the console user rather than as the installer's own account: it finds the
    /// active console session and hands cmd.exe to CreateAndRunScheduledTask, which runs it under
    /// that session's user. Every error is logged and swallowed.
    /// </summary>
    private void LaunchUrlInActiveUserSession(string url)
    {
        try
        {
            int sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == -1)
            {
                Logger.Log("No active user session. Skipping URL launch: " + url);
                return;
            }

            // Prefer app-agnostic approach: run cmd.exe /c start "" "URL" in the user session via a scheduled task.
            // This opens the URL with the user's shell association.
            string args = "/c start \"\" \"" + url + "\"";

            CreateAndRunScheduledTask(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args, sessionId);

            Logger.Log("Scheduled URL launch in active user session. SessionId=" + sessionId);
        }
        catch (Exception ex)
        {
            // Never fail for this
            Logger.Log("LaunchUrlInActiveUserSession failed; skipping. Error: " + ex);
        }
    }







/// <summary>
/// Always writes a Programs menu shortcut, and writes a desktop shortcut only when bDesktop is
/// true. Each points at targetPath\filename with args, uses skynet2.ico from targetPath as its icon
/// and targetPath as its working directory. The current Desktop folder is saved to HKLM even when
/// no desktop shortcut is made, so that uninstall knows where to look.
/// </summary>
public static void CreateDesktopShortcut(string shortcutName, string targetPath, string filename, string args, bool bDesktop)
    {


        // Create a shortcut in the Desktop directory
        string desktopShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), shortcutName + ".lnk");

        SaveDesktopPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

        // Create a shortcut in the Program Menu directory
        string programMenuShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), shortcutName + ".lnk");

        // Create a WshShell object to create shortcuts
        WshShell shell = new WshShell();



        // Create a shortcut in the Desktop directory
        if (bDesktop)
        {
            IWshShortcut desktopShortcut = (IWshShortcut)shell.CreateShortcut(desktopShortcutPath);
            desktopShortcut.Description = "Shortcut to Next Level";
            desktopShortcut.TargetPath = Path.Combine(targetPath, filename);
            desktopShortcut.Arguments = args;

            // Set the custom icon
            desktopShortcut.IconLocation = Path.Combine(targetPath, "skynet2.ico");

            desktopShortcut.WorkingDirectory = targetPath;
            desktopShortcut.Save();

            Logger.Log("Creating desktop shortcut: " + desktopShortcutPath);
        }

        // Create a shortcut in the Program Menu directory
        IWshShortcut programMenuShortcut = (IWshShortcut)shell.CreateShortcut(programMenuShortcutPath);
        programMenuShortcut.Description = "Shortcut to Next Level";
        programMenuShortcut.TargetPath = Path.Combine(targetPath, filename);
        programMenuShortcut.Arguments = args;

        // Set the custom icon
        programMenuShortcut.IconLocation = Path.Combine(targetPath, "skynet2.ico");

        programMenuShortcut.WorkingDirectory = targetPath;
        programMenuShortcut.Save();

        Logger.Log("Creating program menu shortcut: " + programMenuShortcutPath);

    }

    /// <summary>
    /// Uses the same shortcut settings as CreateDesktopShortcut, but places the shortcut in the
    /// current user's Startup folder so the launcher runs at logon; Install passes empty arguments.
    /// </summary>
    public static void CreateStartupShortcut(string shortcutName, string targetPath, string filename, string args)
    {
        // Create a shortcut in the Startup directory
        string startupShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), shortcutName + ".lnk");


        Logger.Log("Creating startup shortcut: " + startupShortcutPath);
        // Create a WshShell object to create shortcuts
        WshShell shell = new WshShell();

        // Create a shortcut in the Startup directory
        IWshShortcut startupShortcut = (IWshShortcut)shell.CreateShortcut(startupShortcutPath);
        startupShortcut.Description = "Shortcut to Next Level";
        startupShortcut.TargetPath = Path.Combine(targetPath, filename);
        startupShortcut.Arguments = args;

        // Set the custom icon
        startupShortcut.IconLocation = Path.Combine(targetPath, "skynet2.ico");

        startupShortcut.WorkingDirectory = targetPath;
        startupShortcut.Save();

    }


    /// <summary>
    /// Deletes the shortcut from the saved desktop (or from GetActualDesktopPath when none was
    /// saved), the public desktop, Startup and Programs. It then removes the saved path so that a
    /// later install records a fresh one.
    /// </summary>
    public static void RemoveShortcuts(string shortcutName)
    {

        // Delete the shortcuts from the Desktop directories


        string desktopShortcutPath = Path.Combine(GetSavedDesktopPath(), shortcutName + ".lnk");
        string publicDesktopShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), shortcutName + ".lnk");


        Logger.Log($"Attempting to delete desktop shortcuts: {desktopShortcutPath} and {publicDesktopShortcutPath}");


        DeleteWithRetries(desktopShortcutPath, "User desktop");
        DeleteWithRetries(publicDesktopShortcutPath, "Common desktop");

        // Delete the shortcut from the startup folder

        string startupShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), shortcutName + ".lnk");

        DeleteWithRetries(startupShortcutPath, "Startup");



        // Delete the shortcut from the Program Menu directory
        string programMenuShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), shortcutName + ".lnk");

        DeleteWithRetries(programMenuShortcutPath, "Program menu");

        DeleteSavedDesktopPath();

    }


    /// <summary>
    /// Makes up to five attempts and sleeps one second after each IOException; a missing file ends
    /// the loop at once. Other exception types, such as UnauthorizedAccessException, are not caught
    /// and reach the caller. The three-argument overload further down handles directories.
    /// </summary>
    private static void DeleteWithRetries(string filePath, string description)
    {
        for (int i = 0; i < 5; i++) // Retry up to 5 times
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    Logger.Log($"Successfully deleted {description} shortcut: {filePath}");
                    break;
                }
                catch (IOException ex)
                {
                    Logger.Log($"Retry {i + 1}: Failed to delete {description} shortcut: {ex.Message}");
                    Thread.Sleep(1000); // Wait 1 second before retry
                }
            }
            else
            {
                Logger.Log($"{description} shortcut does not exist: {filePath}");
                break;
            }
        }
    }




    /// <summary>
    /// Deletes matching files in the top level of directoryPath only; each failure is logged and
    /// skipped, so one locked file does not stop the rest.
    /// </summary>
    private void DeleteFilesWithExtension(string directoryPath, string fileExtension)
    {
        try
        {
            // Check if the directory exists
            if (!Directory.Exists(directoryPath))
            {
                Logger.Log($"Directory does not exist: {directoryPath}");
                return;
            }

            // Get all files in the directory with the specified extension
            string[] files = Directory.GetFiles(directoryPath, $"*.{fileExtension}");

            foreach (string file in files)
            {
                try
                {
                    // Attempt to delete the file
                    File.Delete(file);
                    Logger.Log($"Deleted file: {file}");
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error deleting file {file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"Error accessing directory {directoryPath}: {ex.Message}");
        }
    }


/// <summary>
/// Creates the key if it is missing and overwrites the value. Writing under HKLM needs
/// administrative rights, and errors here propagate, since CreateDesktopShortcut does not catch
/// them.
/// </summary>
public static void SaveDesktopPath(string desktopPath)
    {
        // Save the Desktop path in HKEY_LOCAL_MACHINE
        using (RegistryKey localMachineKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TaltaNex\Next Level"))
        {
            localMachineKey.SetValue("DesktopPath", desktopPath, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Returns true only when the saved DesktopPath value exists and is a non-empty string; a
    /// registry error is logged and counts as not installed.
    /// </summary>
    public static bool IsEvneZoInstalled()
    {
        bool desktopPathExists = false;

        // Check if the Desktop path is saved in HKEY_LOCAL_MACHINE
        try
        {
            using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TaltaNex\Next Level"))
            {
                if (localMachineKey?.GetValue("DesktopPath") is string localMachinePath && !string.IsNullOrEmpty(localMachinePath))
                {
                    desktopPathExists = true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Error retrieving saved Desktop path: " + ex.Message);
        }




        return desktopPathExists;
    }


/// <summary>
/// Prefers the path that SaveDesktopPath recorded during install; when that value is absent, empty
/// or unreadable, it resolves the desktop again through GetActualDesktopPath.
/// </summary>
public static string GetSavedDesktopPath()
{
    try
    {
        using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TaltaNex\Next Level"))
        {
            if (localMachineKey?.GetValue("DesktopPath") is string desktopPath && !string.IsNullOrEmpty(desktopPath))
            {
                Logger.Log("Retrieved saved Desktop path: " + desktopPath);
                return desktopPath;
            }
        }
    }
    catch (Exception ex)
    {
        Logger.Log("Error retrieving saved Desktop path: " + ex.Message);
    }

    // Fallback if not saved or retrieval fails

    string fallback = GetActualDesktopPath();
    return fallback;

}



/// <summary>
/// Replaces the UI folder with the archive's contents: it moves any old folder aside, creates a
/// fresh one, expands the zip with PowerShell, then deletes the old copy on a background task.
/// Errors are logged and swallowed, so Install continues even if extraction fails.
/// </summary>
public static void UnzipUI(string zipPath, string extractPath)
{
    try
    {
        if (!File.Exists(zipPath))
        {
            Logger.Log("Zip file does not exist: " + zipPath);
            return;
        }

        // --- Defensive: make sure we aren't running from inside the directory we are about to delete/create.
        // Sometimes processes keep an old CWD or loaded files inside the target, causing "in use" errors.
        string normalizedTarget = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar);
        // Both paths are made absolute and stripped of a trailing separator, so C:\App\UI\ and
        // C:\App\UI compare as equal.
        string cwd = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar);

        // If current working directory is inside the target, switch to drive root.
        if (cwd.StartsWith(normalizedTarget, StringComparison.OrdinalIgnoreCase))
        {
            // Moving out of the target lets the move or delete below succeed, because Windows does
            // not allow removing a directory that is a process's current directory.
            Directory.SetCurrentDirectory(Path.GetPathRoot(normalizedTarget) ?? @"C:\");
            Logger.Log("CWD moved out of target before update. Old CWD: " + cwd);
        }

        // --- Rename-first (atomic-ish refresh): rename old folder, then delete it async.
        string backupPath = null;
        if (Directory.Exists(extractPath))
        {
            // The old folder is renamed to a sibling ending in .old. plus a UTC timestamp to the
            // millisecond, so repeated installs get distinct backup names.
            backupPath = normalizedTarget + ".old." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            try
            {
                Directory.Move(extractPath, backupPath);
                Logger.Log("Renamed existing folder to: " + backupPath);
            }
            catch (Exception rename)
            {
                // If the rename fails, the folder is deleted in place with up to six tries; an
                // exception from the final attempt goes to the outer catch, and extraction is then
                // skipped.
                Logger.Log("Rename failed, will try direct delete: " + rename.Message);
                // Fallback: try direct delete with retries.
                DeleteWithRetries(extractPath, retries: 6, initialDelayMs: 200);
            }
        }

        // Ensure destination exists
        Directory.CreateDirectory(extractPath);

        // Build the PowerShell extraction command.
        // IMPORTANT: Quote paths and use -NoProfile -ExecutionPolicy Bypass for reliability.
        string quotedZipPath = zipPath.Replace("'", "''");
        // Single quotes are doubled because the paths sit inside PowerShell single-quoted strings;
        // a folder named it's becomes 'it''s'.
        string quotedExtractPath = extractPath.Replace("'", "''");
        // Expand-Archive -Force overwrites files that already exist, and ExecuteCommand waits for
        // PowerShell to exit, so the log line below follows the real end of extraction.
        string extractCmd =
            "powershell -NoProfile -ExecutionPolicy Bypass -Command " +
            $"\"Expand-Archive -Path '{quotedZipPath}' -DestinationPath '{quotedExtractPath}' -Force\"";

        Logger.Log("Running PowerShell extract: " + extractCmd);
        ExecuteCommand(extractCmd);

        Logger.Log("Extraction complete.");

        // Delete old backup asynchronously (we don't block the install on file locks)
        if (!string.IsNullOrEmpty(backupPath) && Directory.Exists(backupPath))
        {
            // The discard starts deleting the backup without awaiting it; the lambda swallows all
            // exceptions, so a locked backup stays on disk as .old.* without failing the install.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Retry a few times; AV/indexer may hold handles briefly.
                    DeleteWithRetries(backupPath, retries: 8, initialDelayMs: 300);
                }
                catch
                {
                    // Swallow; folder will remain as .old.* but install can still proceed.
                }
            });
        }
    }
    catch (Exception ex)
    {
        Logger.Log("Error extracting zip archive: " + ex.Message);
    }
}

/// <summary>
/// Deletes a directory tree with exponential backoff: the delay doubles after each IOException or
/// UnauthorizedAccessException and is capped at 2000 ms. With 6 retries and 200 ms the waits are
/// 200, 400, 800, 1600, 2000 and 2000; with 8 retries and 300 ms they are 300, 600, 1200 and then
/// 2000 five times. One last unguarded Directory.Delete follows, so its exception reaches the
/// caller.
/// </summary>
private static void DeleteWithRetries(string path, int retries, int initialDelayMs)
{
    if (!Directory.Exists(path)) return;

    // First, remove read-only attributes (common cause of DeleteDirectory failures)
    TryClearReadOnly(path);

    int delay = initialDelayMs;
    for (int i = 0; i < retries; i++)
    {
        try
        {
            Directory.Delete(path, true);
            return;
        }
        catch (IOException)
        {
            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 2000);
        }
        catch (UnauthorizedAccessException)
        {
            // On access denied the attributes are cleared again before waiting, in case read-only
            // items remain.
            TryClearReadOnly(path);
            Thread.Sleep(delay);
            delay = Math.Min(delay * 2, 2000);
        }
    }

    // Last attempt unguarded
    Directory.Delete(path, true);
}

/// <summary>
/// Sets every file, every subdirectory and the root to Normal, clearing read-only flags that would
/// make a recursive delete fail; every error, including enumeration failures, is ignored.
/// </summary>
private static void TryClearReadOnly(string root)
{
    try
    {
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
        }
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
        {
            try { File.SetAttributes(dir, FileAttributes.Normal); } catch { }
        }
        try { File.SetAttributes(root, FileAttributes.Normal); } catch { }
    }
    catch { }
}



    /// <summary>
    /// Opens the key for writing; a missing key or value is only logged, and so is any error.
    /// </summary>
    public static void DeleteSavedDesktopPath()
    {
        try
        {
            // Open the registry key in HKEY_LOCAL_MACHINE
            string registryPath = @"SOFTWARE\TaltaNex\Next Level";
            using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(registryPath, true))
            {
                if (localMachineKey != null)
                {
                    if (localMachineKey.GetValue("DesktopPath") != null)
                    {
                        localMachineKey.DeleteValue("DesktopPath");
                        Logger.Log("Successfully deleted the 'DesktopPath' registry entry.");
                    }
                    else
                    {
                        Logger.Log("Registry entry 'DesktopPath' does not exist.");
                    }
                }
                else
                {
                    Logger.Log("Registry key does not exist: " + registryPath);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Error deleting 'DesktopPath' registry entry: " + ex.Message);
        }
    }


    /// <summary>
    /// Starts from the shell's Desktop folder, then uses the HKCU User Shell Folders Desktop entry
    /// if present, expanding variables such as %USERPROFILE%. Finally it prefers the Desktop under
    /// the OneDrive variable when that variable is set and the folder exists. An error keeps the
    /// value reached so far.
    /// </summary>
    public static string GetActualDesktopPath()
    {
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        try
        {
            // Check HKCU for a redirected Desktop folder
            using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
            {
                if (userKey != null)
                {
                    object desktopValue = userKey.GetValue("Desktop");
                    if (desktopValue != null)
                    {
                        desktopPath = Environment.ExpandEnvironmentVariables(desktopValue.ToString());
                    }
                }
            }

            // OneDrive override (only if actual folder exists)
            string oneDrivePath = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(oneDrivePath))
            {
                string oneDriveDesktop = Path.Combine(oneDrivePath, "Desktop");
                if (Directory.Exists(oneDriveDesktop))
                {
                    Logger.Log("OneDrive Desktop path detected: " + oneDriveDesktop);
                    desktopPath = oneDriveDesktop;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Error resolving Desktop path: " + ex.Message);
        }

        Logger.Log("Resolved Desktop path: " + desktopPath);
        return desktopPath;
    }





    /// <summary>
    /// Stops a running service and waits up to 30 seconds, or waits up to 10 seconds for one
    /// already stopping, then issues sc delete unless bDelete is false. A missing service makes
    /// ServiceController throw InvalidOperationException, which is logged as not installed. A wait
    /// timeout or any other error goes to the general catch, which force-kills the service and
    /// framework processes and skips the delete.
    /// </summary>
    private void StopServiceAndWait(string serviceName, bool bDelete = true)
    {
        try
        {
            Logger.Log("StopServiceAndWait: " + serviceName);
            using (ServiceController sc = new ServiceController(serviceName))
            {

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    Logger.Log("Service " + serviceName + " is stopping. " + DateTime.Now);

                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); // Wait for up to 30 seconds
                    Logger.Log("Service " + serviceName + " is stopped. " + DateTime.Now);
                }
                else if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    Logger.Log("Service " + serviceName + " is stop pending. " + DateTime.Now);



                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); // Wait for up to 10 seconds

                    Logger.Log("Service " + serviceName + " is has finmally stopped. " + DateTime.Now);

                }

                if (bDelete)
                {
                    ExecuteCommand($"sc delete {serviceName}");
                }
            }
        }
        catch (InvalidOperationException)
        {
            Logger.Log($"Service {serviceName} does not exist or is not installed.");
        }
        catch (Exception ex)
        {
            ExecuteCommand("taskkill /IM EvneZoService.exe /F");
            ExecuteCommand("taskkill /IM Belnenexfmwk.exe /F");
            Logger.Log($"Error stopping service {serviceName}: {ex.Message}");
        }
    }



    /// <summary>
    /// Runs the command through cmd /c with no window and with standard output redirected. When
    /// bWaitForExit is true it blocks until exit and logs the captured output; otherwise it returns
    /// at once and the output is never read. Exit codes are not checked, so failures of sc, netsh
    /// or taskkill show up only in the log.
    /// </summary>
    private static void ExecuteCommand(string command, bool bWaitForExit = true)
    {
        Logger.Log("ExecuteCommand: " + command);
        ProcessStartInfo processInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + command,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using (Process process = Process.Start(processInfo))
        {
            if (bWaitForExit)
            {
                process.WaitForExit();

                string output = process.StandardOutput.ReadToEnd();
                Logger.Log("ExecuteCommand result: " + output);
            }
        }

    }
    /// <summary>
    /// Starts fileName in the active console user's session through a scheduled task, unless a
    /// process with the same base name is already running or no console session exists; both of
    /// those cases return without an error.
    /// </summary>
    private void RunFramework(string fileName, string options)
    {

        string filePath = fileName;

        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName)).Length > 0)
        {
            return;
        }


        int activeSessionId = WTSGetActiveConsoleSessionId();
        if (activeSessionId != -1)
        {
            Logger.Log("Active user session ID: " + activeSessionId);
            CreateAndRunScheduledTask(filePath, options, activeSessionId);
        }
        else
        {
            Logger.Log("No active user session found.");
        }

    }





    private string GetDomainUserForSession(int sessionId)
    {
        if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out IntPtr buffer, out uint bytesReturned))
        {
            string userName = Marshal.PtrToStringAnsi(buffer);
            WTSFreeMemory(buffer);

            if (!string.IsNullOrEmpty(userName) && WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSDomainName, out buffer, out bytesReturned))
            {
                string domainName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                return domainName + "\\" + userName; // Construct domain\user format
            }
        }

        return null; // Return null if retrieval fails
    }












    /// <summary>
    /// Replaces the task named taskName with a single action that runs filePath with arguments in
    /// the file's own folder, as the session's user, with an interactive token and limited (LUA)
    /// rights. It runs the task, waits five seconds, then logs its state and last result; the task
    /// stays registered afterwards. If no user is found it returns after the old task has already
    /// been deleted. Errors are only logged.
    /// </summary>
    private void CreateAndRunScheduledTask(string filePath, string arguments, int sessionId)
    {
        try
        {
            using (TaskService ts = new TaskService())
            {
                Logger.Log("Creating and running scheduled task...");

                // Passing false makes DeleteTask skip a task that does not exist instead of
                // throwing, so the first run also works.
                ts.RootFolder.DeleteTask(taskName, false);

                // Define the task
                TaskDefinition td = ts.NewTask();
                Logger.Log("Task definition created");
                td.RegistrationInfo.Description = "Runs EvneZo application with elevated privileges";

                    string domainUser = GetDomainUserForSession(sessionId);
                    if (string.IsNullOrEmpty(domainUser))
                    {
                        Logger.Log("Unable to retrieve user SID for session " + sessionId);
                        return;
                    }

                    // Set the principal to the user account associated with the active session
                    td.Principal.UserId = domainUser;
                    // InteractiveToken runs the task in that user's existing logon session, so no
                    // password is needed, but it runs only while the user is logged on.
                    td.Principal.LogonType = TaskLogonType.InteractiveToken; // Interactive for console/RDP
                    td.Principal.RunLevel = TaskRunLevel.LUA; // Standard user privileges, even if user is admin


                string workingDir = Path.GetDirectoryName(filePath);


                // Specify the working directory as the directory of the executable
                // Specify the program to start
                td.Actions.Add(new ExecAction(filePath, arguments, workingDir));

                Logger.Log($"Action added with working directory: {workingDir}");

                // Register the task
                ts.RootFolder.RegisterTaskDefinition(taskName, td);

                // Run the task
                task t = ts.GetTask(taskName);
                t.Run();




                Logger.Log("Task run initiated successfully.");

                // The pause gives the task time to start, so the logged State and LastTaskResult
                // describe more than a freshly registered task.
                Thread.Sleep(5000);

                Logger.Log($"Initial task state: {t.State}");
                Logger.Log($"Initial last run result (may not yet be final): {t.LastTaskResult}");
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Exception creating and running scheduled task.  Error " + ex.Message);
        }
    }


    /// <summary>
    /// Opens the feedback page in Edge if msedge.exe is found under either Program Files folder,
    /// otherwise through the shell's default handler for the URL. It runs in the calling process's
    /// own context, unlike LaunchUrlInActiveUserSession.
    /// </summary>
    void LaunchUninstallSurvey()
    {

        try
        {

            // Prefer Edge if present
            string[] edgeCandidates = new[]
            {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Microsoft", "Edge", "Application", "msedge.exe")
        };

            string edgePath = null;
            foreach (var c in edgeCandidates)
                if (File.Exists(c)) { edgePath = c; break; }

            if (!string.IsNullOrEmpty(edgePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = edgePath,
                    Arguments = "https://survey.example/uninstall",
                    UseShellExecute = false
                });
            }
            else
            {
                // Fallback to default browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://survey.example/uninstall",
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Failed to launch uninstall survey: " + ex.Message);
        }
    }












    public static string GetDllVersion()
    {
        // Get the executing assembly (in this case, the installer DLL)
        Assembly assembly = Assembly.GetExecutingAssembly();

        // Get the version info from the assembly
        Version version = assembly.GetName().Version;

        if (version != null)
        {
            return version.ToString();
        }

        return "Version information not found";
    }

}
