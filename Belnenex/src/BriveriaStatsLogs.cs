namespace Belnenex
{
    /// <summary>
    /// Named by FortniteStats' using directive; ExceptionLevel is declared beside Logger.
    /// </summary>
    internal static class BriveriaStatsLogs
    {
    }
}
