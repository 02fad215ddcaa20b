/*
 * Holds a version, an upgrade URL and a filename. The constructor sets each string to empty and Id
 * to zero.
 */
using System;

namespace Belnenex
{
    public class UpgradeInfo
    {
        public int Id { get; set; }
        public string? Version { get; set; }
        public string? UpgradeURL { get; set; }
        public string? Filename { get; set; }

        public UpgradeInfo()
        {
            Id = 0;
            Version = "";
            UpgradeURL = "";
            Filename = "";
        }
    }
}
