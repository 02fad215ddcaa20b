/*
 * Supplies a persistent identifier for this machine and user, taken either from the current user's
 * registry or from a file the caller names. The registry overload caches its result in a static
 * field. The first time no value is stored, it creates a new GUID and writes it back. The file
 * overload reads the file on every call, and replaces the contents with a new GUID when the file
 * is missing or does not parse.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Belnenex
{
    public static class NLGuid
    {
        static Guid systemGuid;

        public static Guid GetSystemGuid()
        {
            string keyPath = @"Software\SampleVendor\EvneZoLabs";
            string valueName = "SystemGuid";

            try
            {
                // Guid.Empty marks the cache as unfilled; once it is filled, the registry is not
                // read again in this process.
                if (systemGuid != Guid.Empty)
                {
                    return systemGuid;
                }

                // CreateSubKey opens the key or creates it, so a first run still reaches the write
                // below.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    var value = key.GetValue(valueName);

                    if (value != null)
                    {
                        string guidString = Convert.ToString(value);
                        // An empty stored string leaves the field at Guid.Empty, so the method
                        // returns Guid.Empty and the next call reads the registry again.
                        if (!string.IsNullOrEmpty(guidString))
                        {
                            systemGuid = new Guid(guidString);
                        }
                    }
                    else
                    {
                        systemGuid = Guid.NewGuid();
                        key.SetValue(valueName, systemGuid.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed stored string also lands here, through new Guid throwing. The random
                // GUID returned in that case is not written back.
                Logger.Log("GetSystemGuid Error: " + ex.Message, null);
                // Create guid anyway if we don't have registry access

                systemGuid = Guid.NewGuid();
            }

            return systemGuid;
        }

        public static Guid GetSystemGuid(string GuidStringFile)
        {
            Guid guid;

            // store the guid in a file
            if (File.Exists(GuidStringFile)) // otherwise it will overwrite the file
            {
                try
                {
                    string fileContent = AppFile.ReadAllText(GuidStringFile);
                    // new Guid throws on content that is not a GUID, and the catch then handles it
                    // the same way as a missing file.
                    guid = new Guid(fileContent);
                }
                catch (Exception ex)
                {
                    Logger.Log("GetSystemGuid Error: " + ex.Message, null);
                    guid = Guid.NewGuid();
                    AppFile.WriteAllText(GuidStringFile, guid.ToString());
                }
            }
            else
            {
                guid = Guid.NewGuid();
                AppFile.WriteAllText(GuidStringFile, guid.ToString());
            }

            return guid;
        }
    }
}
