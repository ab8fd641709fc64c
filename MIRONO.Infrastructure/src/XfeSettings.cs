using System;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// The program's installation settings: whether it runs on the instrument, which controller it
    /// drives and whether that controller is simulated, and the folders and files it uses. Each value
    /// is read from the appSettings of the program's configuration file under the property's name;
    /// a setting that is absent takes the default given here.
    /// </summary>
    public static class XfeSettings
    {
        public static bool IsRunningOnDevice => GetBool(nameof(IsRunningOnDevice), true);

        public static bool IsSimulationMode => GetBool(nameof(IsSimulationMode), false);

        public static string ControllerName => Get(nameof(ControllerName), "ControllerXFe_96");

        /// <summary>The program's data folder (its Data and Logs folders), the application data folder unless set.</summary>
        public static string AppDirectory => GetFolder(nameof(AppDirectory), ApplicationDataFolder);

        public static string ApplicationDataFolder => GetFolder(nameof(ApplicationDataFolder),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XFe", "Application"));

        public static string DataDirectory => GetFolder(nameof(DataDirectory), Path.Combine(ApplicationDataFolder, "Data"));

        public static string AssaysDirectory => GetFolder(nameof(AssaysDirectory), Path.Combine(DataDirectory, "Assays"));

        public static string QCAssaysDirectory => GetFolder(nameof(QCAssaysDirectory), Path.Combine(DataDirectory, "QCAssays"));

        public static string RuntimeDataDirectory => GetFolder(nameof(RuntimeDataDirectory), Path.Combine(DataDirectory, "Runtime"));

        public static string ReportsDirectory => GetFolder(nameof(ReportsDirectory), Path.Combine(DataDirectory, "Reports"));

        public static string TestDirectory => GetFolder(nameof(TestDirectory), Path.Combine(DataDirectory, "Tests"));

        public static string UpdateDirectory => GetFolder(nameof(UpdateDirectory), Path.Combine(ApplicationDataFolder, "Updates"));

        public static string ContentDirectory => GetFolder(nameof(ContentDirectory), Path.Combine(ApplicationDataFolder, "Content"));

        public static string LicenseDirectory => GetFolder(nameof(LicenseDirectory), Path.Combine(ApplicationDataFolder, "License"));

        public static string HelpDirectory => GetFolder(nameof(HelpDirectory), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help"));

        public static string WhatsNewDocument => Get(nameof(WhatsNewDocument), Path.Combine(HelpDirectory, "WhatsNew.pdf"));

        public static string GroupColorFile => Get(nameof(GroupColorFile), Path.Combine(ApplicationDataFolder, "GroupColors.txt"));

        public static string PathToQCDbFile => Get(nameof(PathToQCDbFile), Path.Combine(DataDirectory, "DataQC.sqlite"));

        /// <summary>Names the resource dictionary of the UI strings; empty keeps the built-in texts.</summary>
        public static string StringResourceFile => Get(nameof(StringResourceFile), string.Empty);

        /// <summary>The host of the shared services (sign-in and storage); this machine unless set.</summary>
        public static string SharedServicesHost => Get(nameof(SharedServicesHost), "localhost");

        /// <summary>Where the web content and update listeners look for content; this machine unless set.</summary>
        public static string WebContentURL => Get(nameof(WebContentURL), "http://localhost/XfeContent/");

        /// <summary>Where the web update listener looks for updates; this machine unless set.</summary>
        public static string WebUpdateURL => Get(nameof(WebUpdateURL), "http://localhost/XfeUpdate");

        /// <summary>The remote monitoring application's folder name and the address it is fetched from; this machine unless set.</summary>
        public static string RemoteMonitoringAppName => Get(nameof(RemoteMonitoringAppName), "RemoteMonitoring");

        public static string RemoteMonitoringUrl => Get(nameof(RemoteMonitoringUrl), "http://localhost/XfeRemoteMonitoring");

        public static string WirelessInterfaceName => Get(nameof(WirelessInterfaceName), "Wi-Fi");

        public static string DiagnosticTestResultsEmail => Get(nameof(DiagnosticTestResultsEmail), string.Empty);

        public static int TestAssayTemplateID => GetInt(nameof(TestAssayTemplateID), -2);

        public static int NumFileToZip => GetInt(nameof(NumFileToZip), 10);

        public static int DemoDurationDays => GetInt(nameof(DemoDurationDays), 0);

        public static bool UseVirtualKeyboard => GetBool(nameof(UseVirtualKeyboard), false);

        public static int KeyboardSizeWidth => GetInt(nameof(KeyboardSizeWidth), 1024);

        public static int KeyboardSizeHeight => GetInt(nameof(KeyboardSizeHeight), 300);

        public static int KeyboardLocationTop => GetInt(nameof(KeyboardLocationTop), 468);

        /// <summary>A folder setting; it always ends with a separator, because callers append file names to it.</summary>
        private static string GetFolder(string key, string defaultValue)
        {
            string folder = Get(key, defaultValue);
            return folder.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder.EndsWith("\\") ? folder : folder + Path.DirectorySeparatorChar;
        }

        private static string Get(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : Environment.ExpandEnvironmentVariables(value);
        }

        private static bool GetBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }

        private static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
