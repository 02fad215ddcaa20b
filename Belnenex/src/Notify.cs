namespace Belnenex
{
    /// <summary>
    /// Its width and height are ints, unlike the strings in VersionInfo.
    /// </summary>
    public class Notify
    {

        public string gameID { get; set; }
        public string value { get; set; }
        public string label { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// Whether the game runs elevated.
        /// </summary>
        public bool isElevated { get; set; }
        public string cardImagePath { get; set; }
        public string bannerImagePath { get; set; }
    }
}
