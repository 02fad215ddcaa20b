/*
 * Rates the WiFi connection by band, using one stats snapshot taken in the constructor. Only a
 * band reported exactly as "2.4 GHz" is flagged for change. Any other band string gets the Value
 * "5 GHz", while Optimization shows the reported band and channel. With no interface the item is
 * shown as enabled.
 */
using Belnenex;
using System;

namespace Belnenex
{
    internal class WiFiBand : Suggestion
    {
        public WiFiBand()
        {
            Action = ActionType.MoreInfo;
            Type = OptimizationType.Action;
            Name = "WiFi Band";
            // Action stays MoreInfo in every branch, so this check never offers a button.
            if (ProcessUtils.GetWiFiInterfaceStats(out WiFiInterfaceStats stats))
            {
                if (stats.Band == "2.4 GHz")
                {
                    Value = "2.4 GHz";
                    Optimization = "WiFi Band: " + stats.Band + ", channel: " + stats.Channel;
                    Recommendation = "Switch to 5 or 6 GHz network for better performance.";
                    Enabled = false;
                }
                else
                {
                    Value = "5 GHz";
                    Optimization = "WiFi Band: " + stats.Band + ", channel: " + stats.Channel;
                    Recommendation = "Optimal for responsive gaming";
                    Action = ActionType.MoreInfo;
                    Enabled = true;
                }
            }
            else
            {
                Value = "No WiFi";
                Optimization = "WiFi";
                Recommendation = "No WiFi interface found.";
                Enabled = true;
            }   
        }
    }
}
