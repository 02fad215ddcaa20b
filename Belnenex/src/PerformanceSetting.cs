namespace Belnenex
{
    /// <summary>
    /// One optimization's stored state, kept in PerformanceSettings.json.
    /// </summary>
    public class PerformanceSetting
    {
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
        public int SettingChanged { get; set; }
    }
}
