using System.IO;

namespace Belnenex
{
    /// <summary>
    /// The player's Steam ID, read from SteamID.txt in the data folder; empty when not set.
    /// </summary>
    internal static class SteamID
    {
        public static string Get()
        {
            return SettingFile.Read("SteamID.txt");
        }
    }
}
