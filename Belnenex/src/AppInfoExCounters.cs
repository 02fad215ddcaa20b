/*
 * Wraps one settable PerformanceCounter property, which the constructor leaves unset.
 */
using System.Diagnostics;

namespace Belnenex
{
    public class AppInfoExCounters
    {
        public PerformanceCounter MemoryCounter
        { get; set; }


        public AppInfoExCounters()
        {
        }
    }
}
