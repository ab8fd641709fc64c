using System.Configuration;

namespace MIRONO.Infrastructure
{
    /// <summary>Named program settings (support and mail addresses, mail server) from the appSettings of the configuration file.</summary>
    public static class ProgramSettings
    {
        public static string GetSetting(string name)
        {
            return GetSetting(name, string.Empty);
        }

        public static string GetSetting(string name, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
