using System.IO;

namespace Belnenex
{
    /// <summary>
    /// Reads a one-line setting file from the data folder, the way UILanguage.txt is read.
    /// </summary>
    internal static class SettingFile
    {
        /// <summary>
        /// The trimmed text of the file, or fallback when the file is missing, empty or unreadable.
        /// </summary>
        public static string Read(string fileName, string fallback = "")
        {
            try
            {
                string path = ProcessUtils.GetFullyQualifiedFileName(fileName, true);
                if (File.Exists(path))
                {
                    string value = AppFile.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("SettingFile: " + fileName + " " + ex.Message);
            }
            return fallback;
        }
    }
}
