/*
 * Reads the MouseSpeed value under the current user's mouse key in the constructor to decide
 * whether pointer acceleration is on, and fills the inherited Suggestion fields from that. When it
 * is on, the suggestion offers a button; ActionFunction then calls OpenMouseSettings, which
 * rewrites the registry value, pushes the change to the running session through
 * SystemParametersInfo, and opens the Control Panel mouse page. When it is off, the suggestion
 * only offers more information. Registry and process errors are caught and logged, and lead to
 * false or to no action.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace Belnenex
{
    /// <summary>
    /// Reports whether pointer acceleration looks on, judged by the MouseSpeed registry value.
    /// </summary>
    internal class PointerPrecision : Suggestion
    {
        public PointerPrecision()
        {
            Type = OptimizationType.Setting;
            Action = ActionType.Button;
            Name = "Pointer Precision";
            // Enabled is false only when acceleration reads as on, which marks the setting as not
            // yet optimal.
            if (IsEnhancedPointerPrecisionEnabled())
            {
                Value = "On";
                Optimization = "Mouse Pointer Precision - On";
                Recommendation = "Turn off for better performance";
                Enabled = false;
            }
            else
            {
                Value = "Off";
                Optimization = "Mouse Pointer Precision - Off";
                Recommendation = "Optimal for responsive gaming";                
                // Replaces the Button set above, so an already optimal setting shows only more
                // information.
                Action = ActionType.MoreInfo;
                Enabled = true;
            }
        }

        /// <summary>
        /// Returns the Enabled value set by the constructor, because OpenMouseSettings does not
        /// update that field.
        /// </summary>
        public override bool ActionFunction()
        {                   
            OpenMouseSettings();
            return Enabled;
        }       

        public static bool IsEnhancedPointerPrecisionEnabled()
        {
            try
            {
                // OpenSubKey without a second argument opens the key read-only, which is enough
                // here.
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse"))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("MouseSpeed");
                        if (value != null)
                        {
                            // Convert.ToInt32 parses a string such as "1" to 1; a value that
                            // cannot be parsed throws, and the catch turns that into false.
                            int mouseSpeed = Convert.ToInt32(value);
                            // Any MouseSpeed other than 0 is taken as on; a missing
                            // key counts as off.
                            return mouseSpeed != 0;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("IsEnhancedPointerPrecisionEnabled: An error occurred: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This might not be true.
        /// Turn off Enhanced Pointer Precision by setting MouseSpeed to 0.
        /// </summary>
        public static bool TurnOffEnhancedPointerPrecision()
        {
            try
            {
                // The true argument opens the key for writing; SetValue on a key opened read-only
                // would throw, and the catch would return false.
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse", true))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("MouseSpeed");
                        if (value != null)
                        {                           
                            int mouseSpeed = Convert.ToInt32(value);
                            // Writes 0 as a string; the value is only written when one already
                            // exists.
                            value = "0";
                            key.SetValue("MouseSpeed", value); // Acceleration off
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("IsEnhancedPointerPrecisionEnabled: An error occurred: " + ex.Message);
                return false;
            }
        }
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);

        /// <summary>
        /// Changes the live mouse parameters, whereas the registry write above only changes the
        /// stored value.
        /// </summary>
        private static bool ApplyPointerPrecisionOff()
        {
            // The array receives the three integers the first call reads, and the second call
            // writes back the same array.
            int[] mouse = new int[3];
            // Returns false before writing anything if the read fails, so the other two values are
            // never replaced by zeros.
            if (!SystemParametersInfo(0x0003, 0, mouse, 0)) return false;
            // Only the third element is cleared; the first two are written back as they were read.
            mouse[2] = 0;
            // The last argument combines two flag bits, and the result of this write becomes the
            // method's result.
            return SystemParametersInfo(0x0004, 0, mouse, 0x01 | 0x02);
        }

        // Might not be true
        private bool GetEnhancedPointerPrecision()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Mouse", false);
                if (key != null)
                {
                    return Convert.ToBoolean(key.GetValue("MouseSpeed", 0));
                }

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PointingDevice");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    return Convert.ToBoolean(queryObj["EnhancedPointerPrecision"]);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetEnhancedPointerPrecision - An error occurred: " + ex.Message);
            }
            return false;
        }

        public static void OpenMouseSettings()
        {
            try
            {
                // The setting is turned off and applied before the Control Panel mouse page opens, so the page
                // shows the new value.
                if (IsEnhancedPointerPrecisionEnabled() && !(TurnOffEnhancedPointerPrecision() && ApplyPointerPrecisionOff()))
                    Logger.Log("OpenMouseSettings: pointer precision could not be turned off.");
                string parent = "main.cpl";
                // Opens main.cpl at a given tab index.
                string child = "@0,2";
                var procset = new ProcessStartInfo("control")
                {
                    Arguments = $"{parent} {child}",
                };
                // Any error from starting the control process lands in the catch below and is only
                // logged, so the caller does not see it.
                Process.Start(procset);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error opening Mouse settings: {ex.Message}");
            }
        }
    }
}
