/*
 * Adapts the XFe_24 temperature controller to an instrument whose manifold heater follows the tray
 * heater by a stored offset. It also keeps a set of temperature settings mirrored between the
 * configuration service and the controller's EEPROM. GetSpecialProperty and SetSpecialProperty
 * route each property name to a typed property; that property checks the link, then writes a
 * controller register or sends a command, and several of them also save the configuration.
 * InitTemperatures is the start-up path: it decides whether the EEPROM holds settings, copies them
 * in one direction, then applies the tray set temperature (which also sets the manifold) and the
 * heater on/off state. The EEPROM layer is a pair of name-based dispatchers over six typed
 * properties; for firmware revisions below 0.34 they use the configuration instead of the device,
 * and communication failures are published and then either thrown or swallowed depending on the
 * layer.
 */
namespace ControllerXFe_24P
{
    #region Using directives

    using System;
    using System.Globalization;
    #endregion

    /// <summary>
    /// Holds only overrides and additions; the tray heater, the strip heater status, the controller
    /// monitoring and the base property dispatch come from the XFe_24 base class.
    /// </summary>
    internal class ControllerTemperatureXFe_24P : Controller.XFe_24.ControllerTemperatureXFe_24
    {
        /// <summary>
        /// Kept as well as being passed to the base, so this class can read, set and save
        /// configuration data and individual settings itself.
        /// </summary>
        private readonly MIRONO.Infrastructure.Interfaces.Services.IConfigurationService _configurationService;
        /// <summary>
        /// The configuration service goes to the base and is also kept in the field; nothing here
        /// talks to the controller, so construction needs no live link.
        /// </summary>
        public ControllerTemperatureXFe_24P(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon,
        MIRONO.Infrastructure.Interfaces.Services.IConfigurationService  configurationService,
        Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
        : base(InstrMon, configurationService, eventAggregator)
        {
            this._configurationService = configurationService;
        }

        /// <summary>
        /// Resolved on every access, not cached. The as-cast gives null when the service holds
        /// configuration data of another type, and every member access through it then throws
        /// NullReferenceException, so each offset path relies on the service holding
        /// XfeConfigurationData.
        /// </summary>
        private MIRONO.Client.Domain.Instrument.XfeConfigurationData InstrumentConfigurationData => _configurationService.InstrumentConfigurationData as MIRONO.Client.Domain.Instrument.XfeConfigurationData;

        /// <summary>
        /// Names are matched case-insensitively by lowering them first, so a null name throws
        /// NullReferenceException before any lookup, and names not listed go to the base
        /// implementation. Both envheateroffset and manifoldheateroffset return the manifold
        /// offset. The set-temperature and status cases read live values from the controller, so
        /// they can throw when the link is down.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "currentenvtemperature":
                    return this.CurrentEnvTemperature;
                case "trayovertemp":
                    return this.TrayOverTemp;
                case "envovertemp":
                    return this.EnvOverTemp;
                case "plenumovertemp":
                    return this.PlenumOverTemp;
                case "envheaterstatus":
                    return this.EnvHeaterStatus;
                case "envheateroffset":
                    return this.ManifoldHeaterOffset;
                case "currentplenumtemperature":
                    return this.CurrentPlenumTemperature;
                case "currentstriptemperature":
                    return this.CurrentStripTemperature;
                // Always yields 0, because the override of EnvHeaterSetTemperature below never
                // reads the controller.
                case "envheatersettemperature":
                    return this.EnvHeaterSetTemperature;
                case "currentambienttemperature":
                    return this.CurrentAmbientTemperature;
                case "manifoldheateroffset":
                    return this.ManifoldHeaterOffset;
                case "manifoldheaterstatus":
                    return this.ManifoldHeaterStatus;
                case "manifoldheatersettemperature":
                    return this.ManifoldHeaterSetTemperature;
                default:
                    return base.GetSpecialProperty(PropertyName);
            }
        }

