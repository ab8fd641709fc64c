/*
 * Drives a simulated eight-LED instrument. It exports itself through MEF as an
 * IInstrumentController and builds simulated sub-controllers in InitInterfaces. On top of
 * XFeControllerBase it handles connecting, cartridge and plate moves, measurement and calibration
 * ticks, firmware loading, and door and temperature monitoring. Settings that a board would hold
 * in EEPROM live in a virtual EEPROM kept by the monitoring controller, and each access first
 * checks the VirtualEEPROMAvailable special property. The Load methods either copy stored values
 * into configuration or, when a block looks empty or an update is forced, push configuration into
 * the store; the shared _autosave flag batches many writes into one save of the store file.
 * Connect must run first, because it creates the sub-controllers, the Calibration object and the
 * calibration engines that the later methods use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ControllerBase;
using CommonServiceLocator;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using XFECore;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

namespace Controller.XFe_8Sim
{
    /// <summary>
    /// NonShared creation gives each MEF import its own controller instance, so per-instance state
    /// such as _autosave, _lastDoorStatus and _waitHandle is not shared between importers.
    /// </summary>
    [Export(typeof(IInstrumentController))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ControllerXFe_8Sim : XFeControllerBase, IInstrumentController
    {
        /// <summary>
        /// Door state seen at the last idle check in MonitorDoor. A prompt is raised only when the
        /// current reading differs from it. It starts false through InitDefaults, so a door that is
        /// already open at the first idle check counts as a change.
        /// </summary>
        private bool _lastDoorStatus;
        /// <summary>
        /// Set true by InitDefaults. Measure and Measure2 set it false after the first tick of a
        /// non-calibration run.
        /// </summary>
        public bool _LastMeasureIsValid;
        /// <summary>
        /// Remembers whether the manifold was last seen out of range. CheckManifoldTemperature uses
        /// it so that it logs only the move out of range and the move back, not every reading.
        /// </summary>
        bool _lastManifoldTemperatureError = false;
        /// <summary>
        /// Manual-reset event that this class never sets. Reset followed by WaitOne(ms) on it
        /// therefore serves as a plain timed pause in Connect and LoadPlate.
        /// </summary>
        EventWaitHandle _waitHandle;
        /// <summary>
        /// Color that StatusLEDOn hands back as the previous one.
        /// </summary>
        LEDColor _currentLED;
        /// <summary>
        /// While true, each single EEPROM write saves the whole virtual EEPROM to the drive. Batch
        /// methods clear it for a run of writes and restore it only if it was set when they
        /// started, so nested batches save once, at the outermost level.
        /// </summary>
        bool _autosave = true;

        #region Constructors

        /// <summary>
        /// Only the defaults, the name, the raw-data buffer and the pause event are set here.
        /// Sub-controllers, Calibration and both calibration engines come from Connect, so any
        /// method that needs them must wait until a connect has succeeded.
        /// </summary>
        public ControllerXFe_8Sim()
        {
            this.InitDefaults();
            Name = "ControllerXFe_8Sim";
            // The raw-data buffer is built with the count 8, matching the eight LEDs per analyte
            // that Measure and Measure2 loop over. Both methods append ticks here and read earlier
            // ticks back from it during calibration.
            CurrentData = new CXFERawData((int)8);
            // Both engines stay null until Connect builds them, after the calibration settings are
            // loaded, because they take the loaded limits as constructor values.
            AutoZeroCalibrationEngine = null;
            AutoLEDCalibrationEngine = null;
            // Starts unsignalled and manual-reset, so each WaitOne after Reset runs to its full
            // timeout.
            this._waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Runs the three block loaders in a fixed order: equilibration, then measurement, then
        /// calibration. forceEEPROMUpdate is passed to each of them, and when true it makes each
        /// one push configuration into the store instead of reading from it. The instrument
        /// configuration is saved at most once, and only if a loader reports a change.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate)
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return;
            }

            // Gathers the change flag from every loader so that a single configuration save covers
            // all three blocks.
            bool doSave = false;
            if (this.LoadEquilibrationSettings(forceEEPROMUpdate) == true)
            {
                doSave = true;
            }
            if (this.LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate) == true)
            {
                doSave = true;
            }
            if (this.LoadCalibrationSettings(forceEEPROMUpdate) == true)
            {
                doSave = true;
            }

            if (doSave == true)
            {
                _configurationService.SaveInstrumentConfigurationData();
            }

        }

        /// <summary>
        /// Writes the equilibration, measurement and calibration blocks into the virtual EEPROM
        /// from configuration and base-class settings, then saves the store file once. With no
        /// virtual EEPROM it does nothing at all.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return;
            }
            // Autosave is off during the batch so the whole EEPROM is written once, at the end,
            // not once per setting.
            _autosave = false;
            // Each of these three Save methods finds autosave already off, so its resetAutoSave
            // stays false: none of them restores autosave or saves the file, and the single save
            // below covers all their writes.
            this.SaveEquilibrationSettingsToEEPROM();
            this.SaveMeasurementSettingsToEEPROM();
            this.SaveCalibrationSettings();
            // Autosave is restored before the final save, so single writes made after this batch
            // again save at once.
            this._autosave = true;
            ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();

        }

        /// <summary>
        /// Maps a setting name to one field of the virtual EEPROM data and returns that field boxed
        /// in its own type. Callers must unbox with that exact type: Int32 for DarkTarget and the
        /// counts and times, double for the tolerance, validity and pressure, Int64 for the three
        /// autozero values, bool for FirstUse and EquilibrateON. Names are matched
        /// case-sensitively.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            // With no virtual EEPROM, FirstUse and EquilibrateON read as false and every other
            // name as 0, so callers casting to bool or int get a usable default.
            if (((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
                && ((Name != "FirstUse") && (Name != "EquilibrateON")))
            {
                return 0;
            }
            // Only FirstUse and EquilibrateON reach this point with no virtual EEPROM, and both
            // callers unbox them as bool.
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return false;
            }
            // Every case casts ControllerMonitoring to ControllerMonitoringXFe_8Sim, the type
            // InitInterfaces creates. A different monitoring type would make the cast throw, so
            // these reads only work once InitInterfaces has run.
            switch (Name)
            {
                case "DarkTarget":
                    // DarkTarget is held as an int even though the base class treats the dark
                    // target as Int64. LoadCalibrationSettings therefore unboxes it as Int32
                    // before widening it.
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.DarkTarget;
                case "MaximumLEDExcitation":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.MaximumLED;
                case "CalibrationTolerance":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.CalibrationTolerance;
                case "FinalValidityPercentage":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.FinalValidityPrct;
                case "NumCalibrationPoint":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.NumCalibrationPoint;
                case "AutozeroDefault":
                    // The three autozero values are the only Int64 fields in this block; the other
                    // calibration integers are int.
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroDefault;
                case "AutozeroMin":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroMin;
                case "AutozeroMax":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroMax;
                case "PreCalibrationCycleCountTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibCycleCount;
                case "PreCalibrationMixTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibMixTime;
                case "PreCalibrationWaitTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibWaittime;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibWaitAfterTempAdjust;
                case "WaitAfterLoadingDuration":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.WaitAfterLoadDuration;
                case "AtmosphericPressure":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MeasurementData.AtmosphericPressure;
                case "EquilibrateON":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateON;
                case "EquilibrateCycleCount":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateCycleCount;
                case "EquilibrateMixTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateMixTime;
                case "EquilibrateWaitTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateWaitTime;
                case "InitialEquilibrateCycleCount":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateCycleCount;
                case "InitialEquilibrateMixTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateMixTime;
                case "InitialEquilibrateWaitTime":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateWaitTime;
                case "FirstUse":
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MeasurementData.FirstUse;
                default:
                    // Unknown names read as a boxed int 0; casting that to double or Int64 throws,
                    // so callers must use the stored type of the setting.
                    return 0;
            }
        }

        /// <summary>
        /// Value must be boxed as the exact stored type (int, double, Int64 or bool); for example a
        /// boxed int passed for an Int64 setting throws on the unbox.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            // With no virtual EEPROM the value is dropped, nothing is cast, and nothing is saved.
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return;
            }
            // An unknown name falls to the default case and changes nothing. It still reaches the
            // autosave below, so with autosave on the file is rewritten unchanged.
            switch (Name)
            {
                case "DarkTarget":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.DarkTarget = (int)Value;
                    break;
                case "MaximumLEDExcitation":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.MaximumLED = (int)Value;
                    break;
                case "CalibrationTolerance":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.CalibrationTolerance = (double)Value;
                    break;
                case "FinalValidityPercentage":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.FinalValidityPrct = (double)Value;
                    break;
                case "NumCalibrationPoint":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.NumCalibrationPoint = (int)Value;
                    break;
                case "AutozeroDefault":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroDefault = (Int64)Value;
                    break;
                case "AutozeroMin":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroMin = (Int64)Value;
                    break;
                case "AutozeroMax":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.AutoZeroMax = (Int64)Value;
                    break;
                case "PreCalibrationCycleCountTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibCycleCount = (int)Value;
                    // This setting saves an extra time here when autosave is on, so with autosave
                    // on it is written to disk twice.
                    if (_autosave == true)
                    {
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
                    }
                    break;
                case "PreCalibrationMixTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibMixTime = (int)Value;
                    break;
                case "PreCalibrationWaitTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibWaittime = (int)Value;
                    break;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.PreCalibWaitAfterTempAdjust = (int)Value;
                    break;
                case "WaitAfterLoadingDuration":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.CalibData.WaitAfterLoadDuration = (int)Value;
                    break;
                case "AtmosphericPressure":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MeasurementData.AtmosphericPressure = (double)Value;
                    break;
                case "EquilibrateON":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateON = (bool)Value;
                    break;
                case "EquilibrateCycleCount":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateCycleCount = (int)Value;
                    break;
                case "EquilibrateMixTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateMixTime = (int)Value;
                    break;
                case "EquilibrateWaitTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.EquilibrateWaitTime = (int)Value;
                    break;
                case "InitialEquilibrateCycleCount":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateCycleCount = (int)Value;
                    break;
                case "InitialEquilibrateMixTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateMixTime = (int)Value;
                    break;
                case "InitialEquilibrateWaitTime":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.EquilibrationData.InitialEquilibrateWaitTime = (int)Value;
                    break;
                case "FirstUse":
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MeasurementData.FirstUse = (bool)Value;
                    break;
                default:
                    break;
            }

            // Each single write saves the whole virtual EEPROM unless a batch has turned autosave
            // off.
            if (_autosave == true)
            {
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
        }

        /// <summary>
        /// Reads and writes the serial number held in the virtual EEPROM. With no virtual EEPROM it
        /// reads as an empty string and writes are ignored. Connect takes an empty value here to
        /// mean that no serial is stored.
        /// </summary>
        public override string InstrumentSerialNumberEEPROM
        {
            get
            {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
                {
                    return "";
                }
                else
                {
                    return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.InstrumentSerialNumber;
                }               
            }

            set
            {
                if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
                {
                    return;
                }
                else
                {
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.InstrumentSerialNumber = value;
                    // A serial write saves the store file at once unless a batch has turned
                    // autosave off.
                    if (_autosave == true)
                    {
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
                    }
                }
            }

        }

        /// <summary>
        /// Syncs the seven equilibration settings between the virtual EEPROM and configuration. If
        /// the stored initial cycle count is zero or less, or forceEEPROMUpdate is true,
        /// configuration is pushed into the store. Otherwise each stored value is copied into its
        /// configuration setting as an invariant-culture string.
        /// </summary>
        public bool LoadEquilibrationSettings(bool forceEEPROMUpdate)
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return false;
            }
            // A cycle count of zero or less is taken as an empty EEPROM, and the config values are
            // pushed into it instead of read out.
            if (((int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount") <= 0) | forceEEPROMUpdate)
            {
                // The same audit text is logged whether the block was empty or the update was
                // forced.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Equilibration settings in virtual EEPROM. Sending Equilibration settings from the Config file to the EEPROM."),
                    Queue = false
                });
                this.SaveEquilibrationSettingsToEEPROM();
            }
            else
            {
                Int32 initialEquilibrateCycleCount = (Int32)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
                // Invariant culture keeps the stored text independent of the machine's locale: a
                // count of 3 becomes "3", and a bool becomes "True" or "False".
                ConfigurationService.Set(ConfigurationSetting.Thermal_InitialEquilibrateCycleCount, initialEquilibrateCycleCount.ToString(CultureInfo.InvariantCulture), "");
                Int32 initialEquilibrateMixTime = (Int32)ReadSettingFromEEPROM("InitialEquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.Thermal_InitialEquilibrateMixTime, initialEquilibrateMixTime.ToString(CultureInfo.InvariantCulture), "");
                Int32 initialEquilibrateWaitTime = (Int32)ReadSettingFromEEPROM("InitialEquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.Thermal_InitialEquilibrateWaitTime, initialEquilibrateWaitTime.ToString(CultureInfo.InvariantCulture), "");
                Int32 equilibrateCycleCount = (Int32)ReadSettingFromEEPROM("EquilibrateCycleCount");
                ConfigurationService.Set(ConfigurationSetting.Tray_EquilibrateCycleCount, equilibrateCycleCount.ToString(CultureInfo.InvariantCulture), "");
                Int32 equilibrateMixTime = (Int32)ReadSettingFromEEPROM("EquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.Tray_EquilibrateMixTime, equilibrateMixTime.ToString(CultureInfo.InvariantCulture), "");
                Int32 equilibrateWaitTime = (Int32)ReadSettingFromEEPROM("EquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.Tray_EquilibrateWaitTime, equilibrateWaitTime.ToString(CultureInfo.InvariantCulture), "");
                // EquilibrateON is unboxed as Boolean, which matches the bool field returned by
                // ReadSettingFromEEPROM.
                Boolean equilibrateON = (Boolean)ReadSettingFromEEPROM("EquilibrateON");
                ConfigurationService.Set(ConfigurationSetting.Tray_EquilibrateON, equilibrateON.ToString(CultureInfo.InvariantCulture), "");
            }
            // Always false, so equilibration loading never asks the caller to save the
            // configuration.
            return false;
        }

        /// <summary>
        /// Copies the seven equilibration settings from configuration into the virtual EEPROM,
        /// saving the file at most once. Called on its own with autosave on: seven writes skip
        /// their saves and one save follows. Called from SaveAllSettingsToEEPROM: autosave is
        /// already off, so nothing is saved here.
        /// </summary>
        public void SaveEquilibrationSettingsToEEPROM()
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return;
            }
            // Remembers whether a caller already turned autosave off, so a nested batch does not
            // turn it back on or save early.
            bool resetAutoSave = true;
            if (this._autosave == false)
            {
                resetAutoSave = false;
            }
            this._autosave = false;
            // Get<int> boxes an int, which is the type SaveSettingToEEPROM unboxes for each of
            // these names.
            SaveSettingToEEPROM("InitialEquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.Thermal_InitialEquilibrateCycleCount));
            SaveSettingToEEPROM("InitialEquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.Thermal_InitialEquilibrateMixTime));
            SaveSettingToEEPROM("InitialEquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.Thermal_InitialEquilibrateWaitTime));
            SaveSettingToEEPROM("EquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.Tray_EquilibrateCycleCount));
            SaveSettingToEEPROM("EquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.Tray_EquilibrateMixTime));
            SaveSettingToEEPROM("EquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.Tray_EquilibrateWaitTime));
            SaveSettingToEEPROM("EquilibrateON", ConfigurationService.Get<bool>(ConfigurationSetting.Tray_EquilibrateON));
            // Only the outermost batch restores autosave and writes the file.
            if (resetAutoSave)
            {
                this._autosave = true;
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
        }

        /// <summary>
        /// Syncs the atmospheric pressure and the first-use flag. The stored pressure goes into
        /// DefaultAtmPressure on this controller, while first-use goes into configuration. On the
        /// push path the pressure written comes from DefaultAtmPressure.
        /// </summary>
        public bool LoadMeasurementSettingsFromEEProm(bool forceEEPROMUpdate)
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return false;
            }
            // A pressure of zero or less marks the measurement block as empty.
            if ((((double)ReadSettingFromEEPROM("AtmosphericPressure") <= 0) | forceEEPROMUpdate))
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Measurement settings in virtual EEPROM. Sending Measurement settings from the Config file to the EEPROM."),
                    Queue = false
                });
                this.SaveMeasurementSettingsToEEPROM();
            }
            else
            {
                // The stored pressure, known to be positive at this point, becomes the
                // controller's default atmospheric pressure.
                this.DefaultAtmPressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");
                bool firstUse = (bool)ReadSettingFromEEPROM("FirstUse");
                // The first-use flag is stored in configuration as "True" or "False".
                ConfigurationService.Set(ConfigurationSetting.Measurement_FirstUseOnOtherDevice, firstUse.ToString(CultureInfo.InvariantCulture), "");
            }
            return false;
        }

        /// <summary>
        /// Writes DefaultAtmPressure and the configured first-use flag into the virtual EEPROM.
        /// When called on its own with autosave on, the two writes are batched into one save.
        /// </summary>
        public void SaveMeasurementSettingsToEEPROM()
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return;
            }
            bool resetAutoSave = true;
            if (this._autosave == false)
            {
                resetAutoSave = false;
            }
            this._autosave = false;
            // DefaultAtmPressure is boxed as double, the type that the AtmosphericPressure case
            // unboxes.
            SaveSettingToEEPROM("AtmosphericPressure", DefaultAtmPressure);
            SaveSettingToEEPROM("FirstUse", ConfigurationService.Get <bool> (ConfigurationSetting.Measurement_FirstUseOnOtherDevice));
            if (resetAutoSave)
            {
                this._autosave = true;
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
        }

        /// <summary>
        /// This controller has no power block to load, so it returns false and never asks for a
        /// save.
        /// </summary>
        public virtual bool LoadPowerSettings(bool forceEEPROMUpdate)
        {
            return false;
        }

        /// <summary>
        /// Does nothing here; saveToEEPROM is not read.
        /// </summary>
        public virtual void SavePowerSettings(bool saveToEEPROM = true)
        {

        }

        /// <summary>
        /// Syncs calibration targets, limits and pre-calibration timings between the virtual EEPROM
        /// and the base class. saveIfNeeded is not read. On the read path each stored value is
        /// written into the base-class properties, and then only the base save runs, so the store
        /// is not written back from what was just read.
        /// </summary>
        public override bool LoadCalibrationSettings(bool forceEEPROMUpdate, bool saveIfNeeded = false)
        {
            if ((bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") == false)
            {
                return false;
            }
            // A maximum LED of zero or less marks the calibration block as empty; the base class
            // then loads from config before the values are written back.
            if (((int)ReadSettingFromEEPROM("MaximumLEDExcitation") <= 0) || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Calibration settings in virtual EEPROM. Sending Calibration settings from the Config file to the EEPROM."),
                    Queue = false
                });
                // Base settings must be loaded before SaveCalibrationSettings, which reads them to
                // fill the EEPROM.
                base.LoadCalibrationSettings(false, false);
                this.SaveCalibrationSettings();
            }
            else
            {
                // DarkTarget is stored as int. It is unboxed as Int32 first and only then widened,
                // because unboxing straight to Int64 would throw.
                base.SetDarkOffsetTarget((Int64)((Int32)ReadSettingFromEEPROM("DarkTarget")));
                base.CalibrationMaximumLED = (Int32)ReadSettingFromEEPROM("MaximumLEDExcitation");
                base.CalibrationValidityPercentage = (double)ReadSettingFromEEPROM("CalibrationTolerance");
                base.CalibrationConfig.FinalValidityPercentage = (double)ReadSettingFromEEPROM("FinalValidityPercentage");
                base.CalibrationConfig.NumCalibrationPoints = (int)ReadSettingFromEEPROM("NumCalibrationPoint");
                // The three autozero values are stored as Int64, so these unboxes match. They are
                // narrowed only when passed to SetDefaultOffsetTarget.
                Int64 autozeroDefault = (Int64)ReadSettingFromEEPROM("AutozeroDefault");
                Int64 autozeroMin = (Int64)ReadSettingFromEEPROM("AutozeroMin");
                Int64 autozeroMax = (Int64)ReadSettingFromEEPROM("AutozeroMax");
                // The autozero values are stored as Int64 but narrowed to int here; values outside
                // the int range would wrap.
                base.SetDefaultOffsetTarget((int)autozeroDefault, (int)autozeroMin, (int)autozeroMax);
                // The five pre-calibration timings go straight into PreCalibrationStepsSettings,
                // which SaveCalibrationSettings reads back when it fills the store.
                base.PreCalibrationStepsSettings.NumMixWaitCycles = (int)ReadSettingFromEEPROM("PreCalibrationCycleCountTime");
                base.PreCalibrationStepsSettings.MixTime = (int)ReadSettingFromEEPROM("PreCalibrationMixTime");
                base.PreCalibrationStepsSettings.WaitTime = (int)ReadSettingFromEEPROM("PreCalibrationWaitTime");
                base.PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = (int)ReadSettingFromEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime");
                base.PreCalibrationStepsSettings.WaitAfterLoading = (int)ReadSettingFromEEPROM("WaitAfterLoadingDuration");
                // false keeps the values just read from being written straight back into the
                // virtual EEPROM; only the base save runs.
                this.SaveCalibrationSettings(false);

            }

            // Always false, so the doSave flags that depend on it are never set from here.
            return false;
        }

        /// <summary>
        /// Saves the base calibration settings. When saveToEEPROM is true and a virtual EEPROM
        /// exists, it then copies thirteen base-class values into the store in one batch. With
        /// autosave on at entry, the store file is saved once after all thirteen writes.
        /// </summary>
        public override void SaveCalibrationSettings(bool saveToEEPROM = true)
        {
            // The base save always runs; only the EEPROM part depends on availability and
            // saveToEEPROM.
            base.SaveCalibrationSettings();
            // Availability is read here through the VirtualEEPROMAvailable property of the
            // simulated monitoring controller rather than through GetSpecialProperty, so
            // ControllerMonitoring must be that type.
            if (((ControllerMonitoringXFe_8Sim)this.ControllerMonitoring).VirtualEEPROMAvailable == false)
            {
                return;
            }
            if (saveToEEPROM)
            {
                bool resetAutoSave = true;
                if (this._autosave == false)
                {
                    resetAutoSave = false;
                }
                this._autosave = false;                
                // The O2 dark target stands for the whole DarkTarget setting; other analytes are
                // not stored separately.
                Int32 darkTarget = (Int32)GetDarkOffsetTarget("O2");
                SaveSettingToEEPROM("DarkTarget", darkTarget);
                // The (int) casts make the boxed type match the int cases. Arguments without a
                // cast are boxed with their declared type, which must then be double or Int64 to
                // match the setting.
                SaveSettingToEEPROM("MaximumLEDExcitation", (int)this.CalibrationMaximumLED);
                SaveSettingToEEPROM("CalibrationTolerance", this.CalibrationValidityPercentage);
                SaveSettingToEEPROM("FinalValidityPercentage", this.CalibrationConfig.FinalValidityPercentage);
                SaveSettingToEEPROM("NumCalibrationPoint", (int)this.CalibrationConfig.NumCalibrationPoints);
                // The autozero values must be Int64 when boxed here, or SaveSettingToEEPROM throws
                // on the unbox.
                SaveSettingToEEPROM("AutozeroDefault", this.CalibrationConfig.AutozeroDefault);
                SaveSettingToEEPROM("AutozeroMin", this.CalibrationConfig.AutozeroMin);
                SaveSettingToEEPROM("AutozeroMax", this.CalibrationConfig.AutozeroMax);
                // PreCalibrationCycleCountTime makes an extra save only while autosave is on;
                // inside this batch autosave is off, so it does not.
                SaveSettingToEEPROM("PreCalibrationCycleCountTime", this.PreCalibrationStepsSettings.NumMixWaitCycles);
                SaveSettingToEEPROM("PreCalibrationMixTime", this.PreCalibrationStepsSettings.MixTime);
                SaveSettingToEEPROM("PreCalibrationWaitTime", this.PreCalibrationStepsSettings.WaitTime);
                SaveSettingToEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime", this.PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment);
                SaveSettingToEEPROM("WaitAfterLoadingDuration", this.PreCalibrationStepsSettings.WaitAfterLoading);
                if (resetAutoSave)
                {
                    this._autosave = true;
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
                }
            }
        }

        #endregion

        #region members

        /// <summary>
        /// Brings the simulated instrument up in this order: base connect, sub-controllers, virtual
        /// and board EEPROM sync, serial-number handling, gain offsets, motor and injection
        /// defaults, homing, temperatures, unloading of any leftover cartridge, axis status reports
        /// and a final serial check. base.Connect always receives true for its serial flag;
        /// CheckSerialNumber only controls the two checks made here. It returns false on failure
        /// and may end the process during serial handling.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // A failed base connect reports Disconnected and returns before any sub-controller is
            // created.
            if (!base.Connect(Instrument, true))
            {
                this.doConnectionStatus(ConnectionDescriptor.Disconnected, false);
                return false;
            }

            List<string> Analytes;
            List<int> readTimes;

            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);

            // Sub-controllers must exist before anything below touches ControllerMonitoring,
            // ControllerEO or the motor. Each connect builds a new set.
            InitInterfaces();
            // Busy stays set through the EEPROM sync, homing and set-up, and MonitorDoor ignores
            // the door while it is set. It is cleared just before the leftover-cartridge check.
            ControllerMonitoring.Busy = true;

            // Analytes2 holds the analytes the EO controller reports; the Calibration object below
            // is built from this list.
            List<string> Analytes2 = new List<string>();
            Analytes2.AddRange(ControllerEO.GetAvailableAnalytes());

            // A successful load from the drive is saved back at once, so every block is written
            // through the current settings.
            if (((ControllerMonitoringXFe_8Sim)ControllerMonitoring).LoadVirtualEEPROMFromXDrive())
            {
                this.SaveAllSettingsToEEPROM();
            }

            // Calibration must exist before LoadCalibrationSettings and the engines below, which
            // use it.
            Calibration = new CXFECalibration(Analytes2, 8, 1);

            bool doSave = false;
            // Read once and used for the calibration, motor, temperature, injection, measurement
            // and equilibration blocks alike. When true, every block is pushed from configuration
            // instead of read.
            bool forceEEPROM = ConfigurationService.Get<bool>(ConfigurationSetting.Other_ForceConfigurationSettingsInEEPROM);
            if (LoadCalibrationSettings(forceEEPROM, false))
            {
                doSave = true;
            }

            // The engines take Calibration and the limits just loaded into CalibrationConfig, so
            // they must be built after LoadCalibrationSettings. The autozero limits and the dark
            // target are narrowed to int here.
            AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, (int)CalibrationConfig.AutozeroMin,
                (int)CalibrationConfig.AutozeroMax, (int)CalibrationConfig.AutozeroDefault, (int)this.CalibrationConfig.DarkTarget, EventAggregator);
            AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, true, 8, this.CalibrationConfig, EventAggregator);

            // All LEDs are switched off before barcode, board and motor set-up begins.
            this.ControllerEO.AllLEDOff("", false);

            ControllerBarcode.Init();
            // A ControllerBarcodeBaseWin10 reader that failed to connect is disposed and replaced
            // by the simulated reader, which is then initialised. Any other reader type is kept
            // even if it did not connect.
            if (!ControllerBarcode.Connected && (ControllerBarcode is ControllerBarcodeBaseWin10))
            {
                ControllerBarcode.Dispose();
                ControllerBarcode = new ControllerBarcodeXFe_8Sim(ConfigurationService, EventAggregator);
                ControllerBarcode.Init();
            }

            // forceEEPROM makes each board take its settings from the config file even when its
            // EEPROM holds data.
            if ((!ControllerMotor.IsEEPROMEmpty()) && !forceEEPROM)
            {
                TraceHelper.WriteInfo("Connect; --> Reading Motor settings from the EEPROM.");
                ControllerMotor.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM."),
                    Queue = false
                });
                ControllerMotor.SaveAllSettingsToEEPROM();
            }

            // Temperature and injection boards follow the same rule as the motor: they read their
            // own EEPROM unless it is empty or the update is forced, and otherwise push
            // configuration into it.
            if ((!ControllerTemperature.IsEEPROMEmpty()) && !forceEEPROM)
            {
                TraceHelper.WriteInfo("Connect; --> Reading Temperature settings from the EEPROM.");
                ControllerTemperature.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM."),
                    Queue = false
                });
                ControllerTemperature.SaveAllSettingsToEEPROM();
            }

            if ((!ControllerInjection.IsEEPROMEmpty()) && !forceEEPROM)
            {
                TraceHelper.WriteInfo("Connect; Reading Injection settings from the EEPROM.");
                ControllerInjection.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM."),
                    Queue = false
                });
                ControllerInjection.SaveAllSettingsToEEPROM();
            }

            // Set serial number if not empty
            String serialNumber = ConfigurationService.Get<String>(ConfigurationSetting.Device_EEPROMSerial);
            // A serial in the config overrides the EEPROM once, then is cleared and saved so it is
            // not applied on the next connect.
            if (serialNumber != "")
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("Resetting the original Serial number to the EEPROM."),
                    Queue = false
                });
                // Goes through the serial-number setter, so with autosave on the store file is
                // saved at once.
                this.InstrumentSerialNumberEEPROM = serialNumber;
                // Reset Serial Number
                serialNumber = "";
                ConfigurationService.Set(ConfigurationSetting.Device_EEPROMSerial, serialNumber.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.SaveInstrumentConfigurationData();
            }

            // Update serial number from EEPROM
            if (((this.InstrumentSerialNumberEEPROM == "") || (this.InstrumentSerialNumberEEPROM == "00000000")) && (this.InstrumentSerialNumber != ""))
            {
                // Reached when the store holds no serial (empty or eight zeros) and the instance
                // already has one: the instance serial is written to the store. For example, the
                // six-character serial "123456" becomes "00123456" before being written.
                bool switchSerialNumber = false;
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Instrument Serial in EEPROM. Sending Instrument Serial from the Config file to the EEPROM."),
                    Queue = false
                });
                // A six-character serial with no leading zeros in its first two places is the old
                // format and gets "00" in front, making eight characters.
                if ((this.InstrumentSerialNumber.Length == 6) && (this.InstrumentSerialNumber[0] != '0') && (this.InstrumentSerialNumber[1] != '0'))
                {
                    this.InstrumentSerialNumber = "00" + this.InstrumentSerialNumber;
                    switchSerialNumber = true;

                }
                // The serial is written to the store before any process exit, so the converted
                // form is already stored for the next start.
                InstrumentSerialNumberEEPROM = this.InstrumentSerialNumber;
                if (switchSerialNumber)
                {
                    // After upgrading the serial format the process kills itself, so this connect
                    // never returns; the user must restart.
                    Process me = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)[0];
                    DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                    me.Kill();
                }
            }
            else
            {
                // Reached in every other case, including when the instance serial is empty; then
                // whatever the store holds, even nothing, becomes the instance serial. A
                // six-character stored serial with no zero in its first two places is first padded
                // with "00" and written back.
                bool switchSerialNumberFromConfig = false;
                string snFromEEPROM = InstrumentSerialNumberEEPROM;
                if ((snFromEEPROM.Length == 6) && (snFromEEPROM[0] != '0') && (snFromEEPROM[1] != '0'))
                {
                    snFromEEPROM = "00" + snFromEEPROM;
                    InstrumentSerialNumberEEPROM = snFromEEPROM;
                    switchSerialNumberFromConfig = true;
                }
                // After this the instance serial always equals the stored one.
                this.InstrumentSerialNumber = InstrumentSerialNumberEEPROM;
                if (switchSerialNumberFromConfig)
                {
                    Process me = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)[0];
                    DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                    me.Kill();
                }
            }

            // When the EEPROM holds no serial, only the process named "XFp" stops here; other
            // process names go on connecting.
            if ((InstrumentSerialNumberEEPROM.Length == 0) && (bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
            {
                string appType = Process.GetCurrentProcess().ProcessName;
                if (appType == "XFp")
                {
                    DialogService.ShowError("Serial number error", "The Serial number has not bee set on the instrument. Please contact Agilent Cell Analysis Technical Support.");
                    Process me = Process.GetProcessesByName(appType)[0];
                    me.Kill();
                }
            }

            // Measurement and equilibration blocks are synced after the serial handling, with the
            // same force flag as the other blocks.
            this.LoadMeasurementSettingsFromEEProm(forceEEPROM);
            this.LoadEquilibrationSettings(forceEEPROM);


            // The serial is checked before and again after homing and status set-up; either
            // failure leaves the instrument disconnected.
            if (CheckSerialNumber && (false == this.IsSerialNumberValid(null, false)))
            {
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.Disconnected, false);
                return false;
            }
            // Connected is first reported here with the barcode reader's real state, before homing
            // and status set-up.
            doConnectionStatus(ConnectionDescriptor.Connected, ControllerBarcode.Connected);

            // wait is never set, so the WaitOne below always runs its full 500 ms.
            wait.Reset();
            // Short settle pause before the gain offsets are written.
            wait.WaitOne(500);

            // Every channel of every analyte is visited, mapping each to its board and channel on
            // that board before the offset is written.
            foreach (string Analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress boardNumber = ControllerEO.MapBoard(Analyte);
                for (int i = 0; i < ControllerEO.NumChannelsPerAnalyte; i++)
                {
                    int channel = ControllerEO.MapChannelOnBoard(Analyte, i);
                    Int64 OffsGain = (int)ControllerEO.GetHighGainOffset(boardNumber, channel);
                    // The read value is overwritten, so every channel always gets a high-gain
                    // offset of 22700, and the calibration offsets match it.
                    OffsGain = 22700;
                    ControllerEO.SetHighGainOffset(boardNumber, channel, OffsGain);
                    Calibration.GetCalibrationData(Analyte).Offsets[i] = (int)OffsGain;
                }
            }

            // CheckCurrentAutozero is given only O2, with a single read time of 0.
            Analytes = new List<string>();
            Analytes.Add("O2");
            readTimes = new List<int>();
            readTimes.Add(0);
            // The motor controller gets the same instrument type that supplies the default
            // positions and currents passed below.
            ControllerMotor.InstrumentType = this.InstrumentType;
            this.CheckCurrentAutozero(false, Analytes, readTimes);
            // Each Init call's true result is treated as a change that needs saving. Any true sets
            // doSave, and the configuration is then saved once after the temperatures are set.
            if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent, InstrumentType.ZOperationCurrent))
            {
                doSave = true;
            }
            if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome, InstrumentType.XLoad, InstrumentType.XMeasure, InstrumentType.XBarcode, InstrumentType.XMaximum))
            {
                doSave = true;
            }
            if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome, InstrumentType.ZLoad, InstrumentType.ZMeasure, InstrumentType.ZBarcode, InstrumentType.ZStrip, InstrumentType.ZInject, InstrumentType.ZWait, InstrumentType.ZBottomMix, InstrumentType.ZMain, InstrumentType.ZMaximum))
            {
                doSave = true;
            }

            if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset, InstrumentType.XLoadOffset, InstrumentType.XMeasureOffset, InstrumentType.XBarcodeOffset))
            {
                doSave = true;
            }
            if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset, InstrumentType.ZLoadOffset, InstrumentType.ZMeasureOffset, InstrumentType.ZBarcodeOffset, InstrumentType.ZStripOffset, InstrumentType.ZInjectOffset, InstrumentType.ZWaitOffset, InstrumentType.ZBottomMixOffset))
            {
                doSave = true;
            }

            if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell, InstrumentType.AgitatorSpeed, InstrumentType.AgitatorStrokeLength))
            {
                doSave = true;
            }

            if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure, InstrumentType.InjectionOpenTimeInMilliseconds, InstrumentType.InjectionTimeoutInMilliseconds))
            {
                doSave = true;
            }
            // With the door open X homes without homing Z first; the flag is restored so later X
            // moves home Z before moving.
            if (ControllerMonitoring.DoorStatus)
            {
                // With this flag off, the X homing below runs without the Z homing that X moves
                // otherwise do first.
                ControllerMotor.HomZBeforeMovingX = false;
                ControllerMotor.HomeAxis(MotorAxis.X);
                ControllerMotor.HomZBeforeMovingX = true;
            }
            // Z is homed before X here. X is homed again even when it was just homed because the
            // door was open.
            ControllerMotor.HomeAxis(MotorAxis.Z);
            ControllerMotor.HomeAxis(MotorAxis.X);

            // InitTemperatures can also set doSave, so the configuration save comes after it.
            if (ControllerTemperature.InitTemperatures())
            {
                doSave = true;
            }

            // One configuration save covers every default changed during this connect.
            if (doSave)
            {
                _configurationService.SaveInstrumentConfigurationData();
            }

            // Built only once per controller, so a second Connect keeps the monitoring info from
            // the first. MonitorTemperatureRange reads it and needs it to be set.
            if (this._TemperatureMonitoringInfo == null)
            {
                // The tray settings the temperature widget saves: MonitorTemperatureRange pushes this target to the heater in every run.
                _TemperatureMonitoringInfo = new TemperatureMonitoringInfo(ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn), ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn), ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift), ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
            }

            // In simulation this mirrors CartridgeWasLoaded.
            this.CartridgeDetected = DetectCartridge("O2", 0, 0, false);
            ControllerMonitoring.Busy = false;
            // A cartridge left loaded at connect is unloaded before the instrument is reported
            // ready.
            if (CartridgeDetected)
            {
                // RunningProtocol stays true during the unload, so MonitorDoor ignores the door
                // and moving axes report the cartridge variant of the in-motion status. It is
                // cleared on both the failure path and the normal end.
                this.RunningProtocol = true;
                this._waitHandle.Reset();
                // Plain three-second pause, since _waitHandle is never set.
                this._waitHandle.WaitOne(3000);
                MoveInfo Info;
                do
                {
                    // Each pass asks the tray to move to Load and then prompts the user. Whether
                    // the loop repeats depends only on where X ended and what status it reports.
                    Info = new MoveInfo(MotorAxis.X, MotorPosition.Load, false, false, true);
                    this.ExecuteMoveTray(Info);
                    // Turn busy on again, because ExecuteMoveTray turns it off

                    ControllerMonitoring.Busy = true;
                    WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.UnloadCartridge);

                    // The loop repeats only while X is not at Load and its status is Arrived or
                    // Motor_Fault; any other status ends the loop.
                    if (ControllerMotor.XMotorPosition == MotorPosition.Load)
                    {
                        break;
                    }
                    else
                    {
                        var motorAxisStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
                        if ((motorAxisStatus != MotorStatus.Motor_Fault) && (motorAxisStatus != MotorStatus.Arrived))
                        {
                            break;
                        }
                    }
                }

                while (true);
                // Called with its defaults: StripCartridge ejects the tray to Load and calls
                // EndAction itself.
                XFEStripCartridgeResultType theResult = this.StripCartridge();
                // A failed unload disconnects, so connect fails rather than leave a cartridge in
                // an unknown state.
                if (theResult != XFEStripCartridgeResultType.Complete)
                {
                    ControllerCommunication.PublishError("ControllerXFe_96.Connect; Unload Cartridge FAILED");
                    ControllerMonitoring.Busy = false;
                    Thread.Sleep(500);
                    Disconnect();
                    doConnectionStatus(ConnectionDescriptor.Disconnected, false);
                    this.RunningProtocol = false;
                    return false;
                }

                // The user is asked to remove the plate and cartridge only after a successful
                // unload. X is homed afterwards.
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.RemoveUsedPlateAndCartridge);
                ControllerMotor.HomeAxis(MotorAxis.X);
            }

            // Tray status is built from X: a moving axis reports in-motion (the cartridge variant
            // while a protocol runs), while a still axis reports its position, a fault or another
            // status.
            bool ispollingMode = ControllerMotor.IsMotorMoving(MotorAxis.X);
            MotorPosition BoardPosition = (MotorPosition)(-1);
            MotorStatus motorStatus = MotorStatus.Other_Error;
            bool needCheckAgain = false;
            bool error = false;
            // Stays Unknown when X has arrived at a position with no case below, such as Home.
            DeviceStatusChangeEventType statusInt = DeviceStatusChangeEventType.XMotor_Unknown;
            // Check the status of the X axis, when no motor is moving it can't be in error
            motorStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
            // Position status is only read while the axis is still; a moving axis is reported as
            // in motion.
            if (ispollingMode == false)
            {
                // Only an arrived axis is mapped from its position. Barcode, Load and Measure have
                // their own statuses.
                if (motorStatus == MotorStatus.Arrived)
                {
                    BoardPosition = ControllerMotor.XMotorPosition;
                    switch (BoardPosition)
                    {
                        case MotorPosition.Barcode:
                            statusInt = DeviceStatusChangeEventType.XMotor_InBarcode;
                            break;
                        case MotorPosition.Load:
                            statusInt = DeviceStatusChangeEventType.XMotor_InLoad;
                            break;
                        case MotorPosition.Measure:
                            statusInt = DeviceStatusChangeEventType.XMotor_InMeasure;
                            break;
                        default:
                            break;
                    }
                }
                else if (motorStatus == MotorStatus.Motor_Fault)
                {
                    statusInt = DeviceStatusChangeEventType.XMotor_Fault;
                }
                else
                {
                    // Set for every still status other than Arrived or Motor_Fault, and passed to
                    // the tray monitor with the status.
                    needCheckAgain = true;
                    switch (motorStatus)
                    {
                        case MotorStatus.Panic:
                            statusInt = DeviceStatusChangeEventType.XMotor_Panic;
                            break;
                        case MotorStatus.Stalled:
                            statusInt = DeviceStatusChangeEventType.XMotor_Stalled;
                            break;
                        case MotorStatus.Homing:
                            statusInt = DeviceStatusChangeEventType.XMotor_Homing;
                            break;
                        case MotorStatus.Falure:
                            statusInt = DeviceStatusChangeEventType.XMotor_Failure;
                            break;
                        default:
                            break;
                    }
                }

                // An open door is reported as an error for the tray only when X is not moving.
                error = ControllerMonitoring.DoorStatus;
            }
            else
            {
                // A moving X carries no door error: error keeps its initial false on this path.
                if (RunningProtocol)
                {
                    statusInt = DeviceStatusChangeEventType.XMotor_InMotion_Cartridge;
                }
                else
                {
                    statusInt = DeviceStatusChangeEventType.XMotor_InMotion;
                }
            }



            // The error description comes from motorStatus on every path, including while the axis
            // is moving.
            XFETrayMonitor.SetStatus(statusInt, needCheckAgain, error, XFEMotorErrorDescription.MotorErrorDescription(motorStatus));

            // Z follows the same mapping as X, but the door is not checked. The probe monitor
            // receives the cartridge state instead of an error flag.
            ispollingMode = ControllerMotor.IsMotorMoving(MotorAxis.Z);
            BoardPosition = (MotorPosition)(-1);
            motorStatus = MotorStatus.Other_Error;
            needCheckAgain = false;
            statusInt = DeviceStatusChangeEventType.ZMotor_Unknown;
            motorStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
            if (ispollingMode == false)
            {
                if (motorStatus == MotorStatus.Arrived)
                {
                    BoardPosition = ControllerMotor.ZMotorPosition;
                    switch (BoardPosition)
                    {
                        case MotorPosition.Inject:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InInject;
                            break;
                        case MotorPosition.Load:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InLoad;
                            break;
                        case MotorPosition.Measure:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InMeasure;
                            break;
                        // Strip is reported as the Measure status; there is no separate Strip
                        // status.
                        case MotorPosition.Strip:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InMeasure;
                            break;
                        case MotorPosition.Wait:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InWait;
                            break;
                        case MotorPosition.BottomMix:
                            statusInt = DeviceStatusChangeEventType.ZMotor_InBottomMix;
                            break;
                        default:
                            break;
                    }
                }
                else if (motorStatus == MotorStatus.Motor_Fault)
                {
                    statusInt = DeviceStatusChangeEventType.ZMotor_Fault;
                }
                else
                {
                    needCheckAgain = true;
                    switch (motorStatus)
                    {
                        case MotorStatus.Panic:
                            statusInt = DeviceStatusChangeEventType.ZMotor_Panic;
                            break;
                        case MotorStatus.Stalled:
                            statusInt = DeviceStatusChangeEventType.ZMotor_Stalled;
                            break;
                        case MotorStatus.Homing:
                            statusInt = DeviceStatusChangeEventType.ZMotor_Homing;
                            break;
                        case MotorStatus.Falure:
                            statusInt = DeviceStatusChangeEventType.ZMotor_Failure;
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (RunningProtocol)
                {
                    statusInt = DeviceStatusChangeEventType.ZMotor_InMotion_Cartridge;
                }
                else
                {
                    statusInt = DeviceStatusChangeEventType.ZMotor_InMotion;
                }
            }

            // The probe status is sent with CartridgeDetected, which is false after a successful
            // unload and after a connect with no cartridge.
            XFEProbesMonitor.SetStatus(statusInt, needCheckAgain, this.CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(motorStatus));

            // The LCD shows Ready and switches to the temperature display once both axes have been
            // reported.
            ControllerLCD.LCDWrite(0, "Ready", true);
            ControllerLCD.LCDTemperatureDisplayStatus = true;
            this.RunningProtocol = false;
            // Reports Connected with the barcode flag true here; Connected is also sent earlier, at
            // the first serial check.
            doConnectionStatus(ConnectionDescriptor.Connected, true);

            // The serial is checked again after all set-up. With CheckSerialNumber false both
            // checks are skipped and Connect returns true here.
            if (CheckSerialNumber && (false == this.IsSerialNumberValid(null, false)))
            {
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.Disconnected, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the door and last-measure flags. Only the constructor calls it.
        /// </summary>
        void InitDefaults()
        {
            _lastDoorStatus = false;
            _LastMeasureIsValid = true;
        }

        /// <summary>
        /// Creates every simulated sub-controller. The monitoring controller is built first because
        /// most of the others take it as an argument. Calling this again replaces all of them,
        /// dropping any state the old ones held.
        /// </summary>
        public override void InitInterfaces()
        {
            ControllerMonitoring = new ControllerMonitoringXFe_8Sim(ControllerCommunication, EventAggregator);
            ControllerLCD = new ControllerLCDXFe_8Sim();
            ControllerInjection = new ControllerInjectionXFe_8Sim(ControllerMonitoring, ConfigurationService);
            // The reader depends on the system: a 32-bit system gets the simulated reader, a
            // 64-bit one gets ControllerBarcodeXFeWin10_8. Connect may swap the latter for the
            // simulated reader if it does not connect.
            if (!System.Environment.Is64BitOperatingSystem)
            {
                ControllerBarcode = new ControllerBarcodeXFe_8Sim(ConfigurationService, EventAggregator);
            }
            else
            {
                ControllerBarcode = new ControllerBarcodeXFeWin10_8(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");
            }

            ControllerMotor = new ControllerMotorXFe_8Sim(ControllerMonitoring, ConfigurationService);
            ControllerTemperature = new ControllerTemperatureXFe_8Sim(ControllerMonitoring, ConfigurationService, EventAggregator);
            ControllerLoader = new ControllerLoaderXFe_8Sim(ControllerMonitoring, EventAggregator);
            ControllerEO = new ControllerEOXFe_8Sim(ControllerMonitoring, ConfigurationService);
            // Communication recording follows the Other_RecordCommsToFile setting each time the
            // interfaces are built.
            ControllerCommunication.RecordToFile = this._configurationService.Get<bool>(ConfigurationSetting.Other_RecordCommsToFile);
        }

        public override bool DetectCartridge(string Analyte = "O2", int Row = 0, int Column = 0, bool CheckAutozero = false, Int32 LEDPower = 5000, Double Threshold = (Double)120)
        {
            // In simulation, detection just mirrors CartridgeWasLoaded; the analyte, position, LED
            // power and threshold arguments are not used.
            if (this.CartridgeDetected != this.CartridgeWasLoaded)
            {
                // The probe monitor is told only when the detected state changes, not on every
                // call.
                this.CartridgeDetected = this.CartridgeWasLoaded;
                this.XFEProbesMonitor.SetCartridgeStatus(this.CartridgeDetected);
            }

            if (this.CartridgeWasLoaded)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Simulates loading a cartridge as a fixed series of axis positions, with a
        /// MonitorInstrument check after each step. The outcome is stored in
        /// LastLoadCartridgeResult rather than returned. After StartAction, every failure path
        /// calls EndAction(false, code) with its own code, and success ends with EndAction(true).
        /// </summary>
        public override void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true, bool HomeAtEnd = true, bool ReadCalibrationTargets = true, string BarcodeImage = "", bool FailOnBarcode = true)
        {
            TraceHelper.WriteInfo("LoadCartridge; Load Cartridge was called {0} {1} {2} {3}", new object[] { EjectSupportPlate, ReadBarcode, HomeAtEnd, ReadCalibrationTargets });
            AskForBarcode = false;

            EventWaitHandle wait = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            // Without a connection the result is Controller_Error and no action is started.
            if (!ControllerCommunication.Connected)
            {
                LastLoadCartridgeResult = XFELoadCartridgeResultType.Controller_Error;
                return;
            }
            try
            {
                // LastMoveResult starts as Complete and changes only when the tray check below
                // fails.
                LastMoveResult = XFEMoveResultType.Complete;
                ActionEngine ActionEngine = new ActionEngine("LoadCartridge", ControllerMonitoring, ControllerLCD);
                // An already loaded cartridge returns AlreadyLoaded before StartAction, so no
                // EndAction is needed on that path.
                if (this.DetectCartridge())
                {
                    // Marked loaded so that later detections keep reporting the cartridge.
                    this.CartridgeWasLoaded = true;
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.AlreadyLoaded;
                    return;
                }
                // From here on, every return path calls EndAction, including the catch block.
                StartAction("LoadCartridge");
                ActionEngine.StartActionProgressMode("Load Cartridge", -1);
                // Check tray status
                XFEMoveResultType theCheckTrayResult = CheckTrayContent(false);
                if (theCheckTrayResult != XFEMoveResultType.Complete)
                {
                    LastMoveResult = theCheckTrayResult;
                    EndAction(false, 27);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Move_Failure;
                    return;
                }

                // A Barcode_Failure is fatal only when FailOnBarcode is set; otherwise it goes on,
                // like Complete, to read the plate barcode. Barcode_NoMatch always fails, and any
                // other result fails with the same code as a barcode failure.
                if (ReadBarcode)
                {
                    // Cartridge first
                    XFELoadCartridgeResultType barcodeResult = ReadCartridgeBarcode(ReadCalibrationTargets, RunningProtocolList);
                    if (barcodeResult == XFELoadCartridgeResultType.Barcode_Failure && FailOnBarcode)
                    {
                        EndAction(false, 98);
                        LastLoadCartridgeResult = barcodeResult;
                        return;
                    }
                    else if (barcodeResult == XFELoadCartridgeResultType.Barcode_NoMatch)
                    {
                        EndAction(false, 276);
                        LastLoadCartridgeResult = barcodeResult;
                        return;
                    }
                    else
                        if (barcodeResult == XFELoadCartridgeResultType.Complete || barcodeResult == XFELoadCartridgeResultType.Barcode_Failure)
                        {
                            // The plate barcode is read after the cartridge barcode. Its result is
                            // not checked here.
                            ReadPlateBarcode(true, false);
                        }
                        else
                        {
                            EndAction(false, 98);
                            LastLoadCartridgeResult = barcodeResult;
                            return;
                        }
                }
                // Position setters move the simulated axis at once; MonitorInstrument after each
                // move catches the door or a cancel between steps.
                ControllerMotor.XMotorPosition = MotorPosition.Home;
                // MonitorInstrument returns true when the door, a cancel or a lost connection
                // should stop the action; each such stop here is reported as Door_Error.
                if (MonitorInstrument())
                {
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Door_Error;
                    return;
                }
                ControllerMotor.XMotorPosition = MotorPosition.Measure;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 45);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Door_Error;
                    return;
                }

                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).GripperStatus = false;
                // GripperStatus is false while Z moves to Strip, and set true once the cartridge
                // is marked loaded.
                ControllerMotor.ZMotorPosition = MotorPosition.Strip;
                // The cartridge is marked loaded before detection, so DetectCartridge below
                // reports it as present.
                this.CartridgeWasLoaded = true;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 47);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Door_Error;
                    return;
                }

                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).GripperStatus = true;
                // One-second pause, since the local wait is never set.
                wait.Reset();
                wait.WaitOne(1000);
                // HomeAxis returns true on error.
                if (ControllerMotor.HomeAxis(MotorAxis.Z))
                {
                    // A Z homing error counts as a move failure, not a door error.
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; Home Z Error.");
                    EndAction(false, 49);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Move_Failure;
                    return;
                }

                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Door_Error;
                    return;
                }
                // Cartridge second
                this.CartridgeDetected = DetectCartridge();
                // CartridgeWasLoaded was set true above, so detection reports a cartridge before
                // the probes return to Measure.
                ControllerMotor.ZMotorPosition = MotorPosition.Measure;
                // A missing cartridge fails the load only when UseCartridgeDetection is on.
                if (this.UseCartridgeDetection && !this.CartridgeDetected)
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; No Cartridge Detected.");
                    EndAction(false, 50);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Cartridge_Not_Detected;
                    return;
                }

                // Once loaded the cartridge is on the probes, not left on the tray.
                this.CartridgeOnTray = false;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 51);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Door_Error;
                    return;
                }
                // Move X only if specificied
                if (EjectSupportPlate)
                {
                    // Without EjectSupportPlate the tray stays at Measure.
                    ControllerMotor.XMotorPosition = MotorPosition.Load;
                }

                // A stop found at this last check, after the cartridge is on, is reported as
                // Plate_Error.
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 52);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Plate_Error;
                    return;
                }

            }
            catch (Exception ex)
            {
                // Every exception ends the action as failed. A user abort maps to Move_Failure and
                // anything else to Controller_Error.
                ControllerCommunication.PublishError("ControllerXFe_8Sim.LoadCartridge; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                EndAction(false, 53);
                if ((ex is XFEApplicationException) && (ex as XFEApplicationException).XFEApplicationExceptionType == XFEApplicationExceptionType.UserAbort)
                {
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Move_Failure;
                }
                else
                {
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.Controller_Error;
                }
                return;
            }
            EndAction(true);
            LastLoadCartridgeResult = XFELoadCartridgeResultType.Complete;
            return;
        }

        /// <summary>
        /// Moves the tray through Barcode, Home and Measure to take in a plate. It can first read
        /// barcodes, and it can run a silicone-insert check for plate types that need one. When a
        /// cartridge is present, the probes are then lowered to finalZPosition. It returns a result
        /// code and sets CellPlateLoaded only on reaching Measure.
        /// </summary>
        public override XFELoadPlateResultType LoadPlate(bool ReadBarcode = true, string BarcodeImage = "", MotorPosition finalZPosition = MotorPosition.Measure)
        {
            TraceHelper.WriteInfo("LoadPlate; LoadPlate was called");
            ActionCanBeRetried = false;
            AskForBarcode = false;
            CellPlateLoaded = false;
            // Without a connection it returns before StartAction, so no EndAction is needed.
            if (!ControllerCommunication.Connected)
            {
                return XFELoadPlateResultType.Controller_Error;
            }
            try
            {
                string locBarcode;
                StartAction("LoadPlate");
                ActionEngine ActionEngine = new ActionEngine("LoadPlate", ControllerMonitoring, ControllerLCD);
                ActionEngine.StartActionProgressMode("Load Plate", -1);
                // The user-entered barcode is captured before any read. The insert check uses it
                // whenever the reader returns nothing.
                locBarcode = BarcodeFromUser;



                if (ReadBarcode)
                {
                    // A failed plate read is returned directly, with no EndAction call on this
                    // path.
                    XFELoadPlateResultType theResult = ReadPlateBarcode(ReadBarcode, true);
                    if (theResult != XFELoadPlateResultType.Complete)
                    {
                        return theResult;
                    }

                    // In simulation mode the cartridge barcode is treated as empty, so the
                    // already-loaded check never fires.
                    string barcodeCartridge = this.ControllerBarcode.ReadCartridgeBarcode(true, true);
                    // SimulationMode here belongs to the barcode reader, not to this controller.
                    if (this.ControllerBarcode.SimulationMode)
                    {
                        barcodeCartridge = "";
                    }
                    if (barcodeCartridge.Length > 0)
                    {
                        if (this.CartridgeDetected)
                        {
                            this.CartridgeOnTray = true;
                            ControllerCommunication.PublishError("ControllerBase.LoadPlate;Cartridge already loaded.");
                            EndAction(false, 83);
                            return XFELoadPlateResultType.Cartridge_Already_Loaded;
                        }
                    }
                }

                // For plates that PlateService says carry a silicone insert, the user must confirm
                // removal. After that the tray shuttles between Barcode and Load until the plate
                // barcode matches the one read before the prompt.
                if (PlateService.RemoveSiliconeInsert(this.ControllerBarcode.GetPlateType(null)))
                {
                    // The barcode read before the prompt is the one later reads must match.
                    string currentBarCode = this.ControllerBarcode.CurrentPlateBarcode;
                        WaitForUserAction("This type of cell plate has a silicon insert that must be removed with a special tool prior to loading the cell plate on the tray."+
                         "If the silicone insert has not been removed, Cancel the Assay to eject the plate and remove the silicone insert. "+
                         "If the insert has been removed, touch OK.",true, ClientAttentionRequest.PleaseCheckPlateTypeIsCorrect);

                        // The user chose to cancel at the silicone-insert prompt; this is returned
                        // as Door_Error.
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                            EndAction(false, 280);
                            return XFELoadPlateResultType.Door_Error;
                        }
                    bool barcodeMatched = false;
                    // Each pass reads at Barcode, falling back to the user barcode on an empty
                    // read. A match ends the loop. Otherwise the tray goes back to Load, the user
                    // is prompted, and the loop repeats until MonitorInstrument reports a stop.
                    do
                    {
                        ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                        string barcode2 = ControllerBarcode.ReadPlateBarcode(true);
                        if (barcode2.Length == 0)
                        {
                            barcode2 = locBarcode;
                        }
                        if (currentBarCode == barcode2)
                        {
                            barcodeMatched = true;
                            break;
                        }
                        ControllerMotor.XMotorPosition = MotorPosition.Load;
                        this.doWaitForUserAction("", true, ClientAttentionRequest.PleaseCheckSiliconeInserts, null);
                    }
                    while (!MonitorInstrument());

                    // Leaving the loop with no match means MonitorInstrument stopped it, and that
                    // is reported as Door_Error.
                    if (!barcodeMatched)
                    {
                        EndAction(false, 990);
                        return XFELoadPlateResultType.Door_Error;
                    }
                }

                // Every plate passes the barcode station, then Home, then Measure, with a stop
                // check after each move.
                ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, 53);
                    return XFELoadPlateResultType.Door_Error;
                }
                ControllerMotor.XMotorPosition = MotorPosition.Home;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, 53);
                    return XFELoadPlateResultType.Door_Error;
                }
                ControllerMotor.XMotorPosition = MotorPosition.Measure;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, 57);
                    return XFELoadPlateResultType.Move_Failure;
                }
                // A cell plate and a calibrant plate are treated as exclusive: loading a cell
                // plate clears the calibrant flag.
                this.CellPlateLoaded = true;
                this.CalibrantPlateLoaded = false;
                // The probes are only lowered onto the plate when a cartridge is loaded.
                if (this.CartridgeDetected)
                {
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).GripperStatus = true;
                    // Plates that need their ring pushed first go to Inject for a second before
                    // the final Z position.
                    if (PlateService.NeedToPushRing(this.ControllerBarcode.GetPlateType(null)))
                    {
                        ControllerMotor.ZMotorPosition = MotorPosition.Inject;
                        this._waitHandle.Reset();
                        this._waitHandle.WaitOne(1000);
                    }
                    // The probes go to finalZPosition, which is Measure by default, after the
                    // optional one-second stop at Inject.
                    ControllerMotor.ZMotorPosition = finalZPosition;
                    if (this.MonitorInstrument())
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        EndAction(false, 57);
                        return XFELoadPlateResultType.Move_Failure;
                    }
                }

            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase.LoadPlate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 58);
                // A user abort returns User_Aborted, unlike LoadCartridge, which maps it to
                // Move_Failure.
                if ((ex is XFEApplicationException) && (ex as XFEApplicationException).XFEApplicationExceptionType == XFEApplicationExceptionType.UserAbort)
                {
                    return XFELoadPlateResultType.User_Aborted;
                }
                else
                {
                    return XFELoadPlateResultType.Controller_Error;
                }

            }
            EndAction(true);
            return XFELoadPlateResultType.Complete;
        }

        /// <summary>
        /// Simulates removing the cartridge: tray to Measure, probes to Home, gripper released,
        /// probes to Strip, Z homed, tray to Barcode, then the cartridge flags are cleared and the
        /// tray is optionally ejected to Load. It returns a result code; LastStripCartridgeResult
        /// is written only on the exception path.
        /// </summary>
        public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            TraceHelper.WriteInfo("StripCartridge; Strip Cartridge was called");
            // Without a connection it returns No_Connection.
            if (!ControllerCommunication.Connected)
            {
                EndAction(false, 1);
                return XFEStripCartridgeResultType.No_Connection;
            }
            try
            {
                // EndAction is already called on the no-connection path, before StartAction runs.
                EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                StartAction("StripCartridge");
                ActionEngine ActionEngine = new ActionEngine("StripCartridge", ControllerMonitoring, ControllerLCD);
                ActionEngine.StartActionProgressMode("Unload Cartridge", -1);
                // The tray goes to Measure first, so the probes are over the cartridge before Z
                // moves.
                ControllerMotor.XMotorPosition = MotorPosition.Measure;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 60);
                    return XFEStripCartridgeResultType.Door_Error;
                }
                ControllerMotor.ZMotorPosition = MotorPosition.Home;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    return XFEStripCartridgeResultType.Door_Error;
                }
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).GripperStatus = false;
                wait.Reset();
                wait.WaitOne(1000);
                // GripperStatus is false and one second has passed before Z goes to Strip.
                ControllerMotor.ZMotorPosition = MotorPosition.Strip;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    return XFEStripCartridgeResultType.Door_Error;
                }
                // HomeAxis returns true on error, and that becomes Move_Failure.
                if (ControllerMotor.HomeAxis(MotorAxis.Z))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; Home error.");
                    EndAction(false, 3);
                    return XFEStripCartridgeResultType.Move_Failure;
                }
                // The tray goes to Barcode before the cartridge flags are cleared.
                ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                if (this.MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 3);
                    return XFEStripCartridgeResultType.Door_Error;
                }
                // Cleared before detection, so in simulation the check below only fails if the
                // flag is set again.
                this.CartridgeWasLoaded = false;
                this.CartridgeDetected = DetectCartridge();
                // A cartridge still seen after stripping is reported as Last_Calibrant_Invalid.
                if (this.CartridgeDetected)
                {
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; a cartridge is still detected.");
                    EndAction(false, 99);
                    return XFEStripCartridgeResultType.Last_Calibrant_Invalid;
                }
                // The cartridge offset is reset only after the cartridge is confirmed gone.
                ControllerMotor.CurrentCartridgeOffset = 0;
                // The stripped cartridge is now counted as on the tray, the reverse of
                // LoadCartridge.
                this.CartridgeOnTray = true;
                // With EjectCartridge false the tray stays at Barcode.
                if (EjectCartridge)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.Load;
                }
                if (this.MonitorInstrument())
                {
                    EndAction(false, 64);
                    ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; MonitorInstrument returned true.");
                    return XFEStripCartridgeResultType.Door_Error;
                }

            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerXFe_8Sim.StripCartridge; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 4);
                // A Z axis in Panic turns the result into Motor_Error; any other exception gives
                // Controller_Error.
                MotorStatus currentStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
                XFEStripCartridgeResultType result = XFEStripCartridgeResultType.Controller_Error;
                if (currentStatus == MotorStatus.Panic)
                {
                    result = XFEStripCartridgeResultType.Motor_Error;
                }
                LastStripCartridgeResult = result;

                return result;
            }
            // CallEndAction false lets a caller go on with more steps in the same action.
            if (CallEndAction)
            {
                EndAction(true);
            }
            return XFEStripCartridgeResultType.Complete;
        }

        /// <summary>
        /// Returns true only when the door state has changed since the last idle check made away
        /// from Load. On an open it asks the user to close the door; on a close it reports
        /// DoorClosed and re-sends any pending prompt. It throws when the connection is lost. While
        /// busy, during a protocol, or at Load, _lastDoorStatus is not updated, so a change made
        /// then is reported at the first later idle check.
        /// </summary>
        public override bool MonitorDoor()
        {
            // Door monitoring is turned off while tests run.
            if (TestServiceProvider.RunningTests)
            {
                return false;
            }
            if (!ControllerCommunication.Connected)
            {
                // Monitor Instrument did not find a connection with instrument instead of just display an error we are going to throw and exception so the Client can clean up everything
                throw new XFEInstrumentControllerException("Lost communication (MonitorDoor)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.NoConnectionWithInstrument);
            }
            bool DoorIsOpen = false;
            bool DoorStatusChanged = false;

            // The door is only watched when no action or protocol runs; at Load the door is
            // expected to be open.
            if ((this.ControllerMonitoring.Busy == false ) && (this.RunningProtocol == false))
            {
                // When automatic closing is enabled, it is tried on every idle check before the
                // door is read.
                if(ControllerMotor.AutomaticClosing)
                    ControllerMotor.AutomaticCloseDoor();

                // Both axes must report a known status before the door is judged.
                if ((this.ControllerMotor.GetMotorStatus(MotorAxis.X) != MotorStatus.Unknown) && (this.ControllerMotor.GetMotorStatus(MotorAxis.Z) != MotorStatus.Unknown))
                {
                    MotorPosition XMotorCurrentPosition = this.ControllerMotor.XMotorPosition;
                    // At Load the door is expected to be open, so no change is recorded there.
                    if (XMotorCurrentPosition != MotorPosition.Load)
                    {
                        DoorIsOpen = this.ControllerMonitoring.DoorStatus;
                        // For example, a door opened with X at Measure makes this call return true
                        // with a prompt; the next call with the door still open returns false.
                        if (this._lastDoorStatus != DoorIsOpen)
                        {
                            DoorStatusChanged = true;
                            this._lastDoorStatus = DoorIsOpen;
                            if (DoorIsOpen)
                            {
                                // An unknown X position (-1) does not raise the close-door prompt.
                                if ((int)XMotorCurrentPosition != -1)
                                {
                                    this.doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.CloseDoorToPreventTemperatureLoss, null);
                                }
                            }
                            else
                            {
                                this.doWaitForUserAction("", false, ClientAttentionRequest.DoorClosed, null);
                                // The pending user prompt is re-sent after DoorClosed, so a
                                // request interrupted by the door prompt is shown again.
                                this.doResendWaitForUserAction();
                            }
                        }
                    }
                }
            }

            return DoorStatusChanged;
        }

        /// <summary>
        /// On every call it re-asserts the tray target and heater state from
        /// _TemperatureMonitoringInfo and checks the manifold. When monitoring is active and the
        /// reading is out of range, it publishes TemperatureOutOfRange and logs it, unless
        /// FireAlararm is false. _TemperatureMonitoringInfo must already be set, as Connect does.
        /// </summary>
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {
            // Stop monitoring if connection has been lost

            if (this.ControllerTemperature == null)
            {
                // With no temperature controller or no connection, nothing is checked or set.
                return;
            }
            if (!ControllerCommunication.Connected)
            {
                return;
            }
            // Make sure that the tray temperature is being maintained at our target level.
            // If it is not, reset all the temperature control parameters to what they should be.
            if (this.ControllerTemperature.CurrentTrayTargetTemperature != this._TemperatureMonitoringInfo.TemperatureTarget)
            {
                // The comparison is an exact double compare, so any difference at all re-sends the
                // target.
                this.ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            }
            
            // ControllerTemperature must be the simulated temperature controller for this cast.
            if (((ControllerTemperatureXFe_8Sim)this.ControllerTemperature).TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus)
            {
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", _TemperatureMonitoringInfo.HeaterStatus.ToString());
                this.ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }

            // The manifold is checked even when tray monitoring is inactive.
            CheckManifoldTemperature();

            if (!_TemperatureMonitoringInfo.Active)
            {
                return;
            }

            // Each out-of-range call raises a new request and a new log entry; only the manifold
            // check has a latch.
            if ((_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange) && FireAlararm)
            {
                ClientAttentionRequestedEventArgs argsReq = null;
                argsReq = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.TemperatureOutOfRange, "Temperature is out of acceptable range.", false, false, null);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(argsReq);
                ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.SystemError, "Temperature: " + currentTemperature.ToString() + " is out of range.");
            }
        }

        /// <summary>
        /// Compares the manifold reading with its set temperature plus or minus
        /// Temperature_ManifoldMonitorRange. With a set temperature of 37 and a range of 1, a
        /// reading of 38.5 is out of range and 38 is in range, because the bounds are inclusive.
        /// </summary>
        void CheckManifoldTemperature()
        {
            double manifoldTemperature = ((ControllerTemperatureXFe_8Sim)ControllerTemperature).CurrentManifoldTemperature;
            double manifoldTargetTemperature = ((ControllerTemperatureXFe_8Sim)ControllerTemperature).ManifoldHeaterSetTemperature;
            double range = ConfigurationService.Get<double>(ConfigurationSetting.Temperature_ManifoldMonitorRange);
            // Out-of-range and in-range are complements, so at most one of the two blocks acts on
            // each call.
            if (((manifoldTemperature > (manifoldTargetTemperature + range)) || (manifoldTemperature < (manifoldTargetTemperature - range))))
            {
                // Logged only on the change into and out of range, not on every check.
                if (!_lastManifoldTemperatureError)
                {
                    _lastManifoldTemperatureError = true;
                    TraceHelper.WriteError("CheckManifoldTemperature; Manifold Temperature {0} is out of range {1}", new object[] { manifoldTemperature.ToString(), DateTime.Now.ToShortTimeString() });
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.SystemError, "Manifold Temperature: " + manifoldTemperature.ToString() + " is out of range." + DateTime.Now.ToShortTimeString());
                }
            }

            if ((manifoldTemperature <= (manifoldTargetTemperature + range)) && (manifoldTemperature >= (manifoldTargetTemperature - range)))
            {
                if (_lastManifoldTemperatureError)
                {
                    _lastManifoldTemperatureError = false;
                    TraceHelper.WriteInfo("CheckManifoldTemperature; Manifold Temperature {0} is back in range {1}", new object[] { manifoldTemperature.ToString(), DateTime.Now.ToShortTimeString() });
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.SystemError, "Manifold Temperature: " + manifoldTemperature.ToString() + " is back inrange." + DateTime.Now.ToShortTimeString());
                }
            }
        }

        /// <summary>
        /// Runs one simulated measurement or calibration over the analytes that map to a board. It
        /// takes one dark reading per analyte, then ticks in which each of eight LEDs is switched
        /// on, read after DwellTime ms and switched off. Measurement ticks get drift-corrected
        /// emissions. Calibration ticks step each valid LED toward the target and finally take each
        /// LED's value from the tick closest to the target. It returns false; errors are logged and
        /// rethrown.
        /// </summary>
        public override bool Measure(MeasureInfo MeasureData)
        {
            // Counts loop passes for the completion trace.
            int MeasurementPoints = 0;
            try
            {
                ActionEngine ActionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);

                TraceHelper.WriteInfo("Measure;");
                // Start of the run. Every timing line and the elapsed-seconds stop test measure
                // from here, so the dark readings and LED set-up count toward Duration.
                DateTime StressTesterStartTime = DateTime.Now;
                TimeSpan decisionTime;

                // Eight LEDs, each with one acquisition; the dark reading taken once per analyte
                // is copied to all eight slots.
                Int32 LEDsPerChannel = (Int32)8;
                Int32 AcqPerAnalyte = 1;
                Int32 feedbackLED = LEDsPerChannel;
                bool visibleMeasure = MeasureData.VisibleMeasure;
                List<string> AnalytesToUse = new List<string>();
                // Every read and LED write below uses Board_1, whatever board MapBoard gives the
                // analyte.
                BoardAddress board = BoardAddress.Board_1;

                // Analytes that map to board -1 are dropped, so AnalytesToUse can be shorter than
                // the request, or empty. In that case ticks still run but carry no analyte data.
                foreach (string Analyte in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(Analyte) != (BoardAddress)(-1))
                    {
                        AnalytesToUse.Add(Analyte);
                    }
                }

                TraceHelper.WriteInfo("Measure; Stress Tester {0} duration {1}", new object[] { StressTesterStartTime.ToLongTimeString(), MeasureData.Duration.ToString() });


                // LocalData holds only the dark readings; each tick gets its own
                // CXFE_PlateTickData.
                CXFE_PlateTickData LocalData = new CXFE_PlateTickData((int)8, AnalytesToUse);
                Int32 NumberOfAnalytes = AnalytesToUse.Count;
                // Debug timing files go under _sh\Tests, two levels above the application data
                // folder.
                string _testDir = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName + "\\_sh\\Tests\\";
                if (!Directory.Exists(_testDir))
                {
                    Directory.CreateDirectory(_testDir);
                }
                string filename = "";
                StreamWriter ClWrit = null;
                Stream myFile = null;
                List<string> theFileLines = new List<string>();
                // The debug file is opened here but written only after the loop ends.
                if (this.CreateCalibrationDebugFile)
                {
                    filename = _testDir + "TimingDataFile.csv";
                    // A calibration run starts a new timing file; a measurement adds to the
                    // existing one.
                    if (MeasureData.Calibration)
                    {
                        myFile = File.Open(filename, FileMode.Create, FileAccess.Write);
                    }
                    else
                    {
                        myFile = File.Open(filename, FileMode.Append, FileAccess.Write);
                    }
                    // Lines are gathered in memory first, so a run that throws writes none of its
                    // lines.
                    theFileLines.Add("ACTION,TIME SINCE START OF MEASUREMENT");
                }
                // Progress is counted in analytes times Duration for calibration and short
                // measurements, and runs with no count for long ones.
                if (MeasureData.Calibration)
                {
                    ActionEngine.StartActionProgressMode("Calib. Meas.", NumberOfAnalytes * (int)MeasureData.Duration);
                }
                else
                {
                    // Measurements under 30 seconds count cycles; from 30 seconds up they run by
                    // elapsed time.
                    if (MeasureData.Duration < 30)
                    {
                        ActionEngine.StartActionProgressMode("Measuring", NumberOfAnalytes * (int)MeasureData.Duration);
                    }
                    else
                    {
                        ActionEngine.StartActionProgressMode("Measuring", 0);
                    }
                }
                // Tick slots are created only for analytes being calibrated or already calibrated.
                // Other analytes are skipped in every later step.
                foreach (string analyte2 in AnalytesToUse)
                {
                    if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte2))
                    {
                        CXFENewTickData newTick = new CXFENewTickData(analyte2, (int)this.ControllerEO.NumWellsPerAnalyte);
                        LocalData.SetTickData(newTick);
                    }
                }
                foreach (string analyte in AnalytesToUse)
                {
                    // The door is checked before each dark reading, and an open door throws.
                    if (this.ControllerMonitoring.DoorStatus)
                    {
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.Controller_Error);
                    }
                    if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte))
                    {
                        decisionTime = DateTime.Now - StressTesterStartTime;
                        // Index 0 of the pair holds the high-gain emission and index 1 the
                        // reference, as stored below.
                        List<long> offValues = ControllerEO.GetHighGainAndReferencePINDiodeData(board, ControllerEO.MapChannelOnBoard(analyte, 0));
                        if (this.CreateCalibrationDebugFile)
                        {
                            string onLine;
                            if (MeasureData.Calibration)
                            {
                                onLine = analyte + " Calibration Dark Ref and Dark HG," + decisionTime.TotalMilliseconds.ToString();
                            }
                            else
                            {
                                onLine = analyte + " Measure Dark Ref and Dark HG," + decisionTime.TotalMilliseconds.ToString();
                            }
                            theFileLines.Add(onLine);
                        }
                        // The single dark pair is copied into all eight slots, indexed i *
                        // AcqPerAnalyte + j, which is just i with one acquisition.
                        for (Int32 i = 0; i < LEDsPerChannel; i++)
                        {
                            for (Int32 j = 0; j < AcqPerAnalyte; j++)
                            {
                                Int32 acqindex = i * AcqPerAnalyte + j;
                                LocalData.GetTickData(analyte).Reference_OFF[acqindex] = (int)offValues[1];
                                LocalData.GetTickData(analyte).Emission_OFF[acqindex] = (int)offValues[0];
                            }
                        }
                        if (!MeasureData.Calibration)
                        {
                            // For a measurement, the target and every LED value come from the
                            // assay's stored calibration for this analyte. CurrentAssay must be an
                            // XfeAssay that holds one.
                            this.SetLEDTarget(analyte, (System.Int64)((System.Collections.Generic.IDictionary<string, AnalyteCalibration>)((XfeAssay)this.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName)[analyte].TargetEmissionValue);
                            for (Int32 i = 0; i < LEDsPerChannel; i++)
                            {
                                for (Int32 j = 0; j < AcqPerAnalyte; j++)
                                {
                                    long ledvalue = ((System.Collections.Generic.IDictionary<string, AnalyteCalibration>)((XfeAssay)this.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName)[analyte].LedValues[i][j];
                                    IXfePoint2D Pos = ControllerEO.MapAnalyteOnBoard(analyte, i, j);
                                    ControllerEO.SetLEDValue(board, Pos.Row, Pos.Column, ledvalue);
                                }
                            }
                        }
                    }
                }
                // totalTime counts calibration ticks, numberOfCycles counts measurement ticks, and
                // tempDuration holds the whole seconds elapsed.
                long totalTime = 0;
                long tempDuration = 0;
                long numberOfCycles = 0;
                bool createFirstRate = true;
                bool doLoop = true;
                // Each pass checks the instrument and then builds a new tick that carries the dark
                // readings and the current tray and environment temperatures.
                while (doLoop)
                {
                    MeasurementPoints++;
                    // A stop reported by MonitorInstrument ends the run with an exception, not a
                    // partial result.
                    if (this.MonitorInstrument())
                    {
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.Controller_Error);
                    }
                    CXFE_PlateTickData LocalOffData = new CXFE_PlateTickData((int)8, AnalytesToUse);
                    LocalOffData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    LocalOffData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
                    LocalOffData.CreationTime = DateTime.Now;

                    foreach (string analyte3 in AnalytesToUse)
                    {
                        if (this.ControllerMonitoring.DoorStatus)
                        {
                            this.ControllerCommunication.PublishError("ControllerXFe_8Sim.MeasureStressTester; Door was open");
                            throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.Controller_Error);
                        }
                        if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte3))
                        {
                            CXFENewTickData newTick = new CXFENewTickData(analyte3, (int)this.ControllerEO.NumWellsPerAnalyte);
                            newTick.Temperature = LocalOffData.Temperature;
                            newTick.EnvTemperature = LocalOffData.EnvTemperature;
                            LocalOffData.SetTickData(newTick);
                            // Every tick's OFF values are the run's single dark reading, not a new
                            // one per tick.
                            LocalOffData.GetTickData(analyte3).Reference_OFF = LocalData.GetTickData(analyte3).Reference_OFF;
                            LocalOffData.GetTickData(analyte3).Emission_OFF = LocalData.GetTickData(analyte3).Emission_OFF;
                        }
                    }
                    // Whole seconds are truncated: 29.9 s counts as 29.
                    decisionTime = DateTime.Now - StressTesterStartTime;
                    tempDuration = (long)decisionTime.TotalSeconds;
                    // Calibration runs for Duration ticks; a short measure runs Duration cycles; a
                    // long measure runs until Duration seconds have passed. Zero or one gives a
                    // single tick in the first two cases.
                    if (MeasureData.Calibration)
                    {
                        if (totalTime < MeasureData.Duration - (long)1)
                        {
                            doLoop = true;
                        }
                        else
                        {
                            doLoop = false;
                        }
                    }
                    else if (MeasureData.Duration < 30L)
                    {
                        if (numberOfCycles < MeasureData.Duration - 1)
                        {
                            doLoop = true;
                        }
                        else
                        {
                            doLoop = false;
                        }
                    }
                    else if (tempDuration < MeasureData.Duration)
                    {
                        doLoop = true;
                    }
                    else
                    {
                        doLoop = false;
                    }

                    // A negative remainder is made positive so the clock never shows a minus sign;
                    // 3725 s shows 01:02:05.
                    long remainingTime = MeasureData.Duration - tempDuration;
                    if (remainingTime < (long)0)
                    {
                        remainingTime *= -1L;
                    }
                    long hour = remainingTime / 3600L;
                    long minute = (remainingTime - hour * 3600L) / 60L;
                    long seconds = remainingTime - hour * 3600L - minute * 60L;
                    string hh;
                    if (hour < 10L)
                    {
                        hh = "0" + hour.ToString() + ":";
                    }
                    else
                    {
                        hh = hour.ToString() + ":";
                    }
                    string mm;
                    if (minute < 10L)
                    {
                        mm = "0" + minute.ToString() + ":";
                    }
                    else
                    {
                        mm = minute.ToString() + ":";
                    }
                    string ss;
                    if (seconds < 10L)
                    {
                        ss = "0" + seconds.ToString();
                    }
                    else
                    {
                        ss = seconds.ToString();
                    }
                    string durationText = hh + mm + ss;
                    // Above 30 s the remaining time is shown. A Duration of exactly 30 runs by
                    // elapsed time but shows no clock.
                    if (MeasureData.Duration > 30L)
                    {
                        ActionEngine.SetActionProgress(durationText, "");
                    }
                    else
                    {
                        ActionEngine.SetActionProgress("");
                    }
                    // Calibration ticks record the LED values in force for this tick, before this
                    // tick's adjustments change them.
                    if (MeasureData.Calibration)
                    {
                        foreach (string key2 in AnalytesToUse)
                        {
                            LocalOffData.GetTickData(key2).LEDUsed.Clear();
                            LocalOffData.GetTickData(key2).LEDUsed.AddRange(this.Calibration.GetCalibrationData(key2).LEDValues);
                        }
                    }
                    // LEDs are taken one index at a time across all analytes: LED 0 for each
                    // analyte, then LED 1, and so on. Calibration adjusts each index right after
                    // it is read.
                    for (Int32 i = 0; i < feedbackLED; i++)
                    {
                        foreach (string Analyte4 in AnalytesToUse)
                        {
                            if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(Analyte4))
                            {
                                decisionTime = DateTime.Now - StressTesterStartTime;
                                // SetAcqLEDStatus throws without a connection or for an index of 8
                                // or more.
                                SetAcqLEDStatus(Analyte4, i, true);
                                if (this.CreateCalibrationDebugFile)
                                {
                                    string onLine;
                                    if (MeasureData.Calibration)
                                    {
                                        onLine = string.Concat(new string[]
                                        {
                                            Analyte4,
                                            " Calibration LED(",
                                            i.ToString(),
                                            ") ON ,",
                                            decisionTime.TotalMilliseconds.ToString()
                                        });
                                    }
                                    else
                                    {
                                        onLine = string.Concat(new string[]
                                        {
                                            Analyte4,
                                            " Measure LED(",
                                            i.ToString(),
                                            ") ON,",
                                            decisionTime.TotalMilliseconds.ToString()
                                        });
                                    }
                                    theFileLines.Add(onLine);
                                }
                                // The LED stays on for DwellTime ms before the reading.
                                wait.Reset();
                                wait.WaitOne(MeasureData.DwellTime);
                                decisionTime = DateTime.Now - StressTesterStartTime;
                                // The on-reading uses channel 0 of the analyte for every LED.
                                List<long> onValues = ControllerEO.GetHighGainAndReferencePINDiodeData(board, ControllerEO.MapChannelOnBoard(Analyte4, 0));
                                if (this.CreateCalibrationDebugFile)
                                {
                                    string onLine;
                                    if (MeasureData.Calibration)
                                    {
                                        onLine = Analyte4 + " Calibration Read Ref and HG," + decisionTime.TotalMilliseconds.ToString();
                                    }
                                    else
                                    {
                                        onLine = Analyte4 + " Measure Read Ref and HG," + decisionTime.TotalMilliseconds.ToString();
                                    }
                                    theFileLines.Add(onLine);
                                }
                                // With one acquisition per LED, the acquisition index is the LED
                                // index.
                                int acqindex = i;
                                LocalOffData.GetTickData(Analyte4).Reference_ON[acqindex] = (int)onValues[1];
                                LocalOffData.GetTickData(Analyte4).Emission_ON[acqindex] = (int)onValues[0];
                                // Only measurements correct emissions here; calibration works on
                                // the raw deltas below.
                                if (!MeasureData.Calibration)
                                {
                                    double emissionON = (double)LocalOffData.GetTickData(Analyte4).Emission_ON[acqindex];
                                    double emissionOff = (double)LocalOffData.GetTickData(Analyte4).Emission_OFF[acqindex];
                                    // Emission is scaled by the calibration reference delta over
                                    // this tick's reference delta to correct for drift; with
                                    // emission 1000, calibration delta 500 and tick delta 400,
                                    // 1250 less the dark emission is stored. A zero delta skips
                                    // the scaling.
                                    double refDelta = (double)LocalOffData.GetTickData(Analyte4).ReferenceDelta(acqindex);
                                    bool initialRefDeltaValidForCalculation = this.Calibration.GetCalibrationDone(Analyte4) && refDelta != 0.0;
                                    if (initialRefDeltaValidForCalculation)
                                    {
                                        double calRefDelta = (double)((System.Collections.Generic.IDictionary<string, AnalyteCalibration>)((XfeAssay)this.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName)[Analyte4].IntialReferenceDeltaValues[i][0];
                                        double emissionCalculated = emissionON * calRefDelta / refDelta;
                                        LocalOffData.GetTickData(Analyte4).CorrectedEmission[acqindex] = emissionCalculated - emissionOff;
                                    }
                                    else
                                    {
                                        // Without a calibration, or with a zero reference delta,
                                        // only the dark emission is subtracted: 1000 on and 150
                                        // off stores 850.
                                        double tingo = emissionON - emissionOff;
                                        LocalOffData.GetTickData(Analyte4).CorrectedEmission[acqindex] = tingo;
                                    }
                                }
                                decisionTime = DateTime.Now - StressTesterStartTime;
                                SetAcqLEDStatus(Analyte4, i, false);
                                if (this.CreateCalibrationDebugFile)
                                {
                                    string onLine;
                                    if (MeasureData.Calibration)
                                    {
                                        onLine = string.Concat(new string[]
                                        {
                                            Analyte4,
                                            " Calibration LED(",
                                            i.ToString(),
                                            ") OFF,",
                                            decisionTime.TotalMilliseconds.ToString()
                                        });
                                    }
                                    else
                                    {
                                        onLine = string.Concat(new string[]
                                        {
                                            Analyte4,
                                            " Measure LED(",
                                            i.ToString(),
                                            ") OFF,",
                                            decisionTime.TotalMilliseconds.ToString()
                                        });
                                    }
                                    theFileLines.Add(onLine);
                                }

                            }
                        }
                        if (MeasureData.Calibration)
                        {
                            // LEDs already marked Invalid are left untouched for the rest of the
                            // run.
                            foreach (string analyte5 in AnalytesToUse)
                            {
                                long LEDTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(analyte5);
                                int acqindex = i;
                                if (this.Calibration.GetCalibrationData(analyte5).LEDCalibrationQuality[acqindex] != CalibrationQuality.Invalid)
                                {
                                    // The LED value used for this tick, before any change.
                                    long current_led_value = (long)this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex];
                                    // This delta is stored as the LED's emission and compared with
                                    // the target.
                                    long emission = LocalOffData.GetTickData(analyte5).EmissionDelta(acqindex);
                                    this.Calibration.GetCalibrationData(analyte5).Emissions[acqindex] = (int)emission;
                                    // The search event gets the raw on-values and -1 as its return
                                    // code.
                                    this.doCalibrationLEDSearch(analyte5, acqindex, current_led_value, (long)LocalOffData.GetTickData(analyte5).Emission_ON[acqindex], (long)LocalOffData.GetTickData(analyte5).Reference_ON[acqindex], -1, 1);
                                    // A positive deviation means the emission is above the target.
                                    long deviation = emission - LEDTarget;
                                    long refDelta = LocalOffData.GetTickData(analyte5).ReferenceDelta(acqindex);
                                    this.Calibration.GetCalibrationData(analyte5).InitialReferenceDeltas[acqindex] = (int)refDelta;
                                    // Deviation as a percentage of the target: an emission of 1040
                                    // against a target of 1000 gives 4.0.
                                    double percent_Dev = System.Math.Abs((double)deviation / (double)LEDTarget * 100.0);
                                    int NumTicks = (int)this.CurrentData.NumTicks;
                                    long previous_led = 0L;
                                    IXFE_NewTickData last_tick = null;
                                    // NumTicks counts earlier ticks only, since this tick is added
                                    // to CurrentData after the LED loop.
                                    if (NumTicks > 0)
                                    {
                                        last_tick = this.CurrentData.RawData[NumTicks - 1].GetTickData(analyte5);
                                        previous_led = last_tick.LEDUsed[(int)acqindex];
                                    }

                                    // Manual calibration records emissions and deltas but leaves
                                    // the LED values as they are.
                                    if (!MeasureData.ManualCalibration)
                                    {
                                        // The adjustment starts from the value the LED had for
                                        // this tick.
                                        long newLEDvalue = current_led_value;
                                        long lastDev = 0L;
                                        if (NumTicks > 0)
                                        {
                                            lastDev = last_tick.EmissionDelta(acqindex) - this.GetLEDTarget(analyte5);
                                        }
                                        // When this deviation is the exact opposite of the last
                                        // one, the step is halved to stop swinging back and forth.
                                        if (lastDev == -1L * deviation)
                                        {
                                            percent_Dev /= 2.0;
                                        }
                                        // For example, a 4% excess lowers the LED by 40 and a 3%
                                        // shortfall raises it by 30.
                                        if (deviation > 0L)
                                        {
                                            // The LED steps by ten units per percent of deviation:
                                            // 4% too high lowers it by 40.
                                            newLEDvalue -= (long)(percent_Dev * 10.0);
                                        }
                                        else if (deviation < 0L)
                                        {
                                            newLEDvalue += (long)(percent_Dev * 10.0);
                                        }
                                        // A step that would leave the LED unchanged is forced up
                                        // by one so the search keeps moving.
                                        if (newLEDvalue == (long)this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex])
                                        {
                                            newLEDvalue += 1L;
                                        }
                                        // Values at or above the maximum, or below zero, fall back
                                        // to an earlier LED value.
                                        if (newLEDvalue >= this.CalibrationConfig.MaximumLED)
                                        {
                                            // For example, with MaximumLED 4000, current 3995 and
                                            // previous 3990, a step to 4010 falls back to 3995.
                                            if (NumTicks >= 1)
                                            {
                                                newLEDvalue = System.Math.Max(current_led_value, previous_led);
                                            }
                                            else
                                            {
                                                newLEDvalue = (long)this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex];
                                            }
                                        }
                                        // Below zero, the lower of the current and previous values
                                        // is used instead.
                                        if (newLEDvalue < 0L)
                                        {
                                            if (NumTicks >= 1)
                                            {
                                                newLEDvalue = System.Math.Min(current_led_value, previous_led);
                                            }
                                            else
                                            {
                                                newLEDvalue = (long)this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex];
                                            }
                                        }
                                        // The new value is stored and sent to the board at once,
                                        // so it is used by the next tick.
                                        this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex] = (int)newLEDvalue;
                                        IXfePoint2D Pos = ControllerEO.MapAnalyteOnBoard(analyte5, i, 0);
                                        ControllerEO.SetLEDValue(board, Pos.Row, Pos.Column, newLEDvalue);
                                        this.doCalibrationFoundLED(analyte5, acqindex, this.Calibration.GetCalibrationData(analyte5).LEDValues[acqindex], this.Calibration.GetCalibrationData(analyte5).Emissions[acqindex], this.Calibration.GetCalibrationData(analyte5).LEDCalibrationQuality[acqindex], "Fine in Measure");
                                    }
                                }
                            }
                        }
                    }
                    // Only one of the two counters grows, according to the run type.
                    if (MeasureData.Calibration)
                    {
                        totalTime += (long)1;
                    }
                    else
                    {
                        numberOfCycles += (long)1;
                    }
                    // createFirstRate is true only for the first tick of this call, and it is
                    // passed as such to AddTick and to the tick event.
                    this.CurrentData.AddTick(LocalOffData, createFirstRate);
                    if (!MeasureData.Calibration)
                    {
                        // Measurement ticks are published with their data and visibility flag.
                        this.doControllerNewTick(LocalOffData, createFirstRate, false, visibleMeasure);
                        if (createFirstRate)
                        {
                            this._LastMeasureIsValid = false;
                        }
                    }
                    else
                    {
                        // Calibration ticks are announced with no data and the calibration flag
                        // set.
                        this.doControllerNewTick(null, false, true, visibleMeasure);
                    }
                    createFirstRate = false;
                }

                // After the run, each valid LED takes the value, emission and reference delta from
                // the tick whose emission came closest to the target.
                if (MeasureData.Calibration)
                {
                    foreach (string analyte6 in AnalytesToUse)
                    {
                        long LEDTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(analyte6);
                        if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte6))
                        {
                            for (Int32 i = 0; i < LEDsPerChannel; i++)
                            {
                                for (Int32 j = 0; j < AcqPerAnalyte; j++)
                                {
                                    Int32 acqindex = i * AcqPerAnalyte + j;
                                    if (this.Calibration.GetCalibrationData(analyte6).LEDCalibrationQuality[acqindex] != CalibrationQuality.Invalid)
                                    {
                                        Int32 bestIndex = 0;
                                        // fd starts at 1E+07, so if no tick comes within that gap,
                                        // bestIndex stays 0 and the first tick is used.
                                        double fd = 1E+07;
                                        Int32 NumTicks = (int)this.CurrentData.NumTicks;
                                        // After the loop each LED takes the value from the tick
                                        // whose emission came closest to the target.
                                        for (Int32 k = 0; k < NumTicks; k++)
                                        {
                                            IXFE_NewTickData ticky = this.CurrentData.RawData[k].GetTickData(analyte6);
                                            double tempdouble_lol = System.Math.Abs((double)ticky.EmissionDelta(acqindex) - (double)LEDTarget);
                                            if (tempdouble_lol < fd)
                                            {
                                                fd = tempdouble_lol;
                                                bestIndex = (Int32)k;
                                            }
                                        }
                                        // The chosen tick's LEDUsed is the LED value that produced
                                        // its emission.
                                        this.Calibration.GetCalibrationData(analyte6).LEDValues[acqindex] = (int)this.CurrentData.RawData[(int)bestIndex].GetTickData(analyte6).LEDUsed[acqindex];
                                        this.Calibration.GetCalibrationData(analyte6).Emissions[acqindex] = (int)this.CurrentData.RawData[(int)bestIndex].GetTickData(analyte6).EmissionDelta(acqindex);
                                        this.Calibration.GetCalibrationData(analyte6).InitialReferenceDeltas[acqindex] = (int)this.CurrentData.RawData[(int)bestIndex].GetTickData(analyte6).ReferenceDelta(acqindex);
                                        // fd is a fraction of the target while
                                        // FinalValidityPercentage is compared as given; with a
                                        // target 1000 and a gap 50 the value compared is 0.05.
                                        if (System.Math.Abs(System.Math.Abs(fd / (double)this.AutoLEDCalibrationEngine.GetLEDTarget(analyte6))) > (double)this.CalibrationConfig.FinalValidityPercentage)
                                        {
                                            this.Calibration.GetCalibrationData(analyte6).LEDCalibrationQuality[acqindex] = CalibrationQuality.Invalid;
                                        }
                                        // The chosen value is written to the board, so the
                                        // instrument ends the run at the best LED found.
                                        IXfePoint2D Pos = ControllerEO.MapAnalyteOnBoard(analyte6, i, j);
                                        ControllerEO.SetLEDValue(board, Pos.Row, Pos.Column, (long)this.Calibration.GetCalibrationData(analyte6).LEDValues[acqindex]);
                                        this.doCalibrationFoundLED(analyte6, acqindex, this.Calibration.GetCalibrationData(analyte6).LEDValues[acqindex], this.Calibration.GetCalibrationData(analyte6).Emissions[acqindex], this.Calibration.GetCalibrationData(analyte6).LEDCalibrationQuality[acqindex], "Fine in Measure");
                                    }
                                }
                            }
                            // Every calibrated analyte is marked done, whatever the quality of its
                            // LEDs.
                            this.Calibration.GetCalibrationData(analyte6).LEDCalibrationDone = true;
                        }
                    }
                }
                // The debug lines go to TimingDataFile.csv, which a calibration creates anew and a
                // measurement appends to.
                if (this.CreateCalibrationDebugFile)
                {
                    // The using block disposes the writer, and the file stream with it; the
                    // following Close and Dispose run on an already disposed writer.
                    using (ClWrit = new StreamWriter(myFile))
                    {
                        foreach (string theLine in theFileLines)
                        {
                            ClWrit.WriteLine(theLine);
                        }
                        ClWrit.Flush();
                    }
                    if (ClWrit != null)
                    {
                        ClWrit.Close();
                        ClWrit.Dispose();
                    }
                }
            }
            catch (Exception exMeasure)
            {
                // The message names MeasureStressTester, so trace searches must use that text.
                ControllerCommunication.PublishError("ControllerXFe_8Sim.MeasureStressTester; Exception Caught. Ending Assay  {0} {1}", exMeasure.Message, exMeasure.InnerException);

                // Rethrowing with throw exMeasure resets the stack trace to this line.
                throw exMeasure;
            }
            // MeasurementPoints equals the number of ticks here, since Measure takes every pass it
            // counts.
            TraceHelper.WriteInfo("Measure; Measure Stress Tester COMPLETED {0} muber of ticks {1}", new object[] { DateTime.Now, MeasurementPoints.ToString() });
            return false;
        }

        /// <summary>
        /// Second measurement and calibration loop with the same tick layout as Measure. Its
        /// calibration fits a line through the LED values and emissions seen so far for each LED
        /// and solves it for the target. It stops early once every LED is inside ValidityPercentage
        /// or Invalid, and it does not take the tick that would end the loop. Outside calibration
        /// it turns the heartbeat LEDs off for the run. It returns false; errors are logged and
        /// rethrown.
        /// </summary>
        public override bool Measure2(MeasureInfo MeasureData)
        {
            // Cleared after the first pass, so the all-finished check waits until one calibration
            // tick has been taken.
            bool sleepInCycle = true;
            // These per-analyte, per-LED histories exist only in calibration; outside it they stay
            // null and are never read.
            Dictionary<string, List<bool>> isCalibrationLEDAnalyteWellFinished = null;
            Dictionary<string, List<int>> calibrationReturnValues = null;
            Dictionary<string, List<List<long>>> ledValues = null;
            Dictionary<string, List<List<long>>> emissionValues = null;
            Dictionary<string, List<List<int>>> calibrationQualityValues = null;

            if (MeasureData.Calibration)
            {
                isCalibrationLEDAnalyteWellFinished = new Dictionary<string, List<bool>>();
                calibrationReturnValues = new Dictionary<string, List<int>>();
                emissionValues = new Dictionary<string, List<List<long>>>();
                ledValues = new Dictionary<string, List<List<long>>>();
                calibrationQualityValues = new Dictionary<string, List<List<int>>>();
            }
            int MeasurementPoints = 0;
            bool visibleMeasure = MeasureData.VisibleMeasure;
            try
            {
                // Starts true but is used only outside calibration, where it is first replaced by
                // the current heartbeat state.
                bool LEDStatusToSet = true;
                // Disable Status LED
                if (!MeasureData.Calibration)
                {
                    // Get current status LED status
                    LEDStatusToSet = ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).HeartbeatLED;
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).HeartbeatLED = false;
                    ((ControllerEOXFe_8Sim)ControllerEO).HeartbeatLED = false;
                }
                // Same progress and tick set-up as Measure.
                ActionEngine ActionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                DateTime StartTime = DateTime.Now;
                // Eight LEDs and one channel each, as in Measure.
                Int32 LEDsPerChannel = (Int32)8;
                Int32 channelsPerAnalyte = 1;
                Int32 feedbackLED = LEDsPerChannel;
                List<string> AnalytesToUse = new List<string>();
                BoardAddress board = BoardAddress.Board_1;

                foreach (string Analyte in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(Analyte) != (BoardAddress)(-1))
                    {
                        AnalytesToUse.Add(Analyte);
                    }
                }

                TraceHelper.WriteInfo("Measure2; Measure Stress Tester {0} duration {1}", new object[] { StartTime.ToLongTimeString(), MeasureData.Duration.ToString() });


                // LocalData holds only the dark readings copied into each tick.
                CXFE_PlateTickData LocalData = new CXFE_PlateTickData((int)8, AnalytesToUse);
                Int32 NumberOfAnalytes = AnalytesToUse.Count;
                if (MeasureData.Calibration)
                {
                    ActionEngine.StartActionProgressMode("Calib. Meas.", NumberOfAnalytes * (int)MeasureData.Duration);
                }
                else
                {
                    if (MeasureData.Duration < 30)
                    {
                        ActionEngine.StartActionProgressMode("Measuring", NumberOfAnalytes * (int)MeasureData.Duration);
                    }
                    else
                    {
                        ActionEngine.StartActionProgressMode("Measuring", 0);
                    }
                }
                // Each calibrated analyte gets one finished flag, one return code and three empty
                // histories per well index.
                foreach (string analyte2 in AnalytesToUse)
                {
                    if (MeasureData.Calibration)
                    {
                        List<bool> statusList = new List<bool>();
                        List<int> outputsList = new List<int>();
                        // The lists are indexed by LED index later, so NumWellsPerAnalyte must be
                        // at least eight.
                        for (int j = 0; j < (int)this.ControllerEO.NumWellsPerAnalyte; j++)
                        {
                            statusList.Add(false);
                            // -1 is the return code passed to doCalibrationLEDSearch on the first
                            // tick.
                            outputsList.Add(-1);
                        }
                        isCalibrationLEDAnalyteWellFinished.Add(analyte2, statusList);
                        calibrationReturnValues.Add(analyte2, outputsList);
                        // The list names are swapped: emissionValues holds LED values and
                        // ledValues holds emissions, which is the order DoLinearFit receives.
                        List<List<long>> tempLEDList = new List<List<long>>();
                        emissionValues.Add(analyte2, tempLEDList);
                        List<List<long>> tempEmissiontList = new List<List<long>>();
                        ledValues.Add(analyte2, tempEmissiontList);
                        List<List<int>> tempCalibrationQualityList = new List<List<int>>();
                        calibrationQualityValues.Add(analyte2, tempCalibrationQualityList);
                        for (int j = 0; j < (int)this.ControllerEO.NumWellsPerAnalyte; j++)
                        {
                            List<long> tempLongList = new List<long>();
                            List<long> tempLongList2 = new List<long>();
                            List<int> tempIntList = new List<int>();
                            emissionValues[analyte2].Add(tempLongList);
                            ledValues[analyte2].Add(tempLongList2);
                            calibrationQualityValues[analyte2].Add(tempIntList);
                        }
                    }
                    // Tick slots are created only for analytes being calibrated or already
                    // calibrated.
                    if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte2))
                    {
                        CXFENewTickData newTick = new CXFENewTickData(analyte2, (int)this.ControllerEO.NumWellsPerAnalyte);
                        LocalData.SetTickData(newTick);
                    }
                }
                // Unlike Measure, no LED target is set from the assay before measuring.
                foreach (string analyte2 in AnalytesToUse)
                {
                    List<long> acqStatusOn = null;
                    if (this.ControllerMonitoring.DoorStatus)
                    {
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.Controller_Error);
                    }
                    if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte2))
                    {
                        // The one dark reading per analyte fills all eight OFF slots.
                        acqStatusOn = ControllerEO.GetHighGainAndReferencePINDiodeData(board, ControllerEO.MapChannelOnBoard(analyte2, 0));

                        for (Int32 i = 0; i < LEDsPerChannel; i++)
                        {
                            for (Int32 j = 0; j < channelsPerAnalyte; j++)
                            {
                                Int32 acqindex = i * channelsPerAnalyte + j;
                                LocalData.GetTickData(analyte2).Reference_OFF[acqindex] = (int)acqStatusOn[1];
                                LocalData.GetTickData(analyte2).Emission_OFF[acqindex] = (int)acqStatusOn[0];
                            }
                        }
                        // For a measurement, each LED takes its stored value from the assay
                        // calibration.
                        if (!MeasureData.Calibration)
                        {
                            for (Int32 i = 0; i < LEDsPerChannel; i++)
                            {
                                for (Int32 j = 0; j < channelsPerAnalyte; j++)
                                {
                                    long ledvalue = ((System.Collections.Generic.IDictionary<string, AnalyteCalibration>)((XfeAssay)this.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName)[analyte2].LedValues[i][j];
                                    IXfePoint2D Pos = ControllerEO.MapAnalyteOnBoard(analyte2, i, j);
                                    ControllerEO.SetLEDValue(board, Pos.Row, Pos.Column, ledvalue);
                                }
                            }
                        }
                    }
                }
                // Same counters as Measure.
                long totalTime = 0;
                long tempDuration = 0;
                long numberOfCycles = 0;
                bool createFirstRate = true;
                bool doLoop = true;
                while (doLoop)
                {
                    MeasurementPoints++;
                    // MonitoringError gives the message text: 1, 2 and 3 are named, and any other
                    // value reads "Unknown error".
                    if (this.MonitorInstrument())
                    {
                        String reason = "Unknown error";
                        switch (MonitoringError)
                        {
                            case 1:
                                reason = "Communication lost with instrument.";
                                break;
                            case 2:
                                reason = "Assay was canceled.";
                                break;
                            case 3:
                                reason = "Motor error during measure.";
                                break;
                            default:
                                break;
                        }
                        throw new XFEApplicationException(reason, XFEApplicationExceptionType.Controller_Error);
                    }
                    // A new tick per pass, with the current tray and environment temperatures.
                    CXFE_PlateTickData LocalOffData = new CXFE_PlateTickData((int)8, AnalytesToUse);
                    LocalOffData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    LocalOffData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
                    LocalOffData.CreationTime = DateTime.Now;

                    foreach (string analyte3 in AnalytesToUse)
                    {
                        if (this.ControllerMonitoring.DoorStatus)
                        {
                            this.ControllerCommunication.PublishError(" ControllerXFe_8.MeasureStressTester; Door was open");
                            throw new XFEApplicationException("Door is open.",XFEApplicationExceptionType.Controller_Error);
                        }
                        if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte3))
                        {
                            CXFENewTickData newTick = new CXFENewTickData(analyte3, (int)this.ControllerEO.NumWellsPerAnalyte);
                            newTick.Temperature = LocalOffData.Temperature;
                            newTick.EnvTemperature = LocalOffData.EnvTemperature;
                            LocalOffData.SetTickData(newTick);
                            LocalOffData.GetTickData(analyte3).Reference_OFF = LocalData.GetTickData(analyte3).Reference_OFF;
                            LocalOffData.GetTickData(analyte3).Emission_OFF = LocalData.GetTickData(analyte3).Emission_OFF;
                        }
                    }
                    // Elapsed time counts from before the dark readings.
                    TimeSpan decisionTime = DateTime.Now - StartTime;
                    tempDuration = ((long)decisionTime.TotalSeconds);
                    // Calibration stops after the first pass once every LED has finished, or when
                    // the tick limit is reached.
                    if (MeasureData.Calibration)
                    {
                        doLoop = true;
                        // The first pass always runs; from the second pass on, the loop stops once
                        // every well is inside tolerance or marked invalid, or when Duration ticks
                        // are reached.
                        if (sleepInCycle == false)
                        {
                            // All wells and LEDs have been calibrated so the measurement can stop
                            doLoop = false;
                            foreach (string analyte3 in AnalytesToUse)
                            {
                                for (Int32 well = 0; well < this.ControllerEO.NumWellsPerAnalyte; well++)
                                {
                                    // If any LED for any analyte wells has not finished measuring KEEP GOING
                                    if (isCalibrationLEDAnalyteWellFinished[analyte3][well] == false)
                                    {
                                        doLoop = true;
                                        break;
                                    }
                                }
                            }
                        }
                        sleepInCycle = false;
                        // For example, a Duration of 5 allows at most five passes, and the fifth
                        // breaks before measuring, leaving four calibration ticks.
                        if (totalTime >= MeasureData.Duration - 1)
                        {
                            doLoop = false;
                        }
                    }
                    else if (MeasureData.Duration < 30)
                    {
                        // Measurements under 30 s take exactly Duration ticks: the pass with
                        // numberOfCycles equal to Duration breaks before measuring.
                        if (numberOfCycles < MeasureData.Duration)
                        {
                            doLoop = true;
                        }
                        else
                        {
                            doLoop = false;
                        }
                    }
                    else if (tempDuration < MeasureData.Duration)
                    {
                        doLoop = true;
                    }
                    else
                    {
                        doLoop = false;
                    }

                    // Measure2 leaves the loop before taking the tick that would end it, unlike
                    // Measure, which always takes the last one.
                    if (doLoop == false)
                        break;

                    long remainingTime = MeasureData.Duration - tempDuration;
                    if (remainingTime < 0)
                    {
                        remainingTime *= -1;
                    }
                    long hour = remainingTime / 3600;
                    long minute = (remainingTime - (hour * 3600)) / 60;
                    long seconds = remainingTime - (hour * 3600) - (minute * 60);
                    string hh;
                    if (hour < 10)
                    {
                        hh = "0" + hour.ToString() + ":";
                    }
                    else
                    {
                        hh = hour.ToString() + ":";
                    }
                    string mm;
                    if (minute < 10)
                    {
                        mm = "0" + minute.ToString() + ":";
                    }
                    else
                    {
                        mm = minute.ToString() + ":";
                    }
                    string ss;
                    if (seconds < 10)
                    {
                        ss = "0" + seconds.ToString();
                    }
                    else
                    {
                        ss = seconds.ToString();
                    }
                    string durationText = hh + mm + ss;
                    // As in Measure, the clock is shown only for durations above 30.
                    if (MeasureData.Duration > 30)
                    {
                        ActionEngine.SetActionProgress(durationText,"");
                    }
                    else
                    {
                        ActionEngine.SetActionProgress("");
                    }
                    // Calibration ticks record the LED values used before this tick's adjustment.
                    if (MeasureData.Calibration)
                    {
                        foreach (string key in AnalytesToUse)
                        {
                            LocalOffData.GetTickData(key).LEDUsed.Clear();
                            LocalOffData.GetTickData(key).LEDUsed.AddRange(this.Calibration.GetCalibrationData(key).LEDValues);
                        }
                    }
                    // One LED index at a time across all analytes, as in Measure.
                    for (Int32 i = 0; i < feedbackLED; i++)
                    {
                        foreach (string Analyte in AnalytesToUse)
                        {
                            List<long> acqStatusOn = null;
                            // Only calibrated or calibrating analytes are read; others keep empty
                            // tick data.
                            if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(Analyte))
                            {
                                SetAcqLEDStatus(Analyte, i, true);
                                wait.Reset();
                                wait.WaitOne(MeasureData.DwellTime);
                                acqStatusOn = ControllerEO.GetHighGainAndReferencePINDiodeData(board, ControllerEO.MapChannelOnBoard(Analyte, 0));
                                int acqindex = i;
                                LocalOffData.GetTickData(Analyte).Reference_ON[acqindex] = (int)acqStatusOn[1];
                                LocalOffData.GetTickData(Analyte).Emission_ON[acqindex] = (int)acqStatusOn[0];
                                // The two raw values are traced only for calibration runs with the
                                // debug flag on.
                                string onString = "DATA : ";
                                for (Int32 j = 0; j < 2; j++)
                                {
                                    onString += " " + acqStatusOn[(int)j].ToString();
                                }
                                if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure2; Fine Autoled " + onString);
                                }

                                // Measurements apply the same drift correction as Measure.
                                if (!MeasureData.Calibration)
                                {
                                    Double emissionON = (double)LocalOffData.GetTickData(Analyte).Emission_ON[acqindex];
                                    Double emissionOff = (double)LocalOffData.GetTickData(Analyte).Emission_OFF[acqindex];
                                    Double refDelta = (double)LocalOffData.GetTickData(Analyte).ReferenceDelta(acqindex);
                                    bool initialRefDeltaValidForCalculation = this.Calibration.GetCalibrationDone(Analyte) && (refDelta != 0.0);
                                    if (initialRefDeltaValidForCalculation)
                                    {
                                        double calRefDelta = (double)((System.Collections.Generic.IDictionary<string, AnalyteCalibration>)((XfeAssay)this.CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName)[Analyte].IntialReferenceDeltaValues[i][0];
                                        double emissionCalculated = emissionON * calRefDelta / refDelta;
                                        LocalOffData.GetTickData(Analyte).CorrectedEmission[acqindex] = (emissionCalculated - emissionOff);
                                    }
                                    else
                                    {
                                        double corEmis = emissionON - emissionOff;
                                        LocalOffData.GetTickData(Analyte).CorrectedEmission[acqindex] = corEmis;
                                    }
                                }
                                SetAcqLEDStatus(Analyte, i, false);
                            }
                        }
                        // Unlike Measure, LEDs marked Invalid are still read and adjusted here;
                        // Invalid only marks them finished.
                        if (MeasureData.Calibration)
                        {
                            foreach (string analyte3 in AnalytesToUse)
                            {
                                long LEDTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(analyte3);
                                int acqindex = i;
                                // The LED value used for this tick, before any change.
                                long current_led_value = (long)this.Calibration.GetCalibrationData(analyte3).LEDValues[acqindex];
                                long emission = LocalOffData.GetTickData(analyte3).EmissionDelta(acqindex);
                                this.Calibration.GetCalibrationData(analyte3).Emissions[acqindex] = (int)emission;
                                // The return code from the previous tick (-1 on the first) goes
                                // with this tick's reading; the new code is set below.
                                this.doCalibrationLEDSearch(analyte3, acqindex, current_led_value, emission, (long)LocalOffData.GetTickData(analyte3).Reference_ON[acqindex], calibrationReturnValues[analyte3][acqindex], 1);
                                long deviation = emission - LEDTarget;
                                // The reference delta is stored each tick, so the last tick's
                                // delta remains.
                                long refDelta = LocalOffData.GetTickData(analyte3).ReferenceDelta(acqindex);
                                this.Calibration.GetCalibrationData(analyte3).InitialReferenceDeltas[acqindex] = (int)refDelta;
                                // Deviation as a percentage of the target, compared below with
                                // ValidityPercentage as a percentage.
                                double percent_Dev = System.Math.Abs((double)deviation / (double)LEDTarget * 100.0);
                                emissionValues[analyte3][acqindex].Add(current_led_value);
                                ledValues[analyte3][acqindex].Add(emission);
                                // For example, with ValidityPercentage 2 and a target of 1000,
                                // emissions from 980 to 1020 finish the LED.
                                if (System.Math.Abs(percent_Dev) <= this.CalibrationConfig.ValidityPercentage || this.Calibration.GetCalibrationData(analyte3)
                                    .LEDCalibrationQuality[acqindex] == CalibrationQuality.Invalid)
                                {
                                    isCalibrationLEDAnalyteWellFinished[analyte3][acqindex] = true;
                                }
                                else
                                {
                                    isCalibrationLEDAnalyteWellFinished[analyte3][acqindex] = false;
                                }
                                // Manual calibration still updates the histories and finished
                                // flags but leaves LED values alone.
                                if (!MeasureData.ManualCalibration)
                                {
                                    // The new value is not limited to zero or MaximumLED here.
                                    long newLEDvalue = 0;
                                    // With fewer than two points the stored slope and offset give
                                    // the next LED value; when the slope is about zero the LED
                                    // stays and is then nudged by 5.
                                    if (emissionValues[analyte3][acqindex].Count < 2)
                                    {
                                        calibrationReturnValues[analyte3][acqindex] = (int)CxfeFirstCalibrationReturnValues.EquationSlopeNotComputed;
                                        newLEDvalue = current_led_value;
                                        if (System.Math.Abs(this.Calibration.GetCalibrationData(analyte3).Slopes[acqindex] - 0.0) > 0.001)
                                        {
                                            // Solves target = slope × LED + offset for the LED;
                                            // slope 2, offset 100 and target 1100 give 500.
                                            newLEDvalue = (long)((LEDTarget - this.Calibration.GetCalibrationData(analyte3).SlopeOffsets[acqindex]) / this.Calibration.GetCalibrationData(analyte3).Slopes[acqindex]);
                                            // For example: slope 2, offset 100, target 1100,
                                            // emission 1000 and current LED 500 give (1100 − 1000
                                            // − 100) / 2 + 500 = 500. That is unchanged, so the
                                            // nudge below makes it 505.
                                            if (newLEDvalue == current_led_value)
                                            {
                                                newLEDvalue = (long)((LEDTarget - emission - this.Calibration.GetCalibrationData(analyte3).SlopeOffsets[acqindex]) / this.Calibration.GetCalibrationData(analyte3).Slopes[acqindex] + current_led_value);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // From the second point on, the stored return code
                                        // switches to the fitted-line value.
                                        calibrationReturnValues[analyte3][acqindex] = (int)CxfeFirstCalibrationReturnValues.LedEquationCalculatedAndValidBecauseLastLosValueEqualsLastLosValue;
                                        Double newymx = 0;
                                        Double newymxOfssset = 0;
                                        // With two or more points a fresh line is fitted; if the
                                        // fit fails the stored slope and offset are used.
                                        if (ControllerBase.AutoLEDCalibrationEngine.DoLinearFit(emissionValues[analyte3][acqindex], ledValues[analyte3][acqindex],
                                                                                  calibrationQualityValues[analyte3][acqindex], ref newymx,
                                                                                  ref newymxOfssset, LEDTarget, false))
                                        {
                                            // For example, a fitted slope of 2.5, offset 50 and
                                            // target 1050 give an LED value of 400.
                                            newLEDvalue = (long)((LEDTarget - newymxOfssset) / newymx);
                                        }
                                        else
                                        {
                                            // The stored slope and offset are used when
                                            // DoLinearFit returns false.
                                            newLEDvalue = (long)((LEDTarget - this.Calibration.GetCalibrationData(analyte3).SlopeOffsets[acqindex]) / this.Calibration.GetCalibrationData(analyte3).Slopes[acqindex]);
                                        }
                                    }
                                    // An unchanged LED value is nudged 5 units toward the target
                                    // so the search does not stall.
                                    if (newLEDvalue == current_led_value)
                                    {
                                        // Example: emission 900 below a target of 1000 with an
                                        // unchanged LED of 300 gives 305.
                                        if (emission < LEDTarget)
                                        {
                                            newLEDvalue += 5;
                                        }
                                        else
                                        {
                                            newLEDvalue -= 5;
                                        }
                                    }
                                    // The value is narrowed to int for storage and sent to the
                                    // board unchanged.
                                    this.Calibration.GetCalibrationData(analyte3).LEDValues[acqindex] = (int)newLEDvalue;
                                    // set led in instrument
                                    IXfePoint2D Pos = ControllerEO.MapAnalyteOnBoard(analyte3, i, 0);
                                    ControllerEO.SetLEDValue(board, Pos.Row, Pos.Column, newLEDvalue);

                                    if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                                    {
                                        TraceHelper.WriteInfo("Measure2; Fine Autoled " + analyte3 + " " + emission.ToString() + " " + deviation.ToString()
                                                      + " " + current_led_value.ToString() + " " + newLEDvalue.ToString());
                                        TraceHelper.WriteInfo("Measure2; Fine Autoled " + analyte3
                                                       + " " + LocalData.GetTickData(analyte3).Emission_OFF[acqindex].ToString()
                                                    + " " + LocalData.GetTickData(analyte3).Emission_ON[acqindex].ToString());
                                    }
                                    // The search result is published for every LED on each tick.
                                    this.doCalibrationFoundLED(analyte3, acqindex, this.Calibration.GetCalibrationData(analyte3).LEDValues[acqindex],
                                                               this.Calibration.GetCalibrationData(analyte3).Emissions[acqindex],
                                                               this.Calibration.GetCalibrationData(analyte3).LEDCalibrationQuality[acqindex], "Fine in Measure");
                                }
                            }
                        }
                    }
                    // Only one of the two counters grows, according to the run type.
                    if (MeasureData.Calibration)
                    {
                        totalTime += 1;
                    }
                    else
                    {
                        numberOfCycles += 1;
                    }
                    // The tick is added before it is published, so NumTicks includes it at the
                    // final check.
                    this.CurrentData.AddTick(LocalOffData, createFirstRate);
                    if (!MeasureData.Calibration)
                    {
                        this.doControllerNewTick(LocalOffData, createFirstRate, false, visibleMeasure);
                        if (createFirstRate)
                        {
                            this._LastMeasureIsValid = false;
                        }
                    }
                    else
                    {
                        this.doControllerNewTick(null, false, true, visibleMeasure);

                    }
                    createFirstRate = false;
                }

                // The final quality check runs only for calibration runs.
                if (MeasureData.Calibration)
                {
                    foreach (string analyte3 in AnalytesToUse)
                    {
                        long LEDTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(analyte3);
                        if (MeasureData.Calibration || this.Calibration.GetCalibrationDone(analyte3))
                        {
                            for (Int32 i = 0; i < LEDsPerChannel; i++)
                            {
                                for (Int32 j = 0; j < channelsPerAnalyte; j++)
                                {
                                    Int32 acqindex = i * channelsPerAnalyte + j;
                                    double fd;
                                    // NumTicks − 1 is the last tick in CurrentData, which is this
                                    // run's last tick.
                                    Int32 NumTicks = (int)this.CurrentData.NumTicks;
                                    // The final check uses only the last tick, not the best one,
                                    // and only changes LEDs that are still Valid.
                                    fd = System.Math.Abs((double)this.CurrentData.RawData[(int)(NumTicks - 1)].GetTickData(analyte3).EmissionDelta(acqindex) - (double)LEDTarget);
                                    // Only Valid LEDs are rechecked and republished; an Invalid
                                    // LED stays Invalid.
                                    if (this.Calibration.GetCalibrationData(analyte3).LEDCalibrationQuality[acqindex] == CalibrationQuality.Valid)
                                    {
                                        if (System.Math.Abs(System.Math.Abs(fd / (double)this.AutoLEDCalibrationEngine.GetLEDTarget(analyte3))) > (double)this.CalibrationConfig.FinalValidityPercentage)
                                        {
                                            this.Calibration.GetCalibrationData(analyte3).LEDCalibrationQuality[acqindex] = CalibrationQuality.Invalid;
                                        }
                                        else
                                        {
                                            this.Calibration.GetCalibrationData(analyte3).LEDCalibrationQuality[acqindex] = CalibrationQuality.Valid;
                                        }
                                        this.doCalibrationFoundLED(analyte3, acqindex, this.Calibration.GetCalibrationData(analyte3).LEDValues[acqindex], this.Calibration.GetCalibrationData(analyte3).Emissions[acqindex], this.Calibration.GetCalibrationData(analyte3).LEDCalibrationQuality[acqindex], "Fine in Measure2");
                                    }
                                }
                            }
                            // Every calibrated analyte is marked done, whatever its LED quality.
                            this.Calibration.GetCalibrationData(analyte3).LEDCalibrationDone = true;
                        }
                    }
                }
                // Not restored if the run throws, so an error leaves the heartbeat LED off.
                if (!MeasureData.Calibration)
                {
                    ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).HeartbeatLED = LEDStatusToSet;
                    ((ControllerEOXFe_8Sim)ControllerEO).HeartbeatLED = LEDStatusToSet;
                }
            }
            catch (Exception exMeasure)
            {
                // The message names ControllerXFe_8 and MeasureStressTester.
                ControllerCommunication.PublishError("ControllerXFe_8.MeasureStressTester; Exception Caught. Ending Assay  {0} {1}", exMeasure.Message, exMeasure.InnerException);

                throw exMeasure;
            }
            TraceHelper.WriteInfo("Measure2; Measure2 Stress Tester COMPLETED {0} muber of ticks {1}", new object[] { DateTime.Now, MeasurementPoints.ToString() });
            return false;
        }

        /// <summary>
        /// The default plate type for this controller is always "F".
        /// </summary>
        public override string GetDefaultPlateType()
        {
            return "F";
        }

        /// <summary>
        /// Declared virtual rather than override, so it hides the base method: a call through a
        /// base-class reference runs only the base version. It adds board and boot-block revisions
        /// with two decimals (3.1 becomes "3.10"), stores the motor board revision in the
        /// configuration and saves it. It does nothing when disconnected.
        /// </summary>
        public virtual void FillVersionInfo(XFeVersionInfo vInfo)
        {
            if (!ControllerCommunication.Connected)
            {
                return;
            }
            // Base fields are filled first, then the simulated board revisions are added.
            base.FillVersionInfo(vInfo);
            vInfo.MainBoardBootBlock = ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).MainBootBlockRevision.ToString("F2");
            vInfo.MotorBoard = ((ControllerMotorXFe_8Sim)ControllerMotor).MotorBoardRevision.ToString("F2");
            vInfo.MotorBoardBootBlock = ((ControllerMotorXFe_8Sim)ControllerMotor).MotorBootBlockRevision.ToString("F2");
            // The motor board revision is stored as a number, not as the formatted string.
            InstrumentConfigurationData.VersionsSettings.MotorBoard = ((ControllerMotorXFe_8Sim)ControllerMotor).MotorBoardRevision;
            this.ConfigurationService.SaveInstrumentConfigurationData();
        }

        /// <summary>
        /// Scans an S19 file for the three bytes at load addresses 16426, 16427 and 16428 and turns
        /// them into a revision number.
        /// </summary>
        public override double GetRevisionFromS19File(string FileName)
        {
            // Digits are collected in the order their records appear in the file.
            List<Int32> rev = new List<Int32>();
            string recordString;
            StreamReader file = new StreamReader(@FileName);
            if (file == null)
            {
                return (double)0;
            }
            // Lines are read until the file ends or all three digits are found.
            while ((recordString = file.ReadLine()) != null)
            {
                // Records whose type character is '0' are skipped, so only data-bearing records
                // are searched for the revision bytes.
                if (recordString[1] != '0')
                {
                    // Each byte takes two hex characters, and the five non-data bytes of the
                    // record are taken off; a 42-character record gives 21 - 5 = 16 data bytes.
                    long length = (recordString.Length / 2) - 5;
                    // The four hex characters after the type and count give the load address of
                    // the record's first data byte.
                    long startAddress = Int64.Parse(recordString.Substring(4, 4), NumberStyles.HexNumber);
                    Int32 converted;
                    // Each address is tested on its own, because the three bytes may sit in one
                    // record or be split across two.
                    if ((16426 >= startAddress) && (16426 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16426 - startAddress);
                        // The data starts after four header bytes, so the byte at offset k in the
                        // record sits at character (4 + k) * 2.
                        String FirstByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        // The pair is parsed as decimal, not hex, and 30 is taken off, so the pair
                        // "33" gives the digit 3.
                        converted = Int32.Parse(FirstByte);
                        rev.Add(converted - 30);
                    }
                    // The second and third addresses use the same offset rule as the first.
                    if ((16427 >= startAddress) && (16427 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16427 - startAddress);
                        String SecondByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(SecondByte);
                        rev.Add(converted - 30);
                    }
                    if ((16428 >= startAddress) && (16428 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16428 - startAddress);
                        String ThirdByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(ThirdByte);
                        rev.Add(converted - 30);
                    }
                    // The scan stops once all three revision bytes are found, even if they span
                    // several records.
                    if (rev.Count == 3)
                    {
                        break;
                    }
                }
            }
            file.Close();
            file.Dispose();
            // The revision is digit one, then digit two as tenths, then digit three as hundredths;
            // digits 3, 1, 2 give 3.12. Fewer than three digits found throws on the index.
            return rev[0] + (double)rev[1] / 10.0 + (double)rev[2] / 100.0;
        }

        /// <summary>
        /// Checks compatibility. Unless ForcePowerCycle is set, it then warns about a file revision
        /// that is not newer than the installed one and either asks the user or cancels. Finally it
        /// prepares the loader, takes the boards offline and loads. Refusals and cancels publish
        /// FirmwareLoadEvent data and return true; once the load has run, LoadFirmware's result is
        /// returned unchanged.
        /// </summary>
        public override bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askForUserInput = true)
        {
            TraceHelper.WriteInfo("LoadFirmwareOnBoard; Board = {0}, File = {1} force = {2}", new object[] { Board.ToString(), FileName, ForcePowerCycle.ToString() });

            string partN = this.GetPartNumberFromS19FileName(FileName);
            // The revision used in the not-newer checks comes from the file name, through
            // GetRevisionFromS19FileName.
            double theRev = this.GetRevisionFromS19FileName(FileName);

            //1
            if (!this.IsFirmwareCompatible(FileName, Board))
            {
                // Without user input the refusal is silent apart from the return value.
                if (askForUserInput)
                {
                    this.RequestDisplayError(@"Load Firmware Failure", @"Revision is not compatible.", ClientAttentionRequest.ChoseCorrectFirmwareFile, LEDColor.Red);
                }
                // True means the load did not go ahead; false from this method means the load ran
                // and succeeded.
                return true;
            }
            bool isHexFile = false;
            // A .HEX file on the Main board is compared against the motor board revision instead
            // of the main firmware revision, and on failure returns to the PIC24 application
            // instead of the normal application.
            if (FileName.ToUpper().EndsWith(".HEX"))
            {
                isHexFile = true;
            }
            //2
            if (!ForcePowerCycle)
            {
                if (Board == BoardAddress.Main)
                {

                    // Equal revisions count as not newer: a file at 3.12 against an installed 3.12
                    // raises the warning.
                    if (!isHexFile && (theRev <= this.ControllerCommunication.FirmwareRevision))
                    {
                        FirmwareLoadEvent theEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                        LoadFirmwareChange data = new LoadFirmwareChange(LoadFirmwareChangeType.Warning, Board, (int)EventErrors.FirmwareNotNewer);
                        theEvent.Publish(data);

                        if (askForUserInput)
                        {
                            // With user input the load goes on unless the user ends the action;
                            // without it an older or equal revision always cancels.
                            this.WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.LoadFimware, "", true);
                            // When the user does not end the action, the code falls through and
                            // loads anyway.
                            if (EndCurrentAction)
                            {
                                data.Type = LoadFirmwareChangeType.Error;
                                data.Info = (int)EventErrors.LoadingCancelled;
                                theEvent.Publish(data);
                                return true;
                            }
                        }
                        else
                        {
                            // Without user input an older or equal revision always cancels.
                            data.Type = LoadFirmwareChangeType.Error;
                            data.Info = (int)EventErrors.LoadingCancelled;
                            theEvent.Publish(data);
                            return true;
                        }
                    }
                    else
                        if (isHexFile && (theRev <= ((ControllerMotorXFe_8Sim)this.ControllerMotor).MotorBoardRevision))
                        {
                            // A .HEX file on Main is compared with the motor board revision.
                            FirmwareLoadEvent theEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                            LoadFirmwareChange data = new LoadFirmwareChange(LoadFirmwareChangeType.Warning, Board, (int)EventErrors.FirmwareNotNewer);
                            theEvent.Publish(data);

                            if (askForUserInput)
                            {
                                this.WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.LoadFimware, "", true);
                                if (EndCurrentAction)
                                {
                                    data.Type = LoadFirmwareChangeType.Error;
                                    data.Info = (int)EventErrors.LoadingCancelled;
                                    theEvent.Publish(data);
                                    return true;
                                }
                            }
                            else
                            {
                                data.Type = LoadFirmwareChangeType.Error;
                                data.Info = (int)EventErrors.LoadingCancelled;
                                theEvent.Publish(data);
                                return true;
                            }
                        }
                }
                else if (theRev <= this.ControllerCommunication.GetEOFirmwareRevision(Board))
                {
                    // Boards other than Main are compared with that board's EO firmware revision.
                    FirmwareLoadEvent theEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    LoadFirmwareChange data = new LoadFirmwareChange(LoadFirmwareChangeType.Warning, Board, (int)EventErrors.FirmwareNotNewer);
                    theEvent.Publish(data);

                    if (askForUserInput)
                    {
                        this.WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.LoadFimware, "", true);
                        if (EndCurrentAction)
                        {
                            data.Type = LoadFirmwareChangeType.Error;
                            data.Info = (int)EventErrors.LoadingCancelled;
                            theEvent.Publish(data);
                            return true;
                        }
                    }
                    else
                    {
                        data.Type = LoadFirmwareChangeType.Error;
                        data.Info = (int)EventErrors.LoadingCancelled;
                        theEvent.Publish(data);
                        return true;
                    }
                }
            }
            //3
            if (this.ControllerLoader.PrepareLoadFirmwareOnBoard(Board, FileName))
            {
                // A true from PrepareLoadFirmwareOnBoard stops the load before any board goes
                // offline.
                return true;
            }
            // Go to application
            if (Board == BoardAddress.Main)
            {
                ((ControllerEOXFe_8Sim)ControllerEO).GoOffline(BoardAddress.Board_1, 15);
            }
            else
            {
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).GoOffline((int)5);
            }
            // LoadFirmware is called with false as its third argument. Its result decides the
            // return and any return-to-application step.
            bool result = this.ControllerLoader.LoadFirmware(Board, FileName, false);
            // On failure the loader is returned to running code, so the board is not left in its
            // loader.
            if (!result && !isHexFile)
            {
                ((ControllerLoaderXFe_8Sim)this.ControllerLoader).ReturnToApplication(Board);
            }
            // For a .HEX file the loader jumps to the PIC24 application instead.
            if (!result && isHexFile)
            {
                TraceHelper.WriteInfo("LoadFirmwareOnBoard; ReturnToApplication");
                ((ControllerLoaderXFe_8Sim)this.ControllerLoader).JumpToPIC24Application();
            }
            return result;
        }

        /// <summary>
        /// Picks boards by the part number taken from the file name. The first part number loads
        /// Main and then reloads the EEPROM. The second loads each EO board from address 1 up, with
        /// ForcePowerCycle set so the not-newer checks are skipped. The third loads Main without
        /// the reload. Any other part number loads nothing and returns false.
        /// </summary>
        public override bool LoadFirmwareFile(string FileName, bool askUserInput = true)
        {
            TraceHelper.WriteInfo("LoadFirmwareFile; Board = {0}", new object[] { FileName });
            string partN = this.GetPartNumberFromS19FileName(FileName);
            // Part numbers are compared as exact strings.
            if (partN == "102276-251")
            {
                // LoadFirmwareOnBoard returns false on success, so the EEPROM reload and Complete
                // event only follow a good load.
                bool theResult = this.LoadFirmwareOnBoard(BoardAddress.Main, FileName, false, askUserInput);
                // The EEPROM reload and the Complete event follow only a false result.
                if (!theResult)
                {
                    // reset and wait for it to finish
                    this.ControllerCommunication.ReloadEEPROM();
                    // Waits for the reload started above to finish before reporting completion.
                    Thread.Sleep(5000);
                    FirmwareLoadEvent theEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    LoadFirmwareChange evData = new LoadFirmwareChange(LoadFirmwareChangeType.Complete, BoardAddress.Main, 1);
                    theEvent.Publish(evData);
                }
                return theResult;
            }
            else if (partN == "102869-251")
            {
                // Starts at 1, so BoardAddress 0 is never written here; the first board that fails
                // stops the loop and returns true.
                for (int counter = 1; counter < this.ControllerEO.NumEOBoards; counter++)
                {
                    if (this.LoadFirmwareOnBoard((BoardAddress)counter, FileName, true, askUserInput))
                    {
                        return true;
                    }
                }
            }
            else if (partN == "102276-253")
            {
                // This part number loads Main with the same checks but no EEPROM reload or
                // completion event.
                return this.LoadFirmwareOnBoard(BoardAddress.Main, FileName, false, askUserInput);
            }
            // Also reached after every EO board has loaded without a true result.
            return false;
        }

        /// <summary>
        /// Returns false when the part number does not belong on the board, or when the file
        /// revision is below the minimum for that part; otherwise it returns true.
        /// </summary>
        public override bool IsFirmwareCompatible(string FileName, BoardAddress Board)
        {
            TraceHelper.WriteInfo("IsFirmwareCompatible; Board = {0}", new object[] { FileName });
            // The part number comes from the file name, as in the loaders.
            string partN = this.GetPartNumberFromS19FileName(FileName);
            TraceHelper.WriteInfo("IsFirmwareCompatible; PartNumber = {0}", new object[] { FileName });
            // A Main board only accepts the two part numbers checked here; any other part number
            // is refused for Main.
            if (!string.Equals(partN, "102276-251"))
            {
                // For example, Main with the Board_1 part number is refused here.
                if ((Board == BoardAddress.Main) && (!string.Equals(partN, "102276-253")))
                {
                    return false;
                }
            }
            // Board_1 only accepts this part number; every other board passes this check.
            if (!string.Equals(partN, "102869-251"))
            {
                // For example, Board_1 with a Main part number is refused here; boards other than
                // Main and Board_1 pass both checks for any part number.
                if (Board == BoardAddress.Board_1)
                {
                    return false;
                }
            }

            // The last branch compares against the motor board minimum for any part number that is
            // neither of the two named ones.
            double theRev = this.GetRevisionFromS19FileName(FileName);
            if (string.Equals(partN, "102276-251"))
            {
                // The minimum check passes when the file revision equals the minimum.
                if (this.GetMinimumFirmware(BoardAddress.Main) > theRev)
                {
                    return false;
                }
            }
            else
                if (string.Equals(partN, "102869-251"))
                {
                    // The Board_1 part number is checked against the Board_1 minimum, even when
                    // the file is meant for another EO board.
                    if (this.GetMinimumFirmware(BoardAddress.Board_1) > theRev)
                    {
                        return false;
                    }
                }
                else
                {
                    // Any other part number is checked against the motor controller's minimum
                    // firmware.
                    if (this.ControllerMotor.MinimumFirmware > theRev)
                    {
                        return false;
                    }
                }
            return true;
        }

        /// <summary>
        /// For each analyte and each LED position, measures the reference with the LED off and then
        /// on, 800 ms apart. It steps the analyte's reference gain until the difference lands
        /// between 1000 and 25000, or the gain hits a limit. Each try is stored in the calibration
        /// data and reported through doCalibrationReferenceGainSearch.
        /// </summary>
        public override void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
        {
            // The local wait is never set, so each WaitOne gives a full 800 ms pause.
            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Gain adjustment needs EO firmware 0.4 or newer; older boards skip it.
            if (this.ControllerCommunication.GetEOFirmwareRevision(BoardAddress.Board_1) < 0.4)
            {
                return;
            }
            foreach (String theAnalyte in AnalytesToCalibrate)
            {
                // The channel index runs on across rows and columns within one analyte and
                // restarts at 0 for the next analyte.
                int chanToUse = 0;
                for (int Row = 0; Row < this.ControllerEO.NumRowsPerAnalyte; Row++)
                {
                    for (int Column = 0; Column < this.ControllerEO.NumColumnsPerAnalyte; Column++)
                    {
                        // Analytes other than O2 and pH start at gain 0, and their gain is never
                        // written back.
                        int startGain = 0;
                        if (String.Equals("O2", theAnalyte))
                        {
                            startGain = (int)this.ControllerEO.GetSpecialProperty(BoardAddress.Board_1, "O2ReferenceGain");
                        }
                        else
                            if (String.Equals("pH", theAnalyte))
                            {
                                startGain = (int)this.ControllerEO.GetSpecialProperty(BoardAddress.Board_1, "pHReferenceGain");
                            }
                        // The LED position comes from the analyte's row and column mapping on
                        // Board_1.
                        IXfePoint2D pos = this.ControllerEO.MapAnalyteOnBoard(theAnalyte, Row, Column);

                        int newGain = startGain;
                        int NewGainAfterAdjust = newGain;
                        bool Done = false;
                        // For example, starting at gain 4 with a delta of 600, the gain becomes 8.
                        // A delta of 1300 at 8 then ends the search with success.
                        while (!Done)
                        {
                            wait.Reset();
                            wait.WaitOne(800);
                            // The off-reading is taken after the pause, with the LED still off
                            // from the previous try.
                            Int64 RefValueOff = this.ControllerEO.GetReferencePINDiodeData(BoardAddress.Board_1, this.ControllerEO.MapChannelOnBoard(theAnalyte, 0));
                            this.ControllerEO.SetLEDStatus(BoardAddress.Board_1, pos.Row, pos.Column, true);
                            wait.Reset();
                            wait.WaitOne(800);
                            Int64 RefValueOn = this.ControllerEO.GetReferencePINDiodeData(BoardAddress.Board_1, this.ControllerEO.MapChannelOnBoard(theAnalyte, 0));
                            this.ControllerEO.SetLEDStatus(BoardAddress.Board_1, pos.Row, pos.Column, false);
                            wait.Reset();
                            long emission = RefValueOn - RefValueOff;
                            // Overwritten on each try, so the last try's delta and gain remain.
                            this.Calibration.GetCalibrationData(theAnalyte).InitialReferenceDeltas[chanToUse] = (int)emission;
                            this.Calibration.GetCalibrationData(theAnalyte).GainValues[chanToUse] = newGain;
                            bool success = false;
                            // The gain doubles while the reference delta is under 1000 and halves
                            // while it is over 25000, between 0 and 64. A delta between the two is
                            // success; at 0 or 64 the loop ends without success.
                            if (emission < 1000)
                            {
                                switch (newGain)
                                {
                                    case 0:
                                        NewGainAfterAdjust = 1;
                                        break;
                                    case 1:
                                        NewGainAfterAdjust = 2;
                                        break;
                                    case 2:
                                        NewGainAfterAdjust = 4;
                                        break;
                                    case 4:
                                        NewGainAfterAdjust = 8;
                                        break;
                                    case 8:
                                        NewGainAfterAdjust = 16;
                                        break;
                                    case 16:
                                        NewGainAfterAdjust = 32;
                                        break;
                                    case 32:
                                        NewGainAfterAdjust = 64;
                                        break;
                                    case 64:
                                        Done = true;
                                        break;
                                    // A gain that is not a listed step leaves NewGainAfterAdjust
                                    // unchanged, so the loop repeats at the same gain.
                                    default:
                                        break;
                                }
                            }
                            else
                                if (emission > 25000)
                                {
                                    switch (newGain)
                                    {
                                        case 0:
                                            Done = true;
                                            break;
                                        case 1:
                                            NewGainAfterAdjust = 0;
                                            break;
                                        case 2:
                                            NewGainAfterAdjust = 1;
                                            break;
                                        case 4:
                                            NewGainAfterAdjust = 2;
                                            break;
                                        case 8:
                                            NewGainAfterAdjust = 4;
                                            break;
                                        case 16:
                                            NewGainAfterAdjust = 8;
                                            break;
                                        case 32:
                                            NewGainAfterAdjust = 16;
                                            break;
                                        case 64:
                                            NewGainAfterAdjust = 32;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    Done = true;
                                    success = true;
                                }
                            // Every try is reported, whether it succeeded or not.
                            doCalibrationReferenceGainSearch(theAnalyte, chanToUse, newGain, (int)emission, success);
                            if (!success)
                            {
                                newGain = NewGainAfterAdjust;
                                // The gain is a single board property per analyte, so the next
                                // position starts from the last gain set here.
                                if (String.Equals("O2", theAnalyte))
                                {
                                    this.ControllerEO.SetSpecialProperty(BoardAddress.Board_1, "O2ReferenceGain", newGain);
                                }
                                else
                                    if (String.Equals("pH", theAnalyte))
                                    {
                                        this.ControllerEO.SetSpecialProperty(BoardAddress.Board_1, "pHReferenceGain", newGain);
                                    }
                            }
                        }
                        // Each position uses the next channel slot in the calibration data.
                        chanToUse++;
                    }
                }
            }
        }

        /// <summary>
        /// Traces one gain-search step and publishes it as a ReferenceGainSearch calibration event.
        /// Quality is Valid on success and Invalid otherwise; SetValue carries the gain and
        /// OutputValue the reference delta.
        /// </summary>
        public void doCalibrationReferenceGainSearch(string Analyte, int Channel, int Gain, int Emission,
                                                    bool Success)
        {
            TraceHelper.WriteInfo("doCalibrationReferenceGainSearch; Reference search {0} {1} {2} {3} {4}", new object[] { Analyte, Channel.ToString(), Gain.ToString(), Emission.ToString(), Success.ToString() });
            CalibrationEvent_BG theEvent = EventAggregator.GetEvent<CalibrationEvent_BG>();
            CalibrationQuality way = CalibrationQuality.Invalid;
            if (Success)
            {
                way = CalibrationQuality.Valid;
            }
            theEvent.Publish(new CalibrationEventData() { Step = CalibrationStep.ReferenceGainSearch, Analyte = Analyte, Channel = Channel, Quality = way, SetValue = (long)Gain, OutputValue = (long)Emission });
        }

        #endregion

        #region Properties

        #region Instrument Descriptor
        /// <summary>
        /// The descriptor is fixed, whatever instrument was passed to Connect.
        /// </summary>
        public override InstrumentDescriptor Descriptor
        {
            get { return InstrumentDescriptor.XFe_8Sim; }
        }
        #endregion

        /// <summary>
        /// Reports simulation mode whatever reader or board types were created.
        /// </summary>
        public override bool SimulationMode
        {
            get { return true; }
        }

        /// <summary>
        /// Returns false without running any tests.
        /// </summary>
        public override bool PreRunProtocolTests()
        {
            return false;
        }

        #endregion

        #region Private

        /// <summary>
        /// After the base preparation, adds synthetic drift to each well's Emission_ON and
        /// CorrectedEmission. O2 rises and pH falls by 100 per tick since the last rate span began,
        /// and non-background wells also get an amount that grows with the well index. When NewRate
        /// is false, CurrentAssay must be an XfeAssay with at least one rate span.
        /// </summary>
        public override void PrepareTickData(CXFE_PlateTickData NewTick, bool NewRate)
        {
            base.PrepareTickData(NewTick, NewRate);
            // Fake an offset in the data based on the time elapsed since the last rate change
            int TimeSinceRateChange;
            // A new rate span restarts the drift from zero.
            if (NewRate)
            {
                TimeSinceRateChange = 0;
            }
            else
            {
                // Ticks since the last rate span began, used to make simulated data drift over
                // time.
                TimeSinceRateChange = (this.CurrentAssay as XfeAssay).AssayDataSet.PlateTickDataSets.Count() - (this.CurrentAssay as XfeAssay).AssayDataSet.RateSpans[(this.CurrentAssay as XfeAssay).AssayDataSet.RateSpans.Count - 1].StartTickIndex;
            }
            // The well count sets the per-well spread below.
            int WellsPerPlate = (this.CurrentAssay as XfeAssay).Plate.RowCount * (this.CurrentAssay as XfeAssay).Plate.ColumnCount;

            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                int adder = 0;
                int start = 0;
                int valueAppliedToPlate = 0;
                int valueAppliedoWells = 0;
                // Analytes other than O2 and pH get no drift.
                switch (analyte)
                {
                    case "O2":
                        valueAppliedToPlate = 100;
                        break;
                    case "pH":
                        valueAppliedToPlate = -100;
                        break;
                    default:
                        break;
                }
                // O2 goes up and pH goes down by 100 per tick across the plate; adder is integer
                // division, so with more than 100 wells per-well spread becomes 0.
                start = TimeSinceRateChange * valueAppliedToPlate;
                // For example, a 4 × 6 plate with O2 three ticks in gives start 300, adder 100 /
                // 24 = 4 and a per-index step of 12, so well index 5 gets 360.
                adder = valueAppliedToPlate / WellsPerPlate;
                valueAppliedoWells = TimeSinceRateChange * adder;

                foreach (Well well in (CurrentAssay as XfeAssay).Plate.Wells)
                {
                    int newadd = 0;
                    // Wells are indexed row by row: row 1, column 3 on a 12-column plate is index
                    // 15.
                    int index = well.RowIndex * (CurrentAssay as XfeAssay).Plate.ColumnCount + well.ColumnIndex;
                    // Only add to TickValues for non Background wells
                    if (well.ParentGroup == null || !well.ParentGroup.IsBackground)
                    {
                        newadd = start + index * valueAppliedoWells;
                    }

                    // Background wells keep newadd at 0 and get no drift at all, not even start.
                    // Emission_ON and CorrectedEmission need an entry for each well index.
                    NewTick.GetTickData(analyte).Emission_ON[index] += newadd;
                    NewTick.GetTickData(analyte).CorrectedEmission[index] += newadd;
                }
            }
        }

        /// <summary>
        /// SetAcqLEDStatus
        /// 
        /// Turn LED for Acquisition with ID Ac on or off for analyte
        /// </summary>
        /// <param name="AnalyteName"></param>
        /// <param name="Acq"></param>
        /// <param name="Status"></param>

        public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        {
            // Throws without a connection before any mapping is done.
            if (!(this.ControllerCommunication.Connected))
            {
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)", XFEApplicationExceptionType.NoConnection);
            }
            // Only acquisitions 0 to 7 exist; a negative index is not checked here.
            if (Acq >= 8)
            {
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)", XFEApplicationExceptionType.InvalidParameters);
            }
            BoardAddress Board = this.ControllerEO.MapBoard(AnalyteName);
            // Acq is used as the row with column 0, since each analyte has eight rows and one
            // column here.
            IXfePoint2D pos = ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, 0);
            // The board comes from the analyte mapping, unlike the fixed Board_1 reads in the
            // Measure loops.
            this.ControllerEO.SetLEDStatus(Board, pos.Row, pos.Column, Status);
        }
        /// <summary>
        /// PrepareAcqArrays
        /// </summary>

        public void PrepareAcqArrays()
        {
            // With one column the outer loop runs once with j at 0, so only acquisition 1 is
            // cleared. For example, row 3 of O2 is disabled for acquisition 1 and then enabled
            // again.
            Int32 NumberOfRows = 8;
            Int32 NumberOfColumns = 1;
            TraceHelper.WriteInfo("PrepareAcqArrays; xfe 8)");
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress board = this.ControllerEO.MapBoard(analyte);
                // The outer loops first disable every LED for acquisition 1; the second pass
                // enables each again, so every LED ends in acquisition 1.
                for (Int32 j = 0; j < NumberOfColumns; j++)
                {
                    for (Int32 Row = 0; Row < NumberOfRows; Row++)
                    {
                        for (Int32 i = 0; i < NumberOfColumns; i++)
                        {
                            IXfePoint2D pos = ControllerEO.MapAnalyteOnBoard(analyte, Row, i);
                            ControllerEO.EnableLEDForAcquisition(board, pos.Row, pos.Column, j + 1, false);
                        }
                    }
                }
            }
            // The second pass enables every row of every analyte for acquisition 1.
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress board = this.ControllerEO.MapBoard(analyte);
                for (Int32 Row = 0; Row < NumberOfRows; Row++)
                {
                    for (Int32 i = 0; i < NumberOfColumns; i++)
                    {
                        IXfePoint2D pos = ControllerEO.MapAnalyteOnBoard(analyte, Row, i);
                        ControllerEO.EnableLEDForAcquisition(board, pos.Row, pos.Column, 1, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the nine bytes at load addresses 16416 to 16424 from an S19 file by the same rule
        /// as GetRevisionFromS19File. It formats them as six digits, a dash and three digits; for
        /// example, the pair "35" gives the digit 5.
        /// </summary>
        private string GetPartNumberFromS19File(string FileName)
        {
            string returnValue = "";
            List<Int32> variables = new List<Int32>();
            string recordString;
            StreamReader file = new StreamReader(@FileName);
            if (file == null)
            {
                return returnValue;
            }
            // Lines are read until the file ends or nine digits are found.
            while ((recordString = file.ReadLine()) != null)
            {
                // Records whose type character is '0' are skipped, as in the revision reader.
                if (recordString[1] != '0')
                {
                    long length = (recordString.Length / 2) - 5;
                    long startAddress = Int64.Parse(recordString.Substring(4, 4), NumberStyles.HexNumber);
                    Int32 converted;
                    // Each address is tested on its own, because the nine bytes may span several
                    // records.
                    if ((16416 >= startAddress) && (16416 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16416 - startAddress);
                        // Same offset rule as the revision reader: byte k of the data is at
                        // character (4 + k) * 2, and each pair is parsed as decimal minus 30.
                        String FirstByte = recordString.Substring((4 + FirstIndex) * 2 ,2);
                        converted = Int32.Parse(FirstByte);
                        variables.Add(converted - 30);
                    }
                    if ((16417 >= startAddress) && (16417 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16417 - startAddress);
                        String SecondByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(SecondByte);
                        variables.Add(converted - 30);
                    }
                    if ((16418 >= startAddress) && (16418 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16418 - startAddress);
                        String ThirdByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(ThirdByte);
                        variables.Add(converted - 30);
                    }
                    if ((16419 >= startAddress) && (16419 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16419 - startAddress);
                        String FourthByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(FourthByte);
                        variables.Add(converted - 30);
                    }
                    if ((16420 >= startAddress) && (16420 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16420 - startAddress);
                        String FifthByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(FifthByte);
                        variables.Add(converted - 30);
                    }
                    if ((16421 >= startAddress) && (16421 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16421 - startAddress);
                        String SixthByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(SixthByte);
                        variables.Add(converted - 30);
                    }
                    if ((16422 >= startAddress) && (16422 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16422 - startAddress);
                        String SeventhByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(SeventhByte);
                        variables.Add(converted - 30);
                    }
                    if ((16423 >= startAddress) && (16423 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16423 - startAddress);
                        String EightByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(EightByte);
                        variables.Add(converted - 30);
                    }
                    if ((16424 >= startAddress) && (16424 < (startAddress + length)))
                    {
                        Int32 FirstIndex = (int)(16424 - startAddress);
                        String ninthByte = recordString.Substring((4 + FirstIndex) * 2, 2);
                        converted = Int32.Parse(ninthByte);
                        variables.Add(converted - 30);
                    }

                    // All nine bytes must be found; fewer leave the list short and the indexing
                    // below throws.
                    if (variables.Count == 9)
                    {
                        // The scan stops once nine digits are collected.
                        break;
                    }
                }
            }
            // The result is six digits, a dash, then three digits, matching the part-number
            // strings compared in the firmware methods.
            returnValue = variables[0].ToString();
            returnValue += variables[1].ToString();
            returnValue += variables[2].ToString();
            returnValue += variables[3].ToString();
            returnValue += variables[4].ToString();
            returnValue += variables[5].ToString();
            returnValue += "-";
            returnValue += variables[6].ToString();
            returnValue += variables[7].ToString();
            returnValue += variables[8].ToString();
            // The reader is closed after the string is built.
            file.Close();
            file.Dispose();
            return returnValue;
        }

        #endregion

        public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            // Returns the color stored before the call; the stored color itself is never updated.
            LEDColor result = _currentLED;

            // With publishEvent false the call does nothing but return the stored color.
            if (publishEvent)
            {
                // Publish Event
                EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(color); 
            }
            
            return result;
        }

        #region IInstrumentController

        /// <summary>
        /// The explicit interface members below only forward to the inherited members of the same
        /// name. A caller holding an IInstrumentController therefore reads and changes the same
        /// state as one holding the class.
        /// </summary>
        IControllerCommunication IInstrumentController.ControllerCommunication
        {
            get { return this.ControllerCommunication; }
            set { this.ControllerCommunication = value; }
        }

        IControllerBarcode IInstrumentController.ControllerBarcode
        {
            get { return this.ControllerBarcode; }
            set { this.ControllerBarcode = value; }
        }

        IControllerBarcode IInstrumentController.ControllerWandBarcode
        {
            get { return this.ControllerWandBarcode; }
            set { this.ControllerWandBarcode = value; }
        }

        IControllerEO IInstrumentController.ControllerEO
        {
            get { return this.ControllerEO; }
            set { this.ControllerEO = value; }
        }

        IControllerMotor IInstrumentController.ControllerMotor
        {
            get { return this.ControllerMotor; }
            set { this.ControllerMotor = value; }
        }

        IControllerMonitoring IInstrumentController.ControllerMonitoring
        {
            get { return this.ControllerMonitoring; }
            set { this.ControllerMonitoring = value; }
        }

        IControllerTemperature IInstrumentController.ControllerTemperature
        {
            get { return this.ControllerTemperature; }
            set { this.ControllerTemperature = value; }
        }

        IControllerInjection IInstrumentController.ControllerInjection
        {
            get { return this.ControllerInjection; }
            set { this.ControllerInjection = value; }
        }

        IControllerLCD IInstrumentController.ControllerLCD
        {
            get { return this.ControllerLCD; }
            set { this.ControllerLCD = value; }
        }

        IControllerLoader IInstrumentController.ControllerLoader
        {
            get { return this.ControllerLoader; }
            set { this.ControllerLoader = value; }
        }

        /// <summary>
        /// These result properties are read-only through the interface. StripCartridge writes its
        /// result only on the exception path.
        /// </summary>
        XFELoadCartridgeResultType IInstrumentController.LastLoadCartridgeResult { get { return this.LastLoadCartridgeResult; } }

        XFEStripCartridgeResultType IInstrumentController.LastStripCartridgeResult { get { return this.LastStripCartridgeResult; } }

        XFELoadPlateResultType IInstrumentController.LastLoadPlateResult { get { return this.LastLoadPlateResult; } }

        XFEMoveResultType IInstrumentController.LastMoveResult { get { return this.LastMoveResult; } }

        /// <summary>
        /// The three calibration durations are read-only through the interface.
        /// </summary>
        TimeSpan IInstrumentController.AutozeroCalibrationDuration
        {
            get { return this.AutozeroCalibrationDuration; }
        }

        TimeSpan IInstrumentController.CoarseCalibrationDuration
        {
            get { return this.CoarseCalibrationDuration; }
        }

        TimeSpan IInstrumentController.FineCalibrationDuration
        {
            get { return this.FineCalibrationDuration; }
        }

        bool IInstrumentController.InitialAutozeroValid
        {
            get { return this.InitialAutozeroValid; }
        }

        string IInstrumentController.Name
        {
            get { return this.Name; }
        }

        /// <summary>
        /// Forwards the engine switch flag both ways.
        /// </summary>
        bool IInstrumentController.SwitchToXFeCalibrationEngine
        {
            get
            {
                return this.SwitchToXFeCalibrationEngine;
            }
            set
            {
                this.SwitchToXFeCalibrationEngine = value;
            }
        }

        /// <summary>
        /// LoadPlate sets this when the plate reaches Measure, and clears it at the start of each
        /// load.
        /// </summary>
        bool IInstrumentController.CellPlateLoaded
        {
            get { return this.CellPlateLoaded; }
            set { this.CellPlateLoaded = value; }
        }

        IXFECalibrationConfiguration IInstrumentController.CalibrationConfig
        {
            get { return this.CalibrationConfig; }
        }

        IInstrumentType IInstrumentController.InstrumentType
        {
            get { return this.InstrumentType; }
        }

        /// <summary>
        /// The cartridge detection thresholds are forwarded as stored; the simulated
        /// DetectCartridge does not read them.
        /// </summary>
        Int64 IInstrumentController.CartridgeDetectionOFF 
        { 
            get { return this.CartridgeDetectionOFF; }
            set { this.CartridgeDetectionOFF = value; }
        }

        Int64 IInstrumentController.CartridgeDetectionON
        {
            get { return this.CartridgeDetectionON; }
            set { this.CartridgeDetectionON = value; }
        }

        Double IInstrumentController.CartridgeDetectionRatio
        {
            get { return this.CartridgeDetectionRatio; }
            set { this.CartridgeDetectionRatio = value; }
        }

        /// <summary>
        /// While true, MonitorDoor ignores the door and moving axes report the cartridge variant of
        /// the in-motion status.
        /// </summary>
        bool IInstrumentController.RunningProtocol
        {
            get
            {
                return this.RunningProtocol;
            }
            set
            {
                this.RunningProtocol = value;
            }
        }

        bool IInstrumentController.RunningTests
        {
            get
            {
                return this.RunningTests;
            }
        }

        /// <summary>
        /// Controls the timing file in Measure and the fine-calibration trace lines in Measure2.
        /// </summary>
        bool IInstrumentController.CreateCalibrationDebugFile
        {
            get
            {
                return this.CreateCalibrationDebugFile;
            }
            set
            {
                this.CreateCalibrationDebugFile = value;
            }
        }

        object IInstrumentController.RunningInstruction
        {
            get { return this.RunningInstruction; }
        }

        int IInstrumentController.PreCalibrationWaitTime
        {
            get
            {
                return this.PreCalibrationWaitTime;
            }
            set
            {
                this.PreCalibrationWaitTime = value;
            }
        }

        int IInstrumentController.PreCalibrationMixTime
        {
            get
            {
                return this.PreCalibrationMixTime;
            }
            set
            {
                this.PreCalibrationMixTime = value;
            }
        }

        int IInstrumentController.PreCalibrationNumCycles
        {
            get
            {
                return this.PreCalibrationNumCycles;
            }
            set
            {
                this.PreCalibrationNumCycles = value;
            }
        }

        int IInstrumentController.PreCalibrationWaitAfterLoading
        {
            get
            {
                return this.PreCalibrationWaitAfterLoading;
            }
            set
            {
                this.PreCalibrationWaitAfterLoading = value;
            }
        }

        int IInstrumentController.PreCalibrationWaitAfterLoadingAdjustment
        {
            get
            {
                return this.PreCalibrationWaitAfterLoadingAdjustment;
            }
            set
            {
                this.PreCalibrationWaitAfterLoadingAdjustment = value;
            }
        }

        /// <summary>
        /// Measure, Measure2 and PrepareTickData cast this to XfeAssay, so it must hold one
        /// whenever they run.
        /// </summary>
        object IInstrumentController.CurrentAssay
        {
            get { return this.CurrentAssay; }
            set { this.CurrentAssay = value; }
        }

        /// <summary>
        /// Connect overwrites this with the serial held in the store.
        /// </summary>
        string IInstrumentController.InstrumentSerialNumber
        {
            get
            {
                return this.InstrumentSerialNumber;
            }
            set
            {
                this.InstrumentSerialNumber = value;
            }
        }

        /// <summary>
        /// The default values written on explicit members are never used: a call through the
        /// interface takes the interface's own defaults.
        /// </summary>
        bool IInstrumentController.IsSerialNumberValid(string serialNumber = null, bool forceDouble0 = false)
        {
            return this.IsSerialNumberValid(serialNumber, forceDouble0);
        }

        bool IInstrumentController.IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber = null, bool forceDouble0 = false)
        {
            return this.IsSerialNumberValidWithMessage(out errorMessage, serialNumber, forceDouble0);
        }

        InstrumentDescriptor IInstrumentController.InstrumentDescriptorFromSerial(string serial)
        {
            return this.InstrumentDescriptorFromSerial(serial);
        }

        string IInstrumentController.GetSimulationInstrumentSerial()
        {
            return this.GetSimulationInstrumentSerial();
        }

        bool IInstrumentController.UseCartridgeDetection 
        {
            get
            {
                return this.UseCartridgeDetection;
            }
            set
            {
                this.UseCartridgeDetection = value;
            }
        }

        /// <summary>
        /// Read-only through the interface; DetectCartridge and the cartridge methods set it.
        /// </summary>
        bool IInstrumentController.CartridgeDetected
        {
            get
            {
                return this.CartridgeDetected;
            }
        }

        /// <summary>
        /// In simulation, setting this decides what DetectCartridge reports next.
        /// </summary>
        bool IInstrumentController.CartridgeWasLoaded
        {
            get
            {
                return this.CartridgeWasLoaded;
            }
            set
            {
                this.CartridgeWasLoaded = value;
            }
        }

        void IInstrumentController.ContinueAction(bool Abort = false)
        {
            this.ContinueAction(Abort);
        }

        void IInstrumentController.SetContinueCondition(int Condition)
        {
            this.SetContinueCondition(Condition);
        }

        void IInstrumentController.PauseAssay()
        {
            this.PauseAssay();
        }

        /// <summary>
        /// This value is saved to the store under CalibrationTolerance.
        /// </summary>
        double IInstrumentController.CalibrationValidityPercentage
        {
            get
            {
                return this.CalibrationValidityPercentage;
            }
            set
            {
                this.CalibrationValidityPercentage = value;
            }
        }

        /// <summary>
        /// This value is saved to the store under MaximumLEDExcitation.
        /// </summary>
        int IInstrumentController.CalibrationMaximumLED
        {
            get
            {
                return this.CalibrationMaximumLED;
            }
            set
            {
                this.CalibrationMaximumLED = value;
            }
        }

        /// <summary>
        /// This value is saved to the store as AtmosphericPressure, and is replaced from the store
        /// when the store holds a positive value.
        /// </summary>
        double IInstrumentController.DefaultAtmPressure
        {
            get
            {
                return this.DefaultAtmPressure;
            }
            set
            {
                this.DefaultAtmPressure = value;
            }
        }

        bool IInstrumentController.PlateOnTray
        {
            get
            {
                return this.PlateOnTray;
            }
        }

        /// <summary>
        /// The defaults written here are ignored, as with every explicit member; the interface's
        /// defaults apply.
        /// </summary>
        bool IInstrumentController.DoStripCartridge(bool SeperatedThread = true, bool NeedUser = true, bool EjectPlate = true, string Message = "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", ClientAttentionRequest Request = ClientAttentionRequest.RemoveCartridge, bool CloseDoorIfAbort = false, bool ReportErrors = true, bool AskForUtilityPlate = false)
        {
            return this.DoStripCartridge(SeperatedThread, NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate);
        }

        /// <summary>
        /// All twelve arguments are passed through in the same order.
        /// </summary>
        bool IInstrumentController.DoLoadCartridge(bool ReadBarcode,
                                                    bool AskCalibrant,
                                                    bool SeperatedThread = true,
                                                    bool NeedUser = true,
                                                    bool EjectSupportPlate = false,
                                                    string Message = "",
                                                    ClientAttentionRequest Request = ClientAttentionRequest.LoadCartridge,
                                                    bool DoPreload = true,
                                                    bool CloseDoorIfAbort = true,
                                                    bool ReportErrors = true,
                                                    string BarcodeImage = "",
                                                    bool FailOnBarcode = true)
        {
            return this.DoLoadCartridge(ReadBarcode, AskCalibrant, SeperatedThread, NeedUser, EjectSupportPlate, Message, Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode);
        }

        /// <summary>
        /// Passes the protocol and its options through unchanged.
        /// </summary>
        bool IInstrumentController.DoProtocol(List<object> Protocol,
                                                bool initializeDelegates = true,
                                                IList<String> AnalytesSet = null,
                                                bool SeperatedThread = true,
                                                bool KeepLoadedCartridge = false)
        {
            return this.DoProtocol(Protocol, initializeDelegates, AnalytesSet, SeperatedThread, KeepLoadedCartridge);
        }

        bool IInstrumentController.DoInject(List<int> PortList, bool SeperatedThread = true)
        {
            return this.DoInject(PortList, SeperatedThread);
        }

        /// <summary>
        /// All eleven calibration options are passed through in the same order.
        /// </summary>
        bool IInstrumentController.DoCalibration(IList<String> AnalytesToCalibrate,
                                                  bool DoOffset = true,
                                                  bool DoLED = true,
                                                  bool LoadCartridge = false,
                                                  bool ReadBarcode = false,
                                                  bool ManualAutozero = false,
                                                  bool ManualLED = false,
                                                  bool SeperatedThread = true,
                                                  bool AddToCurrentAssay = true,
                                                  bool UseNewCalibration = false,
                                                  bool DoPreCalibration = false)
        {
            return this.DoCalibration(AnalytesToCalibrate, DoOffset, DoLED, LoadCartridge, ReadBarcode, ManualAutozero, ManualLED, SeperatedThread, AddToCurrentAssay, UseNewCalibration, DoPreCalibration);
        }

        bool IInstrumentController.DoLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            return this.DoLoadFirmwareOnBoard(Board, FileName);
        }

        /// <summary>
        /// Forwards the analytes and point count unchanged.
        /// </summary>
        bool IInstrumentController.DoMeasure(IList<String> AnalytesToMeasure, Int32 NumPoints)
        {
            return this.DoMeasure(AnalytesToMeasure, NumPoints);
        }

        bool IInstrumentController.DoMoveTray(Object Info, bool SeperatedThread = true)
        {
            return this.DoMoveTray(Info, SeperatedThread);
        }

        bool IInstrumentController.DoMoveProbes(Object Info, bool SeperatedThread = true)
        {
            return this.DoMoveProbes(Info, SeperatedThread);
        }

        bool IInstrumentController.DoLoadPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.LoadCartridge, bool readPlateBarcode = false)
        {
            return this.DoLoadPlate(SeperatedThread, Message, Request,readPlateBarcode);
        }

        bool IInstrumentController.DoEjectPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.RemoveCartridge)
        {
            return this.DoEjectPlate(SeperatedThread, Message, Request);
        }
        
        bool IInstrumentController.DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile)
        {
            return this.DoSetAgitateStatus(Status, useSettingsFromPlateFile);
        }

        void IInstrumentController.AbortAction()
        {
            this.AbortAction();
        }

        void IInstrumentController.IgnoreErrorInAction()
        {
            this.IgnoreErrorInAction();
        }

        void IInstrumentController.EnableManualBarcodeInput()
        {
            this.EnableManualBarcodeInput();
        }

        bool IInstrumentController.SetOpenTrayForBarcode(bool open)
        {
            return this.SetOpenTrayForBarcode(open);
        }

        bool IInstrumentController.SetBarcodeAndContinueAction(String Barcode)
        {
            return this.SetBarcodeAndContinueAction(Barcode);
        }

        double IInstrumentController.GetCurrentTrayTemperature()
        {
            return this.GetCurrentTrayTemperature();
        }

        bool IInstrumentController.GetCurrentTemperatureAlarmStatus()
        {
            return this.GetCurrentTemperatureAlarmStatus();
        }

        void IInstrumentController.ResetTemperatureAlarm()
        {
            this.ResetTemperatureAlarm();
        }

        bool IInstrumentController.IsCurrentTemperatureValid()
        {
            return this.IsCurrentTemperatureValid();
        }

        bool IInstrumentController.IsTrayOpen()
        {
            return this.IsTrayOpen();
        }

        /// <summary>
        /// Measure also calls this for each analyte before a measurement, with the assay's target.
        /// </summary>
        void IInstrumentController.SetLEDTarget(String AnalyteName, Int64 Target)
        {
            this.SetLEDTarget(AnalyteName, Target);
        }

        /// <summary>
        /// LoadCalibrationSettings sets the dark target through the base method, not through this
        /// member.
        /// </summary>
        void IInstrumentController.SetDarkOffsetTarget(Int64 Target)
        {
            this.SetDarkOffsetTarget(Target);
        }

        Int64 IInstrumentController.GetDefaultOffsetTarget()
        {
            return this.GetDefaultOffsetTarget();
        }

        /// <summary>
        /// LoadCalibrationSettings passes the stored autozero values here, narrowed to int.
        /// </summary>
        void IInstrumentController.SetDefaultOffsetTarget(int Default, int Min = 0, int Max = 0)
        {
            this.SetDefaultOffsetTarget(Default, Min, Max);
        }

        void IInstrumentController.SaveLEDSettingsToService()
        {
            this.SaveLEDSettingsToService();
        }

        Int64 IInstrumentController.GetLEDTarget(String AnalyteName)
        {
            return this.GetLEDTarget(AnalyteName);
        }

        Int64 IInstrumentController.GetDarkOffsetTarget(String AnalyteName)
        {
            return this.GetDarkOffsetTarget(AnalyteName);
        }

        void IInstrumentController.SetLedValueInCalibration(String AnalyteName, int Row, int Column, int LedValue)
        {
            this.SetLedValueInCalibration(AnalyteName, Row, Column, LedValue);
        }

        void IInstrumentController.SetOffsetInCalibration(String AnalyteName, int Channel, int Value)
        {
            this.SetOffsetInCalibration(AnalyteName, Channel, Value);
        }

        Object IInstrumentController.GetCurrentCalibrationValue(String AnalyteName, String Name, int Index = 0)
        {
            return this.GetCurrentCalibrationValue(AnalyteName, Name, Index);
        }

        /// <summary>
        /// Forwards the temperature monitoring settings unchanged.
        /// </summary>
        void IInstrumentController.SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, Double TemperatureDrift, Double TemperatureTarget)
        {
            this.SetTemperatureMonitoringInfo(HeaterStatus, Active, TemperatureDrift, TemperatureTarget);
        }

        bool IInstrumentController.IsAssayCompatible(IXfeAssay theAssay)
        {
            return this.IsAssayCompatible(theAssay);
        }

        /// <summary>
        /// Returns true when the door, a cancel or a lost connection should stop the running
        /// action, as the move methods use it.
        /// </summary>
        bool IInstrumentController.MonitorInstrument(bool ReadTemperature = true)
        {
            return this.MonitorInstrument(ReadTemperature);
        }

        Int16 IInstrumentController.AskForProtocolChange(Object RequestedChange)
        {
            return this.AskForProtocolChange(RequestedChange);
        }

        bool IInstrumentController.CanDeleteInstruction(int InstructionPosition)
        {
            return this.CanDeleteInstruction(InstructionPosition);
        }

        bool IInstrumentController.CanModifyInstruction(int InstructionPosition)
        {
            return this.CanModifyInstruction(InstructionPosition);
        }

        bool IInstrumentController.CanInsertInstruction(int InstructionPosition)
        {
            return this.CanInsertInstruction(InstructionPosition);
        }

        int IInstrumentController.GetCurrentInstructionPosition()
        {
            return this.GetCurrentInstructionPosition();
        }

        void IInstrumentController.ResetDoorTimer()
        {
            this.ResetDoorTimer();
        }

        /// <summary>
        /// StripCartridge's failure path in Connect also calls this.
        /// </summary>
        void IInstrumentController.Disconnect()
        {
            this.Disconnect();
        }

        double IInstrumentController.GetMinimumFirmware(BoardAddress Board)
        {
            return this.GetMinimumFirmware(Board);
        }

        /// <summary>
        /// Forwards the reload flag unchanged.
        /// </summary>
        void IInstrumentController.ReloadEEPROMDefaults(bool reload = false)
        {
            this.ReloadEEPROMDefaults(reload);
        }

        void IInstrumentController.ReloadConfigurationSettings()
        {
            this.ReloadConfigurationSettings();
        }

        void IInstrumentController.SetAutozeroParameters(int DefaultOffset, int TargetEmission)
        {
            this.SetAutozeroParameters(DefaultOffset, TargetEmission);
        }

        void IInstrumentController.ClearCalibration()
        {
            this.ClearCalibration();
        }

        int IInstrumentController.GetContinueCondition()
        {
            return this.GetContinueCondition();
        }

        /// <summary>
        /// Forwards the gain for one analyte position.
        /// </summary>
        void IInstrumentController.SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value)
        {
            this.SetGainValueInCalibration(AnalyteName, Row, Column, Value);
        }

        #endregion

    }
}
