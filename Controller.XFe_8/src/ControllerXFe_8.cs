/*
 * Controls an eight-well instrument through a single controller object. On connect it builds the
 * monitoring, LCD, injection, barcode, motor, temperature, loader and EO sub-controllers and
 * reconciles settings between the configuration service, the board EEPROMs and a virtual EEPROM
 * image that the monitoring controller keeps and flushes to the X drive. Tray (X) and probe (Z)
 * moves are sequenced for plate load, cartridge load, strip and measurement, with
 * MonitorInstrument checks between moves and results kept in Last*Result fields. Measure and
 * Measure2 acquire ticks into CurrentData and, in calibration runs, steer each well's LED toward
 * the engine's target. Most methods rely on objects that Connect creates: the sub-controllers,
 * Calibration and the autozero and LED engines. The explicit IInstrumentController members forward
 * to the inherited state and methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using ControllerBase;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Instrument.Controller;

using MIRONO.Infrastructure.Interfaces.Services;

using MIRONO.Infrastructure;
using XFECore;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_8
{
    /// <summary>
    /// MEF export as a non-shared part: every import of IInstrumentController gets its own
    /// controller, each with its own wait handle and virtual EEPROM flags.
    /// </summary>
    [Export(typeof(IInstrumentController))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ControllerXFe_8 : XFeControllerBase, IInstrumentController
    {
        /// <summary>
        /// Door state from the previous MonitorDoor reading. The prompt logic compares the new
        /// reading with this value, so an open or close prompt is raised once per change and not on
        /// every poll. InitDefaults sets it false, so an open door on the first idle poll counts as
        /// a change.
        /// </summary>
        private bool          _lastDoorStatus;
        /// <summary>
        /// Starts true in InitDefaults. Measure and Measure2 set it false after their first
        /// non-calibration tick, and no method in this class sets it back to true.
        /// </summary>
        public bool _LastMeasureIsValid;
        /// <summary>
        /// Shared batching switch for the virtual EEPROM. When true, SaveSettingToEEPROM and the
        /// serial setter flush the image after each write. The batch savers set it false, write
        /// several values and flush once. A nested saver that finds it already false leaves both
        /// the flag and the flush to the caller that turned it off.
        /// </summary>
        private bool _autosave = true;
        /// <summary>
        /// Latch for CheckManifoldTemperature. It is true while the manifold is out of its band, so
        /// the warning and the audit alert are written once when the manifold leaves the band and
        /// once when it returns, not on every check.
        /// </summary>
        private bool _lastManifoldTemperatureError;

        /// <summary>
        /// Backing field for IsEclipse. Connect sets it false on every connect. When it is true,
        /// IsPlateCompatible narrows the plate types the base class accepts.
        /// </summary>
        private bool _isEclipse;
        /// <summary>
        /// Manual-reset event that no code in this class signals. Reset followed by WaitOne(n)
        /// therefore always waits the full n milliseconds and works as a delay, for example the
        /// one-second ring push and the three-second pause before the unload in Connect.
        /// </summary>
        private EventWaitHandle _waitHandle;
        private LEDColor _currentLED;

        /// <summary>
        /// Sets up only the state that exists before any connection. The sub-controllers,
        /// Calibration and the LED engine are created later, when Connect or ReConnect calls
        /// InitInterfaces and loads settings.
        /// </summary>
        public ControllerXFe_8()
        {

            InitDefaults();
            this.Name = "ControllerXFe_8";

            // CurrentData collects every tick that Measure and Measure2 add. Their calibration
            // code reads earlier ticks back from it: the previous point for the LED step and all
            // ticks for the final choice. It is built with the same count of 8 that those methods
            // use for wells.
            this.CurrentData = new CXFERawData(8);
            _lastManifoldTemperatureError = false;
            // Stays null until Connect creates the engine. ReConnect disposes the engine before
            // replacing it.
            this.AutoZeroCalibrationEngine = null;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        }

        /// <summary>
        /// Resets the per-connection flags to their starting values. It is called only from the
        /// constructor.
        /// </summary>
        private void InitDefaults()
        {
            _lastDoorStatus = false;
            _LastMeasureIsValid = true;
        }

        #region ControllerBase overrides


        /// <summary>
        /// Loads equilibration, measurement and calibration settings from the virtual EEPROM, or
        /// pushes config values into it when missing or forced. The load methods shown always
        /// return false, so the final save runs only if an override returns true.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate)
        {
            // GetSpecialProperty returns object, so this unboxing cast needs the monitoring
            // controller to return a boxed bool. Without a virtual EEPROM the configuration values
            // stay as they are and nothing is saved.
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            // Collects the load results so the configuration is saved at most once, after all
            // three groups have run.
            bool needToSave = false;

            // Equilibration
            if (LoadEquilibrationSettings(forceEEPROMUpdate))
                needToSave = true;

            // Measurement
            if (LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate))
                needToSave = true;

            // Calibration
            if (LoadCalibrationSettings(forceEEPROMUpdate, false))
                needToSave = true;

            // Saves the instrument configuration, not the EEPROM image; the EEPROM writes inside
            // the load methods are flushed by the savers they call.
            if (needToSave)
                _configurationService.SaveInstrumentConfigurationData();


        }

        /// <summary>
        /// Pushes the current configuration and calibration values into all three virtual EEPROM
        /// groups. Connect calls it when LoadVirtualEEPROMFromXDrive returns true. Because
        /// _autosave is false when each group saver starts, none of them restores the flag or
        /// flushes.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            // Autosave is turned off so the three groups are written in one batch, then the
            // virtual EEPROM is flushed once at the end.
            _autosave = false;
            // Equilibration values come from the seven equilibration settings of the configuration
            // service.
            SaveEquilibrationSettingsToEEPROM();
            // Measurement values are the base DefaultAtmPressure and the ProtocolFirstRun
            // configuration flag.
            SaveMeasurementSettingsToEEPROM();
            // Calls the override below, which always runs the base save first and then writes the
            // thirteen calibration values.
            SaveCalibrationSettings();
            // Autosave is switched back on before the single flush, so single writes made
            // afterwards are saved at once again.
            _autosave = true;
            (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
        }

        /// <summary>
        /// Maps a setting name to one field of the virtual EEPROM image and returns it boxed in the
        /// field's own type. Callers must unbox with the exact type. The loaders use int for
        /// DarkTarget, the LED limit, counts and times; double for the tolerance, validity
        /// percentage and pressure; long for the three autozero values; and bool for FirstUse and
        /// EquilibrateON.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            // Without a virtual EEPROM, FirstUse and EquilibrateON read false and every other name
            // reads 0. The callers cast the result, so 0 boxed as int only suits int casts.
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable") && Name != "FirstUse" && Name != "EquilibrateON")
                return 0;

            // Repeats the availability check. Any name that reaches this line is FirstUse or
            // EquilibrateON, so those two read false without a virtual EEPROM.
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return false;

            switch (Name)
            {
              #region Calibration

                // DarkTarget is unboxed as int by LoadCalibrationSettings and then widened to long
                // for SetDarkOffsetTarget.
                case "DarkTarget":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.DarkTarget;
                case "MaximumLEDExcitation":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.MaximumLED;
                case "CalibrationTolerance":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.CalibrationTolerance;
                case "FinalValidityPercentage":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.FinalValidityPrct;
                case "NumCalibrationPoint":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.NumCalibrationPoint;
                // The three autozero fields are unboxed as long by LoadCalibrationSettings and
                // narrowed to int before SetDefaultOffsetTarget.
                case "AutozeroDefault":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroDefault;
                case "AutozeroMin":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroMin;
                case "AutozeroMax":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroMax;
                case "PreCalibrationCycleCountTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibCycleCount;
                case "PreCalibrationMixTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibMixTime;
                case "PreCalibrationWaitTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibWaittime;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibWaitAfterTempAdjust;
                case "WaitAfterLoadingDuration":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.WaitAfterLoadDuration;
                #endregion

                #region Measurement

                // The pressure also marks whether the measurement block holds data.
                // LoadMeasurementSettingsFromEEProm treats a value at or below zero as empty and
                // then pushes the configuration values.
                case "AtmosphericPressure":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MeasurementData.AtmosphericPressure;
                case "EquilibrateON":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateON;
                case "EquilibrateCycleCount":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateCycleCount;
                case "EquilibrateMixTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateMixTime;
                case "EquilibrateWaitTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateWaitTime;
                // The initial cycle count marks whether the equilibration block holds data. A
                // value at or below zero makes LoadEquilibrationSettings write the configuration
                // values.
                case "InitialEquilibrateCycleCount":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateCycleCount;
                case "InitialEquilibrateMixTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateMixTime;
                case "InitialEquilibrateWaitTime":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateWaitTime;
                // FirstUse is stored in the measurement block next to the pressure and is copied
                // to the ProtocolFirstRun setting on load.
                case "FirstUse":
                    return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MeasurementData.FirstUse;
                
                #endregion

                // An unknown name returns a boxed int 0. Casting it to double, long or bool
                // throws.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Stores one value into the virtual EEPROM image by name. Value must box exactly the type
        /// cast in its case, because unboxing a boxed int as double or long throws. For example, an
        /// AtmosphericPressure of 0 passed as an int fails, while 0.0 works. A name with no case
        /// changes nothing, but the flush at the end still runs when autosave is on.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            // The switch only updates the image in memory. Saving to the X drive happens after the
            // switch, and for PreCalibrationCycleCountTime also inside its own case.
            switch (Name)
            {
              #region Calibration

                case "DarkTarget":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.DarkTarget = (int)Value;
                    break;
                case "MaximumLEDExcitation":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.MaximumLED = (int)Value;
                    break;
                case "CalibrationTolerance":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.CalibrationTolerance = (double)Value;
                    break;
                case "FinalValidityPercentage":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.FinalValidityPrct = (double)Value;
                    break;
                case "NumCalibrationPoint":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.NumCalibrationPoint = (int)Value;
                    break;
                // The three autozero cases unbox a long, so SaveCalibrationSettings must pass
                // CalibrationConfig values that are boxed as long.
                case "AutozeroDefault":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroDefault = (long)Value;
                    break;
                case "AutozeroMin":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroMin = (long)Value;
                    break;
                case "AutozeroMax":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.AutoZeroMax = (long)Value;
                    break;
                case "PreCalibrationCycleCountTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibCycleCount = (int)Value;
                    // This case flushes on its own while autosave is on, and the common flush
                    // below then saves a second time.
                    if (_autosave)
                    {
                        (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
                    }
                    break;
                case "PreCalibrationMixTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibMixTime = (int)Value;
                    break;
                case "PreCalibrationWaitTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibWaittime = (int)Value;
                    break;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.PreCalibWaitAfterTempAdjust = (int)Value;
                    break;
                case "WaitAfterLoadingDuration":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.CalibData.WaitAfterLoadDuration = (int)Value;
                    break;
                #endregion


                #region Measurement

                // Pressure is unboxed as double. SaveMeasurementSettingsToEEPROM passes
                // DefaultAtmPressure, which meets this.
                case "AtmosphericPressure":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MeasurementData.AtmosphericPressure = (double)Value;
                    break;
                // The two boolean settings take the bool that ConfigurationService.Get<bool>
                // returns in the equilibration and measurement savers.
                case "EquilibrateON":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateON = (bool)Value;
                    break;
                case "EquilibrateCycleCount":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateCycleCount = (int)Value;
                    break;
                case "EquilibrateMixTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateMixTime = (int)Value;
                    break;
                case "EquilibrateWaitTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.EquilibrateWaitTime = (int)Value;
                    break;
                case "InitialEquilibrateCycleCount":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateCycleCount = (int)Value;
                    break;
                case "InitialEquilibrateMixTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateMixTime = (int)Value;
                    break;
                case "InitialEquilibrateWaitTime":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.EquilibrationData.InitialEquilibrateWaitTime = (int)Value;
                    break;
                case "FirstUse":
                    (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MeasurementData.FirstUse = (bool)Value;
                    break;
                #endregion
            }
            // Each single write is saved to the X drive unless a batch save has turned autosave
            // off.
            if (_autosave)
                (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
        }
        #endregion //ControllerBase overrides


        #region Serial number
        /// <summary>
        /// Serial number kept in the virtual EEPROM image. Connect compares it with the
        /// configuration serial and, if it is in the old six-character form, rewrites it.
        /// </summary>
        public override string InstrumentSerialNumberEEPROM
        {
            get
            {
                // Without a virtual EEPROM the getter returns an empty string. Connect then treats
                // the EEPROM serial as missing and writes the configuration serial through the
                // setter, which ignores the write.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                    return "";
                return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.InstrumentSerialNumber;
            }
            set
            {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                    return;

                (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.InstrumentSerialNumber = value;
                // A serial write on its own is flushed immediately unless a batch has switched
                // autosave off.
                if (_autosave)
                    (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
            }
        }

        #endregion


        #region EEPROM

        // All Equilibration settings default is in Equilibration settings in the config file
        public bool LoadEquilibrationSettings(bool forceEEPROMUpdate)
        {
            // Without a virtual EEPROM nothing is read or written, and the configuration keeps its
            // own equilibration values.
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return false;

            // A non-positive initial cycle count marks the equilibration block as empty, so the
            // config values are written instead.
            int equilCycle = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
            // forceEEPROMUpdate overwrites even a filled block. Example: a stored count of 3
            // normally takes the load branch, but with the flag set the configuration values are
            // written over it.
            if (equilCycle <= 0 || forceEEPROMUpdate)
            {
                // The audit entry is written before the push. It has the fixed component name
                // EEPROM and Queue false.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry { TimeStamp = DateTime.Now,
                                                                        Component = "EEPROM",
                                                                            Description = string.Format("No Equilibration settings in virtual EEPROM. Sending Equilibration settings from the Config file to the EEPROM."),
                                                                            Queue = false
                                                                        });
                // Writes all seven equilibration values with one flush, or leaves the flush to an
                // outer batch if autosave is already off.
                SaveEquilibrationSettingsToEEPROM();
            }
            else
            {
                // Load them from EEPROM
                int val = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
                // Each EEPROM value is written back to the configuration as invariant-culture
                // text. The marker count read above is read a second time here.
                ConfigurationService.Set(ConfigurationSetting.EquilibrateCycleCountINIT, val.ToString(CultureInfo.InvariantCulture));
                val = (int)ReadSettingFromEEPROM("InitialEquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateMixTimeINIT, val.ToString(CultureInfo.InvariantCulture));
                val = (int)ReadSettingFromEEPROM("InitialEquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateWaitTimeINIT, val.ToString(CultureInfo.InvariantCulture));
                val = (int)ReadSettingFromEEPROM("EquilibrateCycleCount");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateCycleCount, val.ToString(CultureInfo.InvariantCulture));
                val = (int)ReadSettingFromEEPROM("EquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateMixTime, val.ToString(CultureInfo.InvariantCulture));
                val = (int)ReadSettingFromEEPROM("EquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateWaitTime, val.ToString(CultureInfo.InvariantCulture));
                // EquilibrateON is unboxed as bool. Its text form, True or False, goes to the
                // EquilibrationON setting.
                bool bVal = (bool)ReadSettingFromEEPROM("EquilibrateON");
                ConfigurationService.Set(ConfigurationSetting.EquilibrationON, bVal.ToString(CultureInfo.InvariantCulture));
            }

            return false;
        }

        /// <summary>
        /// Copies the seven equilibration settings from the configuration into the virtual EEPROM.
        /// When called with autosave on, it batches the writes and flushes once. When a caller such
        /// as SaveAllSettingsToEEPROM has already switched autosave off, it leaves the flag off and
        /// does not flush.
        /// </summary>
        public void SaveEquilibrationSettingsToEEPROM()
        {
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            // Remembers whether a caller is already batching. Only the outermost batch turns
            // autosave back on and flushes.
            bool restoreAutoSave = true;
            if (_autosave == false)
                restoreAutoSave = false;

            // Stops SaveSettingToEEPROM from flushing after each of the seven writes below.
            _autosave = false;
            // Get<int> returns an int, which boxes to the type the int casts in
            // SaveSettingToEEPROM expect.
            SaveSettingToEEPROM("InitialEquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateCycleCountINIT));
            SaveSettingToEEPROM("InitialEquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateMixTimeINIT));
            SaveSettingToEEPROM("InitialEquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateWaitTimeINIT));
            SaveSettingToEEPROM("EquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateCycleCount));
            SaveSettingToEEPROM("EquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateMixTime));
            SaveSettingToEEPROM("EquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateWaitTime));
            // The on/off flag is read with Get<bool> to match the bool cast in the EquilibrateON
            // case.
            SaveSettingToEEPROM("EquilibrateON", ConfigurationService.Get<bool>(ConfigurationSetting.EquilibrationON));

            if (restoreAutoSave)
            {
                _autosave = true;
                (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
            }
        }

        // All Measurement settings default is in Calibration settings in the config file
        public bool LoadMeasurementSettingsFromEEProm(bool forceEEPROMUpdate)
        {
            // This check reads the typed property instead of GetSpecialProperty, so it assumes
            // ControllerMonitoring is a ControllerMonitoringXFe_8.
            if (!(ControllerMonitoring as ControllerMonitoringXFe_8).VirtualEEPROMAvailable)
                return false;


            // A non-positive stored pressure marks the measurement block as empty.
            double pressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");
            // Example: an image that was never filled reads a pressure of 0, takes this branch and
            // writes DefaultAtmPressure. A positive stored pressure takes the load branch unless
            // the update is forced.
            if ( pressure <= 0 || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                                                         {
                                                             TimeStamp = DateTime.Now,
                                                             Component = "EEPROM",
                                                             Description = string.Format("No Measurement settings in virtual EEPROM. Sending Measurement settings from the Config file to the EEPROM."),
                                                             Queue = false
                                                         });
                // Writes DefaultAtmPressure and the first-run flag as the new measurement block.
                SaveMeasurementSettingsToEEPROM();
            }
            else
            {
                // Load them from EEPROM
                DefaultAtmPressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");
                // FirstUse goes to the ProtocolFirstRun configuration setting as text. The
                // pressure read just before goes to the base DefaultAtmPressure field instead.
                bool val =  (bool)ReadSettingFromEEPROM("FirstUse");
                ConfigurationService.Set(ConfigurationSetting.ProtocolFirstRun, val.ToString(CultureInfo.InvariantCulture));
            }

            // Both branches return false, so no caller saves the configuration because of this
            // method.
            return false;
        }
        /// <summary>
        /// Stores DefaultAtmPressure and the ProtocolFirstRun flag in the virtual EEPROM. The
        /// nested-batch handling is the same as in the equilibration saver: only a call that
        /// started with autosave on turns it back on and flushes.
        /// </summary>
        public void SaveMeasurementSettingsToEEPROM()
        {
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            bool restoreAutoSave = true;
            if (_autosave == false)
                restoreAutoSave = false;

            _autosave = false;

            // DefaultAtmPressure is boxed as double, as the AtmosphericPressure case requires.
            SaveSettingToEEPROM("AtmosphericPressure", DefaultAtmPressure);
            SaveSettingToEEPROM("FirstUse", ConfigurationService.Get<bool>(ConfigurationSetting.ProtocolFirstRun));

            if (restoreAutoSave)
            {
                _autosave = true;
                (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
            }
        }

        /// <summary>
        /// Declared virtual. This class loads no power settings and reports that nothing needs
        /// saving.
        /// </summary>
        public virtual bool LoadPowerSettings(bool forceEEPROMUpdate)
        {
            return false;
        }


        /// <summary>
        /// Declared virtual. It does nothing in this class, whatever saveToEEPROM holds.
        /// </summary>
        public virtual void SavePowerSettings(bool saveToEEPROM = true)
        {
        }


        // All Calibration settings default is in Calibration settings in the config file
        public override bool LoadCalibrationSettings(bool forceEEPROMUpdate, bool saveIfNeeded = false)
        {
            // Without a virtual EEPROM the base calibration fields keep whatever values they
            // already hold.
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return false;

            // Read as int. The availability check above has passed, so this is the stored field
            // and not the no-EEPROM fallback.
            int maxLED = (int)ReadSettingFromEEPROM("MaximumLEDExcitation");
            // A non-positive maximum LED marks the calibration block as empty. In that case the
            // base class first loads config defaults, and then they are written to the EEPROM.
            if (maxLED <= 0 || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Calibration settings in virtual EEPROM. Sending Calibration settings from the Config file to the EEPROM."),
                    Queue = false
                });
                // Both arguments are false, so the base load neither forces an update nor saves on
                // its own before the values are copied into the image.
                base.LoadCalibrationSettings(false, false);
                // saveToEEPROM defaults to true here, so the call runs the base save and then
                // writes all thirteen calibration values with one flush.
                SaveCalibrationSettings();
            }
            else
            {
                // Load them from EEPROM
                SetDarkOffsetTarget((long)(int)ReadSettingFromEEPROM("DarkTarget"));
                // The maximum LED read here is also the value the LED calibration clamps against
                // through CalibrationConfig in the measure loops.
                CalibrationMaximumLED = (int)ReadSettingFromEEPROM("MaximumLEDExcitation");
                CalibrationValidityPercentage = (double)ReadSettingFromEEPROM("CalibrationTolerance");
                CalibrationConfig.FinalValidityPercentage = (double)ReadSettingFromEEPROM("FinalValidityPercentage");
                CalibrationConfig.NumCalibrationPoints = (int)ReadSettingFromEEPROM("NumCalibrationPoint");
                var defAutozero = (long)ReadSettingFromEEPROM("AutozeroDefault");
                var minAutozero = (long)ReadSettingFromEEPROM("AutozeroMin");
                var maxAutozero = (long)ReadSettingFromEEPROM("AutozeroMax");
                // Autozero values are stored as long but narrowed to int here.
                SetDefaultOffsetTarget((int)defAutozero, (int)minAutozero, (int)maxAutozero);
                // The five pre-calibration timings go into PreCalibrationStepsSettings, in the
                // same order SaveCalibrationSettings writes them.
                PreCalibrationStepsSettings.NumMixWaitCycles = (int)ReadSettingFromEEPROM("PreCalibrationCycleCountTime");
                PreCalibrationStepsSettings.MixTime = (int)ReadSettingFromEEPROM("PreCalibrationMixTime");
                PreCalibrationStepsSettings.WaitTime = (int)ReadSettingFromEEPROM("PreCalibrationWaitTime");
                PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = (int)ReadSettingFromEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime");
                PreCalibrationStepsSettings.WaitAfterLoading = (int)ReadSettingFromEEPROM("WaitAfterLoadingDuration");
                // Pushes the loaded values through the base save without writing them back to the
                // EEPROM.
                SaveCalibrationSettings(false);

            }

            return false;
        }
        /// <summary>
        /// Always runs the base save. Then, when a virtual EEPROM exists and saveToEEPROM is true,
        /// it copies the calibration fields into the image and flushes once unless an outer batch
        /// has autosave off. LoadCalibrationSettings calls it with false after loading from the
        /// EEPROM, so only the base save runs.
        /// </summary>
        public override void SaveCalibrationSettings(bool saveToEEPROM = true)
        {
            // The base save always runs, even without a virtual EEPROM.
            base.SaveCalibrationSettings();
            if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
                return;

            // false skips all EEPROM writes. The base save above has already run.
            if (saveToEEPROM)
            {
                bool restoreAutoSave = true;
                if (_autosave == false)
                    restoreAutoSave = false;

                _autosave = false;
                // One dark target is stored for all analytes, taken from O2.
                var dark = (int)GetDarkOffsetTarget("O2");
                // The dark target is boxed as int, which matches the DarkTarget case.
                SaveSettingToEEPROM("DarkTarget", dark);
                // The LED limit and the tolerance come from the base properties that the interface
                // exposes as CalibrationMaximumLED and CalibrationValidityPercentage.
                SaveSettingToEEPROM("MaximumLEDExcitation", CalibrationMaximumLED);
                SaveSettingToEEPROM("CalibrationTolerance", CalibrationValidityPercentage);
                SaveSettingToEEPROM("FinalValidityPercentage", CalibrationConfig.FinalValidityPercentage);
                SaveSettingToEEPROM("NumCalibrationPoint", CalibrationConfig.NumCalibrationPoints);
                // The autozero values are passed as CalibrationConfig holds them. The long casts
                // in SaveSettingToEEPROM succeed only if they are boxed as long.
                SaveSettingToEEPROM("AutozeroDefault", CalibrationConfig.AutozeroDefault);
                SaveSettingToEEPROM("AutozeroMin", CalibrationConfig.AutozeroMin);
                SaveSettingToEEPROM("AutozeroMax", CalibrationConfig.AutozeroMax);
                // This case has its own flush in SaveSettingToEEPROM, but _autosave is false at
                // this point, so that flush does not run.
                SaveSettingToEEPROM("PreCalibrationCycleCountTime", PreCalibrationStepsSettings.NumMixWaitCycles);
                SaveSettingToEEPROM("PreCalibrationMixTime", PreCalibrationStepsSettings.MixTime);
                SaveSettingToEEPROM("PreCalibrationWaitTime", PreCalibrationStepsSettings.WaitTime);
                SaveSettingToEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime", PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment);
                SaveSettingToEEPROM("WaitAfterLoadingDuration", PreCalibrationStepsSettings.WaitAfterLoading);

                if (restoreAutoSave)
                {
                    _autosave = true;
                    (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
                }
            }
        }


        #endregion

        #region Initialization and connect/reConnect

        /// <summary>
        /// Reconnects through the base class and rebuilds every sub-controller except the barcode
        /// reader. It then reloads the calibration settings, rebuilds both calibration engines and
        /// reapplies the instrument defaults. Unlike Connect, it does not reload the virtual EEPROM
        /// from the X drive, recreate Calibration, check the serial or detect a cartridge, so it
        /// relies on the state the last Connect left.
        /// </summary>
        public override bool ReConnect()
        {
            // If the base reconnect fails, the instrument is reported as disconnected before the
            // method returns false.
            if (!base.ReConnect())
            {
                doConnectionStatus(ConnectionDescriptor.Instrument, false);
                return false;
            }

            // All sub-controllers are dropped and rebuilt on the new connection. The barcode
            // controller is kept and given the new monitoring instance.
            ControllerMonitoring = null;
            ControllerLCD = null;
            ControllerInjection = null;
            ControllerMotor = null;
            ControllerTemperature = null;
            ControllerLoader = null;
            ControllerEO = null;
            // Rebuilds the sub-controllers around a new monitoring controller. Each one receives
            // that instance, and the existing barcode controller is pointed at it.
            InitInterfaces();
            // Busy stays set until the end of a successful reconnect. MonitorDoor skips its door
            // handling while Busy is set.
            ControllerMonitoring.Busy = true;
            // Local event that nothing signals. It gives the 500 ms pause after the LEDs are
            // switched off.
            var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            // The old autozero engine is disposed before it is replaced; an engine left over from
            // Connect must exist here.
            AutoZeroCalibrationEngine.Dispose();
            // Both engines are cleared before the settings reload, so the new engines below are
            // built from the refreshed CalibrationConfig values.
            AutoZeroCalibrationEngine = null;
            AutoLEDCalibrationEngine = null;

            bool needToSave = false;
            // When ForceEEPROMUpdate is set in the configuration, LoadCalibrationSettings writes
            // the configuration values into the EEPROM instead of reading the EEPROM.
            bool forceEEPROMUpdate = ConfigurationService.Get<bool>(ConfigurationSetting.ForceEEPROMUpdate);
            // LoadCalibrationSettings returns false in this class, so needToSave depends on
            // InitInstrumentDefaults.
            if (LoadCalibrationSettings(forceEEPROMUpdate, false))
                needToSave = true;

            // The autozero minimum, maximum and default and the dark target are narrowed from
            // CalibrationConfig to int for the engine.
            AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                                                                      (int)CalibrationConfig.AutozeroMin, (int)CalibrationConfig.AutozeroMax,
                                                                      (int)CalibrationConfig.AutozeroDefault, (int)CalibrationConfig.DarkTarget, EventAggregator);
            // The LED engine gets the Calibration object created by the last Connect, because
            // ReConnect does not create a new one. It also gets the same 8 and true that Connect
            // passes.
            AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, true, 8, CalibrationConfig, EventAggregator);
            // Switches all LEDs off before the defaults step homes the motors and sets up the
            // heaters.
            ControllerEO.AllLEDOff("", true);
            manualResetEvent.Reset();
            // Gives the board 500 ms after switching all LEDs off.
            manualResetEvent.WaitOne(500);

            // Sends motor and injection defaults, homes Z then X and initializes temperatures. A
            // true result asks for a configuration save.
            if (InitInstrumentDefaults())
                needToSave = true;

            if (needToSave)
                _configurationService.SaveInstrumentConfigurationData();

            // Busy is cleared and the instrument is reported connected only at the end of a
            // successful reconnect.
            ControllerMonitoring.Busy = false;
            doConnectionStatus(ConnectionDescriptor.Instrument, true);
            return true;
        }

        /// <summary>
        /// Connects and brings the instrument to a known state. The steps are: sub-controllers,
        /// virtual EEPROM, calibration settings and engines, the motor, temperature and injection
        /// board EEPROMs, the serial number, per-channel offsets, the autozero check, instrument
        /// defaults, cartridge detection with an optional unload, and a first tray and probes
        /// status. It returns false when the base connect, the unload or either serial check fails.
        /// An old-format serial ends the process after a message.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // The base connect always receives true for the serial check. This method's
            // CheckSerialNumber argument only controls the two checks further down.
            if (!base.Connect(Instrument, true))
            {
                doConnectionStatus(ConnectionDescriptor.Instrument, false);
                return false;
            }

            // Every connect starts outside Eclipse mode, so IsPlateCompatible accepts every plate
            // type the base accepts until IsEclipse is set again.
            IsEclipse = false;
            var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Must run before anything below, which uses ControllerEO, ControllerMonitoring and
            // the other sub-controllers that InitInterfaces creates.
            InitInterfaces();
            // Busy keeps MonitorDoor from prompting while connect moves the motors.
            ControllerMonitoring.Busy = true;

            // The EO controller's analyte list sizes the new calibration object.
            var analytes = new List<string>();
            analytes.AddRange(ControllerEO.GetAvailableAnalytes());
            // When the virtual EEPROM cannot be loaded from the X drive, the settings are saved
            // to it instead.
            if ((ControllerMonitoring as ControllerMonitoringXFe_8).LoadVirtualEEPROMFromXDrive())
                SaveAllSettingsToEEPROM();

            // Calibration must exist before LoadCalibrationSettings, which stores values into it.
            Calibration = new CXFECalibration(analytes, 8, 1);

            bool needToSave = false;
            // Read once and reused for the calibration block, the three board EEPROMs and the
            // measurement and equilibration blocks.
            bool forceEEPROMUpdate = ConfigurationService.Get<bool>(ConfigurationSetting.ForceEEPROMUpdate);
            if (LoadCalibrationSettings(forceEEPROMUpdate, false))
                needToSave = true;

            // The engines take the values just loaded into CalibrationConfig, narrowed to int,
            // together with the new Calibration object.
            AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                                                                      (int)CalibrationConfig.AutozeroMin, (int)CalibrationConfig.AutozeroMax,
                                                                      (int)CalibrationConfig.AutozeroDefault, (int)CalibrationConfig.DarkTarget, EventAggregator);
            AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, true, 8, CalibrationConfig, EventAggregator);
            // All LEDs are switched off before the barcode reader starts and before settings are
            // exchanged with the boards.
            ControllerEO.AllLEDOff("", true);
            // Init runs here on every connect. ReConnect keeps the reader and does not call it.
            ControllerBarcode.Init();

            // Each board keeps its own EEPROM. When it is empty, or an update is forced, the
            // config values are written to it; otherwise the board's values are read.
            if (!ControllerMotor.IsEEPROMEmpty() && !forceEEPROMUpdate)
            {
                TraceHelper.WriteInfo("Connect; --> Reading Motor settings from the EEPROM.");
                // On a normal connect the board's stored values take precedence over the
                // configuration.
                ControllerMotor.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM."),
                    Queue = false
                });
                // When the motor board EEPROM is empty or an update is forced, the configuration
                // values are written into it.
                ControllerMotor.SaveAllSettingsToEEPROM();
            }

            // The same read-or-write decision is made for the temperature board.
            if (!ControllerTemperature.IsEEPROMEmpty() && !forceEEPROMUpdate)
            {
                TraceHelper.WriteInfo("Connect; --> Reading Temperature settings from the EEPROM.");
                ControllerTemperature.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM."),
                    Queue = false
                });
                ControllerTemperature.SaveAllSettingsToEEPROM();
            }

            // The same decision is made for the injection board. Its settings are exchanged before
            // the serial handling below.
            if (!ControllerInjection.IsEEPROMEmpty() && !forceEEPROMUpdate)
            {
                TraceHelper.WriteInfo("Connect; Reading Injection settings from the EEPROM.");
                ControllerInjection.ReadAllSettingsFromEEPROM();
            }
            else
            {
                TraceHelper.WriteInfo("Connect; No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM.");
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM."),
                    Queue = false
                });
                ControllerInjection.SaveAllSettingsToEEPROM();
            }

            // A serial saved in the configuration is restored into the EEPROM once, then cleared
            // in the config so it is not restored again.
            string savedSerial = ConfigurationService.Get<string>(ConfigurationSetting.SavedInstrumentSerialNumber);
            // Any value other than the empty string is treated as a saved serial and written to
            // the EEPROM through the property setter.
            if (savedSerial != "")
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("Resetting the original Serial number to the EEPROM."),
                    Queue = false
                });
                // The property setter flushes the image immediately, because no batch is running
                // at this point.
                InstrumentSerialNumberEEPROM = savedSerial;
                savedSerial = "";
                ConfigurationService.Set(ConfigurationSetting.SavedInstrumentSerialNumber, savedSerial.ToString(CultureInfo.InvariantCulture));
                ConfigurationService.SaveInstrumentConfigurationData();
            }

            // Example: an EEPROM serial of "00000000" with a configuration serial of "00123456"
            // takes this branch and copies the configuration serial into the EEPROM. If the EEPROM
            // already holds a real serial, the else branch copies it into InstrumentSerialNumber
            // instead.
            if ((InstrumentSerialNumberEEPROM == "" || InstrumentSerialNumberEEPROM == "00000000") && InstrumentSerialNumber != "")
            {
                bool formatUpdated = false;
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Instrument Serial in EEPROM. Sending Instrument Serial from the Config file to the EEPROM."),
                    Queue = false
                });
                // A six-character serial whose first two characters are not '0' is in the old
                // format and gets a "00" prefix. Example: "123456" becomes "00123456". The process
                // then ends, so the user must restart.
                if (InstrumentSerialNumber.Length == 6 && InstrumentSerialNumber[0] != '0' && InstrumentSerialNumber[1] != '0')
                {
                    InstrumentSerialNumber = "00" + InstrumentSerialNumber;
                    formatUpdated = true;
                }
                // The EEPROM receives the serial after any prefixing, so after a restart it holds
                // an eight-character value and the old-format check no longer fires.
                InstrumentSerialNumberEEPROM = InstrumentSerialNumber;
                if (formatUpdated)
                {
                    // After the user closes the message, the first process returned under the
                    // current process's name is killed.
                    Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                    DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                    processes[0].Kill();
                }
            }
            else
            {
                // Here the EEPROM serial is present, or the configuration serial is empty, so the
                // EEPROM value is the one used.
                bool formatUpdated = false;
                string serial = InstrumentSerialNumberEEPROM;
                // Example: "234567" becomes "00234567" and is written back before the restart
                // message. "012345" is left alone because its first character is '0', and so is
                // "103456", whose second character is '0'.
                if (serial.Length == 6 && serial[0] != '0' && serial[1] != '0')
                {
                    serial = "00" + serial;
                    InstrumentSerialNumberEEPROM = serial;
                    formatUpdated = true;
                }
                // On the normal path the configuration serial follows the EEPROM serial.
                InstrumentSerialNumber = InstrumentSerialNumberEEPROM;
                if (formatUpdated)
                {
                    Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                    DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                    processes[0].Kill();
                }
            }

            // An empty EEPROM serial ends the process only when it runs as XFp.
            if (InstrumentSerialNumberEEPROM.Length == 0 && (bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable"))
            {
                string processName = Process.GetCurrentProcess().ProcessName;
                if (processName == "XFp")
                {
                    DialogService.ShowError("Serial number error", "The Serial number has not bee set on the instrument. Please contact Agilent Cell Analysis Technical Support.");
                    Process.GetProcessesByName(processName)[0].Kill();
                }
            }

            // Measurement settings and then equilibration settings are loaded or pushed with the
            // same force flag. Their false results are ignored.
            LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate);
            LoadEquilibrationSettings(forceEEPROMUpdate);

            // The serial is checked here before hardware setup and again at the end.
            if (CheckSerialNumber && !IsSerialNumberValid(null, false))
            {
                // The dialog service is fetched through the service locator. The instrument is
                // reported disconnected and Connect stops before the offsets, the autozero check
                // and motor setup.
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.Instrument, false);
                return false;
            }

            // The barcode connection status is reported on its own descriptor, apart from the
            // instrument status.
            doConnectionStatus(ConnectionDescriptor.Barcode, ControllerBarcode.Connected);
            manualResetEvent.Reset();
            // Waits 500 ms on the local event before the per-channel offsets are read.
            manualResetEvent.WaitOne(500);

            // For each analyte and channel, the board and the board-local channel are resolved
            // first, because GetHighGainOffset takes board numbering.
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress board = ControllerEO.MapBoard(analyte);
                for (int channel = 0; channel < ControllerEO.NumChannelsPerAnalyte; channel++)
                {
                    int channelOnBoard = ControllerEO.MapChannelOnBoard(analyte, channel);
                    // Reads each channel's high gain offset from the board into the calibration.
                    long offset = (int)ControllerEO.GetHighGainOffset(board, channelOnBoard);
                    // The offset is narrowed to int and stored under the analyte-level channel
                    // index, not the board channel.
                    Calibration.GetCalibrationData(analyte).Offsets[channel] = (int)offset;
                }
            }

            // The autozero check covers O2, channel 0 only.
            var autozeroAnalytes = new List<string> { "O2" };
            var autozeroChannels = new List<int> { 0 };
            // The heartbeat LEDs are off during the autozero check so they do not add light to the
            // reading, then they are restored.
            bool heartbeat = (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED;
            (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = false;
            (ControllerEO as ControllerEOXFe_8).HeartbeatLED = false;
            // Runs the base autozero check for that single channel, with its first argument false.
            CheckCurrentAutozero(false, autozeroAnalytes, autozeroChannels);
            (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = heartbeat;
            (ControllerEO as ControllerEOXFe_8).HeartbeatLED = heartbeat;

            // The motor controller is given the instrument type before InitInstrumentDefaults
            // sends positions and currents from it.
            ControllerMotor.InstrumentType = InstrumentType;
            if (InitInstrumentDefaults())
                needToSave = true;

            // One configuration save covers both the calibration load and the defaults.
            if (needToSave)
                _configurationService.SaveInstrumentConfigurationData();

            // The temperature monitoring info is created only once per controller, so a later
            // connect keeps its targets. MonitorTemperatureRange reads it on every call and has no
            // null check.
            if (_TemperatureMonitoringInfo == null)
            {
                _TemperatureMonitoringInfo = new TemperatureMonitoringInfo(ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn),
                                                                           ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn),
                                                                           ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift),
                                                                           ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
            }

            // Detection needs the tray at End. A cartridge left in at startup is unloaded, after
            // the user puts a utility plate on the tray.
            ControllerMotor.XMotorPosition = MotorPosition.End;
            // Detection passes CheckAutozero true, and the override in this class replaces the LED
            // power with 2500.
            CartridgeDetected = DetectCartridge("O2", 0, 0, true);
            ((ControllerMotorXFe_8)ControllerMotor).CartridgeLoaded = CartridgeDetected;
            // The tray is homed after detection, whether or not a cartridge was found.
            ControllerMotor.HomeAxis(MotorAxis.X);
            ControllerMonitoring.Busy = false;

            if (CartridgeDetected)
            {
                // RunningProtocol is set while the leftover cartridge is unloaded and cleared on
                // both exits, at the failure return and at the end of Connect.
                RunningProtocol = true;
                _waitHandle.Reset();
                // Three-second pause on the delay event before the tray moves out.
                _waitHandle.WaitOne(3000);
                MotorStatus trayStatus;
                // Keeps asking for the utility plate until the tray reaches Pickup, or the X
                // status is no longer NotHomed or InPosition.
                do
                {
                    MoveInfo info = new MoveInfo(MotorAxis.X, MotorPosition.Pickup, false, false, true);
                    // Moves the tray to Pickup with the same MoveInfo flags that StripCartridge
                    // uses to eject.
                    ExecuteMoveTray(info);
                    ControllerMonitoring.Busy = true;
                    // Blocks until the user acknowledges the request for the utility plate.
                    WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.UtilityPlateRequired, "", true);
                    // The loop ends as soon as the tray reaches Pickup. Example: a Stalled X
                    // status also ends it, without the tray at Pickup, and the unload below is
                    // still attempted.
                    if (ControllerMotor.XMotorPosition == MotorPosition.Pickup)
                        break;
                    trayStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
                } while (trayStatus == MotorStatus.NotHomed || trayStatus == MotorStatus.InPosition);

                // StripCartridge(true, true) ejects the tray to Pickup after stripping and ends
                // the action itself.
                if (StripCartridge(true, true) != XFEStripCartridgeResultType.OK)
                {
                    // If the unload fails, Busy is cleared, the base connection is closed after
                    // 500 ms, RunningProtocol is cleared and Connect returns false.
                    ControllerCommunication.PublishError("ControllerXFe_96.cONNECT; Unload Cartridge FAILED");
                    ControllerMonitoring.Busy = false;
                    Thread.Sleep(500);
                    base.Disconnect();
                    doConnectionStatus(ConnectionDescriptor.Instrument, false);
                    RunningProtocol = false;
                    return false;
                }
                // The user clears the tray before the tray is homed again.
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.RemovePlateAndCartridge, "", true);
                ControllerMotor.HomeAxis(MotorAxis.X);
            }

            // The result is discarded. The call only runs the injection zero test on the board.
            ControllerInjection.GetSpecialProperty("InjectionZeroTest");

            // Tray status
            bool trayMoving = ControllerMotor.IsMotorMoving(MotorAxis.X);
            // motorError and doorOpen stay false unless the tray is still, because only the still
            // branch sets them.
            bool motorError = false;
            bool doorOpen = false;
            // Example: a still tray that is InPosition at End matches no case and is reported as
            // TrayUnknown.
            DeviceStatusChangeEventType trayEvent = DeviceStatusChangeEventType.TrayUnknown;
            MotorStatus motorStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
            // The tray state is published once after connect. A moving tray is reported as running
            // a protocol or as moving, and the door is only read when the tray is still.
            if (!trayMoving)
            {
                if (motorStatus == MotorStatus.InPosition)
                {
                    switch (ControllerMotor.XMotorPosition)
                    {
                        case MotorPosition.Barcode:
                            trayEvent = DeviceStatusChangeEventType.TrayAtBarcode;
                            break;
                        case MotorPosition.Pickup:
                            trayEvent = DeviceStatusChangeEventType.TrayOpen;
                            break;
                        case MotorPosition.Load:
                            trayEvent = DeviceStatusChangeEventType.TrayClosed;
                            break;
                    }
                }
                else if (motorStatus == MotorStatus.NotHomed)
                {
                    trayEvent = DeviceStatusChangeEventType.TrayNotHomed;
                }
                else
                {
                    // Any other stopped status counts as a motor error. A status with no case
                    // below leaves the event as TrayUnknown while the error flag is still set.
                    motorError = true;
                    switch (motorStatus)
                    {
                        case MotorStatus.JammedToLeft:
                            trayEvent = DeviceStatusChangeEventType.TrayJammedToLeft;
                            break;
                        case MotorStatus.JammedToRight:
                            trayEvent = DeviceStatusChangeEventType.TrayJammedToRight;
                            break;
                        case MotorStatus.Stalled:
                            trayEvent = DeviceStatusChangeEventType.TrayStalled;
                            break;
                        case MotorStatus.OverCurrent:
                            trayEvent = DeviceStatusChangeEventType.TrayOverCurrent;
                            break;
                    }
                }
                // The door is read once, and only when the tray is not moving.
                doorOpen = ControllerMonitoring.DoorStatus;
            }
            else if (RunningProtocol)
            {
                trayEvent = DeviceStatusChangeEventType.TrayRunningProtocol;
            }
            else
            {
                trayEvent = DeviceStatusChangeEventType.TrayMoving;
            }
            // The error description comes from the same X status in every branch, including moving
            // ones.
            XFETrayMonitor.SetStatus(trayEvent, motorError, doorOpen, XFEMotorErrorDescription.MotorErrorDescription(motorStatus));

            // Probes status
            bool probesMoving = ControllerMotor.IsMotorMoving(MotorAxis.Z);
            // The probes on Z are classified the same way. Their report has no door flag and
            // carries CartridgeDetected instead.
            motorError = false;
            DeviceStatusChangeEventType probesEvent = DeviceStatusChangeEventType.ProbesUnknown;
            motorStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
            if (!probesMoving)
            {
                if (motorStatus == MotorStatus.InPosition)
                {
                    switch (ControllerMotor.ZMotorPosition)
                    {
                        case MotorPosition.Inject:
                            probesEvent = DeviceStatusChangeEventType.ProbesAtInject;
                            break;
                        case MotorPosition.Pickup:
                            probesEvent = DeviceStatusChangeEventType.ProbesAtPickup;
                            break;
                        case MotorPosition.Load:
                        // Load and Measure are both reported as ProbesAtLoad.
                        case MotorPosition.Measure:
                            probesEvent = DeviceStatusChangeEventType.ProbesAtLoad;
                            break;
                        case MotorPosition.Wait:
                            probesEvent = DeviceStatusChangeEventType.ProbesAtWait;
                            break;
                        case MotorPosition.BottomMix:
                            probesEvent = DeviceStatusChangeEventType.ProbesAtBottomMix;
                            break;
                    }
                }
                else if (motorStatus == MotorStatus.NotHomed)
                {
                    probesEvent = DeviceStatusChangeEventType.ProbesNotHomed;
                }
                else
                {
                    motorError = true;
                    switch (motorStatus)
                    {
                        case MotorStatus.JammedToLeft:
                            probesEvent = DeviceStatusChangeEventType.ProbesJammedToLeft;
                            break;
                        case MotorStatus.JammedToRight:
                            probesEvent = DeviceStatusChangeEventType.ProbesJammedToRight;
                            break;
                        case MotorStatus.Stalled:
                            probesEvent = DeviceStatusChangeEventType.ProbesStalled;
                            break;
                        case MotorStatus.OverCurrent:
                            probesEvent = DeviceStatusChangeEventType.ProbesOverCurrent;
                            break;
                    }
                }
            }
            else if (RunningProtocol)
            {
                probesEvent = DeviceStatusChangeEventType.ProbesRunningProtocol;
            }
            else
            {
                probesEvent = DeviceStatusChangeEventType.ProbesMoving;
            }
            // The probes report also carries whether a cartridge was found.
            XFEProbesMonitor.SetStatus(probesEvent, motorError, CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(motorStatus));

            // The LCD shows Ready and switches to the temperature display before the instrument is
            // reported connected.
            ControllerLCD.LCDWrite(0, "Ready", true);
            ControllerLCD.LCDTemperatureDisplayStatus = true;
            RunningProtocol = false;
            ControllerMonitoring.Busy = false;
            doConnectionStatus(ConnectionDescriptor.Instrument, true);

            // The second serial check runs after all hardware setup. A failure still reports the
            // instrument disconnected and returns false.
            if (CheckSerialNumber && !IsSerialNumberValid(null, false))
            {
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.Instrument, false);
                return false;
            }
            return true;
        }

        // Sends the instrument type defaults to the boards, homes the motors and initializes the heaters.
        // Returns true when the configuration needs to be saved.
        private bool InitInstrumentDefaults()
        {
            bool needToSave = false;
            // Each board call returns a bool that is folded into needToSave. Every call runs
            // whatever the earlier calls returned.
            if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent, InstrumentType.ZOperationCurrent))
                needToSave = true;
            // X positions are passed in the order home, load, measure, barcode, maximum. The Z
            // positions and both offset sets follow the same pattern with their own lists.
            if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome, InstrumentType.XLoad, InstrumentType.XMeasure, InstrumentType.XBarcode, InstrumentType.XMaximum))
                needToSave = true;
            if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome, InstrumentType.ZLoad, InstrumentType.ZMeasure, InstrumentType.ZBarcode, InstrumentType.ZStrip,
                                                      InstrumentType.ZInject, InstrumentType.ZWait, InstrumentType.ZBottomMix, InstrumentType.ZMain, InstrumentType.ZMaximum))
                needToSave = true;
            if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset, InstrumentType.XLoadOffset, InstrumentType.XMeasureOffset, InstrumentType.XBarcodeOffset))
                needToSave = true;
            if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset, InstrumentType.ZLoadOffset, InstrumentType.ZMeasureOffset, InstrumentType.ZBarcodeOffset,
                                                             InstrumentType.ZStripOffset, InstrumentType.ZInjectOffset, InstrumentType.ZWaitOffset, InstrumentType.ZBottomMixOffset))
                needToSave = true;
            if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell, InstrumentType.AgitatorSpeed, InstrumentType.AgitatorStrokeLength))
                needToSave = true;

            // With the door open, X is homed without homing Z first, and the normal order is then
            // restored.
            if (ControllerMonitoring.DoorStatus)
            {
                ControllerMotor.HomZBeforeMovingX = false;
                ControllerMotor.HomeAxis(MotorAxis.X);
                // Restored at once, so later X moves home Z first.
                ControllerMotor.HomZBeforeMovingX = true;
            }

            // Injection defaults are sent between the open-door homing and the normal homing.
            if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure, InstrumentType.InjectionOpenTimeInMilliseconds, InstrumentType.InjectionTimeoutInMilliseconds))
                needToSave = true;

            // Z is homed before X so the probes are clear before the tray moves.
            ControllerMotor.HomeAxis(MotorAxis.Z);
            ControllerMotor.HomeAxis(MotorAxis.X);
            // The heaters are set up last, after both axes are homed. Their result is folded in
            // like the board calls.
            if (ControllerTemperature.InitTemperatures())
                needToSave = true;

            return needToSave;
        }

        /// <summary>
        /// Creates the XFe_8 sub-controllers around a new monitoring controller built on the
        /// existing communication link. Monitoring is created first because every other constructor
        /// takes it. The barcode controller is created only on the first call; later calls point
        /// the existing one at the new monitoring controller, so its state survives a reconnect.
        /// </summary>
        public override void InitInterfaces()
        {
            ControllerMonitoring = new ControllerMonitoringXFe_8(ControllerCommunication, EventAggregator);
            ControllerLCD = new ControllerLCDXFe_8(ControllerMonitoring);
            ControllerInjection = new ControllerInjectionXFe_8(ControllerMonitoring, ConfigurationService);

            // Only the first call creates a barcode controller. The operating system's bitness,
            // not the process's, chooses the class.
            if (ControllerBarcode == null)
            {
                // A 32-bit OS uses the Minotaur barcode reader; 64-bit systems use the Win10
                // reader.
                if (!Environment.Is64BitOperatingSystem)
                    ControllerBarcode = new MinotaurControllerBarcode(ControllerMonitoring, ConfigurationService, EventAggregator);
                else
                    ControllerBarcode = new ControllerBarcodeXFeWin10_8(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");

            }
            else
                ControllerBarcode.ControllerMonitoring = ControllerMonitoring;

            ControllerMotor = new ControllerMotorXFe_8(ControllerMonitoring, ConfigurationService);
            ControllerTemperature = new ControllerTemperatureXFe_8(ControllerMonitoring, ConfigurationService, EventAggregator);
            ControllerLoader = new ControllerLoaderXFe_8(ControllerMonitoring, EventAggregator);
            ControllerEO = new ControllerEOXFe_8(ControllerMonitoring, ConfigurationService);

            // Recording of communication to file follows the RecordData setting each time the
            // interfaces are rebuilt.
            ControllerCommunication.RecordToFile =
                _configurationService.Get<bool>(ConfigurationSetting.RecordData);
        }

        /// <summary>
        /// Maps the current X and Z motor statuses to one user request. The checks run in order: X
        /// jammed left, Z jammed left split by Z position, Z jammed right, X jammed right. The
        /// first match wins, so an X jam to the left hides any Z jam.
        /// </summary>
        public override ClientAttentionRequest GetRequestForMovementError(bool LoadingCartridge)
        {
            ClientAttentionRequest result;
            MotorStatus xMotorMotorStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
            MotorStatus zMotorMotorStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
            long zPosition = ControllerMotor.ZMotorPositionValue;
            // Both positions are read up front for the trace line. In the Z branch the Z position
            // is read again.
            long xPosition = ControllerMotor.XMotorPositionValue;

            if (xMotorMotorStatus == MotorStatus.JammedToLeft)
            {
                result = ClientAttentionRequest.PrecautionFailureInMoveTrayToStart;
            }
            else if (zMotorMotorStatus == MotorStatus.JammedToLeft)
            {
                zPosition = ControllerMotor.ZMotorPositionValue;
                // A Z jam is classed by position: below 7500 means the move to barcode, below
                // 12200 the move to load, otherwise the move to end.
                if (zPosition < 7500)
                    result = ClientAttentionRequest.PrecautionFailureInMoveProbeToBarcode;
                else
                {
                    // Example: Z at exactly 7500 is not below 7500, so it reaches this check and,
                    // being below 12200, maps to the move to load. 12200 itself maps to the move
                    // to end.
                    if (zPosition < 12200)
                        result = ClientAttentionRequest.PrecautionFailureInMoveProbeToLoad;
                    else
                    {
                        result = ClientAttentionRequest.PrecautionFailureInMoveProbeToEnd;
                    }
                }
            }
            else if (zMotorMotorStatus == MotorStatus.JammedToRight)
            {
                result = ClientAttentionRequest.PrecautionFailureInMoveProbeJammedUp;
            }
            else if (xMotorMotorStatus == MotorStatus.JammedToRight)
            {
                result = ClientAttentionRequest.PrecautionFailureInMoveTrayToEnd;
            }
            else
            {
                // Any other status, including none jammed, is reported as over-torque.
                result = ClientAttentionRequest.PrecautionFailureInMotorOverTorque; // unknown
            }

            // The trace records the chosen request with both statuses and both positions.
            TraceHelper.WriteInfo("GetRequestForMovementError; ** Motor Movement Error ** Type = {0} XMotor Status = {1} ZMotor Status = {2} X Position = {3} Z Position = {4}",
                                  result.ToString(), xMotorMotorStatus, zMotorMotorStatus, xPosition, zPosition);
            return result;

        }
        /// <summary>
        /// Plain flag. Connect resets it to false, and IsPlateCompatible is its only reader in this
        /// class.
        /// </summary>
        public bool IsEclipse
        {
            get { return _isEclipse; }
            set { _isEclipse = value; }
        }
        /// <summary>
        /// Runs a plate load from a LoadPlateInfo passed as object: the pre-load operation, a tray
        /// content check, the tray to LoadStart and Load and, when a cartridge is detected, the
        /// probes to Load. A non-OK pre-load result returns without calling EndAction here. Every
        /// later exit calls EndAction, and any exception ends the action with MotorMovement.
        /// </summary>
        public override void ExecuteLoadPlate(object data)
        {
            try
            {
                // If data is not a LoadPlateInfo the cast throws, and the catch turns that into a
                // MotorMovement failure.
                LoadPlateInfo PlateInfo = (LoadPlateInfo)data;

                // The pre-load result is kept in LastLoadPlateResult for the interface getter.
                LastLoadPlateResult = PreLoadPlateOperation(PlateInfo.Message, PlateInfo.Request);

                if (LastLoadPlateResult == XFELoadPlateResultType.OK)
                {
                    // CheckTrayContent(true) returns a move result, which is kept in
                    // LastMoveResult.
                    XFEMoveResultType movementResult = CheckTrayContent(true);
                    LastMoveResult = movementResult;
                    if (movementResult != XFEMoveResultType.OK)
                    {
                        // A bad tray content result is shown with the red status colour, and the
                        // action ends with CreateError.
                        RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(movementResult), ClientAttentionRequest.PrecautionFailureInLoadAssay5, LEDColor.Red);
                        EndAction(false, (int)ActionError.CreateError);
                    }
                    else
                    {
                        // The tray goes through LoadStart before Load, checking for a cancel after
                        // each step.
                        ControllerMotor.XMotorPosition = MotorPosition.LoadStart;
                        // EndCurrentAction is checked after each move, so a cancel stops the load
                        // before the next move.
                        if (EndCurrentAction)
                            EndAction(false, (int)ActionError.CreateError);
                        else
                        {
                            ControllerMotor.XMotorPosition = MotorPosition.Load;
                            if (EndCurrentAction)
                                EndAction(false, (int)ActionError.CreateError);
                            else
                            {
                                // Without a cartridge the action ends successfully, with the tray
                                // at Load and Z not moved.
                                if (CartridgeDetected)
                                {
                                    ((ControllerMonitoringXFe_8)ControllerMonitoring).GripperStatus = true;

                                    // Plate types that need the ring pushed first lower Z to
                                    // Inject and wait one second before it goes to Load.
                                    if (PlateService.NeedToPushRing(ControllerBarcode.GetPlateType(null)))
                                    {
                                        ControllerMotor.ZMotorPosition = MotorPosition.Inject;
                                        _waitHandle.Reset();
                                        _waitHandle.WaitOne(1000);
                                    }
                                    // Z ends at Load, also after the ring push at Inject.
                                    ControllerMotor.ZMotorPosition = MotorPosition.Load;
                                    if (EndCurrentAction)
                                        EndAction(false, (int)ActionError.CreateError);
                                    else
                                        EndAction(true, -1);
                                }
                                else
                                {
                                    EndAction(true, -1);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerBase.ExecuteLoadPlate; Exception Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, (int)ActionError.MotorMovement);
            }
        }

        /// <summary>
        /// Loads a plate onto the tray. It can read the plate and cartridge barcodes and handle
        /// plates with a silicone insert. It then moves X through Barcode, LoadStart and Load,
        /// checking MonitorInstrument after each move, and lowers the probes to finalZPosition when
        /// a cartridge is detected. It returns OK only after every step. Monitoring failures give
        /// CANCEL or ERROR_LOADING_PLATE, and exceptions give COMMUNICATION_ERROR or, for a
        /// disconnect during load, MONITORING_ERROR.
        /// </summary>
        public override XFELoadPlateResultType LoadPlate(bool ReadBarcode = true, string BarcodeImage = "", MotorPosition finalZPosition = MotorPosition.Load)
        {
            
            TraceHelper.WriteInfo("LoadPlate; LoadPlate was called");
            // The flags are reset before the connection check, so a COMMUNICATION_ERROR return
            // also leaves CellPlateLoaded false.
            ActionCanBeRetried = false;
            AskForBarcode = false;
            CellPlateLoaded = false;

            // This return comes before StartAction, so no EndAction is called for it.
            if (!ControllerCommunication.Connected)
            {
                return XFELoadPlateResultType.COMMUNICATION_ERROR;
            }

            try
            {
                StartAction("LoadPlate");

                var actionEngine = new ActionEngine("LoadPlate", ControllerMonitoring, ControllerLCD);
                actionEngine.StartActionProgressMode("Load Plate", -1);

                // Captured before the barcode read. It is the fallback when the re-read after the
                // insert prompt returns nothing.
                var barcodeFromUser = BarcodeFromUser;
                if (ReadBarcode)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                    // The plate barcode is read with the tray at Barcode, and the result decides
                    // whether the load goes on.
                    var retVal = ReadPlateBarcode(ReadBarcode, true);
                    // A barcode image is captured only when the plate barcode came back empty and
                    // a file name was given.
                    if (ControllerBarcode.CurrentPlateBarcode.Length == 0 && BarcodeImage.Length > 0)
                    {
                        TraceHelper.WriteInfo("LoadPlate; NO BARCODE - IMAGE CAPTURED in file: " + BarcodeImage + "at X = ", ControllerMotor.XMotorPositionValue.ToString());
                        ControllerBarcode.SnapBarcodeImage(BarcodeImage);
                    }

                    // A failed barcode read returns its own result, and no EndAction is called on
                    // this path.
                    if (retVal != XFELoadPlateResultType.OK) return retVal;
                    // The cartridge barcode is read with the tray still at Barcode.
                    var cartridgeBarcode = ControllerBarcode.ReadCartridgeBarcode(true, true);
                    // In simulation mode the cartridge barcode is ignored, so the check for a
                    // cartridge already on the tray never fires.
                    if (ControllerBarcode.SimulationMode)
                        cartridgeBarcode = "";
                    // The plate is refused only when a cartridge barcode was read and
                    // CartridgeDetected is also true.
                    if (cartridgeBarcode.Length > 0 && CartridgeDetected)
                    {
                        CartridgeOnTray = true;
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate;Cartridge already loaded.");
                        EndAction(false, (int)ActionError.CartridgePresentWhenLoadingPlate);
                        return XFELoadPlateResultType.CARTRIDGE_ALREADY_LOADED;
                    }

                    // The plate type comes from the barcode controller, and the plate service
                    // decides whether the insert prompt is shown.
                    if (PlateService.RemoveSiliconeInsert(ControllerBarcode.GetPlateType(null)))
                    {
                        // This barcode is the reference that each re-read below must match.
                        string insideBarcode = ControllerBarcode.CurrentPlateBarcode;
                        WaitForUserAction(
                            "This type of cell plate has a silicon insert that must be removed with a special tool prior to loading the cell plate on the tray." +
                            "If the silicone insert has not been removed, Cancel the Assay to eject the plate and remove the silicone insert. If the insert has been removed, touch OK.",
                            true, ClientAttentionRequest.SiliconeInsertPlateRemoval, "", true);
                        // A cancel at the insert prompt ends the action and returns CANCEL.
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                            EndAction(false, (int)ActionError.Cancel);

                            return XFELoadPlateResultType.CANCEL;
                        }

                        // Re-reads the plate barcode until it matches the one read before the
                        // insert prompt, falling back to the user-entered barcode. Each mismatch
                        // ejects the tray and asks again until monitoring reports an error.
                        do
                        {
                            ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                            string reReadInsideBarcode = ControllerBarcode.ReadPlateBarcode(true);
                            if (reReadInsideBarcode.Length == 0)
                                reReadInsideBarcode = barcodeFromUser;
                            // Example: a reference of "ABC" and an empty re-read with a
                            // user-entered "ABC" count as a match and leave the loop.
                            if (insideBarcode == reReadInsideBarcode)
                                break;
                            // On a mismatch the tray is ejected to Pickup and the user is asked to
                            // deal with the plate before the next re-read.
                            ControllerMotor.XMotorPosition = MotorPosition.Pickup;
                            doWaitForUserAction("", true, ClientAttentionRequest.PrecautionFailureInPlateNotRemove,
                                                null);

                            // Apart from a match, the only way out of this loop is
                            // MonitorInstrument returning true.
                            if (MonitorInstrument(false))
                            {
                                EndAction(false, (int)ActionError.InstrumentMonitoring);
                                return XFELoadPlateResultType.CANCEL;
                            }

                        } while (true);
                    }
                }

                // These moves run whether or not ReadBarcode is set. With ReadBarcode false the
                // tray still passes Barcode on its way to Load.
                ControllerMotor.XMotorPosition = MotorPosition.Barcode;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantLoadPlateInPos);
                    return XFELoadPlateResultType.CANCEL;
                }
                ControllerMotor.XMotorPosition = MotorPosition.LoadStart;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantLoadPlateInPos);
                    return XFELoadPlateResultType.CANCEL;
                }

                ControllerMotor.XMotorPosition = MotorPosition.Load;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantMovePlateToLoad);
                    return XFELoadPlateResultType.ERROR_LOADING_PLATE;

                }
                // The cell plate counts as loaded once the tray reaches Load, before the probes
                // move. The calibrant plate flag is cleared at the same point.
                CellPlateLoaded = true;
                CalibrantPlateLoaded = false;

                if (CartridgeDetected)
                {
                    ((ControllerMonitoringXFe_8)ControllerMonitoring).GripperStatus = true;

                    if ( PlateService.NeedToPushRing(ControllerBarcode.GetPlateType(null)))
                    {
                        ControllerMotor.ZMotorPosition = MotorPosition.Inject;
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(1000);
                    }
                    // finalZPosition defaults to Load, and callers may leave the probes somewhere
                    // else.
                    ControllerMotor.ZMotorPosition = finalZPosition;
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        EndAction(false, (int)ActionError.CantMovePlateToLoad);
                        return XFELoadPlateResultType.ERROR_LOADING_PLATE;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the action with CannotLoadPlate. Only a disconnect during
                // load plate maps to MONITORING_ERROR.
                ControllerCommunication.PublishError("ControllerBase.LoadPlate; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, (int)ActionError.CannotLoadPlate);
                var applicationException = e as XFEApplicationException;
                if (applicationException != null && applicationException.XFEApplicationExceptionType ==
                    XFEApplicationExceptionType.Controller_Disconnected_during_Load_Plate)
                    return XFELoadPlateResultType.MONITORING_ERROR;
                return XFELoadPlateResultType.COMMUNICATION_ERROR;
            }

            EndAction(true, -1);
            return XFELoadPlateResultType.OK;
        }

        /// <summary>
        /// Finishes a plate load: X to LoadStart and Load and, with a cartridge, Z to Load,
        /// checking MonitorInstrument after each move. Unlike LoadPlate it reads no barcode, pushes
        /// no ring and never calls StartAction or EndAction, so the caller owns the action.
        /// </summary>
        public override XFELoadPlateResultType CompleteLoadPlate()
        {
            TraceHelper.WriteInfo("CompleteLoadPlate; LoadPlate was called");

            if (!ControllerCommunication.Connected)
            {
                return XFELoadPlateResultType.COMMUNICATION_ERROR;
            }

            try
            {
                ControllerMotor.XMotorPosition = MotorPosition.LoadStart;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    return XFELoadPlateResultType.CANCEL;
                }

                ControllerMotor.XMotorPosition = MotorPosition.Load;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    return XFELoadPlateResultType.ERROR_LOADING_PLATE;

                }
                // The flags are set once the tray reaches Load, as in LoadPlate.
                CellPlateLoaded = true;
                CalibrantPlateLoaded = false;

                if (CartridgeDetected)
                {
                    ((ControllerMonitoringXFe_8)ControllerMonitoring).GripperStatus = true;

                    ControllerMotor.ZMotorPosition = MotorPosition.Load;
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        return XFELoadPlateResultType.ERROR_LOADING_PLATE;
                    }
                }
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerBase.LoadPlate; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                var applicationException = e as XFEApplicationException;
                if (applicationException != null && applicationException.XFEApplicationExceptionType ==
                    XFEApplicationExceptionType.Controller_Disconnected_during_Load_Plate)
                    return XFELoadPlateResultType.MONITORING_ERROR;
                return XFELoadPlateResultType.COMMUNICATION_ERROR;
            }
            return XFELoadPlateResultType.OK;
        }
        /// <summary>
        /// Loads a cartridge. It moves the tray to End to look for one already loaded, reads the
        /// barcodes, moves the tray to Load, lowers Z to Measure with the gripper status off, homes
        /// Z and then checks detection with the tray at End. The outcome goes to
        /// LastLoadCartridgeResult, not to a return value. Each failure ends the action with its
        /// own error code.
        /// </summary>
        public override void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true, bool HomeAtEnd = true, bool ReadCalibrationTargets = true, string BarcodeImage = "", bool FailOnBarcode = true)
        {
            TraceHelper.WriteInfo("LoadCartridge; Load Cartridge was called {0} {1} {2} {3}", EjectSupportPlate, ReadBarcode,
                                  HomeAtEnd, ReadCalibrationTargets);
            AskForBarcode = false;
            var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Returns before anything moves. Only the result field is set.
            if (!ControllerCommunication.Connected)
            {
                LastLoadCartridgeResult = XFELoadCartridgeResultType.COMMUNICATION_ERROR;
                return;
            }
            try
            {
                var actionEngine1 = new ActionEngine("LoadCartridge", ControllerMonitoring, ControllerLCD);


                // The tray goes to End first so an existing cartridge can be detected before
                // loading.
                MoveInfo info = new MoveInfo(MotorAxis.X, MotorPosition.End, false, false, false);
                // This move and the detection below run before StartAction is called.
                XFEMoveResultType result = PerformeMove(info, false);
                LastMoveResult = XFEMoveResultType.OK;
                LastMoveResult = result;


                if (result != XFEMoveResultType.OK)
                {
                    EndAction(false, (int)ActionError.CantLoadCliniatIsDetected);
                    RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(result), ClientAttentionRequest.PrecautionFailureInLoadAssay4, LEDColor.Red);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return;
                }


                // When a cartridge is already present, CartridgeWasLoaded is set and the method
                // returns CARTRIDGE_ALREADY_LOADED without ending an action.
                if (DetectCartridge("O2", 0, 0, true))
                {
                    CartridgeWasLoaded = true;
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.CARTRIDGE_ALREADY_LOADED;
                    return;
                }

                StartAction("LoadCartridge");
                actionEngine1.StartActionProgressMode("Load Cartridge", -1);

#pragma warning disable 168
                // The result is discarded; the call runs the injection zero test.
                long injectionZeroTest = (int)ControllerInjection.GetSpecialProperty("InjectionZeroTest");
#pragma warning restore 168
                    

                // CheckTrayContent is called with false here, while ExecuteLoadPlate passes true.
                XFEMoveResultType xfeMoveResultType = CheckTrayContent(false);
                LastMoveResult = xfeMoveResultType;
                if (xfeMoveResultType != XFEMoveResultType.OK)
                {
                    EndAction(false, (int)ActionError.CreateError);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return;
                }

                if (ReadBarcode)
                {
                    // RunningProtocolList is passed to the barcode read along with whether to read
                    // calibration targets.
                    XFELoadCartridgeResultType readCartridgeBarcode = ReadCartridgeBarcode(ReadCalibrationTargets, RunningProtocolList);
                    if (ControllerBarcode.CurrentCartridgeBarcode.Length == 0 && BarcodeImage.Length > 0)
                    {
                        TraceHelper.WriteError("LoadCartridge; NO BARCODE - IMAGE CAPTURED at X = ", ControllerMotor.XMotorPositionValue.ToString());
                        ControllerBarcode.SnapBarcodeImage(BarcodeImage);
                    }
                    // A read error fails the load only when FailOnBarcode is set; otherwise the
                    // plate barcode is still read.
                    if (readCartridgeBarcode == XFELoadCartridgeResultType.ERROR_READING_BARCODE && FailOnBarcode )
                    {
                        EndAction(false, (int) ActionError.CreateError);
                        LastLoadCartridgeResult = readCartridgeBarcode;
                        return;
                    }
                    // A barcode mismatch fails the load whatever FailOnBarcode says.
                    if (readCartridgeBarcode == XFELoadCartridgeResultType.BARCODE_MISMATCH)
                    {
                        EndAction(false, (int) ActionError.BarcodeNotCompatible);
                        LastLoadCartridgeResult = readCartridgeBarcode;
                        return;
                    }
                    // With FailOnBarcode false, ERROR_READING_BARCODE also reaches the plate
                    // barcode read. Any other non-OK result ends the load.
                    switch (readCartridgeBarcode)
                    {
                        case XFELoadCartridgeResultType.OK:
                        case XFELoadCartridgeResultType.ERROR_READING_BARCODE:
                            ReadPlateBarcode(true, false);
                            break;
                        default:
                            EndAction(false, (int) ActionError.CreateError);
                            LastLoadCartridgeResult = readCartridgeBarcode;
                            return;
                    }
                }
                ControllerMotor.XMotorPosition = MotorPosition.LoadStart;
                if (MonitorInstrument(false))
                {
                    EndAction(false, (int)ActionError.CantMoveCartridgeToLoad);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_LOADING_CARTRIDGE;
                    return;
                }
                ControllerMotor.XMotorPosition = MotorPosition.Load;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantMoveTrayToLoad);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_LOADING_CARTRIDGE;
                    return;
                }
                ((ControllerMonitoringXFe_8)ControllerMonitoring).GripperStatus = false;
                // Z goes to Measure with the gripper status off, and the status is set back on
                // before Z is homed.
                ControllerMotor.ZMotorPosition = MotorPosition.Measure;
                // CartridgeWasLoaded is set before the monitoring check, so a failure here still
                // leaves it true.
                CartridgeWasLoaded = true;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantMoveProbesToMeasure);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_LOADING_CARTRIDGE;
                    return;
                }
                ((ControllerMonitoringXFe_8)ControllerMonitoring).GripperStatus = true;
                manualResetEvent.Reset();
                // One second with the gripper status on, then Z is homed.
                manualResetEvent.WaitOne(1000);
                // HomeAxis returns true on failure.
                if (ControllerMotor.HomeAxis(MotorAxis.Z))
                {
                    // A failed Z home is reported as TRAY_MOVEMENT_ERROR with the gripper home
                    // error code.
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; Home Z Error.");
                    EndAction(false, (int)ActionError.CartridgeGripperZHome);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return;
                }
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantMoveCartridgeToLoad);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_LOADING_CARTRIDGE;
                    return;
                }
                // The cartridge is checked with the tray at End, and the tray then returns to Load
                // with Z at Load.
                ControllerMotor.XMotorPosition = MotorPosition.End;
                // The call with no arguments uses O2, row 0, column 0 and no autozero check, with
                // the LED power that the override fixes.
                CartridgeDetected = DetectCartridge();
                ((ControllerMotorXFe_8)ControllerMotor).CartridgeLoaded = CartridgeDetected;

                // The tray returns through LoadStart to Load and Z goes to Load, the same path as
                // a plate load.
                ControllerMotor.XMotorPosition = MotorPosition.LoadStart;
                ControllerMotor.XMotorPosition = MotorPosition.Load;
                ControllerMotor.ZMotorPosition = MotorPosition.Load;

                // Missing detection fails the load only when UseCartridgeDetection is set.
                if (UseCartridgeDetection && !CartridgeDetected)
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; No Cartridge Detected.");
                    EndAction(false, (int)ActionError.CartridgeIsntInCliniat);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_DETECTING_CARTRIDGE;
                    return;
                }
                // CartridgeOnTray is cleared once detection has passed or was not required.
                CartridgeOnTray = false;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantLoadCartridgeOnTray);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_LOADING_CARTRIDGE;
                    return;
                }
                // Without EjectSupportPlate the tray stays at Load.
                if (EjectSupportPlate)
                    ControllerMotor.XMotorPosition = MotorPosition.Pickup;

                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, (int)ActionError.CantLoadCartridgeOnPlate);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.ERROR_EJECTING_SUPPORT_PLATE;
                    return;
                }
            }
            catch (Exception e)
            {
                // The result is set three times: first EXCEPTION_CAUGHT, then TRAY_MOVEMENT_ERROR
                // or COMMUNICATION_ERROR depending on the application exception type, and back to
                // EXCEPTION_CAUGHT for a controller exception that reports lost communication.
                ControllerCommunication.PublishError("ControllerXFe_8.LoadCartridge; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                LastLoadCartridgeResult = XFELoadCartridgeResultType.EXCEPTION_CAUGHT;
                EndAction(false, (int)ActionError.CantLoadPlateInPos);

                var applicationException = e as XFEApplicationException;
                if (applicationException != null && applicationException.XFEApplicationExceptionType ==
                    XFEApplicationExceptionType.Controller_Disconnected_during_Load_Plate)
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.TRAY_MOVEMENT_ERROR;
                else
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.COMMUNICATION_ERROR;


                var controllerException = e as XFEInstrumentControllerException;
                if (controllerException != null && controllerException.XFEInstrumentControllerExceptionType ==
                    XFEInstrumentControllerExceptionType.Communication_Lost)
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.EXCEPTION_CAUGHT;
                return;
            }
            EndAction(true, -1);
            LastLoadCartridgeResult = XFELoadCartridgeResultType.OK;
        }

        /// <summary>
        /// Runs the base calibration with both heartbeat LEDs off. EndCurrentAction is cleared
        /// first, so a cancel left over from an earlier action does not stop this one.
        /// </summary>
        public override void ExecuteCalibrate(object BoardToCalibrate)
        {
            // The heartbeat LEDs are restored on both normal return and exception.
            EndCurrentAction = false;
            bool hearbeat = (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED;
            (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = false;
            (ControllerEO as ControllerEOXFe_8).HeartbeatLED = false;
            try
            {
                base.ExecuteCalibrate(BoardToCalibrate);
            }catch (Exception)
            {
                (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = hearbeat;
                (ControllerEO as ControllerEOXFe_8).HeartbeatLED = hearbeat;
                throw;
            }
          (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = hearbeat;
          (ControllerEO as ControllerEOXFe_8).HeartbeatLED = hearbeat;
        }

        /// <summary>
        /// Chooses a reference gain for each well of each analyte in four passes. The passes are:
        /// dark readings; lit readings at the current gain, which choose the new gain; dark
        /// readings at the new gain; and lit readings at the new gain. The last pass stores each
        /// well's lit-minus-dark reference delta and chosen gain in the calibration. Each well is
        /// lit with the LED value already held in the calibration.
        /// </summary>
        public override void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
        {
            
            // Nothing signals this event, so WaitOne gives the LED and gain settling delays.
            var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);


            // Main-board EO firmware below 0.4 does not get a reference gain adjustment, and the
            // method returns silently.
            if (ControllerCommunication.GetEOFirmwareRevision(BoardAddress.MAIN) < 0.4)
                return;
            var actionEngine = new ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);
            foreach (var analyte in AnalytesToCalibrate)
            {
                // All LEDs of the analyte are switched off before the dark pass.
                ControllerEO.AllLEDOff(analyte, false);
                var gains = new List<int>();
                BoardAddress board = ControllerEO.MapBoard(analyte);
                // Indexed by wellIndex, which counts the wells row by row across NumRowsPerAnalyte
                // times NumColumnsPerAnalyte.
                var darkReferences = new List<long>();

                // Dark reference readings
                int wellIndex = 0;
                for (var row = 0; row < ControllerEO.NumRowsPerAnalyte; ++row)
                {
                    actionEngine.SetActionProgress(analyte);
                    for (var column = 0; column < ControllerEO.NumColumnsPerAnalyte; ++column)
                    {
                        ControllerEO.MapAnalyteOnBoard(analyte, row, column);
                        var channel = ControllerEO.MapChannelOnBoard(analyte, row, column);
                        if (string.Equals("O2", analyte))
                            ControllerEO.GetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain");
                        else if (string.Equals("pH", analyte))
                            ControllerEO.GetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain");

                        // The dark reading comes from the reference photodiode on the analyte's
                        // own board.
                        darkReferences.Add(ControllerEO.GetReferencePINDiodeData(board, channel));
                        ++wellIndex;
                    }
                }

                // Lit readings with the current gain to choose the new gain
                wellIndex = 0;
                for (var row = 0; row < ControllerEO.NumRowsPerAnalyte; ++row)
                {
                    actionEngine.SetActionProgress(analyte);
                    for (var column = 0; column < ControllerEO.NumColumnsPerAnalyte; ++column)
                    {
                        var analyteOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, row, column);
                        var channel = ControllerEO.MapChannelOnBoard(analyte, row, column);
                        // The gain currently set on this channel. The lit reading is divided by it
                        // below.
                        var referenceGain = ControllerEO.GetReferenceGain(board, channel);
                        // The LED is set from the calibration value for this well, switched on for
                        // 800 ms, read and switched off again.
                        ControllerEO.SetLEDValue(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, Calibration.GetCalibrationData(analyte).LEDValues[wellIndex]);
                        ControllerEO.SetLEDStatus(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, true);
                        manualResetEvent.Reset();
                        manualResetEvent.WaitOne(800);
                        var litReference = ControllerEO.GetReferencePINDiodeData(board, channel);
                        ControllerEO.SetLEDStatus(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, false);
                        // The lit reference is taken as relative to a midpoint of 32768, divided
                        // by the current gain. The ratio to 22232 then picks the largest
                        // power-of-two gain, up to 64, that keeps the ratio at or above that gain.
                        var referenceSignal = (litReference - 32768) / (double)referenceGain;
                        // Example: a lit reading of 35548 at gain 1 gives a signal of 2780 and a
                        // ratio of about 8.0, so gain 8 is chosen.
                        var gainRatio = 22232.0 / referenceSignal;
                        // Example: a ratio of 3.2 chooses gain 2. A ratio below 2, including the
                        // negative ratio from a lit reading under 32768, chooses gain 1. A reading
                        // of exactly 32768 gives an infinite ratio and gain 64.
                        if (gainRatio >= 2.0 && gainRatio < 4.0)
                            gains.Add(2);
                        else if (gainRatio >= 4.0 && gainRatio < 8.0)
                            gains.Add(4);
                        else if (gainRatio >= 8.0 && gainRatio < 16.0)
                            gains.Add(8);
                        else if (gainRatio >= 16.0 && gainRatio < 32.0)
                            gains.Add(16);
                        else if (gainRatio >= 32.0 && gainRatio < 64.0)
                            gains.Add(32);
                        else if (gainRatio >= 64.0)
                            gains.Add(64);
                        else
                            gains.Add(1);
                        // The gain search is reported with the raw lit minus dark delta taken at
                        // the old gain.
                        doCalibrationReferenceGainSearch(analyte, wellIndex, referenceGain, (int)(litReference - darkReferences[wellIndex]), false);
                        ++wellIndex;
                    }
                }

                // Dark reference readings with the new gain
                wellIndex = 0;
                // The dark list is rebuilt with readings at the new gains.
                darkReferences.Clear();
                ControllerEO.AllLEDOff(analyte, false);
                for (var row = 0; row < ControllerEO.NumRowsPerAnalyte; ++row)
                {
                    actionEngine.SetActionProgress(analyte);
                    for (var column = 0; column < ControllerEO.NumColumnsPerAnalyte; ++column)
                    {
                        ControllerEO.MapAnalyteOnBoard(analyte, row, column);
                        var channel = ControllerEO.MapChannelOnBoard(analyte, row, column);
                        // The gain is set for each well before its dark reading. Analytes other
                        // than O2 and pH keep the gain they already have.
                        if (string.Equals("O2", analyte))
                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain", gains[wellIndex]);
                        else if (string.Equals("pH", analyte))
                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain", gains[wellIndex]);
                        // Each gain change is followed by a 400 ms wait before the dark reading is
                        // taken at that gain.
                        manualResetEvent.Reset();
                        manualResetEvent.WaitOne(400);
                        darkReferences.Add(ControllerEO.GetReferencePINDiodeData(board, channel));
                        ++wellIndex;
                    }
                }

                // Lit readings with the new gain
                wellIndex = 0;
                for (var row = 0; row < ControllerEO.NumRowsPerAnalyte; ++row)
                {
                    actionEngine.SetActionProgress(analyte);
                    for (var column = 0; column < ControllerEO.NumColumnsPerAnalyte; ++column)
                    {
                        var analyteOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, row, column);
                        var channel = ControllerEO.MapChannelOnBoard(analyte, row, column);
                        // The new gain is set again before each lit reading, because the previous
                        // well may have used a different one.
                        if (string.Equals("O2", analyte))
                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain", gains[wellIndex]);
                        else if (string.Equals("pH", analyte))
                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain", gains[wellIndex]);
                        ControllerEO.SetLEDValue(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, Calibration.GetCalibrationData(analyte).LEDValues[wellIndex]);
                        ControllerEO.SetLEDStatus(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, true);
                        manualResetEvent.Reset();
                        manualResetEvent.WaitOne(800);
                        // This pass reads from BoardAddress.MAIN, while the first lit pass reads
                        // from the analyte's mapped board.
                        var litReference = ControllerEO.GetReferencePINDiodeData(BoardAddress.MAIN, channel);
                        ControllerEO.SetLEDStatus(BoardAddress.MAIN, analyteOnBoard.Row, analyteOnBoard.Column, false);
                        doCalibrationReferenceGainSearch(analyte, wellIndex, gains[wellIndex], (int)(litReference - darkReferences[wellIndex]), true);
                        // InitialReferenceDeltas holds lit minus dark at the new gain. GainValues
                        // records the gain that was used.
                        Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[wellIndex] = (int)(litReference - darkReferences[wellIndex]);
                        Calibration.GetCalibrationData(analyte).GainValues[wellIndex] = gains[wellIndex];
                        ++wellIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Strips the cartridge: tray to Load, probes to LoadStart and Measure, a wait until the
        /// grippers release, Z homed, then the tray to End to confirm no cartridge is detected. On
        /// success the cartridge offset is reset, CartridgeOnTray is set and the tray is optionally
        /// ejected to Pickup. Each result is both stored in LastStripCartridgeResult and returned.
        /// </summary>
        public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            TraceHelper.WriteInfo("StripCartridge; was called");

            // Unlike the load methods, a lost connection here still calls EndAction.
            if (!ControllerCommunication.Connected)
            {
                EndAction(false, (int)ActionError.NoConnection);
                LastStripCartridgeResult = XFEStripCartridgeResultType.COMMUNICATION_ERROR;
                return XFEStripCartridgeResultType.COMMUNICATION_ERROR;
            }

            try
            {
                var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                StartAction("StripCartridge");
                var actionEngine = new ActionEngine("StripCartridge", ControllerMonitoring, ControllerLCD);
                actionEngine.StartActionProgressMode("Unload Cartridge", -1);
                ControllerMotor.XMotorPosition = MotorPosition.Load;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, (int)ActionError.CantMoveTrayToStrip);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                }
                // Z passes through LoadStart before Measure.
                ControllerMotor.ZMotorPosition = MotorPosition.LoadStart;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, (int)ActionError.CantMoveProbesToStrip);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                }
                ControllerMotor.ZMotorPosition = MotorPosition.Measure;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, (int)ActionError.CantMoveProbesToStrip);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                }
                // Waits with no timeout until the grippers report released.
                while (((bool)ControllerMonitoring.GetSpecialProperty("GrippersActuated")))
                {
                    manualResetEvent.Reset();
                    // Polls once a second. If the grippers never report released, this loop does
                    // not end.
                    manualResetEvent.WaitOne(1000);
                }
                // A failed Z home maps to ERROR_HOMING_GRIPPER.
                if (ControllerMotor.HomeAxis(MotorAxis.Z))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; Home error.");
                    EndAction(false, (int)ActionError.GeneralCartridgeProblem);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.ERROR_HOMING_GRIPPER;
                    return XFEStripCartridgeResultType.ERROR_HOMING_GRIPPER;
                }
                ControllerMotor.XMotorPosition = MotorPosition.End;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, (int)ActionError.GeneralCartridgeProblem);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                }
                // Detection runs with the tray at End, using the same defaults as in
                // LoadCartridge.
                CartridgeDetected = DetectCartridge();
                ((ControllerMotorXFe_8)ControllerMotor).CartridgeLoaded = CartridgeDetected;
                if (CartridgeDetected)
                {
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; a cartridge is still detected.");
                    EndAction(false, (int)ActionError.UnloadCartridgeFailed);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.ERROR_DETECTING_CARTRIDGE;
                    return XFEStripCartridgeResultType.ERROR_DETECTING_CARTRIDGE;
                }
                // After unloading, the cartridge offset is reset and the tray holds the stripped
                // cartridge.
                ControllerMotor.CurrentCartridgeOffset = 0L;
                CartridgeOnTray = true;
                if (EjectCartridge)
                {
                    // The eject uses the same MoveInfo as the unload in Connect.
                    MoveInfo info = new MoveInfo(MotorAxis.X, MotorPosition.Pickup, false, false, true);
                    ExecuteMoveTray(info);
                }
                if (MonitorInstrument(false))
                {
                    EndAction(false, (int)ActionError.CantEjectTrayAfterStrip);
                    ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; MonitorInstrument returned true.");
                    LastStripCartridgeResult = XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                    return XFEStripCartridgeResultType.TRAY_MOVEMENT_ERROR;
                }
            }
            catch (Exception e)
            {
                // An exception with Z jammed to the left is reported as ERROR_STRIPPING_CARTRIDGE.
                // Any other exception gives EXCEPTION_CAUGHT.
                ControllerCommunication.PublishError("ControllerXFe_8.StripCartridge; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, (int)ActionError.CannotStripCartridge);
                MotorStatus zMotorMotorStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
                XFEStripCartridgeResultType cartridgeResultType = XFEStripCartridgeResultType.EXCEPTION_CAUGHT;
                if (zMotorMotorStatus == MotorStatus.JammedToLeft)
                {
                    cartridgeResultType = XFEStripCartridgeResultType.ERROR_STRIPPING_CARTRIDGE;
                }
                LastStripCartridgeResult = cartridgeResultType;
                return cartridgeResultType;
            }
            // With CallEndAction false the action stays open for the caller. The failure paths
            // above end it regardless.
            if (CallEndAction)
                EndAction(true, -1);
            LastStripCartridgeResult = XFEStripCartridgeResultType.OK;
            return XFEStripCartridgeResultType.OK;
        }

        /// <summary>
        /// Returns true only when the door reading differs from the last one seen. An opening
        /// prompts the user to close the door, and a closing sends the close request and resends
        /// the waiting user action. In test mode it returns false at once. A lost connection throws
        /// before any door check.
        /// </summary>
        public override bool MonitorDoor()
        {
            if (TestServiceProvider.RunningTests)
                return false;

            if (!ControllerCommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (MonitorDoor)",
                                                           XFEInstrumentControllerExceptionType.Communication_Lost);
            }
            bool isOpen = false;
            bool status = false;
            
            // The door is checked only while the instrument is idle and no protocol is running,
            // and never with the tray at Pickup or a motor Idle.
            if (ControllerMonitoring.Busy == false && RunningProtocol == false)
            {
                // Automatic closing runs on every idle poll, even when the method returns false
                // just below.
                if (ControllerMotor.AutomaticClosing)
                {
                    ControllerMotor.AutomaticCloseDoor();
                }
                if (ControllerMotor.GetMotorStatus(MotorAxis.X) == MotorStatus.Idle
                    || ControllerMotor.GetMotorStatus(MotorAxis.Z) == MotorStatus.Idle)
                {
                    return false;
                }
                MotorPosition pos = ControllerMotor.XMotorPosition;

                if (pos == MotorPosition.Pickup)
                {
                    return false;
                }
                isOpen = ControllerMonitoring.DoorStatus;

                // we've just noticed something new or the command to open was not successful. resend it everytime until proper sensor change
                if (_lastDoorStatus != isOpen)
                {
                    status = true;
                    // The new state is stored before prompting. Example: a second poll with the
                    // door still open sees no change, returns false and does not prompt again.
                    _lastDoorStatus = isOpen;
                    if (isOpen)
                    {
                        // No prompt is shown while the tray position is Unknown, but the change is
                        // still reported as true.
                        if (pos != MotorPosition.Unknown)
                            doWaitForUserAction("Please Close the door to prevent temperature loss.", false,
                                                ClientAttentionRequest.PrecautionFailureInOpenDoorNotValid,
                                                null);
                    }
                    else
                    {
                        doWaitForUserAction("", false, ClientAttentionRequest.PrecautionFailureInCloseDoor, null);
                        doResendWaitForUserAction();
                    }
                }
            }
            
            return status;
        }

        /// <summary>
        /// Called with the current tray temperature. It first pushes the heater target and on/off
        /// state to the board when they differ from _TemperatureMonitoringInfo, then checks the
        /// manifold. If monitoring is active and FireAlararm is set, an out-of-range reading
        /// publishes a client attention request and writes an audit alert. It relies on the
        /// monitoring info that Connect creates.
        /// </summary>
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {

            if (ControllerTemperature == null || !ControllerCommunication.Connected)
                return;

            // Heater target and on/off state are pushed to the board on every call, whenever they
            // differ from the monitoring info.
            if (ControllerTemperature.CurrentTrayTargetTemperature != _TemperatureMonitoringInfo.TemperatureTarget)
            {
                ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            }

            // The temperature controller is cast to its XFe_8 type to read the tray heater state.
            if ( (ControllerTemperature as ControllerTemperatureXFe_8).TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus)
            {
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", _TemperatureMonitoringInfo.HeaterStatus.ToString());
                ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }

            CheckManifoldTemperature();

            // The range alarm is skipped while monitoring is inactive, but the heater and manifold
            // checks above still run.
            if (!_TemperatureMonitoringInfo.Active)
            {
                return;
            }

            // With FireAlararm false the check still runs, but nothing is published or logged.
            if (_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange && FireAlararm)
            {
                ClientAttentionRequestedEventArgs request = null;
                request = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.TemperatureOutofRange, "Temperature is out of acceptable range.", false, false, null);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(request);
                // The audit alert includes the reading in its text.
                ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.Alert, "Temperature: " + currentTemperature + " is out of range.");
            }
        }

        /// <summary>
        /// Logs when the manifold temperature leaves or re-enters the band set point ± tolerance.
        /// The _lastManifoldTemperatureError latch limits logging to one entry per change.
        /// </summary>
        private void CheckManifoldTemperature()
        {
            // Manifold checks need firmware 0.5 or later.
            if(ControllerCommunication.FirmwareRevision < 0.5)
                return;

            // The check is off unless the configuration enables it.
            if (!ConfigurationService.Get<bool>(ConfigurationSetting.CheckManifoldTemperature))
                return;

            double currentManifoldTemperature = (ControllerTemperature as ControllerTemperatureXFe_8).CurrentManifoldTemperature;
            double manifoldTemperature = (ControllerTemperature as ControllerTemperatureXFe_8).ManifoldHeaterSetTemperature;
            double tolerance = ConfigurationService.Get<double>(ConfigurationSetting.ManifoldTemperatureTolerance);
            // The out-of-range and back-in-range logs are each written once per transition.
            // Example: set point 37 and tolerance 0.5 accept 36.5 to 37.5.
            if (currentManifoldTemperature > manifoldTemperature + tolerance || currentManifoldTemperature < manifoldTemperature - tolerance)
            {
                if (!_lastManifoldTemperatureError)
                {
                    _lastManifoldTemperatureError = true;
                    TraceHelper.WriteWarning("CheckManifoldTemperature; Manifold Temperature {0} is out of range {1}",
                                                currentManifoldTemperature, DateTime.Now.ToShortTimeString());
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.Alert, "Manifold Temperature: " + currentManifoldTemperature + " is out of range." + DateTime.Now.ToShortTimeString());
                }
            }
            // The bounds are inclusive. Example: after an error, a reading of exactly 37.5 with
            // set point 37 and tolerance 0.5 clears it.
            if (currentManifoldTemperature <= manifoldTemperature + tolerance && currentManifoldTemperature >= manifoldTemperature - tolerance)
            {
                if(_lastManifoldTemperatureError)
                {
                    _lastManifoldTemperatureError = false;
                    TraceHelper.WriteWarning("CheckManifoldTemperature; Manifold Temperature {0} is back in range {1}", currentManifoldTemperature, DateTime.Now.ToShortTimeString());
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.Alert, "Manifold Temperature: " + currentManifoldTemperature + " is back inrange." + DateTime.Now.ToShortTimeString());
                }

            }
        }
        /// <summary>
        /// Wraps the base detection with both heartbeat LEDs off and restores them to their earlier
        /// state after a normal return.
        /// </summary>
        public override bool DetectCartridge(string Analyte = "O2", int Row = 0, int Column = 0, bool CheckAutozero = false, int LEDPower = 5000, double Threshold = 120.0)
        {
            bool  oldValue = true;
            oldValue = (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED; // save old value and restore when done
            (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = false;
            (ControllerEO as ControllerEOXFe_8).HeartbeatLED = false;
            bool retval = false;
            try
            {
                // The LEDPower argument is ignored; detection always uses 2500. On an exception
                // the heartbeat LEDs stay off.
                retval =base.DetectCartridge(Analyte, Row, Column, CheckAutozero, 2500, Threshold);
            }catch (Exception)
            {
                throw;
            }
          (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = oldValue; // save old value and restore when done
          (ControllerEO as ControllerEOXFe_8).HeartbeatLED = oldValue;

          return retval;

        }

        /// <summary>
        /// Acquires measurement ticks. A point lights, reads and stores every well of every
        /// selected analyte. One dark reading is taken per analyte up front, and outside
        /// calibration the assay LED values are set. The loop then runs until the point count or
        /// the duration ends, adding each tick to CurrentData and announcing it. In calibration
        /// runs each well's LED is moved toward the target on every point, and at the end the tick
        /// closest to the target is chosen.
        /// </summary>
        public override bool Measure(MeasureInfo MeasureData)
        {
            // Counts loop passes for the completion trace, including the last pass.
            int numValidPoints = 0;
            try
            {
                bool OriginalHeartbeatLed = true;

                if (!MeasureData.Calibration)
                {
                    // The heartbeat LED is switched off during a measurement and restored only on
                    // normal completion. Calibration measurements leave it untouched.
                    OriginalHeartbeatLed = (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED; // save old value and restore when done
                    (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = false;
                    (ControllerEO as ControllerEOXFe_8).HeartbeatLED = false;
                }
				
                var actionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                var manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                // Passed with every tick notification.
                bool visibleMeasure = MeasureData.VisibleMeasure;

                DateTime start = DateTime.Now;
                TimeSpan elapsed;
                // Eight ways with one well each, so the well index and the way index are the same.
                int waySide = 8;
                int numWellsPerWay = 1;
                int numWells = waySide;
                List<string> analytes = new List<string>();
                BoardAddress mainBoard = BoardAddress.MAIN;


            
                // Analytes with no mapped board are dropped without notice.
                foreach (string analyteName in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(analyteName) != BoardAddress.NONE)
                        analytes.Add(analyteName);
                }

                TraceHelper.WriteInfo("Measure; Measure {0} duration {1}",
                                      start.ToLongTimeString(), MeasureData.Duration.ToString());

                // plateTickData holds only the dark readings. Each point builds its own tick for
                // the lit readings.
                var plateTickData = new CXFE_PlateTickData(8, analytes);

                var numAnalytes = analytes.Count;
                
                #region CreateDebugFile
                // Timing debug file
                
                string testsDirectory = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName + "\\_sh\\Tests\\";
                // The tests folder is created even when no debug file is written.
                if (!Directory.Exists(testsDirectory))
                    Directory.CreateDirectory(testsDirectory);
                string timingDataFile = "";

                StreamWriter csvFile = null;
                Stream tmpStream = null;
                var csvContent = new List<string>();
                

                // The timing file is opened only for debug output, and its lines are written after
                // the loop ends.
                if (CreateCalibrationDebugFile)
                {
                    timingDataFile = testsDirectory + "TimingDataFile.csv";
                    if (MeasureData.Calibration)
                    {
                        tmpStream = File.Open(timingDataFile, FileMode.Create, FileAccess.Write);
                    }
                    else
                    {
                        tmpStream = File.Open(timingDataFile, FileMode.Append, FileAccess.Write);
                    }
                    csvContent.Add("ACTION,TIME SINCE START OF MEASUREMENT");
                }
                #endregion

                // Calibration progress uses analytes times Duration as its total.
                if (MeasureData.Calibration)
                    actionEngine.StartActionProgressMode("Calib. Meas.", numAnalytes*(int)MeasureData.Duration);
                else
                {
                    // Runs under 30 are counted in points, so the progress bar gets a total of
                    // analytes times points. Longer runs are timed, so no total is given.
                    if (MeasureData.Duration < 30)
                        actionEngine.StartActionProgressMode("Measuring", numAnalytes*(int)MeasureData.Duration);
                    else
                        actionEngine.StartActionProgressMode("Measuring", 0);

                }
                foreach (string analyte in analytes)
                {
                    // Outside calibration runs, analytes without finished calibration get no tick
                    // data and are skipped by every later loop.
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        var newdata =
                            new CXFENewTickData(analyte, ControllerEO.NumWellsPerAnalyte);
                        plateTickData.SetTickData(newdata);
                        
                    }
                }
            

                foreach (string analyte in analytes)
                {
                    // An open door stops the measure before any dark reading is taken.
                    if ( ControllerMonitoring.DoorStatus)
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.Controller_locked_due_to_error);

                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        elapsed = DateTime.Now - start;
                        // One dark reading is taken per analyte on channel 0 and copied to all
                        // eight wells as their OFF values.
                        List<long> data = ControllerEO.GetHighGainAndReferencePINDiodeData(mainBoard,
                                                                                            ControllerEO.
                                                                                                MapChannelOnBoard(analyte,
                                                                                                                  0));
                        

                        if (CreateCalibrationDebugFile)
                        {
                            string content;
                            if (MeasureData.Calibration)
                            {
                                content = analyte + " Calibration Dark Ref and Dark HG," +
                                          elapsed.TotalMilliseconds;
                            }
                            else
                            {
                                content = analyte + " Measure Dark Ref and Dark HG," +
                                         elapsed.TotalMilliseconds;
                            }
                            csvContent.Add(content);
                        }

                        for (int i = 0; i < waySide; i++)
                        {
                            for (int j = 0; j < numWellsPerWay; j++)
                            {
                                int loc = i*numWellsPerWay + j;
                                // With one well per way, loc equals the way index, 0 to 7.
                                plateTickData.GetTickData(analyte).Reference_OFF[loc] = (int) data[1];
                                plateTickData.GetTickData(analyte).Emission_OFF[loc] = (int) data[0];
                            }
                        }
                        // Outside calibration the assay's stored LED values are loaded before the
                        // first point. Calibration runs keep the LEDs already on the board.
                        if (!MeasureData.Calibration)
                        {
                            for (int i = 0; i < waySide; i++)
                            {
                                for (int j = 0; j < numWellsPerWay; j++)
                                {
                                    // Outside calibration each well's LED is set from the current
                                    // assay's stored calibration, so CurrentAssay must be an
                                    // XfeAssay here.
                                    long ledValue =
                                        (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].LedValues[i][
                                            j];
                                    IXfePoint2D LocationOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, i, j);
                                    ControllerEO.SetLEDValue(mainBoard, LocationOnBoard.Row, LocationOnBoard.Column,
                                                             ledValue);
                                }
                            }


                        }

                    }

                }

                // Point counters for the two count-based end conditions. currentTime drives the
                // timed one.
                long calibrationPoints = 0;
                long currentTime = 0;
                long measuredPoints = 0;

                bool measuring = true;
                bool firstTime = true;
                

                while (measuring)
                {
                    numValidPoints++;
                    // A monitoring fault aborts the measure on any point, before that point's
                    // wells are read.
                    if (MonitorInstrument(true))
                        throw new XFEApplicationException("Measure Failure",
                                                          XFEApplicationExceptionType.Controller_locked_due_to_error);
                    // A new tick is built for each point with the current tray and environment
                    // temperatures.
                    var tempData = new CXFE_PlateTickData(8, analytes);
                    tempData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    tempData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;

                    tempData.CreationTime = DateTime.Now;
                    foreach (string analyte in analytes)
                    {
                        if (ControllerMonitoring.DoorStatus  )
                        {
                            ControllerCommunication.PublishError(" ControllerXFe_8.MeasureStressTester; Door was open");
                            throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.Controller_locked_due_to_error);
                        }

                        if(MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        { 
                            var newdata = new CXFENewTickData(analyte, ControllerEO.NumWellsPerAnalyte);
                            newdata.Temperature = tempData.Temperature;
                            newdata.EnvTemperature = tempData.EnvTemperature;

                            tempData.SetTickData(newdata);

                            // Copy the dark values regardless of firing LED to read LED
                            tempData.GetTickData(analyte).Reference_OFF = plateTickData.GetTickData(analyte).Reference_OFF;
                            tempData.GetTickData(analyte).Emission_OFF = plateTickData.GetTickData(analyte).Emission_OFF;
                        }
                    }
                    elapsed = DateTime.Now - start;
                    // Whole seconds since the start, with the fraction dropped.
                    currentTime = (long)elapsed.TotalSeconds;

                    // The current point is always acquired; the loop ends after it when the end condition is met
                    if (MeasureData.Calibration)
                    {
                        // Measure always acquires the current point before checking the end.
                        // Calibration takes Duration + 1 points, short runs take Duration points,
                        // and long runs run by wall-clock seconds.
                        if (calibrationPoints < MeasureData.Duration)
                            measuring = true;
                        else
                            measuring = false;
                    }
                    else if (MeasureData.Duration < 30)
                    {
                        // Example: Duration 5 takes points while measuredPoints is 0 to 3, ends on
                        // the point taken at 4, and gives 5 points in all.
                        if (measuredPoints < MeasureData.Duration - 1)
                            measuring = true;
                        else
                            measuring = false;
                    }
                    else
                    {
                        // A point is still taken on the pass that finds the time is up, so timed
                        // runs end a little after Duration seconds.
                        if (currentTime < MeasureData.Duration)
                            measuring = true;
                        else
                            measuring = false;
                    }

                    long remainingTime = MeasureData.Duration - currentTime;
                    // Once the run passes its duration the remaining time is shown as a positive
                    // overrun instead of a negative value.
                    if (remainingTime < 0) remainingTime *= -1;


                    #region Remaining time calculation
                    // Example: 3725 seconds left shows as 01:02:05.
                    long num_hours_left = remainingTime / 3600; 
                    long num_minute_left = (remainingTime - num_hours_left * 3600) / 60;
                    long num_second_left = (remainingTime - num_hours_left * 3600 - num_minute_left * 60);

                    string num_hours_left2;
                    if (num_hours_left < 10)
                        num_hours_left2 = "0" + num_hours_left + ":";
                    else
                        num_hours_left2 = num_hours_left + ":";
                    string num_minute_left2;
                    if (num_minute_left < 10)
                        num_minute_left2 = "0" + num_minute_left + ":";
                    else
                        num_minute_left2 = num_minute_left + ":";
                    string num_second_left2;
                    if (num_second_left < 10)
                        num_second_left2 = "0" + num_second_left ;
                    else
                        num_second_left2 = num_second_left + "";

                    // Hours are not limited to two digits, so 100 hours shows as 100:00:00.
                    string timeString = num_hours_left2 + num_minute_left2 + num_second_left2;
                    #endregion

                    // Runs longer than 30 show the countdown; shorter runs show an empty progress
                    // text.
                    if (MeasureData.Duration > 30)
                        actionEngine.SetActionProgress(timeString, "");
                    else
                        actionEngine.SetActionProgress("");

                    // LEDUsed records the LED values in force for this tick. The final choice of
                    // LED after the loop reads them back.
                    if (MeasureData.Calibration)
                    {
                        foreach (string analyte in analytes)
                        {
                            tempData.GetTickData(analyte).LEDUsed.Clear();
                            tempData.GetTickData(analyte).LEDUsed.AddRange(
                                Calibration.GetCalibrationData(analyte).LEDValues);
                        }
                    }

                    // Wells form the outer loop and analytes the inner one, so the analytes take
                    // turns on each well.
                    for (int i = 0; i < numWells; i++)
                    {
                        foreach (string analyte in analytes)
                        {
                            if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                            {
                                if (!MeasureData.Calibration)
                                {
                                    // A negative gain stored in the assay leaves the reference
                                    // gain on the board unchanged.
                                    int assayGain = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].GainValues[i][0];
                                    if (assayGain >= 0)
                                    {
                                        switch (analyte)
                                        {
                                            case "O2":
                                                ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain", assayGain);
                                                break;
                                            case "pH":
                                                ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain", assayGain);
                                                break;
                                        }
                                    }
                                }
                                elapsed = DateTime.Now - start;
                                // The LED is switched on, the dwell time passes, and both channels
                                // are read.
                                SetAcqLEDStatus(analyte, i, true);
                                if (CreateCalibrationDebugFile)
                                {
                                    string content;
                                    if (MeasureData.Calibration)
                                    {
                                        content = analyte + " Calibration LED(" + i + ") ON ," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    else
                                    {
                                        content = analyte + " Measure LED(" + i + ") ON," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    csvContent.Add(content);
                                }
                                manualResetEvent.Reset();
                                // DwellTime is passed to WaitOne, so it is taken as milliseconds.
                                manualResetEvent.WaitOne(MeasureData.DwellTime);

                                elapsed = DateTime.Now - start;
                                // Read from channel 0 of the analyte. Index 0 is the high gain
                                // emission and index 1 the reference.
                                List<long> dataLast = ControllerEO.GetHighGainAndReferencePINDiodeData(mainBoard,
                                                                                                       ControllerEO.
                                                                                                           MapChannelOnBoard
                                                                                                           (analyte, 0));
                                if (CreateCalibrationDebugFile)
                                {
                                    string content;
                                    if (MeasureData.Calibration)
                                    {
                                        content = analyte + " Calibration Read Ref and HG," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    else
                                    {
                                        content = analyte + " Measure Read Ref and HG," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    csvContent.Add(content);
                                }

                                int loc = i;
                                tempData.GetTickData(analyte).Reference_ON[loc] = (int) dataLast[1];
                                tempData.GetTickData(analyte).Emission_ON[loc] = (int) dataLast[0];


                                // ndata is used only by the debug trace below.
                                string ndata = "DATA : ";
                                for (int count = 0; count < 2; count++)
                                {
                                    ndata = ndata + " " + dataLast[count];
                                }
                                
                                if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure; Fine LED Calibration : " + ndata);
                                }
                                if (!MeasureData.Calibration)
                                {
                                    double em_led = tempData.GetTickData(analyte).Emission_ON[loc];
                                    double em_off = tempData.GetTickData(analyte).Emission_OFF[loc];
                                    double curref = tempData.GetTickData(analyte).ReferenceDelta(loc);
                                    
                                    // A zero current reference delta would divide by zero, so the
                                    // code falls back to lit minus dark.
                                    if ( Calibration.GetCalibrationDone(analyte) && curref != 0)
                                    {
                                        var refOrig = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].IntialReferenceDeltaValues[i][0];
                                        // Corrects the lit emission for drift in the reference.
                                        // The lit emission is scaled by the calibration reference
                                        // delta over the current one, then the dark emission is
                                        // subtracted. Example: lit 30000, reference 1000 over
                                        // 1100, dark 2000 gives about 25273.
                                        tempData.GetTickData(analyte).CorrectedEmission[loc] = (em_led*refOrig/curref) - em_off;
                                    }
                                    else
                                    {
                                        // Without finished calibration, or with a zero reference
                                        // delta, no drift correction is made. Example: lit 30000
                                        // and dark 2000 give 28000.
                                        tempData.GetTickData(analyte).CorrectedEmission[loc] = em_led - em_off;
                                    }
                                }
                                elapsed = DateTime.Now - start;
                                // The LED is switched off before the next analyte's well is lit.
                                SetAcqLEDStatus(analyte, i, false);
                                if (CreateCalibrationDebugFile)
                                {
                                    string content;
                                    if (MeasureData.Calibration)
                                    {
                                        content = analyte + " Calibration LED(" + i + ") OFF," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    else
                                    {
                                        content = analyte + " Measure LED(" + i + ") OFF," +
                                                  elapsed.TotalMilliseconds;
                                    }
                                    csvContent.Add(content);
                                }
                            }
                            
                        }

                        if (MeasureData.Calibration)
                        {
                            foreach (string analyte in analytes)
                            {
                                // The target is the analyte's emission target from the LED engine.
                                long target = AutoLEDCalibrationEngine.GetLEDTarget(analyte);
                                int wayIndex = i;

                                // A well marked Failed is skipped for the rest of the run.
                                if (Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] != CalibrationQuality.Failed)
                                {
                                    long curLED = Calibration.GetCalibrationData(analyte).LEDValues[wayIndex];
                                    long emissionDelta = tempData.GetTickData(analyte).EmissionDelta(wayIndex);

                                    // Emissions holds the latest delta. The final choice after the
                                    // loop overwrites it.
                                    Calibration.GetCalibrationData(analyte).Emissions[wayIndex] = (int)emissionDelta;

                                    doCalibrationLEDSearch(analyte, /*Channel*/wayIndex, curLED, emissionDelta, tempData.GetTickData(analyte).Reference_ON[wayIndex], -1, 1);

                                    // A positive delta means too much emission, so the LED is
                                    // lowered below.
                                    long delta = emissionDelta - target;

                                    long currefDELTAdelta = tempData.GetTickData(analyte).ReferenceDelta(wayIndex);
                                    Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[wayIndex] = (int)currefDELTAdelta;
                                    double difference = Math.Abs((double)delta / (double)target * 100.0);

                                    // Previous point of this well
                                    int numPointIndex = (int)CurrentData.NumTicks;
                                    // The previous LED is 0 until a tick has been added to
                                    // CurrentData.
                                    long previousLED = 0;
                                    IXFE_NewTickData previousTick = null;
                                    if (numPointIndex > 0)
                                    {
                                        previousTick = CurrentData.RawData[numPointIndex - 1].GetTickData(analyte);
                                        previousLED = previousTick.LEDUsed[wayIndex];
                                    }

                                    #region calculate new led
                                    // ManualCalibration leaves the LED as it is and only records
                                    // the readings.
                                    if (!MeasureData.ManualCalibration)
                                    {
                                        long calculatedLED = curLED;

                                        long previousCalculatedDifference = 0;
                                        if (numPointIndex > 0)
                                        {
                                            previousCalculatedDifference = previousTick.EmissionDelta(
                                                wayIndex) - GetLEDTarget(analyte);

                                        }

                                        // If the previous point's error is the exact negative of
                                        // this one, the LED jumped across the target, so the step
                                        // is halved. Example: errors of +40 then -40 halve the
                                        // percentage before it is scaled by ten.
                                        if (previousCalculatedDifference == -1 * delta)
                                            difference /= 2;

                                        if (delta > 0)
                                        {
                                            // The step is the percentage error times ten. Example:
                                            // target 20000 and emission delta 21000 give 5 %, so
                                            // the LED drops by 50.
                                            calculatedLED = calculatedLED - (long)(difference * 10);
                                        }
                                        else if (delta < 0)
                                        {
                                            calculatedLED = calculatedLED + (long)(difference * 10);
                                        }

                                        // Forces a change of at least one count so the next point
                                        // does not repeat the same LED value.
                                        if (calculatedLED == Calibration.GetCalibrationData(analyte).LEDValues[wayIndex])
                                        {
                                            // Example: target 20000 and delta 20002 give 0.01
                                            // percent, which times ten truncates to a step of 0,
                                            // so the LED rises by one.
                                            calculatedLED++;
                                        }

                                        // At or above the maximum the LED falls back to the larger
                                        // of the current and previous values, or stays unchanged
                                        // on the first point.
                                        if (calculatedLED >= CalibrationConfig.MaximumLED)
                                        {
                                            if (numPointIndex >= 1)
                                                calculatedLED = Math.Max(curLED, previousLED);
                                            else
                                                calculatedLED = Calibration.GetCalibrationData(analyte).LEDValues[wayIndex];
                                        }

                                        // A negative LED falls back to the smaller of the current
                                        // and previous values, or stays unchanged on the first
                                        // point.
                                        if (calculatedLED < 0)
                                        {
                                            if (numPointIndex >= 1)
                                                calculatedLED = Math.Min(curLED, previousLED);
                                            else
                                                calculatedLED = Calibration.GetCalibrationData(analyte).LEDValues[wayIndex];
                                        }


                                        // The new LED goes into the calibration and onto the
                                        // board. The next tick's LEDUsed records it.
                                        Calibration.GetCalibrationData(analyte).LEDValues[wayIndex] = (int)calculatedLED;
                                        IXfePoint2D ledLocation = ControllerEO.MapAnalyteOnBoard(analyte, /*Channel*/wayIndex, 0);
                                        ControllerEO.SetLEDValue(mainBoard, ledLocation.Row, ledLocation.Column, calculatedLED);
                                        if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                        {
                                            TraceHelper.WriteInfo("Measure; Fine LED Calibration : " + analyte +" " + emissionDelta + " " + delta + " " + curLED + " " + calculatedLED);
                                            TraceHelper.WriteInfo("Measure; Fine LED Calibration : " + analyte + " " + plateTickData.GetTickData(analyte).Emission_OFF[wayIndex] + " " + plateTickData.GetTickData(analyte).Emission_ON[wayIndex]);
                                        }
                                        // Each well's step is reported with the tag Fine in
                                        // Measure.
                                        doCalibrationFoundLED(analyte, wayIndex, Calibration.GetCalibrationData(analyte).LEDValues[wayIndex], Calibration.GetCalibrationData(analyte).Emissions[wayIndex],Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex], "Fine in Measure");
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                    // Done with a loop of wells
                    if (MeasureData.Calibration)
                        calibrationPoints++;
                    else
                        measuredPoints++;
                    
                    // The first tick of a measurement marks _LastMeasureIsValid false. Calibration
                    // ticks are announced without data.
                    CurrentData.AddTick(tempData, firstTime);
                    if (!MeasureData.Calibration)
                    {
                        doControllerNewTick(tempData, firstTime, false, visibleMeasure);
                        if (firstTime) 
                            _LastMeasureIsValid = false;
                    }
                    else
                    {
                        // Calibration ticks are announced with no data and the calibration flag
                        // set.
                        doControllerNewTick(null, false, true, visibleMeasure);
                    }
                    firstTime = false;
                }


                if (MeasureData.Calibration)
                {
                    foreach (string analyte in analytes)
                    {
                        long target = AutoLEDCalibrationEngine.GetLEDTarget(analyte);
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            for (int i = 0; i < waySide; i++)
                            {
                                for (int k = 0; k < numWellsPerWay; k++)
                                {
                                    int wayIndex = i * numWellsPerWay + k;
                                    if (Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] != CalibrationQuality.Failed)
                                    {
                                        // Picks, for each well, the tick whose emission delta came
                                        // closest to the target; that tick's LED, emission and
                                        // reference delta become the calibration result.
                                        double minDelta = 10000000.0;
                                        int CurrentTickIndex = 0;
                                        int numPoints = (int) CurrentData.NumTicks;
                                        for (int j = 0; j < numPoints; j++)
                                        {
                                            var tickData = CurrentData.RawData[j].GetTickData(analyte);
                                            // The comparison is strictly less, so on a tie the
                                            // earliest tick is kept.
                                            if (Math.Abs((double)tickData.EmissionDelta(wayIndex) - target) < minDelta)
                                            {
                                                minDelta = Math.Abs((double)tickData.EmissionDelta(wayIndex) - target);
                                                CurrentTickIndex = j;
                                            }

                                            if (CreateCalibrationDebugFile)
                                            {
                                                TraceHelper.WriteInfo("Measure; Fine Autoled " + analyte + " (" + i + ";" + k  +") "  + j + " " + Math.Abs((double)tickData.EmissionDelta(wayIndex) - GetLEDTarget(analyte)) + " "+ CurrentData.RawData[CurrentTickIndex].GetTickData(analyte).LEDUsed[wayIndex]);
                                            }
                                        }
                                        Calibration.GetCalibrationData(analyte).LEDValues[wayIndex] = CurrentData.RawData[CurrentTickIndex].GetTickData(analyte).LEDUsed[wayIndex];
                                        Calibration.GetCalibrationData(analyte).Emissions[wayIndex] = CurrentData.RawData[CurrentTickIndex].GetTickData(analyte).EmissionDelta(wayIndex);
                                        Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[wayIndex] = CurrentData.RawData[CurrentTickIndex].GetTickData(analyte).ReferenceDelta(wayIndex);

                                        // The failure check uses the best tick's distance from the
                                        // target as a percentage. Example: 300 away from a 20000
                                        // target is 1.5 %.
                                        double difference = Math.Abs((double)minDelta / (double)AutoLEDCalibrationEngine.GetLEDTarget(analyte)) * 100.0;

                                        // Example: with FinalValidityPercentage 1.0, a well 1.5
                                        // percent off fails. A passing well keeps its current
                                        // quality and is not set to Passed here.
                                        if (Math.Abs(difference) > CalibrationConfig.FinalValidityPercentage)
                                        {
                                            Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] = CalibrationQuality.Failed;

                                        }

                                        var ledate = ControllerEO.MapAnalyteOnBoard(analyte, i, k);
                                        // The chosen LED is written back to the board.
                                        ControllerEO.SetLEDValue(mainBoard, ledate.Row, ledate.Column,Calibration.GetCalibrationData(analyte).LEDValues[wayIndex]);

                                        if (CreateCalibrationDebugFile)
                                        {
                                            TraceHelper.WriteInfo("Measure; FINE CALIBRATION; LED FOUND Channel : " + analyte + " LED = " + wayIndex + " LED= " + Calibration.GetCalibrationData(analyte).LEDValues[wayIndex] + " Emission = " +
                                                                  Calibration.GetCalibrationData(analyte).Emissions[wayIndex] + " Q = " + Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] + " PRCT: " + difference + " threshold: " + CalibrationConfig.ValidityPercentage);
                                        }

                                        doCalibrationFoundLED(analyte, /*Channel*/wayIndex, Calibration.GetCalibrationData(analyte).LEDValues[wayIndex], Calibration.GetCalibrationData(analyte).Emissions[wayIndex], Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex], "Fine in Measure");

                                    }
                                }
                            }
                            // Every analyte in the run is marked done, even when some of its wells
                            // failed.
                            Calibration.GetCalibrationData(analyte).LEDCalibrationDone = true;
                        }
                    }
                }

                if (CreateCalibrationDebugFile)
                {
                    // The writer owns tmpStream and closes it on dispose. The timing file is
                    // recreated on calibration runs and appended to otherwise.
                    using (csvFile = new StreamWriter(tmpStream))
                    {
                        foreach (string line in csvContent)
                            csvFile.WriteLine(line);
                        csvFile.Flush();
                    }
                    if (csvFile != null)
                    {
                        csvFile.Close();
                        csvFile.Dispose();
                    }
                }

                if (!MeasureData.Calibration)
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = OriginalHeartbeatLed ; 
                    (ControllerEO as ControllerEOXFe_8).HeartbeatLED = OriginalHeartbeatLed;

                }
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerXFe_8.MeasureStressTester; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                throw e;
            }
            TraceHelper.WriteInfo("Measure; Measure COMPLETED {0} muber of ticks {1}", DateTime.Now, numValidPoints.ToString());
            // Measure always returns false; failures reach the caller only as exceptions.
            return false; // returning fault
        }

        /// <summary>
        /// A second acquisition routine. It handles ticks the same way as Measure but searches for
        /// LEDs differently during calibration. For each well it keeps the valid LED and emission
        /// pairs, fits a line once there are two, backs away from saturated readings, and stops
        /// early once every well is within ValidityPercentage or has failed. Outside calibration it
        /// restores each well's previous reference gain after reading. Each calibration result is
        /// judged on the last tick only.
        /// </summary>
        public override bool Measure2(MeasureInfo MeasureData)
        {
            // firstLoop delays the done check until after the first point.
            bool firstLoop = true;
            // Per-analyte, per-well state for the calibration search. It is created only for
            // calibration runs; otherwise it stays null and is never read.
            Dictionary <string,List<bool>>doneCalibration = null;
            Dictionary<string,List<int>> lastSlopeApplied = null;
            // Whether the latest emission of a well was rejected as saturated.
            Dictionary<string, List<bool>> rejectedEmission = null;
            // The last LED that gave a valid emission. It starts at 350.
            Dictionary<string, List<long>> rejectedLEDValue = null;
            // Every valid LED and emission pair so far, used as input to the linear fit.
            Dictionary<string, List<List<long>>> validItrerations_LEDValues = null;
            Dictionary<string, List<List<long>>> validItrerations_Emissions = null;
            Dictionary<string, List<List<int>>> validItrerations_Conditions = null;
            // The lowest LED seen to saturate. It starts above MaximumLED, and results are clamped
            // to MaximumLED, so no well fails this way until a saturation is seen.
            Dictionary<string, List<long>> smallestValidLedValue = null;
            

            if (MeasureData.Calibration)
            {
                doneCalibration = new Dictionary<string, List<bool>>();
                lastSlopeApplied = new Dictionary<string, List<int>>();
                validItrerations_LEDValues = new Dictionary<string, List<List<long>>>();
                validItrerations_Emissions = new Dictionary<string, List<List<long>>>();
                rejectedEmission = new Dictionary<string, List<bool>>();
                rejectedLEDValue = new Dictionary<string,List<long>>();
                validItrerations_Conditions = new Dictionary<string, List<List<int>>>();
                smallestValidLedValue = new Dictionary<string, List<long>>();
            }

            int numValidPoints = 0;


            bool visibleMeasure = MeasureData.VisibleMeasure;

            try
            {
    
                bool OriginalHeartbeatLed = true;

                if (!MeasureData.Calibration )
                {
                    OriginalHeartbeatLed = (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED; // save old value and restore when done
                    (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = false;
                    (ControllerEO as ControllerEOXFe_8).HeartbeatLED = false;
                }
                var actionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                var 
                    manualResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                
                DateTime start = DateTime.Now;
                TimeSpan elapsed;
                int waySide = 8;
                int numWellsPerWay = 1;
                int numWells = waySide;
                List<string> analyteNames = new List<string>();
                BoardAddress mainBoard = BoardAddress.MAIN;



                foreach (string analyteName in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(analyteName) != BoardAddress.NONE)
                        analyteNames.Add(analyteName);
                }

          
                TraceHelper.WriteInfo("Measure2; Measure {0} duration {1}",
                                      start.ToLongTimeString(), MeasureData.Duration.ToString());
                var plateTickData = new CXFE_PlateTickData(8, analyteNames);
                var numAnalytes = analyteNames.Count;

           
                if (MeasureData.Calibration)
                    actionEngine.StartActionProgressMode("Calib. Meas.", numAnalytes * (int)MeasureData.Duration);
                else
                {
                    if (MeasureData.Duration < 30)
                        actionEngine.StartActionProgressMode("Measuring", numAnalytes * (int)MeasureData.Duration);
                    else
                        actionEngine.StartActionProgressMode("Measuring", 0);

                }
                TraceHelper.WriteDebug("Measure2; Measure Dark Data");
                foreach (string analyteName in analyteNames)
                {
                
                    if (MeasureData.Calibration)
                    {
                        List<bool> adone = new List<bool>();
                        List<int> aLastSlopeApplied = new List<int>();
                        List<bool> arejectedEmission = new List<bool>();
                        List<long> arejectedLEDValue = new List<long>();
                        List<long> asmallestValidLedValue = new List<long>();

                        for (int k = 0; k < ControllerEO.NumWellsPerAnalyte; k++)
                        {
                            adone.Add(false);
                            aLastSlopeApplied.Add(-1);
                            arejectedEmission.Add(false);
                            // Example: if the very first emission saturates at LED 2000, the next
                            // LED is 350 + (2000 - 350) / 2 = 1175.
                            arejectedLEDValue.Add(350);
                            asmallestValidLedValue.Add(CalibrationConfig.MaximumLED+10);
                        }
                        doneCalibration.Add(analyteName, adone);
                        lastSlopeApplied.Add(analyteName, aLastSlopeApplied);
                        rejectedEmission.Add(analyteName, arejectedEmission);
                        rejectedLEDValue.Add(analyteName, arejectedLEDValue);
                        smallestValidLedValue.Add(analyteName, asmallestValidLedValue);
                        List<List<long>> LEDValues = new List<List<long>>();
                        validItrerations_LEDValues.Add(analyteName, LEDValues);
                        List<List<long>> Emissions = new List<List<long>>();
                        validItrerations_Emissions.Add(analyteName, Emissions);
                        List<List<int>> allConditions = new List<List<int>>();
                        validItrerations_Conditions.Add(analyteName, allConditions);
                        for (int k = 0; k < ControllerEO.NumWellsPerAnalyte; k++)
                        {
                            List<long> retryValues = new List<long>();
                            List<long> emissionValues = new List<long>();
                            List<int> conditions = new List<int>();

                            validItrerations_LEDValues[analyteName].Add(retryValues);
                            validItrerations_Emissions[analyteName].Add(emissionValues);
                            validItrerations_Conditions[analyteName].Add(conditions);

                        }
                    }


                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyteName))
                    {
                        var newdata =
                            new CXFENewTickData(analyteName, ControllerEO.NumWellsPerAnalyte);
                        plateTickData.SetTickData(newdata);
                    }
                }

                foreach (string analyte in analyteNames)
                {
                    if (ControllerMonitoring.DoorStatus)
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.Controller_locked_due_to_error);

                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        // One dark reading per analyte from channel 0, copied to all wells as in
                        // Measure.
                        List<long> data = ControllerEO.GetHighGainAndReferencePINDiodeData(mainBoard,
                                                                                            ControllerEO.
                                                                                                MapChannelOnBoard(analyte,
                                                                                                                  0));


                        for (int i = 0; i < waySide; i++)
                        {
                            for (int j = 0; j < numWellsPerWay; j++)
                            {
                                int loc = i * numWellsPerWay + j;
                                plateTickData.GetTickData(analyte).Reference_OFF[loc] = (int)data[1];
                                plateTickData.GetTickData(analyte).Emission_OFF[loc] = (int)data[0];
                            }
                        }
                        if (!MeasureData.Calibration)
                        {
                            for (int i = 0; i < waySide; i++)
                            {
                                for (int j = 0; j < numWellsPerWay; j++)
                                {
                                    long ledValue =
                                        (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].LedValues[i][j];
                                    IXfePoint2D LocationOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, i, j);
                                    ControllerEO.SetLEDValue(mainBoard, LocationOnBoard.Row, LocationOnBoard.Column,
                                                             ledValue);
                                }
                            }
                        

                        }

                    }

                }
                long calibrationPoints = 0;
                long measuredPoints = 0;

                bool measuring = true;
                bool firstTick = true;
                while (measuring)
                {
                    numValidPoints++;
                    if (MonitorInstrument(true))
                    {
                        string erroMsg = "Unknown error";
                        // Maps the base class MonitoringError code to a message. Unknown codes
                        // keep the generic text.
                        switch (MonitoringError)
                        {
                            case 1:
                                erroMsg = "Communication lost with instrument.";
                                break;
                            case 2:
                                erroMsg = "Assay was canceled.";
                                break;

                            case 3:
                                erroMsg = "Motor error during measure.";
                                break;
                        }
                        throw new XFEApplicationException(erroMsg, XFEApplicationExceptionType.Controller_locked_due_to_error);
                    }

                    var tempData = new CXFE_PlateTickData(8, analyteNames);
                    tempData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    tempData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;

                    tempData.CreationTime = DateTime.Now;
                    foreach (string analyte in analyteNames)
                    {
                        if (ControllerMonitoring.DoorStatus)
                        {
                            ControllerCommunication.PublishError(" ControllerXFe_8.MeasureStressTester; Door was open");
                            throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.Controller_locked_due_to_error);
                        }

                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            var newdata = new CXFENewTickData(analyte, ControllerEO.NumWellsPerAnalyte);
                            newdata.Temperature = tempData.Temperature;
                            newdata.EnvTemperature = tempData.EnvTemperature;

                            tempData.SetTickData(newdata);

                            // Copy the dark values regardless of firing LED to read LED
                            tempData.GetTickData(analyte).Reference_OFF = plateTickData.GetTickData(analyte).Reference_OFF;
                            tempData.GetTickData(analyte).Emission_OFF = plateTickData.GetTickData(analyte).Emission_OFF;
                        }
                    }
                    elapsed = DateTime.Now - start;
                    long currentTime = (long)elapsed.TotalSeconds;

                    // Calibration will end when all LEDs are at target OR at last loop of point is done.
                    if (MeasureData.Calibration)
                    {
                        measuring = true;
                        // From the second pass on, measuring stays true while any well of any
                        // analyte is not done.
                        if (!firstLoop)
                        {
                            measuring = false;
                            foreach (string analyte in analyteNames)
                            {
                                for (int currChannel = 0; currChannel < ControllerEO.NumWellsPerAnalyte; currChannel++)
                                {
                                    if (doneCalibration[analyte][currChannel] == false)
                                    {
                                        measuring = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // At least two points are always taken, because the done check is skipped
                        // on the first pass.
                        firstLoop = false; // we need to do at least 2 points

                        // The point limit overrides the done flags, so calibration stops at
                        // Duration - 1 points even if some wells never reached the target.
                        if (calibrationPoints >= MeasureData.Duration - 1)
                        {
                            measuring = false;
                        }
                    
                    }
                    else if (MeasureData.Duration < 30)
                    {
                        // The check runs before the point is taken, so Duration 5 takes exactly 5
                        // points, at measuredPoints 0 to 4.
                        if (measuredPoints < MeasureData.Duration)
                            measuring = true;
                        else
                            measuring = false;
                    }
                    else
                    {
                        if (currentTime < MeasureData.Duration)
                            measuring = true;
                        else
                            measuring = false;
                    }
                    // Unlike Measure, this loop exits before taking the point once the end
                    // condition is met.
                    if (!measuring) break;


                    long remainingTime = MeasureData.Duration - currentTime;
                    if (remainingTime < 0) remainingTime *= -1;


                    #region Remaining time calculation
                    long num_hours_left = remainingTime / 3600;
                    long num_minute_left = (remainingTime - num_hours_left * 3600) / 60;
                    long num_second_left = (remainingTime - num_hours_left * 3600 - num_minute_left * 60);

                    string num_hours_left2;
                    if (num_hours_left < 10)
                        num_hours_left2 = "0" + num_hours_left + ":";
                    else
                        num_hours_left2 = num_hours_left + ":";
                    string num_minute_left2;
                    if (num_minute_left < 10)
                        num_minute_left2 = "0" + num_minute_left + ":";
                    else
                        num_minute_left2 = num_minute_left + ":";
                    string num_second_left2;
                    if (num_second_left < 10)
                        num_second_left2 = "0" + num_second_left;
                    else
                        num_second_left2 = num_second_left + "";

                    string timeString = num_hours_left2 + num_minute_left2 + num_second_left2;
                    #endregion

                    if (MeasureData.Duration > 30)
                        actionEngine.SetActionProgress(timeString, "");
                    else
                        actionEngine.SetActionProgress("");

                    if (MeasureData.Calibration)
                    {
                        foreach (string analyte in analyteNames)
                        {
                            for (int i = 0; i < waySide; i++)
                            {
                                for (int j = 0; j < numWellsPerWay; j++)
                                {
                                    int loc = i * numWellsPerWay + j;
                                    IXfePoint2D LocationOnBoard =
                                        ControllerEO.MapAnalyteOnBoard(analyte, i, j);

                                    // The LED values are read back from the board at the start of
                                    // each calibration point, so the calibration copy holds what
                                    // was set last.
                                    long curLED = ControllerEO.GetLEDValue(mainBoard, LocationOnBoard.Row,
                                                                            LocationOnBoard.Column);
                                    Calibration.GetCalibrationData(analyte).LEDValues[loc] = (int)curLED;
                                }
                            }

                            tempData.GetTickData(analyte).LEDUsed.Clear();

                            tempData.GetTickData(analyte).LEDUsed.AddRange(
                                Calibration.GetCalibrationData(analyte).LEDValues);
                        }
                    }


                    for (int i = 0; i < numWells; i++)
                    {
                        foreach (string analyte in analyteNames)
                        {
                            if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                            {
                                // -1 means there is no saved gain to restore after the reading.
                                int currentGain = -1;

                                if (!MeasureData.Calibration)
                                {
                                    // The board's gain is saved before the assay gain is applied,
                                    // then restored after each well's reading.
                                    int assayGain = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].GainValues[i][0];
                                    if (assayGain >= 0)
                                    {
                                        switch (analyte)
                                        {
                                            case "O2":
                                                // The board's current O2 gain is saved before the
                                                // assay gain is applied.
                                                currentGain = (int)ControllerEO.GetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain");
                                                ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain", assayGain);
                                                break;
                                            case "pH":
                                                currentGain = (int)ControllerEO.GetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain");
                                                ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain", assayGain);
                                                break;
                                        }
                                    }
                                }

                                SetAcqLEDStatus(analyte, i, true);
                                manualResetEvent.Reset();
                                manualResetEvent.WaitOne(MeasureData.DwellTime);

                                List<long> dataLast = ControllerEO.GetHighGainAndReferencePINDiodeData(mainBoard,
                                                                                                        ControllerEO.
                                                                                                            MapChannelOnBoard
                                                                                                            (analyte, 0));

                                int loc = i;
                                tempData.GetTickData(analyte).Reference_ON[loc] = (int)dataLast[1];
                                tempData.GetTickData(analyte).Emission_ON[loc] = (int)dataLast[0];
                                string ndata = "DATA : ";
                                for (int count = 0; count < 2; count++)
                                {
                                    ndata = ndata + " " + dataLast[count];
                                }

                                if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure2; Fine Autoled " + ndata);
                                }
                                if (!MeasureData.Calibration)
                                {
                                    double em_led = tempData.GetTickData(analyte).Emission_ON[loc];
                                    double em_off = tempData.GetTickData(analyte).Emission_OFF[loc];
                                    double curref = tempData.GetTickData(analyte).ReferenceDelta(loc);

                                    if (Calibration.GetCalibrationDone(analyte) && curref != 0)
                                    {
                                        var refOrig = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].IntialReferenceDeltaValues[i][0];
                                        tempData.GetTickData(analyte).CorrectedEmission[loc] = (em_led * refOrig / curref) - em_off;
                                    }
                                    else
                                    {
                                        tempData.GetTickData(analyte).CorrectedEmission[loc] = em_led - em_off;
                                    }
                                }
                                SetAcqLEDStatus(analyte, i, false);

                                // The saved gain is restored after the LED is switched off.
                                if (!MeasureData.Calibration && currentGain >= 0)
                                {
                                    switch (analyte)
                                    {
                                        case "O2":
                                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "O2ReferenceGain", currentGain);
                                            break;
                                        case "pH":
                                            ControllerEO.SetSpecialProperty(BoardAddress.MAIN, "pHReferenceGain", currentGain);
                                            break;
                                    }
                                }
                            }

                        }

                        if (MeasureData.Calibration)
                        {
                            foreach (string analyte in analyteNames)
                            {
                                long target = AutoLEDCalibrationEngine.GetLEDTarget(analyte);
                                int wayIndex = i;
                                long curLED = Calibration.GetCalibrationData(analyte).LEDValues[wayIndex];
                                long emissionDelta = tempData.GetTickData(analyte).EmissionDelta(wayIndex);

                                Calibration.GetCalibrationData(analyte).Emissions[wayIndex] = (int)emissionDelta;

                                // The slope code tells listeners which rule set the LED: -1 none
                                // yet, -2 stored line, -3 fit, -4 saturation back-off, -5 forced
                                // nudge.
                                doCalibrationLEDSearch(analyte, /*Channel*/wayIndex, curLED, emissionDelta, tempData.GetTickData(analyte).Reference_ON[wayIndex], lastSlopeApplied[analyte][wayIndex], 1);

                                long delta = emissionDelta - target;

                                long currefDELTAdelta = tempData.GetTickData(analyte).ReferenceDelta(wayIndex);
                                Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[wayIndex] = (int)currefDELTAdelta;
                                double difference = Math.Abs((double)delta / (double)target * 100.0);

                                // An emission delta above 64000 is treated as saturated. It is
                                // left out of the linear fit, and its LED is recorded as the
                                // smallest LED known to saturate.
                                if (emissionDelta > 64000)
                                {
                                    rejectedEmission[analyte][wayIndex] = true;
                                }
                                else
                                {
                                    rejectedEmission[analyte][wayIndex] = false;
                                    rejectedLEDValue[analyte][wayIndex] = curLED;
                                    // we keep track of all valid emission we got for linear fit
                                    validItrerations_LEDValues[analyte][wayIndex].Add(curLED);
                                    validItrerations_Emissions[analyte][wayIndex].Add(emissionDelta);
                                }

                                // A well within ValidityPercentage, or already Failed, counts as
                                // done. Done wells still get a new LED below unless
                                // ManualCalibration is set.
                                if (Math.Abs(difference) <= CalibrationConfig.ValidityPercentage ||
                                    Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] == CalibrationQuality.Failed)
                                {
                                    doneCalibration[analyte][wayIndex] = true;
                                }
                                else
                                {
                                    doneCalibration[analyte][wayIndex] = false;
                                }

                                #region calculate new led
                                if (!MeasureData.ManualCalibration)
                                {
                                    long calculatedLED = curLED;

                                    if (rejectedEmission[analyte][wayIndex])
                                    {
                                        // Each saturating LED lowers the ceiling that fails the
                                        // well. Example: a last valid LED of 1200 and a saturated
                                        // LED of 1600 step back to 1400.
                                        if (curLED < smallestValidLedValue[analyte][wayIndex])
                                            smallestValidLedValue[analyte][wayIndex] = curLED;
                                        lastSlopeApplied[analyte][wayIndex] = -4;

                                        // emission above the maximum: pull the LED back halfway to the last LED that gave a valid emission
                                        calculatedLED = rejectedLEDValue[analyte][wayIndex] + (curLED - rejectedLEDValue[analyte][wayIndex]) / 2;
                                    }
                                    else if (validItrerations_LEDValues[analyte][wayIndex].Count < 2)
                                    {
                                        lastSlopeApplied[analyte][wayIndex] = -2;

                                        // With fewer than two valid points the stored slope and
                                        // offset give the LED. A slope near zero leaves the LED
                                        // unchanged.
                                        if (Math.Abs(Calibration.GetCalibrationData(analyte).Slopes[wayIndex] - 0) > 0.001)
                                        {
                                            // Example: slope 10, offset 2000 and target 22000 give
                                            // LED 2000.
                                            calculatedLED = (long)((target - Calibration.GetCalibrationData(analyte).SlopeOffsets[wayIndex]) / Calibration.GetCalibrationData(analyte).Slopes[wayIndex]);

                                            if (calculatedLED == curLED)
                                            {
                                                // When the stored line gives back the current LED,
                                                // the step comes from this point's own error.
                                                // Example: slope 10 and an emission 500 below target
                                                // add 50.
                                                calculatedLED = (long)((target - emissionDelta) / Calibration.GetCalibrationData(analyte).Slopes[wayIndex] + curLED);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lastSlopeApplied[analyte][wayIndex] = -3;
                                        double localSlope = 0;
                                        double localIntercept = 0;
                                        // DoLinearFit is called as a static helper on the engine
                                        // type. If it returns false, the stored slope and offset
                                        // are used instead.
                                        if (global::ControllerBase.AutoLEDCalibrationEngine.DoLinearFit(validItrerations_LEDValues[analyte][wayIndex],
                                                                     validItrerations_Emissions[analyte][wayIndex],
                                                                     validItrerations_Conditions[analyte][wayIndex],
                                                                     ref localSlope, ref localIntercept, target, true))
                                        {
                                            // Example: a fitted slope of 12.5 and intercept of 500
                                            // with target 20500 give LED 1600.
                                            if (localSlope != 0)
                                            {
                                                // (target- intercept) / slope
                                                calculatedLED = (long)((target - localIntercept) / localSlope);
                                            }
                                            else
                                            {
                                                calculatedLED = curLED;
                                            }
                                        }
                                        else
                                        {
                                            calculatedLED = (long)((target - Calibration.GetCalibrationData(analyte).SlopeOffsets[wayIndex]) / Calibration.GetCalibrationData(analyte).Slopes[wayIndex]);
                                        }
                                    }

                                    // Results outside the range 351 to MaximumLED are clamped to
                                    // MaximumLED. That includes low or negative results.
                                    if (calculatedLED > CalibrationConfig.MaximumLED || calculatedLED  <= 350)
                                    {
                                        calculatedLED = CalibrationConfig.MaximumLED;
                                    }

                                    // we need to try pusing the led around so that we do get some movement in emission out which hopefully will be used for the new slope
                                    if (calculatedLED == curLED && calculatedLED != CalibrationConfig.MaximumLED && validItrerations_LEDValues[analyte][wayIndex].Count < 2 )
                                    {
                                        // Example: with one valid point, an LED of 1500 that comes
                                        // back unchanged and an emission below target, the next
                                        // LED is 1520.
                                        lastSlopeApplied[analyte][wayIndex] = -5;
                                        if (emissionDelta < target )
                                            calculatedLED = calculatedLED + 20;
                                        else
                                            calculatedLED = calculatedLED - 20;

                                    }

                                    // An LED at or above one that already saturated cannot reach
                                    // the target, so the well is marked Failed. A Failed well
                                    // counts as done on the next pass.
                                    if (calculatedLED >=  smallestValidLedValue[analyte][wayIndex])
                                    {
                                        Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] = CalibrationQuality.Failed;
                                    }

                                    var ledLocation = ControllerEO.MapAnalyteOnBoard(analyte, /*Channel*/wayIndex, 0);

                                    ControllerEO.SetLEDValue(mainBoard, ledLocation.Row, ledLocation.Column,
                                                         calculatedLED);
                                    if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                    {
                                        TraceHelper.WriteInfo("Measure2; Fine Autoled " + analyte + " " +
                                                              emissionDelta +
                                                              " " + delta + " " + curLED + " " + calculatedLED);
                                        TraceHelper.WriteInfo("Measure2; Fine Autoled " + analyte + " " +
                                                              plateTickData.GetTickData(analyte).Emission_OFF[
                                                                  wayIndex] +
                                                              " " + plateTickData.GetTickData(analyte).Emission_ON[
                                                                  wayIndex]);
                                    }

                                    // Reports the LED held in the calibration, which is still the
                                    // curLED read back at the start of the point and not
                                    // calculatedLED.
                                    doCalibrationFoundLED(analyte, wayIndex,
                                                      Calibration.GetCalibrationData(analyte).LEDValues[
                                                          wayIndex],
                                                      Calibration.GetCalibrationData(analyte).Emissions[
                                                          wayIndex],
                                                      Calibration.GetCalibrationData(analyte).
                                                          LEDCalibrationQuality[wayIndex], "Fine in Measure" );
                                }
                                #endregion
                            }
                        }
                    }
                    // Done with a loop of wells
                    if (MeasureData.Calibration)
                        calibrationPoints++;
                    else
                        measuredPoints++;

                    CurrentData.AddTick(tempData, firstTick);
                    if (!MeasureData.Calibration)
                    {
                        doControllerNewTick(tempData, firstTick, false, visibleMeasure);
                        if (firstTick)
                            _LastMeasureIsValid = false;
                    }
                    else
                    {
                        doControllerNewTick(null, false, true, visibleMeasure);
                    }
                    firstTick = false;
                }

                if (MeasureData.Calibration)
                {
                    foreach (string analyte in analyteNames)
                    {
                        long target = AutoLEDCalibrationEngine.GetLEDTarget(analyte);
                            
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            for (int i = 0; i < waySide; i++)
                            {
                                for (int k = 0; k < numWellsPerWay; k++)
                                {
                                    int wayIndex = i * numWellsPerWay + k;
                                    // Unlike Measure, the quality is set to Passed or Failed from
                                    // the last tick alone. The calibration keeps the LED read back
                                    // on that point, not the best tick's LED.
                                    int numTicks = (int)CurrentData.NumTicks;

                                    // Result is judged on the last point
                                    double difference = Math.Abs(
                                        (Math.Abs((double)CurrentData.RawData[numTicks - 1].GetTickData(analyte).EmissionDelta(wayIndex) -
                                                 target)) / (double) AutoLEDCalibrationEngine.GetLEDTarget(analyte))*100.0;

                                    if (Math.Abs(difference) > CalibrationConfig.FinalValidityPercentage ) 
                                    {
                                        Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] = CalibrationQuality.Failed;
                                    }
                                    else
                                    {
                                        Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] = CalibrationQuality.Passed;
                                    }

                                    if (CreateCalibrationDebugFile)
                                    {
                                        TraceHelper.WriteInfo("Measure2; FINE CALIBRATION; LED FOUND Channel : " + analyte + 
                                                              " LED = " + wayIndex + " LED= " + Calibration.GetCalibrationData(analyte).LEDValues[wayIndex] + 
                                                              " Emission = " +
                                                              Calibration.GetCalibrationData(analyte).Emissions[wayIndex] + 
                                                              " Q = " + Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex] + 
                                                              " PRCT: " + difference + " threshold: " + CalibrationConfig.ValidityPercentage);
                                    }

                                    doCalibrationFoundLED(analyte, /*Channel*/wayIndex, Calibration.GetCalibrationData(analyte).LEDValues[wayIndex], Calibration.GetCalibrationData(analyte).Emissions[wayIndex], Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wayIndex],"Fine in Measure2" );
                                }
                            }
                            Calibration.GetCalibrationData(analyte).LEDCalibrationDone = true;
                        }
                    }
                }

                if (!MeasureData.Calibration)
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_8).HeartbeatLED = OriginalHeartbeatLed;
                    (ControllerEO as ControllerEOXFe_8).HeartbeatLED = OriginalHeartbeatLed;
                }
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerXFe_8.MeasureStressTester; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                throw e;
            }
            TraceHelper.WriteInfo("Measure2; Measure COMPLETED {0} muber of ticks {1}", DateTime.Now, numValidPoints.ToString());

            return false; // returning fault
        }

        /// <summary>
        /// The plate type used when none is given. "F" is also one of the two types accepted in
        /// Eclipse mode.
        /// </summary>
        public override string GetDefaultPlateType()
        {
            return "F";
        }


        public override double GetRevisionFromS19File(string FileName)
        {

            List<int> digits = new List<int>();
            string ret = "";
            StreamReader s19 = new StreamReader(FileName);
            // Each S-record line gives its byte count as length/2 - 5 and its address in
            // characters 4 to 7. The bytes at 0x402A to 0x402C are decoded as the revision digits.
            // Example: digits 1, 2, 3 give 1.23.
            if (s19 == null) return 0;
            while (true)
            {
                ret = s19.ReadLine();
                if (ret == null) break;
                if (ret[1] != '0')
                {
                    // Lines whose second character is '0' are skipped.
                    int length = ret.Length/2 - 5;
                    // Characters 4 to 7 hold the record address, parsed as hex.
                    long offset = long.Parse(ret.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);
                    if (0x402A >= offset &&
                        0x402A < (offset + length))
                    {
                        int localOffset = (int) (0x402A - offset);
                        // Data bytes start at character 8, so byte n of the record is at (4 + n) *
                        // 2. Each two-character byte is parsed as a decimal number and 30 is
                        // subtracted, so "35" gives 5.
                        int dg = int.Parse(ret.Substring((4 + localOffset)*2, 2));
                        digits.Add(dg - 30);
                    }
                    if (0x402B >= offset &&
                        0x402B < (offset + length))
                    {
                        int localOffset = (int) (0x402B - offset);
                        int dg = int.Parse(ret.Substring((4 + localOffset)*2, 2));
                        digits.Add(dg - 30);
                    }
                    if (0x402C >= offset &&
                        0x402C < (offset + length))
                    {
                        int localOffset = (int) (0x402C - offset);
                        int dg = int.Parse(ret.Substring((4 + localOffset)*2, 2));
                        digits.Add(dg - 30);
                    }
                    // The three addresses may lie on one line or across two. Reading stops once
                    // three digits have been collected.
                    if (digits.Count == 3)
                        break;
                }
            }
            s19.Close();
            s19.Dispose();
            // Throws if fewer than three digits were found.
            return digits[0] + (digits[1]/10.0) + (digits[2]/100.0);
        }

        /// <summary>
        /// Routes a firmware file by the part number in its file name. 102276-251 and 102276-253
        /// load on CHSPECIAL, and 102869-251 loads on the EO boards. Any other part number returns
        /// false without loading.
        /// </summary>
        public override bool LoadFirmwareFile(string FileName, bool askUserInput = true)
        {
            TraceHelper.WriteInfo("LoadFirmwareFile; Board = {0}", FileName);
            var partNumberFromFile = GetPartNumberFromS19FileName(FileName);
            if (partNumberFromFile == "102276-251")
            {
                // When loading on CHSPECIAL fails, the EEPROM is reloaded, the code waits five
                // seconds and a board change event is published.
                bool retval = LoadFirmwareOnBoard(BoardAddress.CHSPECIAL, FileName, false, askUserInput);
                if (!retval)
                {
                    ControllerCommunication.ReloadEEPROM();
                    System.Threading.Thread.Sleep(5000);


                    var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    // A ChangeBoard event with info 1 is published for CHSPECIAL after the reload.
                    LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.ChangeBoard, BoardAddress.CHSPECIAL, 1);
                    loadEvent.Publish(info);
                }
                return retval;
            }
            if (partNumberFromFile == "102869-251")
            {
                // Tries each EO board from 1 up and stops at the first one for which the load
                // returns true.
                for (var i = 1; i <= ControllerEO.NumEOBoards; i++)
                {
                    // If every board returns false, the loop ends and the method returns false.
                    if (LoadFirmwareOnBoard((BoardAddress)i, FileName, true, askUserInput))
                        return true;
                }
            }
            else if (partNumberFromFile == "102276-253")
            {
                // -253 loads on CHSPECIAL without the recovery steps used for -251.
                return LoadFirmwareOnBoard(BoardAddress.CHSPECIAL, FileName, false, askUserInput);
            }
            return false;
        }


        /// <summary>
        /// Accepts a file only when its part number suits the board and its revision meets the
        /// minimum. CHSPECIAL takes -251 or -253 and MAIN takes only 102869-251; other boards are
        /// not filtered by part number. The minimum comes from GetMinimumFirmware for the two known
        /// parts and from the motor controller for anything else, including -253.
        /// </summary>
        public override bool IsFirmwareCompatible(string FileName, BoardAddress Board)
        {
            TraceHelper.WriteDebug("IsFirmwareCompatible; Board = {0}", FileName);

            var partNumberFromFile = GetPartNumberFromS19FileName(FileName);

            TraceHelper.WriteDebug("IsFirmwareCompatible; PartNumber = {0}", FileName);
            if (partNumberFromFile != "102276-251" && Board == BoardAddress.CHSPECIAL && partNumberFromFile != "102276-253")
            {
                return false;
            }

            if (partNumberFromFile != "102869-251" && Board == BoardAddress.MAIN)
            {
                return false;
            }
            // The revision is parsed from the file name.
            double revisionFromFile = GetRevisionFromS19FileName(FileName);

            if (partNumberFromFile == "102276-251")
            {
                if (GetMinimumFirmware(BoardAddress.CHSPECIAL) > revisionFromFile)
                {
                    return false;
                }
            }
            else if (partNumberFromFile == "102869-251")
            {
                if (GetMinimumFirmware(BoardAddress.MAIN) > revisionFromFile)
                {
                    return false;
                }
            }
            else
            {
                // Example: a 102276-253 file at revision 1.2 is refused when the motor minimum is
                // 1.3.
                if (ControllerMotor.MinimumFirmware > revisionFromFile)
                {
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// True when connected and the MAIN board EO firmware is at least 0.4. With SendMessage
        /// set, the user is told to update when the check fails.
        /// </summary>
        public override bool IsEOFirmwareCompatible(bool SendMessage = false)
        {
            TraceHelper.WriteDebug("IsEOFirmwareCompatible; Called ");

            if (!ControllerCommunication.Connected)
            {
                return false;
            }

            if (ControllerCommunication.GetEOFirmwareRevision(BoardAddress.MAIN) < 0.4)
            {
                if (SendMessage)
                    WaitForUserAction("EO Firmware is too old. Please update it", false,
                                       ClientAttentionRequest.EOFirmwarewrongVersion, "", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the connection and compatibility, and warns when the file is not newer than the
        /// firmware on the board unless a power cycle is forced. It then prepares the loader, takes
        /// the relevant board offline and loads. A failed load returns control to the application:
        /// ReturnToApplication for S19 files, JumpToPIC24Application for .hex files. The result is
        /// the loader's, except that early exits publish OpeningFail and return true.
        /// </summary>
        public override bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askForUserInput = true)
        {
            TraceHelper.WriteDebug("LoadFirmwareOnBoard; Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());


            if (!ControllerCommunication.Connected)
            {
                var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.OpeningFail, Board, 1);
                loadEvent.Publish(info);

                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.Communication_Lost);
            }
            if (!IsFirmwareCompatible(FileName, Board))
            {
                if (askForUserInput)
                 RequestDisplayError("Load Firmware Failure", "Revision is not compatible.", ClientAttentionRequest.FirmwareIncompatible,
                                    LEDColor.Red);
                var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.OpeningFail, Board, 2);
                loadEvent.Publish(info);

                // An incompatible file publishes OpeningFail and returns true.
                return true;
            }

            string partNumberFromFile = GetPartNumberFromS19FileName(FileName);
            double revisionFromFile = GetRevisionFromS19FileName(FileName);
            Console.WriteLine("Load Firmware Part number {0} Revision {1}",
                              partNumberFromFile, revisionFromFile.ToString());

            TraceHelper.WriteDebug("LoadFirmwareOnBoard; revisionFromFile = {0}, partNumberFromFile = {1} ", revisionFromFile.ToString(), partNumberFromFile);
            // A pending reload forces a power cycle, which skips the not-newer check.
            if (ControllerCommunication.NeedReloadFirmware)
                ForcePowerCycle = true;

            bool hexfileprogramming = false;
            // A .hex file selects the path that compares against the motor board revision and
            // returns to the application through the PIC24 jump.
            if (FileName.ToUpper().EndsWith(".HEX"))
                hexfileprogramming = true;
            if (!ForcePowerCycle)
            {
                if (Board == BoardAddress.CHSPECIAL )
                {
                    // S19 files for CHSPECIAL are compared against the communication firmware
                    // revision.
                    if (!hexfileprogramming && revisionFromFile <= ControllerCommunication.FirmwareRevision)
                    {
                        var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                        LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.NotNewerFirmware, Board, 4);
                        loadEvent.Publish(info);


                        // With askForUserInput false, a file that is not newer is refused without
                        // asking.
                        if (askForUserInput) 
                        { 
                            WaitForUserAction("Firmware is not newer. Load it anyway?", true,
                                          ClientAttentionRequest.FirmwareversionNotNewer, "", true);
                            // EndCurrentAction set by the prompt means the user declined the load.
                            if (EndCurrentAction)
                            {
                                info.Type = LoadFirmwareChangeType.OpeningFail;
                                info.Info = 1;
                                loadEvent.Publish(info);
                                return true;
                            }
                        }
                        else
                        {
                            info.Type = LoadFirmwareChangeType.OpeningFail;
                            info.Info = 1;
                            loadEvent.Publish(info);
                            return true;
                            
                        }
                    }
                    else if (hexfileprogramming && revisionFromFile <=
                        (ControllerMotor as ControllerMotorXFe_8).MotorBoardRevision)
                    {
                        var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                        LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.NotNewerFirmware, Board, 4);
                        loadEvent.Publish(info);

                        // The .hex comparison always prompts, whatever askForUserInput says.
                        WaitForUserAction("Firmware is not newer. Load it anyway?", true,
                                                  ClientAttentionRequest.FirmwareversionNotNewer, "", true);
                        if (EndCurrentAction)
                        {
                            info.Type = LoadFirmwareChangeType.OpeningFail;
                            info.Info = 1;
                            loadEvent.Publish(info);
                            return true;
                        }
                    }
                }
                else if (revisionFromFile <= ControllerCommunication.GetEOFirmwareRevision(Board))
                {
                    var loadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    LoadFirmwareChange info = new LoadFirmwareChange(LoadFirmwareChangeType.NotNewerFirmware, Board, 4);
                    loadEvent.Publish(info);

                    WaitForUserAction("Firmware is not newer. Load it anyway?", false,
                                      ClientAttentionRequest.FirmwareversionNotNewer, "", true);
                    if (EndCurrentAction)
                    {
                        info.Type = LoadFirmwareChangeType.OpeningFail;
                        info.Info = 1;
                        loadEvent.Publish(info);
                        return true;
                    }

                }
            }
           

            TraceHelper.WriteDebug("LoadFirmwareOnBoard; Calling prepare load");
            // A true result from the prepare step ends the load here.
            if (ControllerLoader.PrepareLoadFirmwareOnBoard(Board, FileName))
                return true;

            TraceHelper.WriteDebug("LoadFirmwareOnBoard; Calling gooffline");
            // For CHSPECIAL, MAIN is taken offline through the EO controller with 10 for .hex
            // files and 15 otherwise. Other boards go offline through monitoring with 5.
            if (Board == BoardAddress.CHSPECIAL)
            {
                if (hexfileprogramming )
                {
                     (ControllerEO as ControllerEOXFe_8).GoOffline(BoardAddress.MAIN, 10);
                }
                else
                {
                    (ControllerEO as ControllerEOXFe_8).GoOffline(BoardAddress.MAIN, 15);
                }
            }
            else
            {
                (ControllerMonitoring as ControllerMonitoringXFe_8).GoOffline(5);
            }

            TraceHelper.WriteDebug("LoadFirmwareOnBoard; Calling load");
            bool retval = ControllerLoader.LoadFirmware(Board, FileName,false);
            if (!retval && !hexfileprogramming)
            {
                TraceHelper.WriteDebug("LoadFirmwareOnBoard; ReturnToApplication");
                (ControllerLoader as ControllerLoaderXFe_8).ReturnToApplication(Board);
            }
            if (!retval && hexfileprogramming)
            {
                TraceHelper.WriteDebug("LoadFirmwareOnBoard; ReturnToApplication");
                (ControllerLoader as ControllerLoaderXFe_8).JumpToPIC24Application();
            }
            return retval;
        }

        /// <summary>
        /// When connected, fills the version info from the base class, adds the main boot block and
        /// motor board revisions with two decimals (1.5 shows as 1.50), and saves the motor board
        /// revision in the instrument configuration.
        /// </summary>
        public virtual void FillVersionInfo(XFeVersionInfo vInfo)
        {
             if (!ControllerCommunication.Connected)
                return;
            base.FillVersionInfo(vInfo);

            vInfo.MainBoardBootBlock = 
                (ControllerMonitoring as ControllerMonitoringXFe_8).MainBootBlockRevision.ToString("F2");
            vInfo.MotorBoard = (ControllerMotor as ControllerMotorXFe_8).MotorBoardRevision.ToString("F2");
            vInfo.MotorBoardBootBlock = (ControllerMotor as ControllerMotorXFe_8).MotorBootBlockRevision.ToString("F2");

            InstrumentConfigurationData.VersionsSettings.MotorBoard = (ControllerMotor as ControllerMotorXFe_8).MotorBoardRevision;
            ConfigurationService.SaveInstrumentConfigurationData();


        }

        #endregion //Initialization and connect/reConnect

        #region Properties

        public override InstrumentDescriptor Descriptor
        {
            get { return InstrumentDescriptor.XFeP_Instrument; }
        }

        public override bool SimulationMode
        {
            // This controller never reports simulation mode.
            get { return false; }
        }

        #endregion //Properties

        #region Helpers
        
        private string GetPartNumberFromS19File(string FileName)
        {
            string partNumber = "";
            List<int> digits = new List<int>();
            string str = "";
            StreamReader s19 = new StreamReader(FileName);
            if (s19 == null) return partNumber;
            while (true)
            {
                str = s19.ReadLine();
                if (str == null) break;
                if (str[1] != '0')
                {
                    int length = str.Length/2 - 5;
                    long offset = long.Parse(str.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);
                    // The bytes at 0x4020 to 0x4028 are decoded as nine part-number digits, in
                    // order. Throws if fewer are found.
                    for (long address = 0x4020; address <= 0x4028; address++)
                    {
                        if (address >= offset && address < (offset + length))
                        {
                            int localOffset = (int)(address - offset);
                            int dg = int.Parse(str.Substring((4 + localOffset) * 2, 2));
                            digits.Add(dg - 30);
                        }
                    }
                    if (digits.Count == 9)
                        break;
                }
            }
            partNumber = digits[0].ToString();
            partNumber += digits[1].ToString();
            partNumber += digits[2].ToString();
            partNumber += digits[3].ToString();
            partNumber += digits[4].ToString();
            partNumber += digits[5].ToString();
            partNumber += digits[6].ToString();
            partNumber += digits[7].ToString();
            partNumber += digits[8].ToString();
            s19.Close();
            s19.Dispose();
            return partNumber;
        }

        #endregion


        #region New active routines

        /// <summary>
        /// Runs the injection zero test before a protocol. A failing count shows a message,
        /// publishes the error and throws; otherwise the method returns false. Example: 75 passes
        /// and 76 fails.
        /// </summary>
        public override bool PreRunProtocolTests()
        {
            int inject_count = (ControllerInjection as ControllerInjectionXFe_8).InjectionZeroTest();
            // More than 75 injection counts fails the test and throws.
            if (inject_count > 75)
            {
                string message = "Injection Zero Test Failed. Injection count is " + inject_count.ToString() + ". Please contact Agilent Cell Analysis Technical Support.";
                doWaitForUserAction(message, false, ClientAttentionRequest.ProtocolFailure, null);
                ControllerMonitoring.XFECommunication.PublishError("ControllerXFe_8.PreRunProtocolTests; The Injection Zero Test Failed. Return count is : {0}", inject_count);
                throw new XFEApplicationException("Test Failure", XFEApplicationExceptionType.SoftwareTest_failed);
            }
            return false;

        }

        /// <summary>
        /// Switches the LED for acquisition Acq of an analyte on or off. The analyte and Acq are
        /// mapped to a board position, using column 0.
        /// </summary>
        public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        {
            if (!ControllerCommunication.Connected)
            {
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)",
                                                  XFEApplicationExceptionType.Error_while_setting_Controller_parameter   );
            }

            // Only acquisitions 0 to 7 exist; a negative value is not rejected here.
            if (Acq >= 8)
            {
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)",
                                                  XFEApplicationExceptionType.Invalid_Controller_parameter);
            }
            // Uses the analyte's own board, while Measure sets LED values on MAIN.
            BoardAddress Board = ControllerEO.MapBoard(AnalyteName);
            IXfePoint2D LocationOnBoard = ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, 0);
            ControllerEO.SetLEDStatus(Board, LocationOnBoard.Row, LocationOnBoard.Column, Status);
        }

        /// <summary>
        /// Sets up acquisition slots on the EO boards for all eight ways of every analyte. Errors
        /// in the first pass are logged and rethrown; the second pass has no handler. With
        /// numColumnsToUse 1 the first pass also uses acquisition 1, so both passes address the
        /// same slot, first with false and then with true.
        /// </summary>
        public void PrepareAcqArrays()
        {
            int numColumnsToUse = 1;
            int waySide = 8;
            int numWellsPerWay = 1;

            TraceHelper.WriteInfo("PrepareAcqArrays; xfe 8)");
            try
            {
                foreach (string analyte in ControllerEO.GetAvailableAnalytes())
                {
                    BoardAddress board = ControllerEO.MapBoard(analyte);

                    // The first pass assigns acquisition numbers without enabling them, and the
                    // second enables acquisition 1 for each way.
                    for (int i = 0; i < numColumnsToUse; i++)
                    {
                        for (int j = 0; j < waySide; j++)
                        {
                            for (int k = 0; k < numWellsPerWay; k++)
                            {
                                IXfePoint2D LocationOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, j, k);
                                TraceHelper.WriteDebug("PrepareAcqArrays; " + board.ToString() + " " + LocationOnBoard.Row.ToString() + " " + LocationOnBoard.Column.ToString() + " " + i.ToString());
                                ControllerEO.EnableLEDForAcquisition(board, LocationOnBoard.Row, LocationOnBoard.Column, i + 1, false);
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("PrepareAcqArrays; Exception captured " + e.Message);
                throw;
            }
            TraceHelper.WriteDebug("PrepareAcqArrays; xfe 8 Part 2");
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {

                BoardAddress board = ControllerEO.MapBoard(analyte);

                for (int j = 0; j < waySide; j++)
                {
                    for (int k = 0; k < numWellsPerWay; k++)
                    {
                        IXfePoint2D LocationOnBoard = ControllerEO.MapAnalyteOnBoard(analyte, j, k);
                        ControllerEO.EnableLEDForAcquisition(board, LocationOnBoard.Row, LocationOnBoard.Column, 1, true);
                    }
                }
            }
        }

        #endregion

        #region Plate check
        public override bool IsPlateCompatible(String plateType)
        {
            // Starts from the base decision and can only narrow it.
            bool retval = base.IsPlateCompatible(plateType);
            // In Eclipse mode only plate types "O" and "F" are accepted.
            if ( retval && IsEclipse)
            {
                if (plateType != "O" && plateType != "F")
                {
                    retval = false;
                }
            }
            return retval;
        }
        #endregion

        public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            // Returns _currentLED without updating it, so the returned colour never changes.
            var retcolor = _currentLED;
            // The colour is published only when publishEvent is set. No board LED is changed here.
            if ( publishEvent)
                 EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(color);

            return retcolor;
        }


        #region IInstrumentController Members

        /// <summary>
        /// The explicit interface members forward to the inherited properties and methods, so code
        /// that holds IInstrumentController works on the same state as code that uses the class.
        /// </summary>
        IControllerCommunication IInstrumentController.ControllerCommunication
        {
            get { return ControllerCommunication; }
            set { ControllerCommunication = value; }
        }

        IControllerBarcode IInstrumentController.ControllerBarcode
        {
            get { return ControllerBarcode; }
            set { ControllerBarcode = value; }
        }
        IControllerBarcode IInstrumentController.ControllerWandBarcode
        {
            get { return ControllerWandBarcode; }
            set { ControllerWandBarcode = value; }
        }

        IControllerEO IInstrumentController.ControllerEO
        {
            get { return ControllerEO; }
            set { ControllerEO = value; }
        }

        IControllerMotor IInstrumentController.ControllerMotor
        {
            get { return ControllerMotor; }
            set { ControllerMotor = value; }
        }

        IControllerMonitoring IInstrumentController.ControllerMonitoring
        {
            get { return ControllerMonitoring; }
            set { ControllerMonitoring = value; }
        }

        IControllerTemperature IInstrumentController.ControllerTemperature
        {
            get { return ControllerTemperature; }
            set { ControllerTemperature = value; }
        }

        IControllerInjection IInstrumentController.ControllerInjection
        {
            get { return ControllerInjection; }
            set { ControllerInjection = value; }
        }

        IControllerLCD IInstrumentController.ControllerLCD
        {
            get { return ControllerLCD; }
            set { ControllerLCD = value; }
        }

        IControllerLoader IInstrumentController.ControllerLoader
        {
            get { return ControllerLoader; }
            set { ControllerLoader = value; }
        }


        /// <summary>
        /// Read-only views of the results recorded by LoadCartridge, StripCartridge,
        /// ExecuteLoadPlate and the move steps.
        /// </summary>
        XFELoadCartridgeResultType IInstrumentController.LastLoadCartridgeResult
        {
            get
            {
                return LastLoadCartridgeResult;
            }
        }

        XFEStripCartridgeResultType IInstrumentController.LastStripCartridgeResult
        {
            get
            {
                return LastStripCartridgeResult;
            }

        }
        XFELoadPlateResultType IInstrumentController.LastLoadPlateResult
        {
            get
            {
                return LastLoadPlateResult;
            }
        }
        XFEMoveResultType IInstrumentController.LastMoveResult
        {
            get
            {
                return LastMoveResult;
            }
        }

        TimeSpan IInstrumentController.AutozeroCalibrationDuration
        {
            get
            {
                return AutozeroCalibrationDuration;
            }
        }

        TimeSpan IInstrumentController.CoarseCalibrationDuration
        {
            get
            {
                return CoarseCalibrationDuration;
            }

        }

        TimeSpan IInstrumentController.FineCalibrationDuration
        {
            get
            {
                return FineCalibrationDuration;
            }
        }

        bool IInstrumentController.InitialAutozeroValid
        {
            get
            {
                return InitialAutozeroValid;
            }
        }

        /// <summary>
        /// Returns ControllerXFe_8, as set in the constructor.
        /// </summary>
        string IInstrumentController.Name
        {
            get { return Name; }

        }

        bool IInstrumentController.SwitchToXFeCalibrationEngine
        {
            get
            {
                return SwitchToXFeCalibrationEngine;
            }
            set
            {
                SwitchToXFeCalibrationEngine = value;
            }
        }

        bool IInstrumentController.CellPlateLoaded
        {
            get
            {
                return CellPlateLoaded;
            }
            set
            {
                CellPlateLoaded = value;
            }
        }

        IXFECalibrationConfiguration IInstrumentController.CalibrationConfig
        {
            get
            {
                return CalibrationConfig;
            }

        }

        IInstrumentType IInstrumentController.InstrumentType
        {
            get
            {
                return InstrumentType;
            }
        }

        long IInstrumentController.CartridgeDetectionOFF
        {
            get
            {
                return CartridgeDetectionOFF;
            }
            set
            {
                CartridgeDetectionOFF = value;
            }
        }

        long IInstrumentController.CartridgeDetectionON
        {
            get
            {
                return CartridgeDetectionON;
            }
            set
            {
                CartridgeDetectionON = value;
            }
        }

        double IInstrumentController.CartridgeDetectionRatio
        {
            get
            {
                return CartridgeDetectionRatio;
            }
            set
            {
                CartridgeDetectionRatio = value;
            }
        }
        /// <summary>
        /// RunningProtocol shapes the tray and probes status reported by Connect and keeps
        /// MonitorDoor from prompting.
        /// </summary>
        bool IInstrumentController.RunningProtocol
        {
            get
            {
                return RunningProtocol;
            }
            set
            {
                RunningProtocol= value;
            }
        }

        bool IInstrumentController.RunningTests
        {
            get
            {
                return RunningTests;
            }
        }

        /// <summary>
        /// When set, Measure and Measure2 write the timing CSV and extra trace lines.
        /// </summary>
        bool IInstrumentController.CreateCalibrationDebugFile
        {
            get
            {
                return CreateCalibrationDebugFile;
            }
            set
            {
                CreateCalibrationDebugFile = value;
            }
        }
        object IInstrumentController.RunningInstruction
        {
            get
            {
                return RunningInstruction;
            }
        }

        int IInstrumentController.PreCalibrationWaitTime
        {
            get
            {
                return PreCalibrationWaitTime;
            }
            set
            {
                PreCalibrationWaitTime = value;
            }
        }
        int IInstrumentController.PreCalibrationMixTime
        {
            get
            {
                return PreCalibrationMixTime;
            }
            set
            {
                PreCalibrationMixTime = value;
            }
        }
        int IInstrumentController.PreCalibrationNumCycles
        {
            get
            {
                return PreCalibrationNumCycles;
            }
            set
            {
                PreCalibrationNumCycles = value;
            }
        }
        int IInstrumentController.PreCalibrationWaitAfterLoading
        {
            get
            {
                return PreCalibrationWaitAfterLoading;
            }
            set
            {
                PreCalibrationWaitAfterLoading = value;
            }
        }
        int IInstrumentController.PreCalibrationWaitAfterLoadingAdjustment
        {
            get
            {
                return PreCalibrationWaitAfterLoadingAdjustment;
            }
            set
            {
                PreCalibrationWaitAfterLoadingAdjustment = value;
            }
        }
        
        /// <summary>
        /// For non-calibration measures this must hold an XfeAssay, because both measure methods
        /// read LED, gain and reference values from it.
        /// </summary>
        object IInstrumentController.CurrentAssay
        {
            get
            {
                return CurrentAssay;
            }
            set
            {
                CurrentAssay = value;
            }

        }

        /// <summary>
        /// The configuration side of the serial that Connect reconciles with the EEPROM serial.
        /// </summary>
        string IInstrumentController.InstrumentSerialNumber
        {
            get
            {
                return InstrumentSerialNumber;
            }
            set
            {
                InstrumentSerialNumber = value;
            }
        }
        /// <summary>
        /// Connect calls the same check with a null serial and false.
        /// </summary>
        bool IInstrumentController.IsSerialNumberValid(string serialNumber, bool forceDouble0)
        {
            return base.IsSerialNumberValid(serialNumber, forceDouble0);
        }

        bool IInstrumentController.IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber, bool forceDouble0)
        {
            return base.IsSerialNumberValidWithMessage(out errorMessage, serialNumber, forceDouble0);
        }

        InstrumentDescriptor IInstrumentController.InstrumentDescriptorFromSerial(string serial)
        {
            return base.InstrumentDescriptorFromSerial(serial);
        }

        string IInstrumentController.GetSimulationInstrumentSerial()
        {
            return base.GetSimulationInstrumentSerial();
        }



        /// <summary>
        /// Decides whether LoadCartridge fails when no cartridge is detected.
        /// </summary>
        bool IInstrumentController.UseCartridgeDetection
        {
            get
            {
                return UseCartridgeDetection;
            }
            set
            {
                UseCartridgeDetection = value;
            }
        }

        /// <summary>
        /// Updated by Connect, LoadCartridge and StripCartridge.
        /// </summary>
        bool IInstrumentController.CartridgeDetected
        {
            get
            {
                return CartridgeDetected;
            }

        }
        /// <summary>
        /// Set by LoadCartridge, also when a cartridge was already present.
        /// </summary>
        bool IInstrumentController.CartridgeWasLoaded
        {
            set
            {
                CartridgeWasLoaded = value;
            }
            get
            {
                return CartridgeWasLoaded;
            }
            
        } 
        void IInstrumentController.ContinueAction(bool Abort)
        {
            base.ContinueAction(Abort);
        }

        void IInstrumentController.SetContinueCondition(int Condition)
        {
            base.SetContinueCondition(Condition);
        }

        void IInstrumentController.PauseAssay()
        {
            base.PauseAssay();
        }

        /// <summary>
        /// Stored in the virtual EEPROM as CalibrationTolerance.
        /// </summary>
        double IInstrumentController.CalibrationValidityPercentage
        {
            get
            {
                return base.CalibrationValidityPercentage;
            }
            set
            {
                base.CalibrationValidityPercentage = value;
            }
        }

        /// <summary>
        /// Stored in the virtual EEPROM as MaximumLEDExcitation.
        /// </summary>
        int IInstrumentController.CalibrationMaximumLED
        {
            get
            {
                return base.CalibrationMaximumLED;
            }
            set
            {
                base.CalibrationMaximumLED = value;
            }
        }

        /// <summary>
        /// The value that LoadMeasurementSettingsFromEEProm fills from the EEPROM and
        /// SaveMeasurementSettingsToEEPROM writes back.
        /// </summary>
        double IInstrumentController.DefaultAtmPressure
        {
            get { return base.DefaultAtmPressure; }
            set { base.DefaultAtmPressure = value; }
        }

        bool IInstrumentController.PlateOnTray
        {
            get
            {
                return base.PlateOnTray;
            }
        }


        bool IInstrumentController.DoStripCartridge(bool SeperatedThread, bool NeedUser, bool EjectPlate, string Message, ClientAttentionRequest Request, bool CloseDoorIfAbort, bool ReportErrors, bool AskForUtilityPlate)
        {
            return base.DoStripCartridge(SeperatedThread, NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate);
        }

        bool IInstrumentController.DoLoadCartridge(bool ReadBarcode, bool AskCalibrant, bool SeperatedThread, bool NeedUser, bool EjectSupportPlate, string Message, ClientAttentionRequest Request, bool DoPreload, bool CloseDoorIfAbort, bool ReportErrors, string BarcodeImage, bool FailOnBarcode)
        {
            return base.DoLoadCartridge(ReadBarcode, AskCalibrant, SeperatedThread, NeedUser, EjectSupportPlate, Message, Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode);
        }

        bool IInstrumentController.DoProtocol(List<object> Protocol, bool initializeDelegates, IList<string> AnalytesSet, bool SeperatedThread, bool KeepLoadedCartridge)
        {
            return base.DoProtocol(Protocol, initializeDelegates, AnalytesSet, SeperatedThread, KeepLoadedCartridge);
        }

        bool IInstrumentController.DoInject(List<int> PortList, bool SeperatedThread)
        {
            return base.DoInject(PortList, SeperatedThread);
        }

        bool IInstrumentController.DoCalibration(IList<string> AnalytesToCalibrate, bool DoOffset, bool DoLED, bool LoadCartridge, bool ReadBarcode, bool ManualAutozero, bool ManualLED, bool SeperatedThread, bool AddToCurrentAssay, bool UseNewCalibration, bool DoPreCalibration)
        {
            return base.DoCalibration(AnalytesToCalibrate, DoOffset, DoLED, LoadCartridge, ReadBarcode, ManualAutozero, ManualLED, SeperatedThread, AddToCurrentAssay, UseNewCalibration, DoPreCalibration);
        }

        bool IInstrumentController.DoLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            return base.DoLoadFirmwareOnBoard(Board, FileName);
        }

        bool IInstrumentController.DoMeasure(IList<string> AnalytesToMeasure, int NumPoints)
        {
            return base.DoMeasure(AnalytesToMeasure, NumPoints);
        }

        bool IInstrumentController.DoMoveTray(object Info, bool SeperatedThread)
        {
            return base.DoMoveTray(Info, SeperatedThread);
        }

        bool IInstrumentController.DoMoveProbes(object Info, bool SeperatedThread)
        {
            return base.DoMoveProbes(Info, SeperatedThread);
        }



        bool IInstrumentController.DoLoadPlate(bool SeperatedThread, string Message, ClientAttentionRequest Request, bool readPlateBarcode)
        {
            return base.DoLoadPlate(SeperatedThread, Message, Request, readPlateBarcode);
        }

        bool IInstrumentController.DoEjectPlate(bool SeperatedThread, string Message, ClientAttentionRequest Request)
        {
            return base.DoEjectPlate(SeperatedThread, Message, Request);
        }


        bool IInstrumentController.DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile)
        {
            return base.DoSetAgitateStatus(Status, useSettingsFromPlateFile);
        }




        void IInstrumentController.AbortAction()
        {
            base.AbortAction();
        }

        void IInstrumentController.IgnoreErrorInAction()
        {
            base.IgnoreErrorInAction();
        }

        void IInstrumentController.EnableManualBarcodeInput()
        {
            base.EnableManualBarcodeInput();
        }

        bool IInstrumentController.SetOpenTrayForBarcode(bool open)
        {
            return base.SetOpenTrayForBarcode(open);
        }

        bool IInstrumentController.SetBarcodeAndContinueAction(string Barcode)
        {
            return base.SetBarcodeAndContinueAction(Barcode);
        }


        double IInstrumentController.GetCurrentTrayTemperature()
        {
            return base.GetCurrentTrayTemperature();
        }

        bool IInstrumentController.GetCurrentTemperatureAlarmStatus()
        {
            return base.GetCurrentTemperatureAlarmStatus();
        }

        void IInstrumentController.ResetTemperatureAlarm()
        {
            base.ResetTemperatureAlarm();
        }


        bool IInstrumentController.IsCurrentTemperatureValid()
        {
            return base.IsCurrentTemperatureValid();
        }

        bool IInstrumentController.IsTrayOpen()
        {
            return base.IsTrayOpen();
        }

        void IInstrumentController.SetLEDTarget(string AnalyteName, long Target)
        {
            base.SetLEDTarget(AnalyteName, Target);
        }

        /// <summary>
        /// The same call LoadCalibrationSettings makes with the EEPROM DarkTarget.
        /// </summary>
        void IInstrumentController.SetDarkOffsetTarget(long Target)
        {
            base.SetDarkOffsetTarget(Target);
        }

        long IInstrumentController.GetDefaultOffsetTarget()
        {
            return base.GetDefaultOffsetTarget();
        }

        /// <summary>
        /// Takes the autozero values that LoadCalibrationSettings narrows to int.
        /// </summary>
        void IInstrumentController.SetDefaultOffsetTarget(int Default, int Min, int Max)
        {
            base.SetDefaultOffsetTarget(Default, Min, Max);
        }



        void IInstrumentController.SaveLEDSettingsToService()
        {
            base.SaveLEDSettingsToService();
        }

        long IInstrumentController.GetLEDTarget(string AnalyteName)
        {
            return base.GetLEDTarget(AnalyteName);
        }
        long IInstrumentController.GetDarkOffsetTarget(string AnalyteName)
        {
            return base.GetDarkOffsetTarget(AnalyteName);
        }

        void IInstrumentController.SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue)
        {
            base.SetLedValueInCalibration(AnalyteName, Row, Column, LedValue);
        }

        void IInstrumentController.SetOffsetInCalibration(string AnalyteName, int Channel, int Value)
        {
            base.SetOffsetInCalibration(AnalyteName, Channel, Value);
        }

        object IInstrumentController.GetCurrentCalibrationValue(string AnalyteName, string Name, int Index)
        {
            return base.GetCurrentCalibrationValue(AnalyteName, Name, Index);
        }

        void IInstrumentController.SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget)
        {
            base.SetTemperatureMonitoringInfo(HeaterStatus, Active, TemperatureDrift, TemperatureTarget);
        }

        bool IInstrumentController.IsAssayCompatible(IXfeAssay theAssay)
        {
            return base.IsAssayCompatible(theAssay);
        }


        /// <summary>
        /// The same MonitorInstrument that the load, strip and measure steps call between moves.
        /// </summary>
        bool IInstrumentController.MonitorInstrument(bool ReadTemperature)
        {
            return base.MonitorInstrument(ReadTemperature);
        }

        short IInstrumentController.AskForProtocolChange(object RequestedChange)
        {
            return base.AskForProtocolChange(RequestedChange);
        }


        bool IInstrumentController.CanDeleteInstruction(int InstructionPosition)
        {
            return base.CanDeleteInstruction(InstructionPosition);
        }

        bool IInstrumentController.CanModifyInstruction(int InstructionPosition)
        {
            return base.CanModifyInstruction(InstructionPosition);
        }

        bool IInstrumentController.CanInsertInstruction(int InstructionPosition)
        {
            return base.CanInsertInstruction(InstructionPosition);
        }

        int IInstrumentController.GetCurrentInstructionPosition()
        {
            return base.GetCurrentInstructionPosition();
        }

        void IInstrumentController.ResetDoorTimer()
        {
            base.ResetDoorTimer();
        }

        /// <summary>
        /// The base Disconnect, which Connect also uses when the unload fails.
        /// </summary>
        void IInstrumentController.Disconnect()
        {
            base.Disconnect();
        }

        double IInstrumentController.GetMinimumFirmware(BoardAddress Board)
        {
            return base.GetMinimumFirmware(Board);
        }

        void IInstrumentController.ReloadEEPROMDefaults(bool reload)
        {
            base.ReloadEEPROMDefaults(reload);
        }
        void IInstrumentController.ReloadConfigurationSettings()
        {
            base.ReloadConfigurationSettings();
        }

        void IInstrumentController.SetAutozeroParameters(int DefaultOffset, int TargetEmission)
        {
            base.SetAutozeroParameters(DefaultOffset, TargetEmission);
        }

        void IInstrumentController.ClearCalibration()
        {
            base.ClearCalibration();
        }

        int IInstrumentController.GetContinueCondition()
        {
            return base.GetContinueCondition();
        }

        void IInstrumentController.SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value)
        {
            base.SetGainValueInCalibration(AnalyteName, Row, Column, Value);
        }

        #endregion
    }

}