        /// <summary>
        /// Unlike the getter, names not matched here are dropped without calling the base class.
        /// Each cast unboxes exactly, so Value must be a boxed bool or a boxed double as listed; a
        /// boxed int such as 40 instead of 40.0, or a boxed float, throws InvalidCastException.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "envheaterstatus":
                    this.EnvHeaterStatus = (bool)Value;
                    break;
                // Writes the same manifold offset as manifoldheateroffset, which also recomputes
                // and pushes the manifold set temperature and saves the configuration.
                case "envheateroffset":
                    this.ManifoldHeaterOffset = (double)Value;
                    break;
                // Accepted but has no effect, since the override of EnvHeaterSetTemperature
                // discards every write.
                case "envheatersettemperature":
                    this.EnvHeaterSetTemperature = (double)Value;
                    break;
                case "manifoldheateroffset":
                    this.ManifoldHeaterOffset = (double)Value;
                    break;
                case "manifoldheaterstatus":
                    this.ManifoldHeaterStatus = (bool)Value;
                    break;
                case "manifoldheatersettemperature":
                    this.ManifoldHeaterSetTemperature = (double)Value;
                    break;
            }
        }
        /// <summary>
        /// The offset lives in the configuration data, not on the controller; the manifold set
        /// temperature is always derived from it as offset plus the tray set temperature.
        /// </summary>
        public double ManifoldHeaterOffset
        {
            set 
            {
                // Order matters: the offset is stored first so both sums below use the new value.
                // Example: an offset of 5 with a tray set temperature of 37 pushes 42 to the
                // controller, stores 42 as the manifold target temperature, and then saves the
                // configuration.
                this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = value;
                this.ManifoldHeaterSetTemperature = this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + this.TrayHeaterSetTemperature;
                this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetTemperature = this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + this.TrayHeaterSetTemperature;
                // The save runs only after the controller write; if ManifoldHeaterSetTemperature
                // throws on a lost link, the new offset stays in memory but is not saved.
                this._configurationService.SaveInstrumentConfigurationData();
            }
            get
            {
                return this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset;
            }
        }
        /// <summary>
        /// Backed by index 10 of the controller's float storage in both directions; nothing is
        /// cached, so each get is a round trip to the controller.
        /// </summary>
        public double ManifoldHeaterSetTemperature
        {
            get
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get EnvHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                return this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(10);
            }
            set
            {
                // The manifold heater is switched off around the write and switched back on only
                // if it was on. Each toggle goes through ManifoldHeaterStatus, which on a change
                // also writes the EEPROM flag and saves the configuration, so one write while the
                // heater is on causes two EEPROM writes and two saves.
                bool holdOn = this.ManifoldHeaterStatus;

                this.ManifoldHeaterStatus = false;

                // If the link drops between the switch-off above and this check, the exception
                // leaves the heater off.
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set ManifoldHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // The double is narrowed to float for the controller, so the value read back
                // through the getter can differ slightly from the one written.
                this.ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(10, (float)value);

                //Toggle ON if they were
                if (holdOn)
                    this.ManifoldHeaterStatus = true;
            }
        }

        /// <summary>
        /// Reads come straight from the base; writes keep the manifold in step with the tray.
        /// </summary>
        public override double TrayHeaterSetTemperature
        {
            get
            {
                return base.TrayHeaterSetTemperature;
            }
            set
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // The manifold is set before the tray so that the new tray value is used: with an
                // offset of 5 and a value of 40, the manifold gets 45 and then the base stores 40
                // for the tray. If the manifold write throws, the tray is left unchanged.
                ManifoldHeaterSetTemperature = this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + value;
                base.TrayHeaterSetTemperature = value;
            }
        }
        /// <summary>
        /// No environment heater stands behind this property: reads always give 0 and writes are
        /// discarded, which is why the trace in InitTemperatures prints 0 for it.
        /// </summary>
        public override double EnvHeaterSetTemperature
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        /// <summary>
        /// Every branch talks to the controller, so this runs once the link is up. Returns false on
        /// every path.
        /// </summary>
        public override bool InitTemperatures()
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("InitTemperatures;");

            // When the EEPROM holds settings, they are copied into the configuration; otherwise
            // the configuration is written to the EEPROM and an audit entry records that. An
            // exception inside IsEEPROMEmpty makes it return false, which selects the read branch.
            if (this.IsEEPROMEmpty() == false)
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("InitTemperatures; EEPROM is empty");
                this.ReadAllSettingsFromEEPROM();
            }
            else
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("InitTemperatures; EEPROM is not empty");
                MIRONO.Infrastructure.Diagnostics.AuditTrailManager.AddAuditTrailEntry(new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = String.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM."),
                    Queue = false
                });
                this.SaveAllSettingsToEEPROM();
            }

            double trayset = 0;

            // Read from the configuration after the sync above, so after the read branch it is the
            // value that came from the EEPROM. Setting TrayHeaterSetTemperature also pushes offset
            // plus this value to the manifold.
            trayset = this._configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature);
            this.TrayHeaterSetTemperature = trayset;

            // If heater was on set it on after Initializing heater.
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}",
                this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn).ToString(),
                    this.EnvHeaterSetTemperature.ToString(), this.TrayHeaterSetTemperature.ToString());

            // The single HeaterOn setting switches both heaters; the stored ManifoldHeaterOn value
            // is not consulted here. ManifoldHeaterStatus writes its EEPROM flag and saves the
            // configuration only if its state actually changes.
            if (this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn) == true)
            {
                this.TrayHeaterStatus = true;
                this.ManifoldHeaterStatus = true;
            }
            else
            {
                this.TrayHeaterStatus = false;
                this.ManifoldHeaterStatus = false;
            }
            return false;
        }
        /// <summary>
        /// Shares its on/off state with the base StripHeaterStatus, so the strip and manifold
        /// heater statuses are always the same value.
        /// </summary>
        public bool ManifoldHeaterStatus
        {
            get
            {
                return this.StripHeaterStatus;
            }
            set
            {
                // The link is checked even when the value is unchanged, so setting the current
                // value still throws while disconnected.
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set ManifoldHeaterStatus)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // Only a real change runs the four steps: the base status, the EEPROM flag, the
                // configuration setting as invariant text True or False, and a save of the
                // configuration data.
                if (this.StripHeaterStatus != value)
                {
                    this.StripHeaterStatus = value;
                    this.SaveSettingToEEPROM("ManifoldHeaterON", value);

                    this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn, value.ToString(CultureInfo.InvariantCulture));

                    this._configurationService.SaveInstrumentConfigurationData();
                }
            }
        }

        #region EEPROM related

        /// <summary>
        /// Check if the EEPROM is empty. is empty if Firmware is below 0.41
        /// and the TrayTargetTemperature in the EEPROM is below 1 degree.
        /// </summary>
        /// <returns></returns>
        public override bool IsEEPROMEmpty()
        {
            // Firmware revisions below 0.41 count as empty without any EEPROM access, so such
            // instruments always take the config-to-EEPROM path in InitTemperatures; for revisions
            // below 0.34 that path then writes nothing, because SaveAllSettingsToEEPROM returns
            // early.
            try
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo ("IsEEPROMEmpty;");
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.41)
                {
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo ("IsEEPROMEmpty; TRUE Firmware = " + this.ControllerMonitoring.XFECommunication.FirmwareRevision.ToString());
                    return true;
               }

                // The tray target getter already turns anything under 1.0 into 0, so a blank slot
                // and a stored 0.5 both count as empty here.
                double trayset = (double)ReadSettingFromEEPROM("TrayTargetTemperature");
                if (trayset < 1)
                {
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo ("IsEEPROMEmpty; TRUE value = " + trayset.ToString());
                    return true;
                }
                else
                   return false;
            }
            catch (Exception ex)
            {
                // Errors are published rather than rethrown, and the method then reports false,
                // which callers read as settings present.
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_24P (IsEEPROMEmpty) Exception {0} ", ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Copies six EEPROM settings into the configuration one by one and saves once at the end.
        /// If a read throws part way, the settings already set stay in memory but the final save is
        /// skipped, and the error is published instead of thrown.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                // Below 0.34 nothing is read, and the configuration is left as it is.
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                    return;

                //Temperature Controller
                double traytargettemp = (double)ReadSettingFromEEPROM("TrayTargetTemperature");
                this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature, traytargettemp.ToString(CultureInfo.InvariantCulture));

                double manifoldtargetoffset = (double)ReadSettingFromEEPROM("ManifoldTargetOffset");
                // The offset goes straight into the configuration data object rather than through
                // Set, so it reaches storage only through the save at the end.
                this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = manifoldtargetoffset;

                bool heatersON = (bool)ReadSettingFromEEPROM("HeaterON");
                this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn, heatersON.ToString(CultureInfo.InvariantCulture));

                heatersON = (bool)ReadSettingFromEEPROM("ManifoldHeaterON");
                this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn, heatersON.ToString(CultureInfo.InvariantCulture));

                double td = (double)ReadSettingFromEEPROM("TrayTargetTemperatureDrift");
                // The drift is stored as text with one decimal in invariant culture, so 0.123
                // becomes 0.1, and any stored value under 0.0005 reads back as 0.0.
                String temperaturedrihtnow = td.ToString("F1", CultureInfo.InvariantCulture);
                this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDrift, temperaturedrihtnow);

                heatersON = (bool)ReadSettingFromEEPROM("TrayTargetTemperatureDriftON");
                this._configurationService.Set(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDriftOn, heatersON.ToString(CultureInfo.InvariantCulture));

                this._configurationService.SaveInstrumentConfigurationData();
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_24P (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// Writes the same six settings that ReadAllSettingsFromEEPROM reads. Each write goes
        /// through SaveSettingToEEPROM, which publishes and swallows its own failures, so one
        /// failed item does not stop the rest; the outer catch sees only failures from reading the
        /// configuration or the firmware revision.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                    return;

                this.SaveSettingToEEPROM("TrayTargetTemperature", this._configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature));
                // The offset is taken from the configuration data object; the other five values
                // come from typed configuration settings.
                this.SaveSettingToEEPROM("ManifoldTargetOffset", this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset);
                this.SaveSettingToEEPROM("HeaterON", this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn));
                this.SaveSettingToEEPROM("ManifoldHeaterON", this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn));
                this.SaveSettingToEEPROM("TrayTargetTemperatureDrift", this._configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDrift));
                this.SaveSettingToEEPROM("TrayTargetTemperatureDriftON", this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDriftOn));

            }

            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_24P (SaveAllSettingsToEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// Maps a setting name to its typed EEPROM property; names are case-sensitive and must
        /// match the strings used by the read and save routines. For an unknown name, or when the
        /// property throws, the error is published and the initial boxed int 0 is returned rather
        /// than a double or a bool.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            object value = 0;

            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        value = this.TrayTargetTemperature_EEPROM;
                        break;
                    case "ManifoldTargetOffset":
                        value = this.ManifoldTargetOffset_EEPROM;
                        break;
                    case "HeaterON":
                        value = this.HeaterON_EEPROM;
                        break;
                    case "ManifoldHeaterON":
                        value = this.ManifoldHeaterON_EEPROM;
                        break;
                    case "TrayTargetTemperatureDrift":
                        value = this.TrayTargetTemperatureDrift_EEPROM;
                        break;
                    case "TrayTargetTemperatureDriftON":
                        value =  this.TrayTargetTemperatureDriftON_EEPROM;
                        break;
                }
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_24P (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
            }
            return value;
        }
        /// <summary>
        /// Write counterpart of ReadSettingFromEEPROM: Value must be a boxed double or bool
        /// matching the setting. An unknown name is ignored, and a wrong type or a failed write is
        /// published and never thrown to the caller.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        this.TrayTargetTemperature_EEPROM = (double)Value;
                        break;
                    case "ManifoldTargetOffset":
                        this.ManifoldTargetOffset_EEPROM = (double)Value;
                        break;
                    case "HeaterON":
                        this.HeaterON_EEPROM = (bool)Value;
                        break;
                    case "ManifoldHeaterON":
                        this.ManifoldHeaterON_EEPROM = (bool)Value;
                        break;
                    case "TrayTargetTemperatureDrift":
                        this.TrayTargetTemperatureDrift_EEPROM = (double)Value;
                        break;
                    case "TrayTargetTemperatureDriftON":
                        this.TrayTargetTemperatureDriftON_EEPROM = (bool)Value;
                        break;
                }
            }
            catch (Exception ex)
            {
                this.ControllerMonitoring.XFECommunication.PublishError("ControllerTemperatureXFe_24P (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }

        }

        /// <summary>
        /// Backed by index 35 of the controller's float storage; for firmware below 0.34, reads
        /// fall back to the configuration and writes are dropped.
        /// </summary>
        public double TrayTargetTemperature_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {                
                    return this._configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperature);
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Get TrayTargetTemperature_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // The slot is read only after the link check, and the float is widened to double.
                double value = this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(35);
                // Any stored value under 1.0 is reported as 0, so 0.7 reads back as 0 and
                // IsEEPROMEmpty treats it as empty.
                if (value < 1.0) //set initial value if it is as it looks empty.
                    value = 0;

                return value;
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }

                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("SetTrayHeaterSetTemperature; Setting " + value.ToString());
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (Set TrayHeaterSetTemperature)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);

                // Negative values are ignored without error, after the trace and the link check,
                // so writing -1 leaves the stored value unchanged.
                if (value < 0)
                    return;
                // The tray heater is switched off for the write and switched back on only if it
                // was on before.
                bool holdOn = this.TrayHeaterStatus;

                this.TrayHeaterStatus = false;
                this.ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(35, (float)value);

                //Toggle ON if they were
                if (holdOn)
                    this.TrayHeaterStatus = true;
            }
        }

        /// <summary>
        /// Index 50 of the float storage, with the same firmware fallback as the tray value but no
        /// link check.
        /// </summary>
        public double ManifoldTargetOffset_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return this.InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset;
                }

                double value = this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(50);
                // Values under 0.5 read back as 0, so a stored offset of 0.3, or any negative
                // offset, comes back as 0.
                if (value < 0.5) //set initial value if it is as it looks empty.
                    value = 0;

                return value;
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }

                // The double is narrowed to float before it is stored.
                this.ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(50, (float)value);
            }
        }

        /// <summary>
        /// Index 51 with the same firmware fallback and no link check.
        /// </summary>
        public double TrayTargetTemperatureDrift_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return this._configurationService.Get<double>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDrift);
                }

                double value = this.ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(51);
                // Values under 0.0005 read back as 0.
                if (value < 0.0005) //set initial value if it is as it looks empty.
                    value = 0;

                return value;
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }
                this.ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(51, (float)value);
            }
        }
        /// <summary>
        /// Stored through a command exchange with the interface board, not through the float
        /// storage used by the temperature properties.
        /// </summary>
        public bool HeaterON_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.HeaterOn);
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("HeaterON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (HeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Fetch data
                byte[] Command = { 0xa3, 0x95, 0x00, 0x00 }; //HeaterON .. EEPROM Value , DataWord 1
                byte[] Result = new byte[4];

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                    // The last two reply bytes are combined into one value; only an exact 1 reads
                    // as on, and any other result reads as off.
                    if (ElvaVio.Util.BitHelper.MakeLong(Result[3], Result[2]) == 1)
                        return true;
                    else
                        return false;
                }
                catch
                {
                    // Any failure of the exchange is replaced by an application exception after
                    // the error is published; the original exception is not kept.
                    this.ControllerMonitoring.XFECommunication.PublishError("HeaterON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get HeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("HeaterON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetHeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] Command = { 0xa3, 0x94, 0x00, 0x00 }; // HeaterON EEPROM Value 
                byte[] Result = new byte[4];

                // The flag goes in the last command byte as 1 or 0 and the byte before it is
                // cleared; the reply bytes are not examined.
                if (value)
                    Command[3] = (byte)1;
                else
                    Command[3] = (byte)0;

                Command[2] = (byte)0;

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("HeaterON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set HeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
        }
        /// <summary>
        /// Same exchange as HeaterON_EEPROM with its own command codes; it backs the manifold
        /// heater flag that ManifoldHeaterStatus writes on every change.
        /// </summary>
        public bool ManifoldHeaterON_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.ManifoldHeaterOn);
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ManifoldHeaterON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (ManifoldHeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Fetch data
                byte[] Command = { 0xa3, 0xAF, 0x00, 0x00 }; //ManifoldHeaterON .. EEPROM Value , DataWord 1
                byte[] Result = new byte[4];

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                    if (ElvaVio.Util.BitHelper.MakeLong(Result[3], Result[2]) == 1)
                        return true;
                    else
                        return false;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ManifoldHeaterON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get ManifoldHeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ManifoldHeaterON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetManifoldHeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] Command = { 0xA3, 0xAE, 0x00, 0x00 }; // ManifoldHeaterON EEPROM Value 
                byte[] Result = new byte[4];

                if (value)
                    Command[3] = (byte)1;
                else
                    Command[3] = (byte)0;

                Command[2] = (byte)0;

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ManifoldHeaterON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set ManifoldHeaterON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
        }
        
        /// <summary>
        /// Same exchange pattern again for the tray drift enable flag, with the configuration
        /// fallback for firmware below 0.34.
        /// </summary>
        public bool TrayTargetTemperatureDriftON_EEPROM
        {
            get
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return this._configurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.TrayTargetTemperatureDriftOn);
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("TrayTargetTemperatureDriftON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (TrayTargetTemperatureDriftON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                // Fetch data
                byte[] Command = { 0xa3, 0x97, 0x00, 0x00 }; //Tray Drift ON .. EEPROM Value , DataWord 1
                byte[] Result = new byte[4];

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                    if (ElvaVio.Util.BitHelper.MakeLong(Result[3], Result[2]) == 1)
                        return true;
                    else
                        return false;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("TrayTargetTemperatureDriftON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Get TrayTargetTemperatureDriftON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
            set
            {
                if (this.ControllerMonitoring.XFECommunication.FirmwareRevision < 0.34)
                {
                    return;
                }

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("TrayTargetTemperatureDriftON_EEPROM; Lost communication");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (SetTrayTargetTemperatureDriftON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
                }

                byte[] Command = { 0xa3, 0x96, 0x00, 0x00 }; //Tray Drift ON EEPROM Value 
                byte[] Result = new byte[4];
                if (value)
                    Command[3] = (byte)1;
                else
                    Command[3] = (byte)0;

                Command[2] = (byte)0;

                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(MIRONO.Client.Domain.BoardAddress.Interface, Command, Result, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("TrayTargetTemperatureDriftON_EEPROM; Communication Error");
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Communication Error  (Set TrayTargetTemperatureDriftON_EEPROM)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MelrarelXfeCtrlUartDeserializerApplicationException);
                }
            }
        }

        #endregion
    }
}
