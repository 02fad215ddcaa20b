using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnenex
{
    /// <summary>
    /// Stores one JSON value per line and reads the last N lines back as a JSON array. Every read
    /// and append on a path holds that path's lock from CodeLocks.
    /// </summary>
    internal static class JSONStringList 
    {

        /// <summary>
        /// Method to append JSON String List to the file.
        /// </summary>
        public static bool AppendList(string filename, string jsonstring)
        {

            bool bReturn = false;

            try
            {
                string fqfile = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                var lockObj = CodeLocks.GetFileLock(fqfile);
                lock (lockObj)
                {
                    
                    { 

                        // Append the JSON string as a new line
                        AppFile.AppendAllText(fqfile, jsonstring + "\r\n");
                   
                    }
                }
                // True only when the append did not throw. Failures are logged, never rethrown.
                bReturn = true; 

            } catch (Exception ex)
            {
                Logger.Log("Write JSON String List: " + ex.Message);
            }

            return bReturn;

        }


        /// <summary>
        /// Method to read JSON String List from the file.
        /// </summary>
        public static string ReadList(string filename, int nlines = 0)
        {

            string? JSONString = null;

            try
            {

                if (nlines == 0)
                {
                    // Zero means use the default cap of the last 10000 lines.
                    nlines = 10000;
                }

                string fqfile = ProcessUtils.GetFullyQualifiedFileName(filename, true);

                var lockObj = CodeLocks.GetFileLock(fqfile);
                lock (lockObj)
                {

                   { 

                        // Load existing JSON data
                        string[] JSONStringArray = AppFile.ReadAllLines(fqfile);
                        // For example, 25 lines with nlines 10 gives startIndex 15. With fewer
                        // lines than nlines it starts at 0.
                        int startIndex = Math.Max(0, JSONStringArray.Length - nlines);

                        JSONString = "[";
                        for (int i = startIndex; i < JSONStringArray.Length; i++)
                        {
                            // AppendList's callers end each entry with a newline of their own, so
                            // entries are separated by blank lines, which are skipped.
                            if (string.IsNullOrWhiteSpace(JSONStringArray[i])) continue;
                            // A comma goes in only once something follows the opening bracket, so
                            // the array never starts with a comma.
                            if (JSONString.Length > 1) JSONString += ",";
                            JSONString += JSONStringArray[i];
                        }

                        JSONString += "]";
                    }
                    
                }

            } catch ( Exception ex ) 
            { 
                Logger.Log("Read JSON String listr: " + ex.Message);
            }

            // Null if anything in the try threw. Otherwise a JSON array, "[]" when no non-blank
            // lines remain.
            return JSONString;


        }

    }
}
