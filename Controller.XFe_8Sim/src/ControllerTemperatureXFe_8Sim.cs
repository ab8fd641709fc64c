/*
 * Simulates the tray and manifold heaters of an instrument controller in software, on top of the
 * shared temperature simulation base. The manifold set point is never stored: it is worked out on
 * each read as the tray set point plus a configured offset. The manifold heater's on/off state
 * lives in memory and follows the tray heater while the ManifoldHeaterOn setting is enabled.
 * Settings move between the configuration service and a virtual EEPROM held by the XFe_8Sim
 * monitoring controller, which is written to disk after each stored value.
 */
using System;
using ControllerBase;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instrument;


namespace Controller.XFe_8Sim
{
    public class ControllerTemperatureXFe_8Sim : ControllerTemperatureSimulationBase
    {
        /// <summary>
        /// Starts false and is never persisted; InitTemperatures, the TrayHeaterStatus setter and
        /// SetSpecialProperty are the only writers through ManifoldHeaterStatus.
        /// </summary>
        private bool _ManifoldHeaterStatus;
        readonly IConfigurationService _configurationService;

        /// <summary>
        /// Uses an `as` cast, so it yields null when the service holds another configuration type.
        /// It re-reads the service on every access, so no copy is cached here.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get
            {
                return _configurationService.InstrumentConfigurationData as XfeConfigurationData;
            }
        }


        public ControllerTemperatureXFe_8Sim(IControllerMonitoring InstrMon, 
            IConfigurationService configurationService, 
            Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
            // Kept in this class as well, because the offset, persistence and EEPROM transfer code
            // all read and write configuration directly.
            _configurationService = configurationService;
            _ManifoldHeaterStatus = false;
        }

        /// <summary>
        /// Applies the configured tray target and HeaterOn/ManifoldHeaterOn switches to the
        /// simulated heaters. The forced-off step runs before the switch logic, so a disabled
        /// manifold heater ends off whatever state it had before.
        /// </summary>
        public override bool InitTemperatures()
        {

            // Tray Heater
            double TSetPoint = _configurationService.Get<double>( ConfigurationSetting.TrayTargetTemperature);
            // Goes through the overridden setter below, so the base tray set point is updated and
            // the derived manifold set point changes with it.
            TrayHeaterSetTemperature = TSetPoint;


            // Force manifold heater OFF if it is not enabled
            if  (!_configurationService.Get<bool>( ConfigurationSetting.ManifoldHeaterOn))
                ManifoldHeaterStatus = false;


            TraceHelper.WriteInfo( "InitTemperatures; {0} {1} {2}", _configurationService.Get<bool>( ConfigurationSetting.HeaterOn).ToString(),
                            ManifoldHeaterSetTemperature.ToString(), TrayHeaterSetTemperature.ToString());

            // The tray heater follows HeaterOn. The manifold heater is switched alongside it only
            // when ManifoldHeaterOn is enabled.
            if (_configurationService.Get<bool>(ConfigurationSetting.HeaterOn)) {
                // When ManifoldHeaterOn is enabled, the TrayHeaterStatus setter already copies
                // this value to the manifold heater, so the explicit assignment below gives the
                // same result.
                TrayHeaterStatus = true;
                if (_configurationService.Get<bool>(ConfigurationSetting.ManifoldHeaterOn))
                {
                    ManifoldHeaterStatus = true;
                }
            }
            else
            {
                TrayHeaterStatus = false;
                if (_configurationService.Get<bool>(ConfigurationSetting.ManifoldHeaterOn))
                {
                    ManifoldHeaterStatus = false;
                }
            }

            // Returns false on every path, whatever the heater settings are.
            return false;
        }

