/*
 * Looks up UI strings from the embedded Belnenex.Resources.UI resources in a chosen culture, and
 * falls back to the key itself when a string is missing. The culture comes from UILanguage.txt
 * when that file exists and names a culture; otherwise the current UI culture is used.
 * RefreshCulture rereads the culture and also applies it to the current thread.
 */
using System;
using System.Globalization;
using System.Resources;

namespace Belnenex
{
    internal static class Loc
    {
        private static readonly ResourceManager Rm =
            new ResourceManager("Belnenex.Resources.UI", typeof(Loc).Assembly);

        /// <summary>
        /// This is loaded once during static initialization, so S and F see a new value only after
        /// RefreshCulture.
        /// </summary>
        private static CultureInfo _culture = LoadCulture();

        private static CultureInfo LoadCulture()
        {
            try
            {
                string file = ProcessUtils.GetFullyQualifiedFileName("UILanguage.txt", false);
                if (System.IO.File.Exists(file))
                {
                    string name = AppFile.ReadAllText(file).Trim();
                    if (!string.IsNullOrWhiteSpace(name))
                        return CultureInfo.GetCultureInfo(name);
                }
            }
            catch { }

            // Any failure lands here, including an unknown culture name in the file that makes
            // GetCultureInfo throw.
            return CultureInfo.CurrentUICulture;
        }

        public static void RefreshCulture()
        {
            _culture = LoadCulture();

            try
            {
                CultureInfo.CurrentUICulture = _culture;
                CultureInfo.CurrentCulture = _culture;
            }
            catch { }
        }

        public static string S(string key)
        {
            return Rm.GetString(key, _culture) ?? key;
        }

        public static string F(string key, params object[] args)
        {
            // For example, a resource text "{0} items" with the argument 3 yields "3 items". A
            // missing key is used as the format string itself.
            return string.Format(Rm.GetString(key, _culture) ?? key, args);
        }

        public static string SummaryHeading => S("AI_SummaryHeading");
    }
}
