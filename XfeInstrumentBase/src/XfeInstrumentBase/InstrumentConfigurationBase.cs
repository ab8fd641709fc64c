using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace XfeInstrumentBase
{
    /// <summary>
    /// This configuration service can be extended by plug-ins to provide defaults for additional settings in the InstrumentController dll.
    /// </summary>
    public abstract class InstrumentConfigurationBase : IConfigurationServicePart
    {
        /// <summary>
        /// Holds the shared dictionary passed to LoadDefaults. AddDefault must not be called before
        /// LoadDefaults, or _defaults is still null.
        /// </summary>
        private Dictionary<string, ConfigDefault> _defaults;
        
        protected abstract string DeviceSuffix { get; }

        /// <summary>
        /// Stores the dictionary and adds the base defaults. Overrides that add more defaults
        /// should call this first so _defaults is set.
        /// </summary>
        public virtual void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
        {
            _defaults = defaults;
            AddDefault(ConfigurationSetting.DefaultBufferCapacity, "0.0078", string.Empty);
            AddDefault(ConfigurationSetting.DefaultCalibrationPH, "7.4", string.Empty);
            AddDefault(ConfigurationSetting.DefaultEquilibrate, "true", string.Empty);
            AddDefault(ConfigurationSetting.DefaultEquilibrateCycleCount, "3", string.Empty);
            // The equilibrate mix, wait and measure defaults are in minutes, because
            // InstrumentBase reads them with TimeSpan.FromMinutes. For example, "2" means 2
            // minutes.
            AddDefault(ConfigurationSetting.DefaultEquilibrateMixTime, "2", string.Empty);
            AddDefault(ConfigurationSetting.DefaultEquilibrateWaitTime, "2", string.Empty);
            AddDefault(ConfigurationSetting.DefaultInitialEquilibrateCycleCount, "2", string.Empty);
            AddDefault(ConfigurationSetting.DefaultInitialEquilibrateMixTime, "3", string.Empty);
            AddDefault(ConfigurationSetting.DefaultInitialEquilibrateWaitTime, "0", string.Empty);
            AddDefault(ConfigurationSetting.DefaultInitialEquilibrateMeasureTime, "3", string.Empty);
        }
        
        /// <summary>
        /// Adds the key exactly as given, with no DeviceSuffix. Dictionary.Add throws if the key
        /// already exists, so each setting can be added only once.
        /// </summary>
        protected void AddDefault(string setting, string defaultValue, string description = "")
        {
            _defaults.Add(setting, new ConfigDefault
            {
                DefaultValue = defaultValue,
                Decription = description
            });
        }
        
        /// <summary>
        /// Add new setting for differing devices
        /// </summary> 
        protected void AddDefault(ConfigurationSetting setting, string defaultValue, string description = "")
        {
            // Adds the key with DeviceSuffix appended, matching the keys InstrumentBase.Get reads
            // for the same device; a setting already named for the device (MixTime24P) keeps its name.
            var name = setting.ToString();
            _defaults.Add(name.EndsWith(DeviceSuffix, System.StringComparison.Ordinal) ? name : name + DeviceSuffix, new ConfigDefault
            {
                DefaultValue = defaultValue,
                Decription = description
            });
        }

        /// <summary>
        /// By default it changes nothing and returns false. Subclasses can override it to adjust
        /// stored values.
        /// </summary>
        public virtual bool FixDefaults(IConfigurationService configurationService)
        {
            return false;
        }
    }
}
