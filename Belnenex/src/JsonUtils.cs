using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belnenex
{
    public static class JsonUtils
    {
        /// <summary>
        /// Returns the input unchanged when either argument is null or empty, or when parsing
        /// fails. Output is compact JSON with no indentation.
        /// </summary>
        public static string RemoveField(string jsonString, string fieldToRemove)
        {
            if (string.IsNullOrEmpty(jsonString) || string.IsNullOrEmpty(fieldToRemove))
            {
                return jsonString;
            }

            // JObject.Parse throws on arrays or invalid JSON; that failure is logged and the
            // original string is returned.
            try
            {
                JObject jsonObject = JObject.Parse(jsonString);
                jsonObject.Remove(fieldToRemove);
                return jsonObject.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                Logger.Log("Error removing JSON field: " + ex.Message);
            }

            return jsonString;
        }
    }
}
