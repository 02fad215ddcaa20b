/*
 * Loads a file holding a JSON array of strings into a list. The file name is resolved through
 * ProcessUtils and the file is read through AppFile. Failure shows up only as a false result and a
 * log line, never as an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;
using Microsoft.VisualBasic;
using System.Text.Json.Serialization;


namespace Belnenex
{
    /// <summary>
    /// Reads JSON string lists from files.
    /// </summary>
    internal static class ReadList
    {

        public static bool GetList(string filename, out List<string>? CurrentList)
        {
            bool bReturn = false;

            // Assigned before the try, so a missing file or a failed read leaves the caller an
            // empty list rather than null.
            CurrentList = new List<string>();

            try
            { 
                //Properties settings have no provision for reading lists so using JSON to deserialize

                if (File.Exists(ProcessUtils.GetFullyQualifiedFileName(filename, false)))
                {
                    string jsonString = AppFile.ReadAllText(ProcessUtils.GetFullyQualifiedFileName(filename, false));
                    // A file containing the JSON literal null deserializes to null, so it becomes
                    // an empty list and still counts as success.
                    CurrentList = JsonConvert.DeserializeObject<List<string>>(jsonString) ?? new List<string>();
                    bReturn = true; 
                } else
                {
                    Logger.Log("GetList: File not found: " + filename);
                }
             } catch ( Exception ex ) {

                Logger.Log("Readlist Error: " + filename + " " + ex.Message);

            }

            return bReturn;

        }
    }
}
