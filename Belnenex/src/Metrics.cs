using System.Collections.Generic;

namespace Belnenex
{
    /// <summary>
    /// A list of metrics tagged with a type.
    /// </summary>
    public class Metrics
    {

        public string type { get; set; }
        public List<Metric> metrics { get; set; }
    }

    /// <summary>
    /// The object-typed values let either numbers or text be sent without changing the type.
    /// </summary>
    public class Metric
    {
        public string name { get; set; }
        public bool bIsRunning { get; set; }
        public string metric { get; set; }
        public string valuetitle { get; set; }
        public string valueshorttitle { get; set; }
        public object value { get; set; }
        public object lastSession { get; set; }
        public string lastSessionTitle { get; set; }
        public string lastSessionShortTitle { get; set; }
        public int totalsessions { get; set; }
        public object avg60Day { get; set; }
        public string avg60DayTitle { get; set; }
        public string avg60DayShortTitle { get; set; }
        public object compAvg { get; set; }
        public string compAvgTitle { get; set; }
        public string compAvgShortTitle { get; set; }
        public string query { get; set; }
        public List<object> last10 { get; set; }

        /// <summary>
        /// Every field gets a non-null default, so a serialized new Metric has empty strings, zeros
        /// and an empty last10 rather than nulls.
        /// </summary>
        public Metric()
        {
            this.name = "";
            this.bIsRunning = false;
            this.metric = "";
            this.valuetitle = "";
            this.valueshorttitle = "";
            // These start as boxed int zero; assigning another type changes what is serialized.
            this.value = 0;
            this.lastSession = 0;
            this.lastSessionTitle = "";
            this.lastSessionShortTitle = "";
            this.totalsessions = 0;
            this.avg60Day = 0;
            this.avg60DayTitle = "";
            this.avg60DayShortTitle = "";
            this.compAvg = 0;
            this.compAvgTitle = "";
            this.compAvgShortTitle = "";
            this.query = "";
            this.last10 = new List<object>();
        }
    }
}
