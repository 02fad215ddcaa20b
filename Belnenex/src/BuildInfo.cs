namespace Belnenex
{
    /// <summary>
    /// Build information populated by MSBuild during compilation
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Fixed text, padded with spaces at both ends; it does not change between runs.
        /// </summary>
        public static readonly string BuildDate = " Mon 05/18/2026 16:56:45.19 ";

    }
}
