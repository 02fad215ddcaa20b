namespace Belnenex
{
    /// <summary>
    /// Base of the optimization checks: what was found, what is recommended and the action that
    /// applies it.
    /// </summary>
    internal abstract class Suggestion
    {
        public string Name { get; set; }
        public string Optimization { get; set; }
        public string Recommendation { get; set; }
        public ActionType Action { get; set; }
        public OptimizationType Type { get; set; }
        public string Value { get; set; }
        public bool Enabled { get; set; }
        public int Changed { get; set; }

        /// <summary>
        /// Applies the recommendation; a check with nothing to apply reports its current state.
        /// </summary>
        public virtual bool ActionFunction()
        {
            return Enabled;
        }

        public PerformanceSetting GetPerformanceSetting()
        {
            return new PerformanceSetting { SettingName = Name, SettingValue = Value, SettingChanged = Changed };
        }
    }
}
