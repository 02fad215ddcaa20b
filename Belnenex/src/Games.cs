using System.Collections.Generic;

namespace Belnenex
{
    /// <summary>
    /// A list of games tagged with a type.
    /// </summary>
    public class Games
    {

        public string type { get; set; }
        public List<Game> games { get; set; }
    }

    /// <summary>
    /// All fields are strings and stay null unless set.
    /// </summary>
    public class Game
    {
        public string gameID { get; set; }
        public string value { get; set; }
        public string label { get; set; }
        public string cardImagePath { get; set; }
        public string bannerImagePath { get; set; }
    }
}
