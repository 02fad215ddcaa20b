/*
 * Checks a remote service for a newer build, downloads it, checks its signature and runs it as an
 * installer into the running application's folder. GetUpgradeURL and IsUpgradeAvailable both send
 * the "getupgradeurl" request for the VersionInfo branch through PCLabsMain.ProcessRequest and
 * keep the parsed reply in the shared upgrade_info field. UpgradeBuild reuses that cached reply,
 * or calls IsUpgradeAvailable to fill it, then downloads to the temp folder with DownloadFileSync,
 * which blocks on DownloadFileAsync. After the signature step it notifies UIClient and hands the
 * file to RunUpgrade, which starts it elevated and waits for it. Results come back as "success" or
 * strings starting with "failure" instead of exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using static SharedData;
using System.IO;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Diagnostics.Tracing;
using System.Text.Json;
using Microsoft.Diagnostics.Tracing.Session;
using System.Management;
using System.Globalization;
namespace Belnenex
{
    internal static class Upgrade
    {
        /// <summary>
        /// Cached service reply shared by GetUpgradeURL, IsUpgradeAvailable and UpgradeBuild. A
        /// successful request overwrites it, even with null when the reply does not parse. A failed
        /// request leaves the previous value in place.
        /// </summary>
        private static UpgradeInfo upgrade_info = null;
        /// <summary>
        /// Source of the Branch sent with each request and of the IsReleaseBuild flag that controls
        /// signature checking.
        /// </summary>
        private static VersionInfo versioninfo = new VersionInfo();

        /// <summary>
        /// Returns the upgrade URL from the service reply, or "failure" when the request fails or
        /// throws. It also refreshes upgrade_info as a side effect.
        /// </summary>
        public static string GetUpgradeURL()
        {

            string return_message = "success";

            try { 

                string output = "";
                string response = "";                

                (output, response) = PCLabsMain.ProcessRequest("getupgradeurl", versioninfo.Branch, true);

                if ( output == "success")
                { 

                    // A null reply becomes an empty string, which Newtonsoft deserializes to null,
                    // so upgrade_info ends up null rather than the call throwing.
                    upgrade_info = JsonConvert.DeserializeObject<UpgradeInfo>(response ?? "");

                    if ( upgrade_info != null )
                    {
                        return_message = upgrade_info.UpgradeURL;
                    } 

                } else
                {
                   Logger.Log("Error getting upgrade data: " + response);
                    return_message = "failure";
                }

            } catch ( Exception ex ) { 

                Logger.Log("Error getting upgrade data: " + ex.Message);
                return_message = "failure";

            }

            return return_message;

        }

        /// <summary>
        /// Reports whether the service offers a build newer than this one. Both BuildInfo.BuildDate
        /// and the reply's Version are parsed as dates, and only a strictly later upgrade date
        /// counts. A failed request, a null reply, a null Version or an unparsable date all end in
        /// false.
        /// </summary>
        public static bool IsUpgradeAvailable()
        { 

            try
            { 

                string output = "";
                string response = "";

                Logger.Log("Upgrade: Checking for upgrade: " + versioninfo.Branch);

                (output, response) = PCLabsMain.ProcessRequest("getupgradeurl", versioninfo.Branch, true);

                if (output == "success")
                { 

                    upgrade_info = JsonConvert.DeserializeObject<UpgradeInfo>(response ?? "");

                    if ( upgrade_info != null)
                    {

                        if ( upgrade_info.Version != null )
                        {

                            // A fixed en-US culture makes the month and day order of both strings
                            // independent of the machine's regional settings.
                            CultureInfo culture = CultureInfo.GetCultureInfo("en-US");
                            DateTime buildDate = DateTime.Parse(BuildInfo.BuildDate, culture, DateTimeStyles.AllowWhiteSpaces);
                            DateTime upgradeDate = DateTime.Parse(upgrade_info.Version, culture, DateTimeStyles.AllowWhiteSpaces);

                            // Equal timestamps count as not available, so reinstalling the same
                            // build is never offered.
                            if (upgradeDate <= buildDate)
                            {
                                Logger.Log($"Upgrade Not Available: Current Build: {buildDate} Upgrade Build: {upgradeDate}");
                                return false;
                            } else
                            {
                                Logger.Log($"Upgrade Available: Current Build: {buildDate} Upgrade Build: {upgradeDate}");
                                return true; 
                            }
                        }

                    }

                } else
                {
                   Logger.Log("Error getting upgrade data: " + response);
                }

            }
            catch (Exception ex)
            {

                Logger.Log("Error getting upgrade data: " + ex.Message);

            }

            // Reached for a null reply or null Version, as well as after a logged error.
            return false;
        }

        /// <summary>
        /// Runs the whole upgrade: get the reply, download, check the signature, then run the
        /// installer. Any exception becomes "failure : " followed by its message.
        /// </summary>
        public static string UpgradeBuild()
        {

            try
            {

                // A reply cached by an earlier call is used as is, so the availability check runs
                // again only when nothing is cached yet.
                var info = upgrade_info;
                if (info == null)
                {
                    var available = IsUpgradeAvailable();
                    if (!available) return "failure";
                    info = upgrade_info;
                    if (info == null) return "failure";
                }

                var fileUrl = info.UpgradeURL;
                if (string.IsNullOrWhiteSpace(fileUrl))
                    return "failure";

                // Derive filename from URL (strip query string), fallback to timestamp
                string fileName;
                // For a URL whose path ends in /files/setup.exe?token=1, AbsolutePath drops the
                // query and GetFileName yields setup.exe. Relative or unparsable strings go to
                // GetFileName directly.
                if (Uri.TryCreate(fileUrl, UriKind.RelativeOrAbsolute, out var uri) && uri.IsAbsoluteUri)
                    fileName = Path.GetFileName(uri.AbsolutePath);
                else
                    fileName = Path.GetFileName(fileUrl); // may include query, rare

                // A URL path ending in a slash gives an empty name, so a UTC timestamp name with a
                // .bin extension is used.
                if (string.IsNullOrEmpty(fileName))
                    fileName = $"upgrade_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bin";

                // The file goes to the user's temp folder. A file already there with the same name
                // is replaced by the final move in DownloadFileAsync.
                var downloadedFilePath = Path.Combine(Path.GetTempPath(), fileName);

                // === SYNC download here ===
                var downloaded = DownloadFileSync(
                    fileUrl: fileUrl,
                    destinationFilePath: downloadedFilePath,
                    overallTimeout: null,
                    idleTimeout: null);

                if (!downloaded)
                {
                    Logger.Log("Upgrade Build: Download failed.");
                    return $"failure: Download Failed.";
                }

                // === Verify signature ===
                // The bypass marker is for development builds; a release build always verifies.
                var skipSignatureVerification = !versioninfo.IsReleaseBuild && File.Exists(ProcessUtils.GetFullyQualifiedFileName("BypassSignatureCheck.txt", true));
                // The bypass flag is worked out first, so VerifySignature is not called at all
                // when the marker file is present on a non-release build.
                if (!skipSignatureVerification && !VerifySignature(downloadedFilePath))
                {
                    Logger.Log("Upgrade Build: Signature verification failed.");
                    return $"failure: Signature Verification Failed.";
                }
                if (skipSignatureVerification)
                {
                    Logger.Log("Upgrade Build: Bypassing signature verification (development mode)");
                }

                // === Done with downloader ===
                UIClient.UpgradeDownloadComplete();

                // === Run installer ===
                RunUpgrade(downloadedFilePath, "/silent");

                // "success" only means the download and signature step passed. ExecuteFile logs
                // and swallows its own start errors and does not check the installer's exit code.
                return "success";
            }
            catch (Exception ex)
            {
                Logger.Log("Upgrade Build: " + ex.Message);
                return "failure : " + ex.Message;
            }
        }


        /// <summary>
        /// Runs the installer against the current base directory. For the "/silent" argument this
        /// yields "/silent /TARGETDIR=\"&lt;base directory&gt;\"".
        /// </summary>
        public static void RunUpgrade(string installerFilePath, string arguments = "")
        {
            // Get the current base directory
            string targetDir = AppDomain.CurrentDomain.BaseDirectory;

            // Append the TARGETDIR parameter
            arguments += $" /TARGETDIR=\"{targetDir}\"";

            // Blocks until the installer process exits.
            ExecuteFile(installerFilePath, arguments);
        }
        /// <summary>
        /// Downloads a file from a URL to a local path synchronously.
        /// Returns true if file is downloaded successfully; otherwise false.
        /// </summary>
        /// <param name="fileUrl">The URL of the file to download.</param>
        /// <param name="destinationFilePath">The full local path where the file will be saved.</param>
        public static bool DownloadFileSync(string fileUrl, string destinationFilePath,
                                   TimeSpan? overallTimeout = null, TimeSpan? idleTimeout = null)
        {
            // Wraps DownloadFileAsync so callers get true or false. Both the 10-minute overall
            // limit and the idle limit surface as OperationCanceledException, which is caught
            // separately from other errors.
            try
            {
                // The same default of 10 minutes is applied by this token and by the HttpClient
                // timeout inside DownloadFileAsync, whichever fires first.
                using var cts = new CancellationTokenSource((overallTimeout ?? TimeSpan.FromMinutes(10)));
                // Block on async download
                DownloadFileAsync(fileUrl, destinationFilePath, overallTimeout, idleTimeout, cts.Token)
                    .GetAwaiter().GetResult();
                Logger.Log("DownloadFileSync: completed successfully");
            }
            catch (OperationCanceledException)
            {
                Logger.Log("DownloadFileSync: canceled or timed out");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("DownloadFileSync: failed - " + ex.Message);
                return false;
            }

            // Only reached when the awaited download finished without throwing, which includes the
            // move into place.
            return true;
        }

        /// <summary>
        /// Simpler blocking download with no idle or overall limit beyond HttpClient's default.
        /// Errors are logged and swallowed, so the caller cannot tell whether the file was written.
        /// </summary>
        private static void DownloadFile(string fileUrl, string destinationFilePath)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    using (HttpResponseMessage response = httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();

                        using (Stream contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (FileStream fileStream = System.IO.File.Create(destinationFilePath))
                        {
                            contentStream.CopyTo(fileStream);
                            Logger.Log("Upgrade downloaded successfully");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error downloading upgrade: " + ex.Message);
            }
        }


        /// <summary>
        /// Streams the file to destinationFilePath and throws on any failure instead of returning a
        /// flag. A non-success HTTP status throws from EnsureSuccessStatusCode. Cancellation or
        /// timeouts throw OperationCanceledException.
        /// </summary>
        public static async Task DownloadFileAsync(
            string fileUrl,
            string destinationFilePath,
            TimeSpan? overallTimeout = null,
            TimeSpan? idleTimeout = null,
            CancellationToken cancellationToken = default)
        {
            using var http = new HttpClient { Timeout = overallTimeout ?? TimeSpan.FromMinutes(10) };

            // Ensure target dir exists
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);

            // Linking lets the caller's token cancel the request, the reads and the writes
            // together.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Start response (headers only)
            using var response = await http.GetAsync(
                fileUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token);

            response.EnsureSuccessStatusCode();

            // Open network stream
            await using var netStream = await response.Content.ReadAsStreamAsync(cts.Token);

            // Write to a temp file first, then move into place
            var tempPath = destinationFilePath + ".part";
            // Bytes go to a ".part" file first. On a failure the partial file stays behind and the
            // destination is left untouched.
            await using var fileStream = System.IO.File.Create(tempPath);

            // Idle timeout: break if no bytes for N seconds
            var idle = idleTimeout ?? TimeSpan.FromSeconds(30);

            // An 80 KB read buffer, reused for every chunk.
            var buffer = new byte[81920];
            long total = 0;

            // Each read gets a fresh token that cancels after the idle span, 30 seconds by
            // default. One read that stalls that long aborts the download, while a slow but steady
            // stream can run up to the overall limit.
            while (true)
            {
                // Per-iteration idle timer
                using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                idleCts.CancelAfter(idle);

                // Only the read uses the idle token. The write below uses the outer token, so slow
                // disk writes do not count against the idle limit.
                var read = await netStream.ReadAsync(buffer.AsMemory(0, buffer.Length), idleCts.Token);
                // A zero-byte read marks the end of the response body.
                if (read == 0)
                    break; // EOF

                await fileStream.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                total += read;
            }

            // The handle must be closed before the move, because the .part file is still open from
            // File.Create and the move would otherwise fail on the open file.
            fileStream.Close();

            // Replace the destination file
            System.IO.File.Move(tempPath, destinationFilePath, overwrite: true);
            Logger.Log($"Upgrade downloaded successfully ({total} bytes).");
        }


        /// <summary>
        /// Treats the file as a CMS/PKCS#7 signed message. CheckSignature(true) checks the
        /// signature only, without validating the certificate chain. Any exception, including from
        /// loading the file as a certificate first, makes it return false.
        /// </summary>
        static bool VerifySignature(string filePath)
        {
            try
            {
                // Load file as X509Certificate2
                var x509 = new X509Certificate2(filePath);

                // Load file as SignedCms
                var signedCms = new SignedCms();
                signedCms.Decode(System.IO.File.ReadAllBytes(filePath));

                // Verify the signature
                signedCms.CheckSignature(true);
                return true;

            }
            catch (Exception ex)
            {
                Logger.Log("Signature verification error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The "runas" verb with shell execute asks Windows to start the file elevated. A declined
        /// elevation prompt or start error is caught and logged. The process's exit code is not
        /// inspected.
        /// </summary>
        static void ExecuteFile(string filePath, string arguments)
        {
            try
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    Verb = "runas"
                };

                // Shell execute can return no process object, so the null check guards the wait.
                using (Process process = Process.Start(processInfo)!)
                {
                    if (process != null)
                    {
                        process.WaitForExit();
                        Logger.Log(filePath + " " + arguments + " Command executed successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error executing upgrade Command: {filePath} {arguments}  ****Error Message: {ex.Message}");
            }
        }
        /// <summary>
        /// Loads the file's bytes as a certificate and returns true only when Verify accepts it
        /// under the machine's chain policy. A file that cannot load as a certificate is logged and
        /// gives false.
        /// </summary>
        static bool ValidateInstaller(string installerFilePath)
        {

            bool return_ok = false;
            try
            {
               
                var certificate = new X509Certificate2(System.IO.File.ReadAllBytes(installerFilePath));

               
                if (certificate.Verify())
                {
                    Logger.Log("Installer package verified: " + installerFilePath);
                    return_ok = true;

                }
               
            }
            catch (Exception ex)
            {
                Logger.Log("Error validating installer package: " + ex.Message);

            }

            return return_ok;
        }
        /// <summary>
        /// Runs the text through "cmd.exe /c" without a window and waits for it. Only the exit code
        /// is used: 0 is logged as success and anything else as a failure with its code.
        /// </summary>
        static void ExecuteCommand(string command)
        {
            try
            {
                // Create a new process start info
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe", // Use cmd.exe for executing basic shell commands
                    CreateNoWindow = true,   // prevent any windows from being created.
                    Arguments = $"/c {command}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    
                };

                // Start the process
                using ( var process = Process.Start(processStartInfo)! )
                {
                    if (process != null)
                    {
                        // Wait for the process to complete
                        process.WaitForExit();

                        // Check the exit code
                        int exitCode = process.ExitCode;
                        if (exitCode == 0)
                        {
                            Logger.Log("Execute Command: Command executed successfully: " + command);
                        }
                        else
                        {
                             Logger.Log($"ExecuteCommand: Command failed: {command} with return code {exitCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Execute Command: Error executing command: " + command + " ****Error Message: " + ex.Message);
            }
        }

       
    }
}