        // Manifold Heater Specific Methods
        public double ManifoldHeaterOffset
        {
            // Stored in the instrument configuration data rather than in a field, so it survives
            // restarts through SaveInstrumentConfigurationData.
            get { return InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset; }
            set
            {
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = value;
                // ManifoldHeaterSetTemperature has an empty setter, so this assignment has no
                // effect; the new offset shows up because the getter recomputes offset plus tray
                // set point.
                ManifoldHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset
                    + TrayHeaterSetTemperature;

                // Persists the whole configuration on every offset change, not only at shutdown.
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
        public bool ManifoldHeaterStatus
        {
            get { return _ManifoldHeaterStatus; }
            set { _ManifoldHeaterStatus = value; }
        }

        /// <summary>
        /// The manifold heater follows the tray heater only while ManifoldHeaterOn is enabled.
        /// Otherwise its status is left as it is.
        /// </summary>
        public override bool TrayHeaterStatus {
            get {
                return base.TrayHeaterStatus;
            }
            set {
                base.TrayHeaterStatus = value;
                // Reads the setting at the moment of the call, so turning ManifoldHeaterOn off
                // later leaves the manifold status at its last mirrored value.
                if (_configurationService.Get<bool>(ConfigurationSetting.ManifoldHeaterOn))
                    ManifoldHeaterStatus = value;

            }
        }      
   
        public override double TrayHeaterSetTemperature {
            get {
                return base.TrayHeaterSetTemperature;
            }
            set {
                // The manifold assignment is discarded by the empty setter. The only lasting
                // effect of this setter is the base assignment, which the manifold getter then
                // reads.
                ManifoldHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.environmentalTargetOffset +
                                                    value;
                base.TrayHeaterSetTemperature = value;
            }
        }

        public double ManifoldHeaterSetTemperature { 
            get {
                // Example: manifoldTargetOffset 5 and tray set point 37 give 42.
                return InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + base.TrayHeaterSetTemperature;
            }
            // Assignments are ignored; to move the manifold set point, change ManifoldHeaterOffset
            // or the tray set point.
            set { }
        }   


        public double CurrentManifoldTemperature {
            get {
                // Random.Next(0, 100) returns 0 to 99, so the noise added is 0.00 to 0.99.
                // Example: with the heater on and a set point of 42 the reading is 42.00 to 42.99;
                // with it off it is 21.00 to 21.99.
                var temp = ManifoldHeaterSetTemperature;
                var _random1 = new Random();

                if (ManifoldHeaterStatus)
                    temp = ManifoldHeaterSetTemperature + _random1.Next(0, 100) / 100.0;
                else
                    temp = 21 + _random1.Next(0, 100) / 100.0;

                return temp; 
            }
        }
    
        
        public override object GetSpecialProperty(string PropertyName)
        {

            // Names are lower-cased before matching, so lookup ignores case; a name that matches
            // no case returns a boxed int 0.
            switch (PropertyName.ToLower())
            {
                case "manifoldheaterstatus":
                    return ManifoldHeaterStatus;
                case "manifoldheateroffset":
                    return ManifoldHeaterOffset;
                case "currentmanifoldtemperature":
                    return CurrentManifoldTemperature;
                case "manifoldheatersettemperature":
                    return ManifoldHeaterSetTemperature;
            }
            return 0;
        }

        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            // Only the status and offset are writable. Other names, including the read-only set
            // point and current temperature, are ignored without error.
            switch (PropertyName.ToLower())
            {
                case "manifoldheaterstatus":
                    // Unboxing needs the exact type, so Value must be a boxed bool here and a
                    // boxed double for the offset; any other type throws InvalidCastException.
                    ManifoldHeaterStatus = (bool)Value;
                    break;
                case "manifoldheateroffset":
                    ManifoldHeaterOffset = (double)Value;
                    break;
            }

        }

        public override bool IsEEPROMEmpty()
        {
            
            try
            {
                // An unavailable virtual EEPROM counts as empty, as does a stored tray target of
                // exactly 0.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                    return true;
                if ((ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperature == 0)
                    return true;
            }
            catch (Exception e)
            {
                // Exceptions are published rather than thrown, and the method then falls through
                // and reports the EEPROM as not empty.
                ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8Sim (IsEEPROMEmpty) Exception {0} ", e.Message);
            }
            return false;
        }


        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                // Tray Target Temperature
                double InstrumentTemperatureTrayTargetTemperature = (double)ReadSettingFromEEPROM("TrayTargetTemperature");
                // Values are converted with the invariant culture so the configuration holds a
                // culture-independent decimal form, for example "37.5".
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperature, Convert.ToString(
                   InstrumentTemperatureTrayTargetTemperature, System.Globalization.CultureInfo.InvariantCulture), "");

                double InstrumentTemperatureManifoldTargetOffset = (double)ReadSettingFromEEPROM("ManifoldTargetOffset");
                // The offset has no ConfigurationSetting key, so it is written straight into the
                // configuration data and persisted by the save at the end.
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = InstrumentTemperatureManifoldTargetOffset;

                var HeaterON = (bool)ReadSettingFromEEPROM("HeaterON");
                _configurationService.Set(ConfigurationSetting.HeaterOn, Convert.ToString(
                    HeaterON, System.Globalization.CultureInfo.InvariantCulture), "");

                HeaterON = (bool)ReadSettingFromEEPROM("ManifoldHeaterON");
                _configurationService.Set(ConfigurationSetting.ManifoldHeaterOn, Convert.ToString(
                    HeaterON, System.Globalization.CultureInfo.InvariantCulture), "");

                // Tray Target Temparature Drift
                double TrayTargetTemperatureDrift = (double)ReadSettingFromEEPROM("TrayTargetTemperatureDrift");
                // Rounded to one decimal place before storing, for example a drift of 1.26 becomes
                // "1.3".
                string drift_str = TrayTargetTemperatureDrift.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperatureDrift, 
                    drift_str, "");

