/*
 * Reports the per-user Game Mode registry flag as one Suggestion and can turn it on. The
 * constructor reads the flag once through IsGameModeEnabled and fills the display fields from that
 * reading. ActionFunction calls CheckAndSetGameMode, which writes the flag only when a fresh read
 * still shows it off, and then marks the suggestion enabled. Both registry helpers catch their own
 * exceptions and only log them. A failed read therefore counts as off, and callers never see a
 * failed write.
 */
using Microsoft.Win32;
using System;
using System.Management;

namespace Belnenex
{
    internal class GameMode : Suggestion
    {
        public GameMode()
        {
            Name = "Game Mode";
            // The state is read only here, so the display fields do not follow later changes made
            // to the setting outside ActionFunction.
            if (IsGameModeEnabled())
            {
                Optimization = "Game Mode - Enabled";
                Recommendation = "Optimal for responsive gaming";
                Action = ActionType.MoreInfo;
                Type = OptimizationType.Action;
                Value = "Enabled";
                Enabled = true;
            }
            else
            {
                Optimization = "Game Mode - Disabled";
                Recommendation = "Enable Game Mode to improve performance.";
                Action = ActionType.Button;
                Type = OptimizationType.Action;
                Value = "Disabled";
                Enabled = false;
            }
        }
        public override bool ActionFunction()
        {           
            CheckAndSetGameMode();
            // Enabled is set to true after every call, whatever the registry write did, so
            // ActionFunction returns true each time.
            Enabled = true;
            // Changed is set only when this call moves Value from "Disabled", so a second press
            // does not flag another change.
            if (Value == "Disabled")
            {
                Value = "Enabled";
                Changed = 1;
            }
            return Enabled;
        }
        private static void CheckAndSetGameMode()
        {
            if (!IsGameModeEnabled())
            {
                Logger.Log("Game Mode is off. Turning it on...");
                SetGameMode(true);
                Logger.Log("Game Mode is now on.");
            }
            else
            {
                Logger.Log("Game Mode is already on.");
            }
        }

        /// <summary>
        /// Gets the current setting of Game Mode (on/off).
        /// </summary>
        /// <returns>True if Game Mode is enabled; otherwise, false.</returns>
        public static bool IsGameModeEnabled()
        {
            try
            {
                // GetValue returns null when the key or value is absent, and the as-cast gives
                // null for a non-integer value. Both cases compare unequal to 1 and yield false.
                var value = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\GameBar", "AutoGameModeEnabled", null) as int?;

                return value == 1;
            }
            catch (Exception ex)
            {
                Logger.Log("IsGameModeEnabled: An error occurred: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the Game Mode setting (on/off).
        /// </summary>
        /// <param name="enable">Set to true to enable Game Mode; false to disable.</param>
        private static void SetGameMode(bool enable)
        {
            try
            {
                // Enabling writes 1, the only value IsGameModeEnabled treats as on. Disabling
                // writes -1.
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\GameBar", "AutoGameModeEnabled", enable ? 1 : -1);
            }
            catch (Exception ex)
            {
                Logger.Log("IsGameModeEnabled: An error occurred: " + ex.Message); 
            }
        }
    }
}
