/*
 * Builds the receive-rate suggestion from a single stats snapshot taken when the object is
 * constructed, and the snapshot is never read again. Action remains MoreInfo in every branch, so
 * no fix button appears.
 */
using Belnenex;
using System;

namespace Belnenex
{
    /// <summary>
    /// Rates receive quality from ReceiveRate, with the same 50 Mbps line as the
    /// transmit check.
    /// </summary>
    internal class WiFiReceiveRate : Suggestion
    {
        public WiFiReceiveRate()
        {
            Action = ActionType.MoreInfo;
            Type = OptimizationType.Action;
            Name = "WiFi Receive Rate";
            if (ProcessUtils.GetWiFiInterfaceStats(out WiFiInterfaceStats stats))
            {               
                // Only values strictly below 50 are poor: 49 gives Poor and a disabled item, while
                // 50 gives Good.
                if (stats.ReceiveRate < 50)
                {
                    Value = "Poor";
                    Optimization = $"Poor WiFi receive rate {stats.ReceiveRate} mbps ";
                    Recommendation = "Try a different WiFi channel (rebooting the router will usually cause it to pick another channel).";
                    Enabled = false;
                }
                else
                {
                    Value = "Good";
                    Optimization = $"Good Wifi Receive rate: {stats.ReceiveRate} mbps ";
                    Recommendation = "Optimal for responsive gaming";
                    Enabled = true;
                }
            }
            else
            {
                // Without an interface the check counts as passed, so it asks for no action.
                Value = "No Wifi";
                Optimization = "WiFi";
                Recommendation = "No WiFi interface found.";
                Enabled = true;
            }
        }
    }
}
