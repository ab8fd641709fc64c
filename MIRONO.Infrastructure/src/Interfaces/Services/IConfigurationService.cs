
/*
 * Reads and writes configuration settings, addressed either by a ConfigurationSetting value or by
 * a string name, with default lookups and a modified check. It also exposes instrument
 * configuration data that can be saved or reloaded.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IConfigurationService
    {
        T Get<T>(ConfigurationSetting setting);
        T Get<T>(string setting);
        void Set(ConfigurationSetting settting, string settingValue, string description = "");
        void Set(string setting, string settingValue, string description = "");
        void Set(string setting, string settingValue, string description, bool setModified);
        bool IsSettingModified(ConfigurationSetting setting);

        string GetDefault(ConfigurationSetting settting);
        string GetDefault(string settting);
        IXfeConfigurationData InstrumentConfigurationData { get; }
        void SaveInstrumentConfigurationData();
        void ReloadInstrumentConfigurationData();
        void Reload();
    }
}
