/*
 * Tray-temperature contract: readings such as last, current, direct and environment values are
 * get-only, while the heater set point and heater status can be set. Named settings are read and
 * written through EEPROM by string key as object.
 */
namespace MIRONO.Infrastructure.Instrument.Controller
{
    using Client.Domain;

    public interface IControllerTemperature
    {
        double LastTrayTemperature { get; }

        double TrayHeaterSetTemperature { get; set; }

        double CurrentTrayTargetTemperature { get; }

        double CurrentSampleTrayTemperature { get; }

        double CurrentEnvTemperature { get; }

        double DirectSampleTrayTemperature { get; }

        double DirectEnvTemperature { get; }

        bool TrayHeaterStatus { get; set; }

        /// <summary>
        /// Takes the temperature as a double, and the contract puts no range on it.
        /// </summary>
        void doTemperature(double Temperature);

        bool InitTemperatures();

        object GetSpecialProperty(string PropertyName);

        void SetSpecialProperty(string PropertyName, object Value);

        bool IsEEPROMEmpty();

        void SaveAllSettingsToEEPROM();

        void ReadAllSettingsFromEEPROM();

        object ReadSettingFromEEPROM(string Name);

        void SaveSettingToEEPROM(string Name, object Value);
    }
}
