/*
 * Offers a button that flushes the system's standby and working-set memory lists, then reports how
 * much available memory that gained. ActionFunction samples the Available MBytes counter, runs
 * four flush commands one after another, samples again and rewrites the display fields with the
 * difference. Each command runs through cmd.exe with the runas verb, so each may raise its own
 * elevation prompt. The call blocks until each command exits.
 */
using System;
using System.Diagnostics;

namespace Belnenex
{
    internal class MemoryCache : Suggestion
    {
        public MemoryCache()
        {
            Type = OptimizationType.Setting;
            Action = ActionType.Button;
            Name = "Memory Cache";
            Value = "Not Cleared";
            Optimization = "Clear Memory Cache";
            Recommendation = "Clear for better performance";
            Enabled = false;
        }

        public override bool ActionFunction()
        {
            long freeMemoryBeforeCleaning = GetTotalFreeMemory();

            ClearMemoryCaches();

            long freeMemoryAfterCleaning = GetTotalFreeMemory();

            long freedMemory = freeMemoryAfterCleaning - freeMemoryBeforeCleaning;
            // Gains of 10 MB or less are shown without a number. For example, 2048 before and 2300
            // after shows "252 MB freed", while 2048 and 2055 shows the plain text.
            if (freedMemory > 10)
            {
                Optimization = $"Memory Cache Cleared - {freedMemory} MB freed";
            }
            else
            {
                Optimization = "Memory Cache Cleared.";
            }
            
            Recommendation = "Optimal for responsive gaming";
            Value = "Cleared";
            Changed = 1;
            Enabled = true;            
            Action = ActionType.MoreInfo;
            Enabled = true;
            return Enabled;
        }

        // https://www.elevenforum.com/t/force-clear-standby-memory-in-windows-11.13155/
        private static void ClearMemoryCaches()
        {
            RunCommand("EmptyStandbyList", "workingsets");
            RunCommand("EmptyStandbyList", "modifiedpagelist");
            RunCommand("EmptyStandbyList", "standbylist");
            RunCommand("EmptyStandbyList", "priority0standbylist");
        }

        private static void RunCommand(string fileName, string arguments)
        {
            // UseShellExecute must stay true for the runas verb to take effect, so output from the
            // command cannot be redirected.
            using (Process process = new Process())
            {
                process.StartInfo.FileName = $"cmd.exe";
                process.StartInfo.Arguments = $"/c {fileName} {arguments}";
                process.StartInfo.Verb = "runas"; // Run as administrator
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = true;
                process.Start();
                process.WaitForExit();
            }
        }

        public static long GetTotalFreeMemory()
        {
            using (var memCounter = new PerformanceCounter("Memory", "Available MBytes"))
            {
                // This counter's raw value is already in megabytes, so the difference in
                // ActionFunction is in MB.
                return memCounter.RawValue;
            }
        }
    }
}
