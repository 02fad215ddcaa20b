/*
 * Checks whether a high-performance power plan is active and switches to one on request, by
 * running powercfg.exe and parsing its text output. The constructor calls IsHighPowerProfile,
 * which reads the active plan name and lists all plans. While listing, it records each plan's GUID
 * and the last high-performance plan name in static fields. ActionFunction later activates that
 * remembered plan through SetPowerProfile. The static fields are shared by all instances, so a
 * later constructor can change which plan an earlier instance's ActionFunction switches to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Belnenex
{
    internal class PowerProfile : Suggestion
    {
        /// <summary>
        /// Holds the last matching high-performance plan name seen by IsHighPowerProfile, and stays
        /// null until one is found.
        /// </summary>
        private static string highperformanceprofile;
        // powercfg /s takes a plan's GUID (or an alias), not its name.
        private static readonly Dictionary<string, string> profileGuids = new Dictionary<string, string>();
        public PowerProfile()
        {
            var profileName = "";
            Type = OptimizationType.Action;
            Action = ActionType.Button;
            Name = "Power Profile";
            // The active plan name comes back through the out parameter in both branches. When
            // IsHighPowerProfile is false and ProcessUtils.IsPluggedIn returns false, the
            // suggestion is still shown as enabled.
            if (IsHighPowerProfile(out profileName) || !ProcessUtils.IsPluggedIn())
            {
                Value = profileName;                
                Optimization = "Power Profile: " + profileName;
                Recommendation = "Optimal for responsive gaming";               
                Action = ActionType.MoreInfo;
                Enabled = true;
            }
            else
            {
                Value = profileName;                
                Optimization = "Power Profile: " + profileName;
                Recommendation = "Switch profile to 'Best Performance'.";                
                Enabled = false;
            }
        }        

        public bool IsHighPowerProfile(out string powerprofile)
        {
            try
            {
                var profileName = GetActivePowerProfile();
                // A null name means GetActivePowerProfile caught an error.
                if (profileName == null)
                {
                    powerprofile = "unknown";
                }
                else
                {
                    powerprofile = profileName;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("IsHighPowerProfile - An error occurred: " + ex.Message);
                powerprofile = "unknown";
                return false;
            }

            var profiles = EnumeratePowerProfiles();
            if (profiles.Count > 0)
            {
                foreach (var profile in profiles)
                {
                    // Returns true when such a plan is the active one, and remembers its name for
                    // ActionFunction. powercfg writes the built-in plan as "High performance".
                    if (profile.Equals("High Performance", StringComparison.OrdinalIgnoreCase) || profile.Equals("Ultimate Performance", StringComparison.OrdinalIgnoreCase) || profile.Equals("Best Performance", StringComparison.OrdinalIgnoreCase))
                    {
                        highperformanceprofile = profile;
                        // This comparison with the active name from /getactivescheme is exact and
                        // case-sensitive, unlike the name test above.
                        if (profile == powerprofile)
                            return true;
                    }
                }
            }

            // Reached when no named high plan is active; the static field may still hold one from
            // an earlier instance.
            if (highperformanceprofile != null && powerprofile != highperformanceprofile)
                return false;

            // This is also reached when no high-performance plan has been found at all. A machine
            // without one therefore reports true, and ActionFunction then does nothing.
            return true;

        }        

        public static string GetActivePowerProfile()
        {
            try
            {
                // Start a process to run the powercfg command
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "powercfg.exe",
                    Arguments = "/getactivescheme",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                process.StartInfo = startInfo;
                process.Start();

                // Read the output from the command
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Extract the name of the active power profile from the output
                int startIndex = output.IndexOf("(") + 1;
                // The name is the text between the first "(" and the first ")", so "Power Scheme
                // GUID: <guid>  (Balanced)" yields "Balanced". Output with no parentheses makes
                // Substring throw, and the method returns null.
                int endIndex = output.IndexOf(")");
                return output.Substring(startIndex, endIndex - startIndex).Trim();
            }
            catch (Exception ex)
            {
                Logger.Log("GetActivePowerProfile: An error occurred: " + ex.Message);
                return null;
            }
        }

        public static List<string> EnumeratePowerProfiles()
        {
            List<string> profiles = new List<string>();
            Process process = new Process();
            process.StartInfo.FileName = "powercfg.exe";
            process.StartInfo.Arguments = "/l";
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // All lines are read before WaitForExit, so the child process cannot stall on a full
            // output pipe.
            while (!process.StandardOutput.EndOfStream)
            {
                string line = process.StandardOutput.ReadLine();                
                if (line == null)
                    return profiles;

                // "Power Scheme GUID: <guid>  (<name>)", or a localized label that holds "GUID".
                if (line.Contains("GUID"))
                {
                    int startIndex = line.IndexOf("(");
                    int lastIndex = line.LastIndexOf(")");
                    if (startIndex != -1 && lastIndex != -1 && lastIndex > startIndex)
                    {
                        // The name is the text between the first "(" and the last ")". The GUID is
                        // the text after the last colon before the parenthesis, so "... GUID: abc
                        // (High performance)" records "abc" under "High performance".
                        string profile = line.Substring(startIndex + 1, lastIndex - startIndex - 1).Trim();
                        profiles.Add(profile);
                        profileGuids[profile] = line.Substring(0, startIndex).Split(':')[^1].Trim();
                    }
                }
            }

            process.WaitForExit();
            return profiles;
        }

        // Function to set power profile
        public static void SetPowerProfile(string powerProfile)
        {
            // Uses the GUID recorded by EnumeratePowerProfiles, or the raw name when no GUID was
            // recorded for it.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "powercfg.exe",
                    Arguments = "/s " + profileGuids.GetValueOrDefault(powerProfile, powerProfile),
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            process.WaitForExit();
            Logger.Log($"Power profile '{powerProfile}' set successfully.");
        }

        public override bool ActionFunction()
        {
            // No high-performance plan was found, so nothing is switched and true is returned.
            if (highperformanceprofile == null)
            {
                return true;
            }
                 
            SetPowerProfile(highperformanceprofile);

            // Changed is set only when the recorded plan name actually differs from the new one.
            if (Value != highperformanceprofile)
            {
                Value = highperformanceprofile;
                Changed = 1;
            }            
            Enabled = true;
            return Enabled;
        }
    }
}
