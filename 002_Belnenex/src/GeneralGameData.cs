namespace Belnenex
{
    /// <summary>
    /// The "All Games" handler: the dashboard's summary across every game, with the base
    /// class's tables and awards.
    /// </summary>
    internal class GeneralGameData : SpecificGameInfo
    {
        public GeneralGameData() : base("All Games", "")
        {
        }
    }
}
