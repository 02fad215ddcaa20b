/*
 * Keeps one process-wide privacy policy, backed by the "Selection" string value under a key in the
 * current user's registry hive. The static constructor reads it once: "1" maps to Restricted and
 * "2" to Open, and a missing value is first written as "2". SetPolicy changes the in-memory policy
 * and then writes the matching string back.
 */
using System;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;

namespace Belnenex
{
    public static class PrivacySetting
    {
        public static PrivacyPolicy policy;

        static PrivacySetting()
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so a first run
                // still gets a key.
                var key = Registry.CurrentUser.CreateSubKey(@"Software\EvneZo");

                if (key.GetValue("Selection") == null)
                {
                    key.SetValue("Selection", "2");
                }
                string value = key.GetValue("Selection")?.ToString() ?? "2";
                if (value != null)
                {
                    
                    // Any other stored string, such as "0" written by SetPolicy, matches neither
                    // branch, so policy keeps its field default.
                    if (value == "1")
                    {
                        policy = PrivacyPolicy.Restricted;
                    }
                    else if (value == "2")
                    {
                        policy = PrivacyPolicy.Open;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log("PrivacySetting: " + e.Message);
                // If the registry read fails, the error is logged and Open is used.
                policy = PrivacyPolicy.Open;
            }

        }


        public static PrivacyPolicy GetPolicy()
        {
            return policy;
        }

        public static void SetPolicy(PrivacyPolicy newpolicy)
        {
            // The in-memory policy changes before the registry write, so a failed write is only
            // logged and GetPolicy still returns the new value.
            policy = newpolicy;
            try
            {
                policy = newpolicy;
                var key = Registry.CurrentUser.CreateSubKey(@"Software\EvneZo");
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
                    // Any policy other than Restricted or Open is stored as "0", which the static
                    // constructor does not map back to a policy.
                    key.SetValue("Selection", "0");
                }

            }
            catch(Exception e)
            {
                Logger.Log("SetPolicy: " + e.Message);
            }
        }
    }
}
