/*
 * Request record; Guid and InstalledVersion get default values, while Filename stays null until
 * set.
 */
using System;

namespace EvneZoService
{
    public class UpgradeRequest
    {
        public string Guid { get; set; }

        public string Filename { get; set; }  
        public string InstalledVersion { get; set; }   

        public UpgradeRequest()
        {
            Guid = "00000000000000000000";;
            InstalledVersion = "None";
            

        }
     }
}
