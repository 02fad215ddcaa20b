using Microsoft.Win32;
using System;
using System.Reflection;

namespace Belnenex
{
    public partial class VersionInfo
    {
        public string? Version { get; set; }
        public string? Branch { get; set; }
        public string? Option { get; set; }
        public string? BuildDate { get; set; }

        public string? Subscription {  get; set; }
        public string? width {  get; set; }
        public string? height { get; set; }
        public string dpi { get; set; }
        /// <summary>
        /// Reads the branch and option from the current user's registry and the window size, so
        /// building one touches the registry and the UI state.
        /// </summary>
        public VersionInfo()
        {

            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
            {
                this.Version = "none";
            }
            else
            {
                this.Version = version.ToString();
            }
            // BuildInfo supplies the build date; any null it gives passes through unchanged.
            this.BuildDate = BuildInfo.BuildDate;

            this.Branch = VersionInfo.GetCurrentVersion("SOFTWARE\\GalviTor", "Branch");

            Logger.Log($"Branch found is {this.Branch}");

            this.Option = VersionInfo.GetCurrentVersion("SOFTWARE\\GalviTor", "Option");

            Logger.Log($"Option found is {this.Option}");

            // GetCurrentVersion returns an empty string, never null, when the value is missing, so
            // Contains is reached safely. These substring checks are case-sensitive.
            if (this.Branch.Contains("Dell") 
                || this.Branch.Contains("Acer") 
                || this.Branch.Contains("OEM"))
            {
                this.Subscription = "true";
            }
            else
            {
                this.Subscription = "false";
            }

            // The Dev fallback runs after the subscription check, so a missing branch gives
            // Subscription "false".
            if (String.IsNullOrEmpty(this.Branch))
            {
                this.Branch = "Dev";
            }
            WindowSize window = ProcessUtils.GetWindowSize();
            this.width = window.width.ToString();
            this.height = window.height.ToString();
            this.dpi = window.dpi.ToString();
        }

        override public string ToString()
        {
            return this.Version + " " + this.Branch + " " + this.BuildDate;
        }

        /// <summary>
        /// Returns true when no prior value existed or the key had to be created. It always
        /// overwrites the stored value with the given version.
        /// </summary>
        public static bool StoreCurrentVersion(string registryKeyPath, string valueName, string version)
        {
            bool bFirstInstall = false;
            try
            {
                // The first-install check must happen before SetValue, or the value just written
                // would always be found.
                if(String.IsNullOrEmpty(VersionInfo.GetCurrentVersion(registryKeyPath, valueName)))
                {
                    bFirstInstall = true;
                }
                // Open the registry key under the specified path
                RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKeyPath, true);

                // If the key doesn't exist, create it
                if (key == null)
                {
                    key = Registry.CurrentUser.CreateSubKey(registryKeyPath);
                    bFirstInstall = true;
                }

                if (key != null)
                {
                    // Store the current version
                    key.SetValue(valueName, version);

                    // Close the registry key
                    key.Close();
                }
                else
                {
                    // Handle error if the registry key couldn't be created or opened
                    Logger.Log("StoreCurrentVersion Error: Unable to open or create the registry key.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("StoreCurrentVersion Error: " + ex.Message);
            }
            // Also returns the flag if writing failed after it was set.
            return bFirstInstall;
        }

        public bool IsReleaseBuild
        {
            get
            {
                // A null branch is not treated as release; the match ignores case, so "PreRelease"
                // counts.
                if (this.Branch == null) return false;

                // Case-insensitive "contains"
                return this.Branch.Contains("release", StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Returns an empty string, never null, when the key or value is missing or reading fails.
        /// </summary>
        public static string GetCurrentVersion(string registryKeyPath, string valueName)
        {
            string version = string.Empty;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(registryKeyPath))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(valueName);
                        if (value != null)
                        {
                            // Non-string registry values such as DWORDs come back as their
                            // ToString text.
                            version = value.ToString() ?? "";
                        }
                    }
                    else
                    {
                        // Handle the case where the registry key is not found
                        Logger.Log("GetCurrentVersion: Registry key not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetCurrentVersion Error: " + ex.Message);
            }
            return version;
        }
    }
}
