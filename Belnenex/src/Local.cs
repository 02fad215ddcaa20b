using System;
using System.Globalization;
using System.Management;

namespace Belnenex
{
    /// <summary>
    /// Works out the country code and maps it to a two-letter continent code.
    /// </summary>
    internal static class Local
    {
        // Method to fetch the country code
        public static string GetCountry()
        {
            try
            {
                // Takes the first Win32_ComputerSystem Domain that is exactly two characters and
                // upper-cases it as the country.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    string domain = managementObject["Domain"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(domain) && domain.Length == 2) // Assuming domain is a 2-letter country code
                    {
                        return domain.ToUpper();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("GetCountry Error: " + ex.Message);
            }

            // Fallback using CultureInfo. The invariant culture (a host with no locale set) has no
            // region: no country.
            if (CultureInfo.CurrentCulture.Name == "")
                return "";
            RegionInfo region = new RegionInfo(CultureInfo.CurrentCulture.LCID);
            return region.TwoLetterISORegionName;
        }

        // Method to determine continent based on country code
        public static string GetContinent(string country)
        {
            // Mapping of countries to continents
            switch (country)
            {
                // North America
                case "US": case "CA": case "MX": case "GT": case "BZ": case "SV": case "HN": case "NI": case "CR": case "PA":

                    return "NA"; // North America

                // South America
                case "BR": case "AR": case "CO": case "CL": case "PE": case "VE": case "BO": case "EC": case "PY": case "UY": case "GY": case "SR":

                    return "SA"; // South America

                // Europe
                case "GB": case "FR": case "DE": case "IT": case "ES": case "NL": case "BE": case "LU": case "CH": case "AT":
                case "SE": case "NO": case "FI": case "DK": case "IE": case "PT": case "GR": case "PL": case "CZ": case "HU":
                case "RO": case "BG": case "SI": case "SK": case "HR": case "RS": case "MK": case "AL": case "EE": case "LV":
                case "LT": case "UA": case "MD": case "BY": case "IS": case "MT": case "CY":

                    return "EU"; // Europe

                // Asia
                case "CN": case "JP": case "IN": case "SG": case "TH": case "MY": case "ID": case "PH": case "VN": case "KR":
                case "BD": case "PK": case "LK": case "KH": case "MM": case "MN": case "KZ": case "UZ": case "KG": case "TJ":
                // "SA" here is a country code; the continent South America is also returned as
                // "SA".
                case "TM": case "IR": case "IQ": case "SY": case "JO": case "SA": case "AE": case "IL": case "QA": case "KW":
                case "OM": case "YE":

                    return "AS"; // Asia

                // Africa
                case "ZA": case "EG": case "NG": case "KE": case "DZ": case "MA": case "TN": case "ET": case "GH": case "CI":
                case "CM": case "UG": case "TZ": case "ZW": case "AO": case "SN": case "MZ": case "CD": case "CG": case "GA":

                    return "AF"; // Africa

                // Oceania (Australia, New Zealand, and Pacific Islands)
                case "AU": case "NZ": case "PG": case "FJ": case "SB": case "VU": case "NC": case "PF": case "GU":

                    return "OC"; // Oceania

                // Antarctica
                case "AQ":

                    return "AN"; // Antarctica

                default:

                    return "Unknown"; // If country code not found in list
            }
        }
    }
}
