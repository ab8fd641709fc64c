/*
 * Read-only pairing of a configuration setting with its string value and description.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IGlobalDefault
    {
        ConfigurationSetting SettingName { get; }

        string SettingValue { get; }

        string SettingDescription { get; }
    }
}
