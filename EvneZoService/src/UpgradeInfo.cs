/*
 * Record of a version, upgrade URL and file name; the constructor sets all three strings to empty.
 */
using System;

namespace EvneZoService
{
    public class UpgradeInfo
    {
        public int Id { get; set; }
        public string Version { get; set; }
        public string UpgradeURL { get; set; }
        public string Filename {  get; set; }   

        public UpgradeInfo()
        {
            Id = 0;
            Version = "";
            UpgradeURL = "";
            Filename = "";
            

        }
     }
}
