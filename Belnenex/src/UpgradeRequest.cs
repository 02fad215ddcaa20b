/*
 * Names a file and the installed version. Filename stays null, while Guid starts as zeros and the
 * version as "None".
 */
using System;

namespace Belnenex
{
    public class UpgradeRequest
    {
        public string? Guid { get; set; }
        public string? Filename { get; set; }
        public string? InstalledVersion { get; set; }

        public UpgradeRequest()
        {
            Guid = "00000000000000000000";
            InstalledVersion = "None";
        }
    }
}
