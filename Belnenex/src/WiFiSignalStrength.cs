/*
 * Rates WiFi signal strength, a percentage, against a threshold of 50, using one stats snapshot
 * read in the constructor. A missing interface counts as passed.
 */
using Belnenex;
using System;

namespace Belnenex
{
    internal class WiFiSignalStrength : Suggestion
    {
        public WiFiSignalStrength()
        {
            Action = ActionType.MoreInfo;
            Type = OptimizationType.Action;
            Name = "WiFi Signal Strength";
            if (ProcessUtils.GetWiFiInterfaceStats(out WiFiInterfaceStats stats))
            {
                // Only values strictly below 50 are poor: 49 is Poor and 50 is Good. Only the poor
                // text includes the percent sign.
                if (stats.SignalStrength < 50)
                {
                    Value = "Poor";
                    Optimization = $"Poor WiFi Signal Strength - ({ stats.SignalStrength }%) ";
                    Recommendation = "Move closer to AP or get a WiFi extender";
                    Enabled = false;
                }
                else
                {
                    Value = "Good";
                    Optimization = $"Good WiFi Signal Strength - {stats.SignalStrength}";
                    Recommendation = "Optimal for responsive gaming";
                    Enabled = true;
                }    
            }
            else
            {
                Value = "No Wifi";
                Optimization = "WiFi";
                Recommendation = "No WiFi interface found.";
                Enabled = true;
            }
        } 
    }
}
