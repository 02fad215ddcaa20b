namespace Belnenex
{
    /// <summary>
    /// Property names are lower-case, so serialized keys match them exactly.
    /// </summary>
    public class GameSummaryStats
    {

        public string name { get; set; }
        public string timeplayed { get; set; }
        public int timeplayed60 { get; set; }
        public int totalsessions { get; set; }
        public int comptimeplayed { get; set; }
    }
}
