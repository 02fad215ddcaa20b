namespace Belnenex
{
    /// <summary>
    /// Holds a name and four text columns; all are null unless set.
    /// </summary>
    public class GameSpecificStats
    {

        public string name { get; set; }
        public string Col1 { get; set; }
        public string Col2 { get; set; }
        public string Col3 { get; set; }
        public string Col4 { get; set; }

    }
}
