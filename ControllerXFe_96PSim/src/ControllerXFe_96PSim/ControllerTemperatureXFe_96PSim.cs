/*
 * Simulates the temperature controller for a 96P instrument by overriding the base simulator's
 * heater properties and its EEPROM methods. Heater values can be read and written by name through
 * GetSpecialProperty and SetSpecialProperty. The manifold set point is derived as the tray set
 * point plus a manifold offset. That offset is kept in the configuration service's instrument
 * data, which every member shares. Private fields stand in for the EEPROM. InitTemperatures first
 * syncs the EEPROM and configuration in one direction or the other, then applies the tray target
 * and the heater on/off setting.
 */
using System;
using MIRONO.Infrastructure;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using Controller.XFe_96Sim;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using System.Globalization;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_96PSim
{
    /// <summary>
    /// This class is used overwrite specific functions in the base control class.
    /// As such need to override the properties as there is no standard interface for tempeartures.
    ///</summary>////

    class ControllerTemperatureXFe_96PSim : ControllerTemperatureXFe_96Sim
    {

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="InstrMon">Instrument Monitoring -> The parent for the TemperatureSimulation base class</param>
        /// <param name="eventAggregator"></param>
        /// <param name="configurationService"></param>
        public ControllerTemperatureXFe_96PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService,
            IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
            // The service is kept in this class's own field because the manifold offset,
            // InstrumentConfigurationData and all EEPROM sync methods read and write through it.
            _configurationService = configurationService;
        }
        /// <summary>
        /// The `as` cast yields null when the service holds another configuration type, and then
        /// every member that reaches TemperatureSettings through here throws
        /// NullReferenceException.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData
        {
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }
        /// <summary>
        /// Names match case-insensitively because they are lower-cased first, so "TrayOverTemp" and
        /// "trayovertemp" hit the same case, while a null name throws. Unknown names return a boxed
        /// int 0, not a double, so a caller that unboxes the result as double gets
        /// InvalidCastException.
        /// </summary>
        public override object GetSpecialProperty(string PropertyName)
        {
            switch (PropertyName.ToLower())
            {
                case "currentenvtemperature":
                    return CurrentEnvTemperature;

                case "trayovertemp":
                    return TrayOverTemp;

                case "envovertemp":
                    return base.EnvOverTemp;

                case "plenumovertemp":
                    return base.PlenumOverTemp;

                case "envheaterstatus":
                    return base.EnvHeaterStatus;

                case "envheateroffset":
                    return ManifoldHeaterOffset;

                case "currentplenumtemperature":
                    return base.CurrentPlenumTemperature;

                case "currentstriptemperature":
                    return base.CurrentStripTemperature;

                case "envheatersettemperature":
                    return EnvHeaterSetTemperature;

                case "currentambienttemperature":
                    return base.CurrentAmbientTemperature;

                case "manifoldheateroffset":
                    return ManifoldHeaterOffset;

                case "manifoldheaterstatus":
                    return ManifoldHeaterStatus;

                case "manifoldheatersettemperature":
                    return ManifoldHeaterSetTemperature;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Values are unboxed with direct casts, so the boxed type must match exactly: 5 (an int)
        /// for manifoldheateroffset throws InvalidCastException where 5.0 works. Names not listed
        /// here, including the read-only ones that GetSpecialProperty knows, are ignored without
        /// error.
        /// </summary>
        public override void SetSpecialProperty(string PropertyName, object Value)
        {
            switch (PropertyName.ToLower())
            {
                case "envheaterstatus":
                    EnvHeaterStatus = (bool)Value;
                    break;

                case "envheateroffset":
                    ManifoldHeaterOffset = (double)Value;
                    break;


                // The override this assigns to discards the value, so this case changes nothing.
                case "envheatersettemperature":                    
                    EnvHeaterSetTemperature = (double)Value;
                    break;

                // Going through the setter also recomputes the manifold set point and saves the
                // configuration.
                case "manifoldheateroffset":
                    ManifoldHeaterOffset = (double)Value;
                    break;

                case "manifoldheaterstatus":
                    ManifoldHeaterStatus = (bool)Value;
                    break;

                case "manifoldheatersettemperature":
                    ManifoldHeaterSetTemperature = (double)Value;
                    break;
            }
        }

        //############################################################################
        #region ManifoldSpecific
        //############################################################################
        public double ManifoldHeaterOffset
        {
            // The setter stores the offset and derives the stored manifold target as offset plus
            // the current tray set point, so offset 1.5 with tray 37 gives 38.5. It then mirrors
            // that target into ManifoldHeaterSetTemperature and saves, so one write updates the
            // configuration, the in-memory set point and the persisted data together.
            set
            {
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = (double)value;
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetTemperature = InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + TrayHeaterSetTemperature;
                ManifoldHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.manifoldTargetTemperature;
                _configurationService.SaveInstrumentConfigurationData();
            }
            get
            {
                return InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset;
            }
        }

        /// <summary>
        /// This is a plain in-memory set point, recomputed from the offset by the
        /// ManifoldHeaterOffset and TrayHeaterSetTemperature setters.
        /// </summary>
        public double ManifoldHeaterSetTemperature
        {
            get { return _manifoldSetTemperature; }
            set { _manifoldSetTemperature = value; }
        }

  


        public override double TrayHeaterSetTemperature
        {
            get
            {
                return base.TrayHeaterSetTemperature;
            }
            set
            {
                // The manifold set point follows every tray change, using the offset already in
                // the configuration: offset 2 and a new tray value of 37 give 39. Only the
                // in-memory value changes here; the configuration's manifoldTargetTemperature is
                // rewritten only by ManifoldHeaterOffset.
                ManifoldHeaterSetTemperature = InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset + value;
                base.TrayHeaterSetTemperature = value;
            }
        }

        /// <summary>
        /// This property reads as 0 and discards writes, so InitTemperatures logs 0 for it.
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
        /// The method first syncs with the emulated EEPROM. If the EEPROM holds a tray target of 1
        /// or more, its values are pulled into the configuration; otherwise the configuration is
        /// pushed into it. The tray target is then applied, which also sets the manifold set point.
        /// The tray and env heaters are switched together from HeaterOn. The method returns false
        /// on every path.
        /// </summary>
        public override bool InitTemperatures()
        {

            if (!IsEEPROMEmpty())
            {
                ReadAllSettingsFromEEPROM();
            }
            else
            {
                // The audit trail records that the configuration seeded the EEPROM rather than the
                // reverse.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM."),
                    Queue = false
                });
                SaveAllSettingsToEEPROM();          
            }

            // The tray target is read after the sync, so when the EEPROM was populated, the value
            // just copied from it is the one applied.
            double trayTargetTemp = _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature);
            TrayHeaterSetTemperature = trayTargetTemp; 

            TraceHelper.WriteInfo("InitTemperatures; {0} {1} {2}",
                _configurationService.Get<bool>(ConfigurationSetting.HeaterOn).ToString(),
                EnvHeaterSetTemperature.ToString(),
                TrayHeaterSetTemperature.ToString());            
            
            // Both heaters follow this one flag; the ManifoldHeater value copied from the EEPROM
            // is not applied here.
            if (_configurationService.Get<bool>(ConfigurationSetting.HeaterOn))
            {
                TrayHeaterStatus = true;
                EnvHeaterStatus = true;
            }
            else
            {
                TrayHeaterStatus = false;
                EnvHeaterStatus = false;
            }
            return false;
        }

        /// <summary>
        /// This emulated EEPROM flag starts true, so a fresh instance reports the manifold heater
        /// as on until something is saved.
        /// </summary>
        private bool _manifoldHeaterON_EEPROM = true;

        /// <summary>
        /// This property aliases the base class's strip heater status. The setter writes only on a
        /// change, so repeating the same value does not reach the base setter.
        /// </summary>
        public bool ManifoldHeaterStatus
        {
            get
            {
                return StripHeaterStatus;
            }
            set
            {
                if (StripHeaterStatus != value)
                {
                    StripHeaterStatus = value;
                }
            }
        }


        #endregion

        #region EEPROM 

        /// <summary>
        /// These fields act as the emulated EEPROM and live only as long as this instance. The
        /// doubles start at 0, which IsEEPROMEmpty treats as empty.
        /// </summary>
        private double _trayTargetTemperatureDrift_EEPROM;
        private double _manifoldTargetOffset_EEPROM;
        private double _trayTargetTemperature_EEPROM;
        private double _manifoldSetTemperature;
        /// <summary>
        /// Both flags start true, so HeaterON and TrayTargetTemperatureDriftON read as on before
        /// any save.
        /// </summary>
        private bool _heaterON_EEPROM = true;
        private bool _trayTargetTemperatureDriftON_EEPROM = true;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// A stored tray target below 1 counts as empty: the initial 0 gives true, and 37 gives
        /// false. If the read or the cast throws, the error is published and the method reports not
        /// empty.
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                if ((double)ReadSettingFromEEPROM("TrayTargetTemperature") < 1)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_96P (IsEEPROMEmpty) Exception {0} ", ex.Message);
            }
            return false;
        }


        /// <summary>
        /// The six emulated EEPROM values are copied into the configuration in a fixed order.
        /// Numbers and booleans are converted with the invariant culture, so the decimal separator
        /// is always a point. The first read or cast that throws stops the remaining copies and
        /// skips the final save, leaving earlier values set but unsaved.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                double trayTargetTemperatureEEPROM = (double)ReadSettingFromEEPROM("TrayTargetTemperature");
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperature, trayTargetTemperatureEEPROM.ToString(CultureInfo.InvariantCulture), "");

                double manifoldTargetOffsetEEPROM = (double)ReadSettingFromEEPROM("ManifoldTargetOffset");
                // The offset is written straight into the configuration data rather than through
                // ManifoldHeaterOffset, so no manifold target is recomputed here; InitTemperatures
                // derives the set point afterwards.
                InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset = manifoldTargetOffsetEEPROM;

                bool heaterONEEPROM = (bool)ReadSettingFromEEPROM("HeaterON");
                _configurationService.Set(ConfigurationSetting.HeaterOn, heaterONEEPROM.ToString(CultureInfo.InvariantCulture), "");

                bool manifoldHeaterONEEPROM = (bool)ReadSettingFromEEPROM("ManifoldHeaterON");
                _configurationService.Set(ConfigurationSetting.ManifoldHeater, manifoldHeaterONEEPROM.ToString(CultureInfo.InvariantCulture), "");

                double trayTargetTemperatureDriftEEPROM = (double)ReadSettingFromEEPROM("TrayTargetTemperatureDrift");
                // The drift is formatted to one decimal place, so 1.234 is stored as "1.2".
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperatureDrift, trayTargetTemperatureDriftEEPROM.ToString("F1", CultureInfo.InvariantCulture), "");

                bool trayTargetTemperatureDriftONEEPROM = (bool)ReadSettingFromEEPROM("TrayTargetTemperatureDriftON");
                _configurationService.Set(ConfigurationSetting.TrayTargetTemperatureDriftOn, trayTargetTemperatureDriftONEEPROM.ToString(CultureInfo.InvariantCulture), "");

                _configurationService.SaveInstrumentConfigurationData();

            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_96P (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// The method writes the same six keys that ReadAllSettingsFromEEPROM reads back, with the
        /// drift returning rounded to one decimal place. A Get that throws stops the later keys,
        /// and the error is published.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                SaveSettingToEEPROM("TrayTargetTemperature", _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
                SaveSettingToEEPROM("ManifoldTargetOffset", InstrumentConfigurationData.TemperatureSettings.manifoldTargetOffset);
                SaveSettingToEEPROM("HeaterON", _configurationService.Get<bool>(ConfigurationSetting.HeaterOn));
                SaveSettingToEEPROM("ManifoldHeaterON", _configurationService.Get<bool>(ConfigurationSetting.ManifoldHeater));
                SaveSettingToEEPROM("TrayTargetTemperatureDrift", _configurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift));
                SaveSettingToEEPROM("TrayTargetTemperatureDriftON", _configurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn)); 
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_96P (SaveAllSettingsToEEPROM) Exception {0} ", ex.Message);
            }
        }



        /// <summary>
        /// Keys match case-sensitively, unlike GetSpecialProperty. Unknown keys return a boxed int
        /// 0, which the callers' (double) and (bool) unboxing casts reject with
        /// InvalidCastException.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        return TrayTargetTemperature_EEPROM;

                    case "ManifoldTargetOffset":
                        return ManifoldTargetOffset_EEPROM;

                    case "HeaterON":
                        return HeaterON_EEPROM;

                    case "ManifoldHeaterON":
                        return ManifoldHeaterON_EEPROM;

                    case "TrayTargetTemperatureDrift":
                        return TrayTargetTemperatureDrift_EEPROM;

                    case "TrayTargetTemperatureDriftON":
                        return TrayTargetTemperatureDriftON_EEPROM;

                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_96P (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Value is unboxed with direct casts: a wrong type throws, the error is published and
        /// nothing is stored. Unknown keys are ignored.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                switch (Name)
                {
                    case "TrayTargetTemperature":
                        TrayTargetTemperature_EEPROM = (double)Value;
                        break;

                    case "ManifoldTargetOffset":
                        ManifoldTargetOffset_EEPROM = (double)Value;
                        break;

                    case "HeaterON":
                        HeaterON_EEPROM = (bool)Value;
                        break;

                    case "ManifoldHeaterON":
                        ManifoldHeaterON_EEPROM = (bool)Value;
                        break;

                    case "TrayTargetTemperatureDrift":
                        TrayTargetTemperatureDrift_EEPROM = (double)Value;
                        break;

                    case "TrayTargetTemperatureDriftON":
                        TrayTargetTemperatureDriftON_EEPROM = (bool)Value;
                        break;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerInjectionXFe_96P (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// These are plain accessors over the emulated EEPROM fields, and the string keys of
        /// ReadSettingFromEEPROM and SaveSettingToEEPROM map onto them one for one.
        /// </summary>
        public double TrayTargetTemperature_EEPROM
        {
            get { return _trayTargetTemperature_EEPROM; }
            set { _trayTargetTemperature_EEPROM = value; }
        }

        public double ManifoldTargetOffset_EEPROM
        {
            get { return _manifoldTargetOffset_EEPROM; }
            set { _manifoldTargetOffset_EEPROM = value; }
        }

        public double TrayTargetTemperatureDrift_EEPROM
        {
            get { return _trayTargetTemperatureDrift_EEPROM; }
            set { _trayTargetTemperatureDrift_EEPROM = value; }
        }

        public bool HeaterON_EEPROM
        {
            get { return _heaterON_EEPROM; }
            set { _heaterON_EEPROM = value; }
        }

        public bool ManifoldHeaterON_EEPROM
        {
            get { return _manifoldHeaterON_EEPROM; }
            set { _manifoldHeaterON_EEPROM = value; }
        }

        public bool TrayTargetTemperatureDriftON_EEPROM
        {
            get { return _trayTargetTemperatureDriftON_EEPROM; }
            set { _trayTargetTemperatureDriftON_EEPROM = value; }
        }

        #endregion EEPROM

    } // End of class: ControllerTemperatureXFe_96PSim
} // End of namespace: ControllerXFe_96PSim
