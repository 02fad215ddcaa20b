namespace Belnenex
{
    /// <summary>
    /// The Steam Web API key, read from SteamAPIKey.txt in the data folder; empty when not set.
    /// </summary>
    internal static class SteamAPIKey
    {
        public static string Get()
        {
            return SettingFile.Read("SteamAPIKey.txt");
        }
    }
}
