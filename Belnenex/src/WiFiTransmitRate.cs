/*
 * Rates the WiFi transmit rate in Mbps from one snapshot read in the constructor. It uses the same
 * 50 threshold as the receive-rate check.
 */
using Belnenex;
using System;

namespace Belnenex
{
    internal class WiFiTransmitRate : Suggestion
    {
        public WiFiTransmitRate()
        {
            Action = ActionType.MoreInfo;
            Type = OptimizationType.Action;
            Name = "WiFi Transmit Rate";
            if (ProcessUtils.GetWiFiInterfaceStats(out WiFiInterfaceStats stats))
            {
                // Only values strictly below 50 are poor: 30 shows "Poor WiFi transmit rate 30
                // mbps" and disables the item, while 50 or more is Good.
                if (stats.TransmitRate < 50)
                {
                    Value = "Poor";
                    Optimization = $"Poor WiFi transmit rate {stats.TransmitRate} mbps ";
                    Recommendation = "Try a different WiFi channel (rebooting the router will usually cause it to pick another channel).";
                    Enabled = false;
                }
                else
                {
                    Value = "Good";
                    Optimization = $"Good Wifi Transmision rate: {stats.TransmitRate} mbps ";
                    Recommendation = "Optimal for responsive gaming";
                    Enabled = true;
                }
            }
            else
            {
                // With no interface the item stays enabled, so it does not count as a problem.
                Value = "No Wifi";
                Optimization = "WiFi";
                Recommendation = "No WiFi interface found.";
                Enabled = true;
            }            
        }
    }
}
