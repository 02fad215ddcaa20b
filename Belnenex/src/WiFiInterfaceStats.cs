/*
 * Holds one snapshot of WiFi link figures, as returned from ProcessUtils.GetWiFiInterfaceStats and
 * read by the WiFi suggestion classes.
 */
using Belnenex;

namespace Belnenex
{
    public class WiFiInterfaceStats
    {
        public string Band { get; set; }        
        public string Channel { get; set; }        
        public int SignalStrength { get; set; }        
        public int TransmitRate { get; set; }        
        public int ReceiveRate { get; set; }
    }
}
