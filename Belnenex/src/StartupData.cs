using System;

namespace Belnenex
{
    /// <summary>
    /// Collects what is reported when the service starts; building it writes the version string to
    /// the registry.
    /// </summary>
    class StartupData
    {
        public string version { get; set; }
        public string branch { get; set; }
        public string option { get; set; }
        public string buildDate { get; set; }
        public bool bFirstInstall { get; set; }

        public string manufacturer { get; set; }

        public string model { get; set; }

        public string country { get; set; }

        public string continent { get; set; }

        public bool bAllowedToSend { get; set; }

        public bool bOptIn { get; set; }


        public StartupData(string Manufacturer, string Model)
        {
            string registryKeyPath = "Software\\EvteTia\\GalviTor";
            string valueName = "VersionString";

            VersionInfo myapp = new VersionInfo();
            version = myapp.Version;
            branch = myapp.Branch;
            option = myapp.Option;
            buildDate = myapp.BuildDate;
            bFirstInstall = false;
            // The stored string is the version, branch and build date joined by spaces, as in
            // VersionInfo.ToString.
            bFirstInstall = VersionInfo.StoreCurrentVersion(
                registryKeyPath, 
                valueName, 
                $"{version} {branch} {myapp.BuildDate}"
                );

            // The continent depends on the country, so this order must hold.
            country = Local.GetCountry();
            continent = Local.GetContinent(country);
            manufacturer = Manufacturer;
            model = Model;

            if (continent == "NA" || continent == "SA")
            {
                bAllowedToSend = true;
            }
            else
            {
                bAllowedToSend = false;
            }


            // An Open privacy policy counts as opted in.
            bOptIn = PrivacySetting.GetPolicy() == PrivacyPolicy.Open;
            if (bOptIn == true)
            {
                bAllowedToSend = true;
            }
        }
    }
}
