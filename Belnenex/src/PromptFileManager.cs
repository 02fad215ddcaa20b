/*
 * Resolves and refreshes a fixed set of prompt text files, preferring a downloaded copy over the
 * installed one. ProcessUtils.GetFullyQualifiedFileName gives the download location when passed
 * true and the install location when passed false. InitializePromptFilesAsync first resolves every
 * listed file, which creates the download directory. Then, in release builds only, it downloads
 * all of them in parallel, each through a ".download" temp file that is moved over the final path.
 * Names outside the list are never downloaded and are only served from the install location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Belnenex
{
    public static class PromptFileManager
    {
        private static readonly VersionInfo versionInfo = new VersionInfo();
        
        /// <summary>
        /// Read once, when the class is first used, through SettingFile.Read on PromptCDNURL.txt.
        /// </summary>
        private static readonly string PromptCloudBaseUrl =
            SettingFile.Read("PromptCDNURL.txt", "https://prompts-cdn.example/downloads");

        private static readonly string[] PromptFiles =
        {
            "classifierfewshots_B.txt",
            "ClassifierSystemPrompt_B.txt",
            "GameInsightsInfo.txt",
            "OutOfScope.txt",
            "querystructure_B.txt",
            "querystructure_BGameGeneral.txt",
            "querystructure_BGameStats.txt",
            "querystructure_BGameSystem.txt"
        };
        
        /// <summary>
        /// This is a case-insensitive view of the same names, so "outofscope.txt" counts as listed,
        /// while path and URL building keep the casing the caller passed in.
        /// </summary>
        private static readonly HashSet<string> AllowedFiles =
            new(PromptFiles, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Strips any directory part first, so "..\x\OutOfScope.txt" is looked up as
        /// "OutOfScope.txt". A listed name returns the downloaded path if that file exists, and
        /// otherwise the install path whether or not it exists. An unlisted name returns the
        /// install path if it exists; otherwise it logs and returns the download path, where no
        /// file exists.
        /// </summary>
        public static string GetPromptFilePath(string fileName)
        {
            fileName = Path.GetFileName(fileName);

            string downloadedFilePath = ProcessUtils.GetFullyQualifiedFileName(fileName, true);
            string installFilePath = ProcessUtils.GetFullyQualifiedFileName(fileName, false);

            Directory.CreateDirectory(Path.GetDirectoryName(downloadedFilePath)!);

            // Enforce approved managed prompt files only
            if (AllowedFiles.Contains(fileName))
            {
                if (File.Exists(downloadedFilePath))
                    return downloadedFilePath;

                // Otherwise fall back to the local install copy.
                // The startup download flow should replace it with the cloud copy.
                return installFilePath;
            }

            // Unknown/non-manifest files only come from a local unmanaged install file
            if (File.Exists(installFilePath))
            {
                Logger.Log("PromptFileManager: using unmanaged install file: " + fileName);
                return installFilePath;
            }

            Logger.Log("PromptFileManager: unmanaged file not found: " + fileName);
            return downloadedFilePath;
        }
        
        /// <summary>
        /// Follows the same order as GetPromptFilePath but checks existence at every step. Returns
        /// null when neither copy exists.
        /// </summary>
        public static string? GetPromptFilePathIfAvailable(string fileName)
        {
            fileName = Path.GetFileName(fileName);

            string downloadedFilePath = ProcessUtils.GetFullyQualifiedFileName(fileName, true);
            string installFilePath = ProcessUtils.GetFullyQualifiedFileName(fileName, false);

            Directory.CreateDirectory(Path.GetDirectoryName(downloadedFilePath)!);

            if (AllowedFiles.Contains(fileName))
            {
                if (File.Exists(downloadedFilePath))
                    return downloadedFilePath;

                if (File.Exists(installFilePath))
                    return installFilePath;

                return null;
            }

            if (File.Exists(installFilePath))
                return installFilePath;

            return null;
        }

        /// <summary>
        /// Returns at once outside release builds. Starts one download per listed file concurrently
        /// and waits for all of them. Failures come back as false results, not exceptions, and only
        /// one summary line is logged.
        /// </summary>
        public static async Task DownloadAllPromptFilesAsync(string cloudBaseUrl)
        {
            if (!versionInfo.IsReleaseBuild)
            {
                Logger.Log("PromptFileManager: skipping prompt download because this is not a release build. Branch=" + versionInfo.Branch);
                return;
            }

            cloudBaseUrl = cloudBaseUrl.TrimEnd('/');

            var results = await Task.WhenAll(PromptFiles.Select(file =>
                DownloadPromptFileAsync(cloudBaseUrl, file)));

            if (results.Any(x => !x))
                Logger.Log("PromptFileManager: one or more prompt downloads failed");
            else
                Logger.Log("PromptFileManager: all prompt files downloaded successfully");
        }

        /// <summary>
        /// Returns false outside release builds and for unlisted names. The file is written to
        /// finalPath plus ".download" and moved over finalPath, with overwrite, only after
        /// DownloadFileAsync completes. If the download throws, any existing finalPath is left as
        /// it was. Any exception, including one from the move, is logged and gives false.
        /// </summary>
        public static async Task<bool> DownloadPromptFileAsync(string cloudBaseUrl, string fileName)
        {
            try
            {
                if (!versionInfo.IsReleaseBuild)
                {
                    Logger.Log("PromptFileManager: skipping prompt download because this is not a release build. Branch=" + versionInfo.Branch);
                    return false;
                }

                fileName = Path.GetFileName(fileName);

                if (!AllowedFiles.Contains(fileName))
                {
                    Logger.Log("PromptFileManager: blocked prompt file: " + fileName);
                    return false;
                }

                string finalPath = ProcessUtils.GetFullyQualifiedFileName(fileName, true);
                string tempPath = finalPath + ".download";

                Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

                string url = cloudBaseUrl.TrimEnd('/') + "/" +
                             Uri.EscapeDataString(fileName);

                await Upgrade.DownloadFileAsync(
                    url,
                    tempPath,
                    TimeSpan.FromMinutes(2),
                    TimeSpan.FromSeconds(15)
                );

                File.Move(tempPath, finalPath, true);
                Logger.Log("PromptFileManager: downloaded prompt file: " + fileName);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("PromptFileManager: failed to download prompt file: " + fileName + " - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Local path setup runs before the release check, so the download directory exists even
        /// when the download is skipped. Errors are logged, not thrown.
        /// </summary>
        public static async Task InitializePromptFilesAsync()
        {
            try
            {
                EnsureDefaultPromptFiles();

                if (!versionInfo.IsReleaseBuild)
                {
                    Logger.Log("PromptFileManager: skipping cloud prompt download because this is not a release build. Branch=" + versionInfo.Branch);
                    return;
                }

                await DownloadAllPromptFilesAsync(PromptCloudBaseUrl);
            }
            catch (Exception ex)
            {
                Logger.Log("PromptFileManager.InitializePromptFilesAsync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The returned path is discarded. The call is made only for its directory creation, and
        /// one failing file does not stop the rest.
        /// </summary>
        private static void EnsureDefaultPromptFiles()
        {
            foreach (var file in PromptFiles)
            {
                try
                {
                    // Resolves the path and makes sure the prompt directory exists.
                    GetPromptFilePath(file);
                }
                catch (Exception ex)
                {
                    Logger.Log("PromptFileManager: failed to initialize " + file + " - " + ex.Message);
                }
            }
        }
    }
}