                HeaterON = (bool)ReadSettingFromEEPROM("TrayTargetTemperatureDriftON");
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperatureDriftOn, 
                    Convert.ToString(HeaterON, System.Globalization.CultureInfo.InvariantCulture), "");

                // Runs only when every read succeeded; an exception partway through leaves the
                // earlier values set in memory without saving them.
                _configurationService.SaveInstrumentConfigurationData();
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8Sim (ReadAllSettingsFromEEPROM) Exception {0} ", e.Message);
            }
        }

        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                // Firmware revisions below 0.34, for example 0.33, skip the whole transfer and
                // nothing is written.
                if (ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                    return;

                SaveSettingToEEPROM("TrayTargetTemperature", _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
                SaveSettingToEEPROM("ManifoldTargetOffset", InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset);
                SaveSettingToEEPROM("HeaterON", _configurationService.Get<bool>(ConfigurationSetting.HeaterOn));
                SaveSettingToEEPROM("ManifoldHeaterON", _configurationService.Get<bool>( ConfigurationSetting.ManifoldHeaterOn));

                SaveSettingToEEPROM("TrayTargetTemperatureDrift", _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift));
                SaveSettingToEEPROM("TrayTargetTemperatureDriftON", _configurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn));

                // With _autosave true, each SaveSettingToEEPROM call above has already written the
                // virtual EEPROM to disk, and this call writes it once more with all values in
                // place.
                _autosave = true;
                (ControllerMonitoring as ControllerMonitoringXFe_8Sim).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8Sim (SaveAllSettingsToEEPROM) Exception {0} ", e.Message);
            }
        }

        private bool _autosave = true;
        /// <summary>
        /// Names match with case, unlike GetSpecialProperty. An unknown name, or an exception that
        /// is published here, returns a boxed int 0 instead of the stored value.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperature;

                    case "ManifoldTargetOffset":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.ManifoldTargetOffset;

                    case "HeaterON":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.HeaterON;

                    case "ManifoldHeaterON":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.ManifoldHeaterON;
 
                    case "TrayTargetTemperatureDrift":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperatureDrift;

                    case "TrayTargetTemperatureDriftON":
                        return (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperatureDriftON;
                }
            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8Sim (ReadSettingFromEEPROM) Exception {0} ", e.Message);
            }
            // Callers that cast the result to double or bool get a boxed int on this path, so an
            // unboxing cast on it throws InvalidCastException.
            return 0;
        }
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                // Each name maps to one field of the virtual EEPROM's temperature data, and Value
                // must be boxed as exactly the field's type.
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperature = (double)Value;
                        break;

                    case "ManifoldTargetOffset":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.ManifoldTargetOffset = (double)Value;
                        break;

                    case "HeaterON":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.HeaterON = (bool)Value;
                        break;

                    case "ManifoldHeaterON":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.ManifoldHeaterON = (bool)Value;
                        break;

                    case "TrayTargetTemperatureDrift":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperatureDrift = (double)Value;
                        break;
                    case "TrayTargetTemperatureDriftON":
                        (ControllerMonitoring as ControllerMonitoringXFe_8Sim).VEEPROMData.TemperatureData.TrayTargetTemperatureDriftON = (bool)Value;
                        break;

                }
                // Runs even when the name matched no case, so the virtual EEPROM is written to
                // disk after every call while _autosave is true.
                if (_autosave)
                    (ControllerMonitoring as ControllerMonitoringXFe_8Sim).SaveVirtualEEPROMToXDrive();

            }
            catch (Exception e)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_8Sim (SaveSettingToEEPROM) Exception {0} ", e.Message);
            }
        }
    }
}
