using System.Collections.Generic;

namespace Belnenex
{
    /// <summary>
    /// The in-process frame-rate source. It has no frame source of its own, so GetAllFPS
    /// returns null and DataGrabber takes PresentMon's per-process counts instead.
    /// </summary>
    internal class FPSCalc
    {
        public Dictionary<string, int> GetAllFPS()
        {
            return null;
        }
    }
}
