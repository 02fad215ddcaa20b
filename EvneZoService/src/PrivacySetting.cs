/*
 * Keeps one process-wide privacy policy. The static constructor loads it from the registry the
 * first time the class is used, and SetPolicy updates it in memory and writes it back. The stored
 * text "1" means Restricted and "2" means Open.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;


namespace EvneZoService
{
    /// <summary>
    /// Holds the user's privacy choice, kept in HKCU\Software\EvneZo under the value
    /// "Selection".
    /// </summary>
    public static class PrivacySetting
    {
        /// <summary>
        /// A public field, so code can change it without writing to the registry; only SetPolicy
        /// persists a change.
        /// </summary>
        public static PrivacyPolicy policy;
        static PrivacySetting()
        {
            try
            {

                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\EvneZo");

                // A missing Selection value makes ToString throw on null, and the catch then sets
                // Open. Any stored text other than "1" or "2" leaves policy at the enum's zero
                // value.
                var selection = key.GetValue("Selection").ToString();
                if (selection != null)
                {
                    if (selection == "1")
                    {
                        policy = PrivacyPolicy.Restricted;
                    }
                    else if (selection == "2")
                    {
                        policy = PrivacyPolicy.Open;
                    }
                }
            } catch (Exception e)
            {
                Logger.Log("PrivacySetting: " + e.Message);
                policy = PrivacyPolicy.Open;
            }


        }

    

        public static PrivacyPolicy GetPolicy()
        {
            return policy;
        }

        public static void SetPolicy(PrivacyPolicy newpolicy)
        {
            // The in-memory policy changes before the write, so it stays changed even when the
            // registry write fails and is only logged.
            policy = newpolicy;

            try
            {
                policy = newpolicy;
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\EvneZo");

                if (newpolicy == PrivacyPolicy.Restricted)
                {
                    key.SetValue("Selection", "1");
                }
                else if (newpolicy == PrivacyPolicy.Open)
                {
                    key.SetValue("Selection", "2");
                }
                else
                {
                    // Any policy other than Restricted or Open is stored as "0".
                    key.SetValue("Selection", "0");
                }
            } catch (Exception e)
            {
                Logger.Log("SetPolicy: " + e.Message);
            }

        }

      

      


    }
}
