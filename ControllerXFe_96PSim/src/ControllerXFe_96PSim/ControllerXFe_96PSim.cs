/*
 * Implements the 96-well instrument controller on top of ControllerXFe_96Sim and exports one
 * shared instance as IInstrumentController. Settings named after the EEPROM are held in this
 * object's own fields, except the LED powers, which go through the monitoring sub-controller. The
 * Load methods copy those values into the configuration service, or push configuration values into
 * them when a marker value is zero or an update is forced. Connect runs that synchronisation for
 * the motor, temperature and injection sub-controllers as well, reconciles the three-part serial
 * number and validates it. InitInterfaces must have run first, because nearly every method casts
 * or calls the sub-controllers it creates. ExecuteCalibrate sequences cartridge load, autozero,
 * two coarse LED passes and FineAutoLED, while Measure runs a timed loop of dark-corrected row
 * reads.
 */
using Controller.XFe_96Sim;
using ControllerBase;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using XFECore;


namespace ControllerXFe_96PSim
{
    /// <summary>
    /// The MEF Export with a Shared creation policy means a container hands out a single instance
    /// of this controller to every importer of IInstrumentController. All the per-instance state
    /// below, such as the stored settings, the serial parts and the calibration engines, is
    /// therefore shared by every consumer.
    /// </summary>
    [Export(typeof(IInstrumentController))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ControllerXFe_96PSim : Controller.XFe_96Sim.ControllerXFe_96Sim, IInstrumentController
    {
        /// <summary>
        /// The three serial parts start empty, so InstrumentSerialNumberEEPROM reads "" until
        /// something is stored. Connect treats that empty string as the sign that no serial has
        /// been written yet.
        /// </summary>
        private string _serialPart1 = "";
        private string _serialPart2 = "";
        private string _serialPart3 = "";

        /// <summary>
        /// Each of these fields backs one setting name in ReadSettingFromEEPROM and
        /// SaveSettingToEEPROM. They start at zero, and the Load methods treat a zero or negative
        /// marker value as an empty store that must be filled from the configuration.
        /// </summary>
        private int _equilibrateCycleCountEEPROM;
        private int _equilibrateMixTimeEEPROM;
        private int _equilibrateWaitTimeEEPROM;
        private int _initialEquilibrateCycleCountEEPROM;
        private int _initialEquilibrateMixTimeEEPROM;
        private int _initialEquilibrateWaitTimeEEPROM;
        /// <summary>
        /// A double, so callers must unbox it as double. LoadMeasurementSettingsFromEEProm uses a
        /// value of zero or less here as its empty marker.
        /// </summary>
        private double _atmosphericPressureEEPROM;
        private bool _firstUseEEPROM;
        private int _darkTargetEEPROM;
        /// <summary>
        /// LoadCalibrationSettings uses this field as its empty marker. While it stays at zero or
        /// below, every calibration value is taken from the configuration file and written back
        /// here.
        /// </summary>
        private int _maximumLEDExcitationEEPROM;
        private double _calibrationToleranceEEPROM;
        private double _finalValidityPercentageEEPROM;
        private int _numCalibrationPointEEPROM;
        /// <summary>
        /// The three autozero values are stored as long. LoadCalibrationSettings unboxes them as
        /// long and then narrows them to int before handing them on.
        /// </summary>
        private long _autozeroDefaultEEPROM;
        private long _autozeroMinimumEEPROM;
        private long _autozeroMaximumEEPROM;
        private int _preCalibrationCycleCountTimeEEPROM;
        private int _preCalibrationMixTimeEEPROM;
        private int _preCalibrationWaitTimeEEPROM;
        private int _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM;
        private int _waitAfterLoadingDurationEEPROM;
        public ControllerXFe_96P.XFe96PAutozeroCalibrationEngine _AutozeroCalibrationEngine;
        public XFe96PAutoLEDCalibrationEngine _AutoLEDCalibrationEngine;
        /// <summary>
        /// Set in InitInterfaces from the wand's Connected state, then kept current by
        /// OnBarcodeEvent as connect and disconnect events arrive on a background thread.
        /// </summary>
        private bool _barcodeWandConnected;
        /// <summary>
        /// These hold the calibration engines that were active before Connect installed the newer
        /// engines. ExecuteCalibrate swaps them back in when SwitchToXFeCalibrationEngine is set.
        /// </summary>
        private IAutoZeroCalibrationEngine _OldAutozeroCalibrationEngine;
        private IAutoLEDCalibrationEngine _OldAutoLEDCalibrationEngine;
        /// <summary>
        /// Unlike the other stored settings, this one starts as true, so reading EquilibrateON
        /// before anything has been saved yields true rather than false.
        /// </summary>
        bool _equilibrateONEEPROM = true;

        /// <summary>
        /// Runs the four loaders in a fixed order: equilibration, measurement, calibration, then
        /// power. Each loader returns whether the configuration file needs saving. Because each
        /// call is its own statement, every loader runs even after an earlier one has returned
        /// true.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate)
        {
            bool needToSaveConfigFile = false;

            if (LoadEquilibrationSettings(forceEEPROMUpdate)) needToSaveConfigFile = true;
            if (LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate)) needToSaveConfigFile = true;
            if (LoadCalibrationSettings(forceEEPROMUpdate)) needToSaveConfigFile = true;
            if (LoadPowerSettings(forceEEPROMUpdate)) needToSaveConfigFile = true;

            // The configuration is saved once at the end, and only when at least one loader asked
            // for it, rather than once per loader.
            if (needToSaveConfigFile) ConfigurationService.SaveInstrumentConfigurationData();
        }

        /// <summary>
        /// This function generically saves all of the settings to the EEPROM.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            // SaveCalibrationSettings and SavePowerSettings are called with their default
            // arguments, so each writes through its base implementation and also to the stored
            // values.
            SaveEquilibrationSettingsToEEPROM();
            SaveMeasurementSettingsToEEPROM();
            SaveCalibrationSettings();
            SavePowerSettings();
        }

        /// <summary>
        /// Returns the setting as a boxed object whose runtime type is the type of its backing
        /// field. Callers must unbox with exactly that type: "AutozeroDefault" comes back as a
        /// boxed long, so (long) works and (int) throws InvalidCastException. An unknown name
        /// returns a boxed int 0, which only an (int) unbox accepts.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            switch (Name)
            {
                case "GreenLEDPower":
                    // The three LED power settings are not held in this class. They are read from
                    // the monitoring sub-controller, which must be a
                    // ControllerMonitoringXFe_96PSim as created in InitInterfaces; otherwise the
                    // 'as' cast yields null and the call throws.
                    return (ControllerMonitoring as ControllerMonitoringXFe_96PSim).ReadLEDPowerFromEEPROM(LEDColor.Green);
                case "AmberLEDPower":
                    return (ControllerMonitoring as ControllerMonitoringXFe_96PSim).ReadLEDPowerFromEEPROM(LEDColor.Amber);
                case "RedLEDPower":
                    return (ControllerMonitoring as ControllerMonitoringXFe_96PSim).ReadLEDPowerFromEEPROM(LEDColor.Red);
                case "DarkTarget":
                    return DarkTarget_EEPROM;
                case "MaximumLEDExcitation":
                    return MaximumLED_EEPROM;
                case "CalibrationTolerance":
                    return CalibrationTolerance_EEPROM;
                case "FinalValidityPercentage":
                    return FinalValidityPrct_EEPROM;
                case "NumCalibrationPoint":
                    return NumCalibrationPoint_EEPROM;
                case "AutozeroDefault":
                    return AutoZeroDefault_EEPROM;
                case "AutozeroMin":
                    return AutoZeroMinimum_EEPROM;
                case "AutozeroMax":
                    return AutoZeroMaximum_EEPROM;
                case "PreCalibrationCycleCountTime":
                    return PreCalibrationCycleCount_EEPROM;
                case "PreCalibrationMixTime":
                    return PreCalibrationMixTime_EEPROM;
                case "PreCalibrationWaitTime":
                    return PreCalibrationWaitTime_EEPROM;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    return PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM;
                case "WaitAfterLoadingDuration":
                    return WaitAfterLoadingDuration_EEPROM;
                case "AtmosphericPressure":
                    return AtmosphericPressure_EEPROM;
                case "EquilibrateON":
                    return EquilibrateON_EEPROM;
                case "EquilibrateCycleCount":
                    return EquilibrateCycleCount_EEPROM;
                case "EquilibrateMixTime":
                    return EquilibrateMixTime_EEPROM;
                case "EquilibrateWaitTime":
                    return EquilibrateWaitTime_EEPROM;
                case "InitialEquilibrateCycleCount":
                    return InitialEquilibrateCycleCount_EEPROM;
                case "InitialEquilibrateMixTime":
                    return InitialEquilibrateMixTime_EEPROM;
                case "InitialEquilibrateWaitTime":
                    return InitialEquilibrateWaitTime_EEPROM;
                case "FirstUse":
                    return FirstUse_EEPROM;
                // Any name not listed falls through to a boxed int zero instead of throwing, so a
                // misspelled name reads as zero.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Function to update the EEPROM for the specified setting (Name)
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            // Value is unboxed with the exact type of the backing field, so the caller must box
            // the matching type. An int passed for "CalibrationTolerance" (double) or for
            // "AutozeroDefault" (long) throws InvalidCastException. Names not listed are ignored
            // without error.
            switch (Name)
            {
                // LED power writes go to the monitoring sub-controller rather than to a field
                // here, mirroring ReadSettingFromEEPROM.
                case "GreenLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).WriteLEDPowerToEEPROM(LEDColor.Green, (int)Value);
                    break;
                case "AmberLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).WriteLEDPowerToEEPROM(LEDColor.Amber, (int)Value);
                    break;
                case "RedLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).WriteLEDPowerToEEPROM(LEDColor.Red, (int)Value);
                    break;
                case "DarkTarget":
                    _darkTargetEEPROM = (int)Value;
                    break;
                case "MaximumLEDExcitation":
                    _maximumLEDExcitationEEPROM = (int)Value;
                    break;
                case "CalibrationTolerance":
                    // CalibrationTolerance and FinalValidityPercentage must arrive as boxed
                    // doubles.
                    _calibrationToleranceEEPROM = (double)Value;
                    break;
                case "FinalValidityPercentage":
                    _finalValidityPercentageEEPROM = (double)Value;
                    break;
                case "NumCalibrationPoint":
                    _numCalibrationPointEEPROM = (int)Value;
                    break;
                // The three autozero settings must arrive as boxed longs. SaveCalibrationSettings
                // passes the CalibrationConfig values straight through, so their runtime type has
                // to be long for these casts to succeed.
                case "AutozeroDefault":
                    _autozeroDefaultEEPROM = (long)Value;
                    break;
                case "AutozeroMin":
                    _autozeroMinimumEEPROM = (long)Value;
                    break;
                case "AutozeroMax":
                    _autozeroMaximumEEPROM = (long)Value;
                    break;
                case "PreCalibrationCycleCountTime":
                    _preCalibrationCycleCountTimeEEPROM = (int)Value;
                    break;
                case "PreCalibrationMixTime":
                    _preCalibrationMixTimeEEPROM = (int)Value;
                    break;
                case "PreCalibrationWaitTime":
                    _preCalibrationWaitTimeEEPROM = (int)Value;
                    break;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM = (int)Value;
                    break;
                case "WaitAfterLoadingDuration":
                    _waitAfterLoadingDurationEEPROM = (int)Value;
                    break;
                case "AtmosphericPressure":
                    // AtmosphericPressure must be a boxed double. SaveMeasurementSettingsToEEPROM
                    // supplies DefaultAtmPressure here.
                    _atmosphericPressureEEPROM = (double)Value;
                    break;
                case "EquilibrateON":
                    // EquilibrateON and FirstUse are the only boolean settings, and each must be
                    // passed as a boxed bool.
                    _equilibrateONEEPROM = (bool)Value;
                    break;
                case "EquilibrateCycleCount":
                    _equilibrateCycleCountEEPROM = (int)Value;
                    break;
                case "EquilibrateMixTime":
                    _equilibrateMixTimeEEPROM = (int)Value;
                    break;
                case "EquilibrateWaitTime":
                    _equilibrateWaitTimeEEPROM = (int)Value;
                    break;
                case "InitialEquilibrateCycleCount":
                    _initialEquilibrateCycleCountEEPROM = (int)Value;
                    break;
                case "InitialEquilibrateMixTime":
                    _initialEquilibrateMixTimeEEPROM = (int)Value;
                    break;
                case "InitialEquilibrateWaitTime":
                    _initialEquilibrateWaitTimeEEPROM = (int)Value;
                    break;
                case "FirstUse":
                    _firstUseEEPROM = (bool)Value;
                    break;
            }
        }

        /// <summary>
        /// Joins the three parts and, on set, splits a serial into three-character groups taken
        /// from the right. For example, "123456789" gives parts "123", "456" and "789".
        /// </summary>
        public override string InstrumentSerialNumberEEPROM
        {
            get
            {
                string value = "";
                string pp1 = InstrumentSerialPart1;
                string pp2 = InstrumentSerialPart2;
                string pp3 = InstrumentSerialPart3;

                // The parts are concatenated as stored, with no trimming. The "000" padding added
                // by the setter therefore appears when the value is read back.
                value = pp1 + pp2 + pp3;
                return value;
            }
            set
            {
                // A value of up to three characters fills part 3 and pads the other two parts with
                // "000". Storing "42" reads back as "00000042", and storing "" reads back as
                // "000000", so after any set the getter is never empty.
                if (value.Length <= 3)
                {
                    InstrumentSerialPart3 = value;
                    InstrumentSerialPart2 = "000";
                    InstrumentSerialPart1 = "000";
                }
                else if (value.Length <= 6)
                {
                    // With four to six characters, the last three go to part 3 and the remainder
                    // to part 2. For "12345", part 3 becomes "345", part 2 becomes "12", and the
                    // value reads back as "00012345".
                    string part3 = value.Substring(value.Length - 3, 3);
                    InstrumentSerialPart3 = part3;
                    string part2 = value.Substring(0, value.Length - 3);
                    InstrumentSerialPart2 = part2;
                    InstrumentSerialPart1 = "000";
                }
                else if (value.Length <= 9)
                {
                    // With seven to nine characters, the last six form parts 2 and 3 and whatever
                    // is left becomes part 1. An eight-character "00123456" splits into "00",
                    // "123" and "456". A value longer than nine characters matches no branch and
                    // leaves all three parts unchanged.
                    string part3 = value.Substring(value.Length - 3, 3);
                    InstrumentSerialPart3 = part3;
                    string part2 = value.Substring(value.Length - 6, 3);
                    InstrumentSerialPart2 = part2;
                    string part1 = value.Substring(0, value.Length - 6);
                    InstrumentSerialPart1 = part1;
                }
            }
        }

        /// <summary>
        /// The part properties store whatever they are given, with no length or digit check. Only
        /// the InstrumentSerialNumberEEPROM setter enforces the three-character grouping.
        /// </summary>
        public string InstrumentSerialPart1
        {
            get { return _serialPart1; }
            set { _serialPart1 = value; }
        }

        public string InstrumentSerialPart2
        {
            get { return _serialPart2; }
            set { _serialPart2 = value; }
        }

        public string InstrumentSerialPart3
        {
            get { return _serialPart3; }
            set { _serialPart3 = value; }
        }

        /// <summary>
        /// Read Equilibration Settings from the EEPROM
        /// </summary>
        /// <param name="forceEEPROMUpdate">if true, always update EEPROM on boards</param>
        /// <returns>if true, the configuration file needs to be saved</returns>
        public bool LoadEquilibrationSettings(bool forceEEPROMUpdate)
        {
            int tempVal;
            // InitialEquilibrateCycleCount doubles as the empty marker. A value of zero or less,
            // or a forced update, sends the configuration values to the stored settings. Otherwise
            // the stored values are copied into the configuration instead.
            if (((int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount") <= 0) || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Equilibration settings in EEPROM. Sending Equilibration settings from the Config file to the EEPROM."),
                    Queue = false

                });
                // Fills every equilibration slot from the configuration, so on the next load the
                // marker is positive and this method goes the other way.
                SaveEquilibrationSettingsToEEPROM();
            }
            else
            {
                // Each value is written to the configuration as an invariant-culture string, so
                // the text does not depend on the regional settings of the machine.
                tempVal = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_InitialCycleCount, tempVal.ToString(CultureInfo.InvariantCulture), "");

                tempVal = (int)ReadSettingFromEEPROM("InitialEquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_InitialMixTime, tempVal.ToString(CultureInfo.InvariantCulture), "");

                tempVal = (int)ReadSettingFromEEPROM("InitialEquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_InitialWaitTime, tempVal.ToString(CultureInfo.InvariantCulture), "");

                tempVal = (int)ReadSettingFromEEPROM("EquilibrateCycleCount");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_CycleCount, tempVal.ToString(CultureInfo.InvariantCulture), "");

                tempVal = (int)ReadSettingFromEEPROM("EquilibrateMixTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_MixTime, tempVal.ToString(CultureInfo.InvariantCulture), "");

                tempVal = (int)ReadSettingFromEEPROM("EquilibrateWaitTime");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_WaitTime, tempVal.ToString(CultureInfo.InvariantCulture), "");

                // The flag is read back as a bool, which matches the bool stored by
                // SaveSettingToEEPROM. Its invariant string form is "True" or "False".
                bool _tempEQOn = (bool)ReadSettingFromEEPROM("EquilibrateON");
                ConfigurationService.Set(ConfigurationSetting.EquilibrateSetting_ON, _tempEQOn.ToString(CultureInfo.InvariantCulture), "");
            }

            // Returns false on both paths, so ReadAllSettingsFromEEPROM never saves the
            // configuration because of this step.
            return false;
        }

        /// <summary>
        /// This function saves the Equilibration settings to the EEPROM
        /// </summary>
        public void SaveEquilibrationSettingsToEEPROM()
        {
            // Reads each value from the configuration as int or bool and boxes it. Those types
            // match the unboxing casts in SaveSettingToEEPROM, so the calls below do not throw.
            SaveSettingToEEPROM("InitialEquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_InitialCycleCount));
            SaveSettingToEEPROM("InitialEquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_InitialMixTime));
            SaveSettingToEEPROM("InitialEquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_InitialWaitTime));
            SaveSettingToEEPROM("EquilibrateCycleCount", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_CycleCount));
            SaveSettingToEEPROM("EquilibrateMixTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_MixTime));
            SaveSettingToEEPROM("EquilibrateWaitTime", ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateSetting_WaitTime));
            SaveSettingToEEPROM("EquilibrateON", ConfigurationService.Get<bool>(ConfigurationSetting.EquilibrateSetting_ON));
        }

        /// <summary>
        /// These properties are plain accessors over the same fields that ReadSettingFromEEPROM
        /// reads by name. Setting one here has the same effect as saving it by name.
        /// </summary>
        public int EquilibrateMixTime_EEPROM
        {
            get { return _equilibrateMixTimeEEPROM; }
            set { _equilibrateMixTimeEEPROM = value; }
        }

        public int EquilibrateWaitTime_EEPROM
        {
            get { return _equilibrateWaitTimeEEPROM; }
            set { _equilibrateWaitTimeEEPROM = value; }
        }

        public int EquilibrateCycleCount_EEPROM
        {
            get { return _equilibrateCycleCountEEPROM; }
            set { _equilibrateCycleCountEEPROM = value; }
        }

        /* Equilibrate Settings on PIC */
        public int InitialEquilibrateCycleCount_EEPROM
        {
            get { return _initialEquilibrateCycleCountEEPROM; }
            set { _initialEquilibrateCycleCountEEPROM = value; }
        }

        public int InitialEquilibrateMixTime_EEPROM
        {
            get { return _initialEquilibrateMixTimeEEPROM; }
            set { _initialEquilibrateMixTimeEEPROM = value; }
        }

        public int InitialEquilibrateWaitTime_EEPROM
        {
            get { return _initialEquilibrateWaitTimeEEPROM; }
            set { _initialEquilibrateWaitTimeEEPROM = value; }
        }

        /// <summary>
        /// Exposes the one equilibration flag, which defaults to true through its field
        /// initialiser.
        /// </summary>
        public bool EquilibrateON_EEPROM
        {
            get { return _equilibrateONEEPROM; }
            set { _equilibrateONEEPROM = value; }
        }


        /// <summary>
        /// Read Measurement Settings from the EEPROM
        /// </summary>
        /// <param name="forceEEPROMUpdate">if true, always update EEPROM on boards</param>
        /// <returns>if true, the configuration file needs to be saved</returns>
        public bool LoadMeasurementSettingsFromEEProm(bool forceEEPROMUpdate)
        {
            // AtmosphericPressure is the empty marker for measurement settings. A value of zero or
            // less, or a forced update, writes the current pressure and the FirstUse flag into the
            // stored settings.
            if (((double)ReadSettingFromEEPROM("AtmosphericPressure") <= 0) || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Measurement settings in EEPROM. Sending Measurement settings from the Config file to the EEPROM."),
                    Queue = false

                });
                SaveMeasurementSettingsToEEPROM();
            }
            else
            {
                // In the populated case, the stored pressure replaces DefaultAtmPressure and
                // FirstUse is copied into the configuration. The returned false tells the caller
                // that no configuration save is needed.
                DefaultAtmPressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");

                bool tempVal = (bool)ReadSettingFromEEPROM("FirstUse");
                ConfigurationService.Set(ConfigurationSetting.FirstUse, tempVal.ToString(CultureInfo.InvariantCulture), "");
            }

            return false;
        }

        /// <summary>
        /// This function saves the Measurement settings to the EEPROM
        /// </summary>
        public void SaveMeasurementSettingsToEEPROM()
        {
            // The pressure is taken from DefaultAtmPressure rather than from the configuration
            // service. It is unboxed as a double when stored.
            SaveSettingToEEPROM("AtmosphericPressure", DefaultAtmPressure);
            SaveSettingToEEPROM("FirstUse", ConfigurationService.Get<bool>(ConfigurationSetting.FirstUse));
        }

        /// <summary>
        /// Plain accessor over the stored FirstUse flag, which LoadMeasurementSettingsFromEEProm
        /// copies into the configuration.
        /// </summary>
        public bool FirstUse_EEPROM
        {
            get { return _firstUseEEPROM; }
            set { _firstUseEEPROM = value; }
        }

        /// <summary>
        /// Plain accessor over the stored pressure. A value of zero or less makes the next
        /// measurement load refill it.
        /// </summary>
        public double AtmosphericPressure_EEPROM
        {
            get { return _atmosphericPressureEEPROM; }
            set { _atmosphericPressureEEPROM = value; }
        }

        /// <summary>
        /// This function loads the power settings from the EEPROM
        /// </summary>
        public override bool LoadPowerSettings(bool forceEEPROMUpdate)
        {

            // When the UpdatePICLedValues flag is set, the configuration's amber, blue and red LED
            // powers are overwritten with 90. They are then applied through base.LoadPowerSettings
            // and written to the stored settings. Finally the flag is cleared and the
            // configuration saved, so the override happens only once.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.UpdatePICLedValues))
            {
                //Overwrites the config file with new default LED values
                base.InstrumentConfigurationData.PowerSettings.amberLEDPower = 90;
                base.InstrumentConfigurationData.PowerSettings.blueLEDPower = 90;
                base.InstrumentConfigurationData.PowerSettings.redLEDPower = 90;
                base.LoadPowerSettings(false);

                //Saves the value to the EEPROM on PIC instead of updating the PicLED array
                SavePowerSettings();

                //Sets the flag back to false
                ConfigurationService.Set(ConfigurationSetting.UpdatePICLedValues, false.ToString(CultureInfo.InvariantCulture), "");

                //Saves the configuration file
                ConfigurationService.SaveInstrumentConfigurationData();
            }

            //1) Detect if we are in the case of a new EEPROM or not
            if ((int)ReadSettingFromEEPROM("GreenLEDPower") <= 0 | forceEEPROMUpdate) //we will update the EEPROM if the value is <= 0 OR if the forceEEPROMUpdate = True
            {
                // The green power slot is the power marker, and the condition uses the
                // non-short-circuit '|' with the force flag. If the store is empty or forced, the
                // configuration values are applied and written out. Otherwise the stored amber,
                // green and red slots feed the monitor's AmberLEDPower, BlueLEDPower and
                // RedLEDPower, and are saved to the configuration only.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Power settings in EEPROM. Sending Power settings from the Config file to the EEPROM."),
                    Queue = false

                });
                //2) No => Load the power settings from the config file
                base.LoadPowerSettings(false);

                //3)  Save Settings in the EEPROM
                SavePowerSettings();

            }
            else
            {
                //4) Yes => load Power settings from the EEPROM
                (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLEDPower = (int)ReadSettingFromEEPROM("AmberLEDPower");
                (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLEDPower = (int)ReadSettingFromEEPROM("GreenLEDPower");
                (ControllerMonitoring as ControllerMonitoringXFe_96PSim).RedLEDPower = (int)ReadSettingFromEEPROM("RedLEDPower");

                //5)  Save Power Settings to the config file
                SavePowerSettings(false);
            }

            // Always returns false, because any configuration save needed here is done inside the
            // method itself.
            return false;

        }

        /// <summary>
        /// The base implementation runs first whatever the argument. The stored LED values are
        /// rewritten only when saveToEEPROM is true, which lets loaders persist to the
        /// configuration without writing the values back to where they came from.
        /// </summary>
        public override void SavePowerSettings(bool saveToEEPROM = true)
        {
            base.SavePowerSettings(saveToEEPROM);

            if (saveToEEPROM)
            {
                // The monitor's BlueLEDPower is stored under the "GreenLEDPower" name, the same
                // pairing that LoadPowerSettings reads back. Each power must be an int to pass the
                // unboxing in SaveSettingToEEPROM.
                SaveSettingToEEPROM("AmberLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLEDPower);
                SaveSettingToEEPROM("GreenLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLEDPower);
                SaveSettingToEEPROM("RedLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_96PSim).RedLEDPower);
            }
        }

        /// <summary>
        /// This function reads the Calibration settings from the EEPROM
        /// </summary>
        /// <returns>if true, the configuration file needs to be saved</returns>
        public override bool LoadCalibrationSettings(bool forceEEPROMUpdate, bool saveIfNeeded = false)
        {
            // MaximumLEDExcitation is the calibration empty marker. If it is zero or less, or an
            // update is forced, the base loader reads the configuration file and
            // SaveCalibrationSettings writes both the file and the stored settings. The
            // saveIfNeeded argument is not consulted in this override.
            if (((int)ReadSettingFromEEPROM("MaximumLEDExcitation") <= 0) || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Calibration settings in EEPROM. Sending Calibration settings from the Config file to the EEPROM."),
                    Queue = false

                });
                //Load the calibration settings from the config file
                base.LoadCalibrationSettings(false);

                // Save Settings in the EEPROM
                SaveCalibrationSettings();
            }
            else
            {
                // DarkTarget is stored as a boxed int, so it must be unboxed as int before
                // widening to long. A direct (long) unbox would throw InvalidCastException.
                SetDarkOffsetTarget((long)(int)ReadSettingFromEEPROM("DarkTarget"));
                CalibrationMaximumLED = (int)ReadSettingFromEEPROM("MaximumLEDExcitation");
                CalibrationValidityPercentage = (double)ReadSettingFromEEPROM("CalibrationTolerance");
                CalibrationConfig.FinalValidityPercentage = (double)ReadSettingFromEEPROM("FinalValidityPercentage");
                CalibrationConfig.NumCalibrationPoints = (int)ReadSettingFromEEPROM("NumCalibrationPoint");

                // The autozero values come back as longs and are narrowed to int for
                // SetDefaultOffsetTarget. In C#'s default unchecked context, a value outside the
                // int range would wrap rather than throw.
                long tmpDefault = (long)ReadSettingFromEEPROM("AutozeroDefault");
                long tmpMin = (long)ReadSettingFromEEPROM("AutozeroMin");
                long tmpMax = (long)ReadSettingFromEEPROM("AutozeroMax");
                SetDefaultOffsetTarget((int)tmpDefault, (int)tmpMin, (int)tmpMax);

                // The five pre-calibration step values are copied one to one into
                // PreCalibrationStepsSettings, including the two waits used after loading.
                PreCalibrationStepsSettings.NumMixWaitCycles = (int)ReadSettingFromEEPROM("PreCalibrationCycleCountTime");
                PreCalibrationStepsSettings.MixTime = (int)ReadSettingFromEEPROM("PreCalibrationMixTime");
                PreCalibrationStepsSettings.WaitTime = (int)ReadSettingFromEEPROM("PreCalibrationWaitTime");
                PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = (int)ReadSettingFromEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime");
                PreCalibrationStepsSettings.WaitAfterLoading = (int)ReadSettingFromEEPROM("WaitAfterLoadingDuration");

                // Passing false writes the values just loaded to the configuration file without
                // rewriting the stored settings they came from.
                SaveCalibrationSettings(false);
            }
            return false;
        }

        /// <summary>
        /// This function saves the calibration settings to the EEPROM
        /// </summary>
        public override void SaveCalibrationSettings(bool saveToEEPROM = true)
        {
            // The base call always receives true, so the configuration file is written on every
            // call. The argument only decides whether the values are also stored here.
            const bool saveToFile = true;
            base.SaveCalibrationSettings(saveToFile);

            if (saveToEEPROM)
            {
                //Save the Calibration settings on the PIC
                var darkOffsetTarget = (int)GetDarkOffsetTarget("O2");
                // Only the O2 dark offset target is stored, as a single DarkTarget value, and it
                // is cast to int to match the unboxing in SaveSettingToEEPROM. On load the same
                // value is applied through SetDarkOffsetTarget.
                SaveSettingToEEPROM("DarkTarget", darkOffsetTarget);
                SaveSettingToEEPROM("MaximumLEDExcitation", CalibrationMaximumLED);
                SaveSettingToEEPROM("CalibrationTolerance", CalibrationValidityPercentage);
                SaveSettingToEEPROM("FinalValidityPercentage", CalibrationConfig.FinalValidityPercentage);
                SaveSettingToEEPROM("NumCalibrationPoint", CalibrationConfig.NumCalibrationPoints);
                // These three are passed as they are from CalibrationConfig and unboxed as long on
                // the receiving side.
                SaveSettingToEEPROM("AutozeroDefault", CalibrationConfig.AutozeroDefault);
                SaveSettingToEEPROM("AutozeroMin", CalibrationConfig.AutozeroMin);
                SaveSettingToEEPROM("AutozeroMax", CalibrationConfig.AutozeroMax);
                SaveSettingToEEPROM("PreCalibrationCycleCountTime", PreCalibrationStepsSettings.NumMixWaitCycles);
                SaveSettingToEEPROM("PreCalibrationMixTime", PreCalibrationStepsSettings.MixTime);
                SaveSettingToEEPROM("PreCalibrationWaitTime", PreCalibrationStepsSettings.WaitTime);
                SaveSettingToEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime", PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment);
                SaveSettingToEEPROM("WaitAfterLoadingDuration", PreCalibrationStepsSettings.WaitAfterLoading);
            }
        }

        /// <summary>
        /// Accessors over the stored calibration values. Their types match the unboxing casts in
        /// ReadSettingFromEEPROM and SaveSettingToEEPROM (int, long or double), so changing a
        /// property's type also means changing those casts.
        /// </summary>
        public int MaximumLED_EEPROM
        {
            get { return _maximumLEDExcitationEEPROM; }
            set { _maximumLEDExcitationEEPROM = value; }
        }

        public int DarkTarget_EEPROM
        {
            get { return _darkTargetEEPROM; }
            set { _darkTargetEEPROM = value; }
        }

        public int NumCalibrationPoint_EEPROM
        {
            get { return _numCalibrationPointEEPROM; }
            set { _numCalibrationPointEEPROM = value; }
        }

        public long AutoZeroDefault_EEPROM
        {
            get { return _autozeroDefaultEEPROM; }
            set { _autozeroDefaultEEPROM = value; }
        }

        public long AutoZeroMinimum_EEPROM
        {
            get { return _autozeroMinimumEEPROM; }
            set { _autozeroMinimumEEPROM = value; }
        }

        public long AutoZeroMaximum_EEPROM
        {
            get { return _autozeroMaximumEEPROM; }
            set { _autozeroMaximumEEPROM = value; }
        }

        public int PreCalibrationCycleCount_EEPROM
        {
            get { return _preCalibrationCycleCountTimeEEPROM; }
            set { _preCalibrationCycleCountTimeEEPROM = value; }
        }

        public int PreCalibrationMixTime_EEPROM
        {
            get { return _preCalibrationMixTimeEEPROM; }
            set { _preCalibrationMixTimeEEPROM = value; }
        }

        public int PreCalibrationWaitTime_EEPROM
        {
            get { return _preCalibrationWaitTimeEEPROM; }
            set { _preCalibrationWaitTimeEEPROM = value; }
        }

        public int PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM
        {
            get { return _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM; }
            set { _preCalibrationWaitAfterTempAdjustmentLoadTimeEEPROM = value; }
        }

        public int WaitAfterLoadingDuration_EEPROM
        {
            get { return _waitAfterLoadingDurationEEPROM; }
            set { _waitAfterLoadingDurationEEPROM = value; }
        }

        public double CalibrationTolerance_EEPROM
        {
            get { return _calibrationToleranceEEPROM; }
            set { _calibrationToleranceEEPROM = value; }
        }

        public double FinalValidityPrct_EEPROM
        {
            get { return _finalValidityPercentageEEPROM; }
            set { _finalValidityPercentageEEPROM = value; }
        }

        /// <summary>
        /// Cache for the dialog service, filled on first use by the DialogService getter.
        /// </summary>
        private IDialogService _dialogService;

        protected IDialogService DialogService
        {
            get
            {
                // The service is resolved from the ServiceLocator on first use and then cached.
                // The setter lets a caller supply a different instance in advance, which stops any
                // lookup from happening.
                return _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>());
            }
            set { _dialogService = value; }
        }

        public ControllerXFe_96PSim()
        {
            // The controller's name is set in the constructor. Nothing else happens here, and the
            // sub-controllers are only created later in InitInterfaces.
            this.Name = "ControllerXFe_96PSim";
        }

        /// <summary>
        /// The setter disposes the engine it replaces before storing the new one, so this property
        /// owns the engine it holds. Connect assigns it each time the new calibration method is
        /// used.
        /// </summary>
        public IAutoZeroCalibrationEngine OldAutoZeroCalibrationEngine
        {
            get
            {
                return _OldAutozeroCalibrationEngine;
            }
            set
            {
                if (_OldAutozeroCalibrationEngine != null)
                {
                    _OldAutozeroCalibrationEngine.Dispose();
                }
                _OldAutozeroCalibrationEngine = value;
            }
        }

        /// <summary>
        /// Same ownership rule as OldAutoZeroCalibrationEngine: a non-null engine being replaced is
        /// disposed first.
        /// </summary>
        public IAutoLEDCalibrationEngine OldAutoLEDCalibrationEngine
        {
            get
            {
                return _OldAutoLEDCalibrationEngine;
            }
            set
            {
                if (_OldAutoLEDCalibrationEngine != null)
                {
                    _OldAutoLEDCalibrationEngine.Dispose();
                }
                _OldAutoLEDCalibrationEngine = value;
            }
        }

        public override bool AfterConnect(bool CheckSerialNumber = true)
        {
            // Adds nothing to the base behaviour and returns the base result unchanged.
            bool returnValue = base.AfterConnect(CheckSerialNumber);

            return returnValue;
        }

        /// <summary>
        /// Finish the controller connect process.  This is called after communication with the instrument is opened.
        /// </summary>
        /// <param name="Instrument"></param>
        /// <param name="CheckSerialNumber"></param>
        /// <returns></returns>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // The base connect always runs with serial checking off. The serial number is only
            // checked at the end of this method, after it has been reconciled between the stored
            // value and the configuration.
            if (base.Connect(Instrument, false))
            {
                // With the new calibration method, the current engines are moved into the Old
                // properties and new 96P engines take their place, built from the autozero limits,
                // default, dark target and the calibration configuration. Moving them disposes any
                // engines stored by an earlier connect.
                if (CalibrationConfig.UseNewCalibrationMethod == true)
                {
                    OldAutoZeroCalibrationEngine = AutoZeroCalibrationEngine;
                    OldAutoLEDCalibrationEngine = AutoLEDCalibrationEngine;

                    // The CalibrationConfig autozero and dark target values are cast to int for
                    // this constructor.
                    AutoZeroCalibrationEngine = new ControllerXFe_96P.XFe96PAutozeroCalibrationEngine(ControllerEO,
                        ControllerMonitoring,
                        ControllerLCD,
                        Calibration,
                        (int)CalibrationConfig.AutozeroMin,
                        (int)CalibrationConfig.AutozeroMax,
                        (int)CalibrationConfig.AutozeroDefault,
                        (int)CalibrationConfig.DarkTarget,
                        EventAggregator);

                    AutoLEDCalibrationEngine = new XFe96PAutoLEDCalibrationEngine(ControllerEO,
                        ControllerMonitoring,
                        ControllerLCD,
                        Calibration,
                        true,
                        8,
                        CalibrationConfig,
                        EventAggregator);

                }

                // The factory reset flag is read once, then cleared and saved straight away. The
                // reset therefore affects this connect only, and dofactoryReset carries it through
                // the rest of the method.
                bool dofactoryReset = ConfigurationService.Get<bool>(ConfigurationSetting.Analyzer_DoFactoryReset);

                if (dofactoryReset == true)
                {
                    //Reset the flag
                    ConfigurationService.Set(ConfigurationSetting.Analyzer_DoFactoryReset, "False", "");
                    ConfigurationService.SaveInstrumentConfigurationData();
                }

                //Check EEPROM on Board for settings
                if ((!ControllerMotor.IsEEPROMEmpty()) && (dofactoryReset == false))
                {
                    //Read Motor Settings from the EEPROM
                    ControllerMotor.ReadAllSettingsFromEEPROM();
                }
                else
                {
                    // Reached when the motor board reports an empty EEPROM or a factory reset is
                    // under way. The configuration values are then written over whatever the board
                    // holds.
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM."),
                        Queue = false

                    });
                    //Save all Motor settings in the EEPROM
                    ControllerMotor.SaveAllSettingsToEEPROM();
                }

                // The temperature and injection blocks follow the motor pattern. A non-empty store
                // is read into the application unless a factory reset is under way, in which case
                // the configuration values are pushed to the board.
                if ((!ControllerTemperature.IsEEPROMEmpty()) && (dofactoryReset == false))
                {
                    TraceHelper.WriteInfo("Connect; --> Reading Temperature settings from the EEPROM.");
                    //Read Temperature settings from the EEPROM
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
                    //Save all Temperature settings in the EEPROM
                    ControllerTemperature.SaveAllSettingsToEEPROM();
                }

                // Injection settings use the same read-or-push rule as motor and temperature.
                if ((!ControllerInjection.IsEEPROMEmpty()) && (dofactoryReset == false))
                {
                    //Read Injection Settings from the EEPROM
                    ControllerInjection.ReadAllSettingsFromEEPROM();
                }
                else
                {
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM."),
                        Queue = false

                    });
                    //Save all Injection settings in the EEPROM
                    ControllerInjection.SaveAllSettingsToEEPROM();
                }

                // ExecuteLoadFirmwareOnBoard stores the serial here before loading firmware. When
                // it is non-empty, it is written back as the stored serial and then cleared in the
                // configuration, so the restore happens on one connect only.
                string resetSerialNumber = ConfigurationService.Get<string>(ConfigurationSetting.Analyzer_SerialNumberToReset);
                if (resetSerialNumber != "")
                {
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("Resetting the original Serial number to the EEPROM."),
                        Queue = false

                    });
                    // Goes through the InstrumentSerialNumberEEPROM setter, so the serial is split
                    // into three-character parts and padded as described there.
                    this.InstrumentSerialNumberEEPROM = resetSerialNumber;
                    resetSerialNumber = "";
                    ConfigurationService.Set(ConfigurationSetting.Analyzer_SerialNumberToReset, resetSerialNumber.ToString(CultureInfo.InvariantCulture), "");
                    ConfigurationService.SaveInstrumentConfigurationData();
                }

                // The stored serial is empty only when no part has ever been written, since the
                // setter always pads. In that case, a non-empty configuration serial is copied
                // into the store.
                if (this.InstrumentSerialNumberEEPROM == "" && this.InstrumentSerialNumber != "")
                {
                    bool asAReal = false;
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Instrument Serial in EEPROM. Sending Instrument Serial from the Config file to the EEPROM."),
                        Queue = false

                    });

                    //If user has an old format Serial number
                    if (InstrumentSerialNumber.Length == 6 && InstrumentSerialNumber[0] != '0' && InstrumentSerialNumber[1] != '0')
                    {
                        // A six-character serial whose first two characters are not '0' counts as
                        // the old format and gets "00" in front. For example, "123456" becomes
                        // "00123456", which the setter stores as "00", "123" and "456". "012345"
                        // is left as it is.
                        InstrumentSerialNumber = "00" + InstrumentSerialNumber;
                        asAReal = true;
                    }

                    //Save the instrument serial number to the Instrument.
                    this.InstrumentSerialNumberEEPROM = InstrumentSerialNumber;

                    if (asAReal)
                    {
                        // After an upgrade, the user is told to restart and the first process
                        // returned with the current process's name is killed. This ends the
                        // connect when that process is this one.
                        Process[] runningPorcesses = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                        DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                        runningPorcesses[0].Kill();
                    }
                }
                else
                {
                    // Here the stored serial is used as given, or the configuration serial was
                    // empty. The same old-format upgrade is applied to the stored value, and the
                    // configuration serial is then overwritten from the store.
                    bool asAReal = false;
                    string serialNumber = InstrumentSerialNumberEEPROM;

                    //If user has an old format Serial number
                    if (serialNumber.Length == 6 && serialNumber[0] != '0' && serialNumber[1] != '0')
                    {
                        serialNumber = "00" + serialNumber;
                        InstrumentSerialNumberEEPROM = serialNumber;
                        asAReal = true;
                    }

                    // From here on, the stored serial is the source of truth and
                    // InstrumentSerialNumber mirrors it.
                    InstrumentSerialNumber = InstrumentSerialNumberEEPROM;

                    if (asAReal)
                    {
                        Process[] runningPorcesses = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                        DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                        runningPorcesses[0].Kill();
                    }
                }

                // Show Error if Serial number is Empty
                if (InstrumentSerialNumberEEPROM.Length == 0)
                {
                    // An empty stored serial stops the application only when the running process
                    // is named "XFE". Under any other process name, the connect continues with the
                    // empty serial.
                    var processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

                    if (processName == "XFE")
                    {
                        DialogService.ShowError("Serial number error", "The Serial number has not bee set on the instrument. Please contact Agilent Cell Analysis Technical Support.");
                        Process[] runningProcess = Process.GetProcessesByName(processName);
                        var process = runningProcess[0];
                        process.Kill();
                    }


                }

                // A factory reset forces these two loaders to push the configuration values into
                // the stored settings instead of reading them back.
                LoadMeasurementSettingsFromEEProm(dofactoryReset);
                LoadEquilibrationSettings(dofactoryReset);

                // The serial check runs only when the caller asked for it. A failure reports the
                // instrument connection as failed, switches the status LEDs from blue to amber and
                // returns false.
                if (CheckSerialNumber && !IsSerialNumberValid())
                {
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                    doConnectionStatus(ConnectionDescriptor.Instrument, false);
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLED = false;
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLED = true;
                    return false;
                }

                // Success is reported before the status LEDs are switched to blue on and amber
                // off.
                doConnectionStatus(ConnectionDescriptor.Instrument, true);

                (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLED = true;
                (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLED = false;
                // After a factory reset, the user is warned to power cycle and the process exits
                // with code 1. Environment.Exit does not return, so the false that follows it is
                // never reached.
                if (dofactoryReset)
                {
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowWarning("Power Cycle needed", "After the application has shutdown, please cycle the power OFF/ ON on the instrument and restart the Wave software.", "Ok");
                    Environment.Exit(1);
                    return false;
                }
                return true;
            }

            // Reached only when the base connect failed. No sub-controller settings are
            // synchronised in that case.
            return false;
        }

        public override void ExecuteLoadFirmwareOnBoard(object Info)
        {
            try
            {
                // The current serial is saved to the configuration before the base firmware load.
                // The next Connect then restores it to the store in case the load erased it.
                string sn = this.InstrumentSerialNumber;

                _configurationService.Set(ConfigurationSetting.Analyzer_SerialNumberToReset, sn.ToString(CultureInfo.InvariantCulture), "");
                _configurationService.SaveInstrumentConfigurationData();

                base.ExecuteLoadFirmwareOnBoard(Info);
            }
            catch (Exception ex)
            {
                // Any failure is published and ends the current action with code 5, and the
                // exception is not rethrown.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in ExecuteLoadFirmware 96P " +
                                                 " {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 5);
            }
        }

        public override void InitInterfaces()
        {
            // Monitoring is created first because most of the other sub-controllers take it as a
            // constructor argument. The later casts to ControllerMonitoringXFe_96PSim throughout
            // the class depend on this concrete type.
            ControllerMonitoring = (IControllerMonitoring)new ControllerMonitoringXFe_96PSim(ControllerCommunication, EventAggregator);
            ControllerLCD = new ControllerLCDXFe_96Sim();
            ControllerInjection = new ControllerInjectionXFe_96PSim(ControllerMonitoring, ConfigurationService);
            // On a 32-bit operating system the simulated barcode reader is used. On 64-bit the
            // Win10 barcode controller is created with a fixed identifier string.
            if (System.Environment.Is64BitOperatingSystem == false)
            {
                ControllerBarcode = new ControllerBarcodeXFe_96Sim(ConfigurationService, EventAggregator);
            }
            else
            {
                ControllerBarcode = new ControllerBarcodeXFeWin10_96(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");                   
            }
            ControllerMotor = new ControllerMotorXFe_96PSim(ControllerMonitoring, ConfigurationService);
            ControllerTemperature = new ControllerTemperatureXFe_96PSim(ControllerMonitoring, ConfigurationService, EventAggregator);
            ControllerLoader = new ControllerLoaderXFe_96PSim(ControllerMonitoring, EventAggregator);
            ControllerEO = new ControllerEOXFe_96PSim(ControllerMonitoring, ConfigurationService);

            // Whether communication traffic is recorded to a file comes from the configuration
            // when the interfaces are built. A later change to the setting takes effect only on
            // the next call.
            ControllerCommunication.RecordToFile = _configurationService.Get<bool>(ConfigurationSetting.Controller_RecordToFile);

            //Barcode wand
            ControllerWandBarcode = new ControllerBarcodeWandXFe_96PSim(EventAggregator, PlateService);
            // The wand is initialised before its Connected state is read, which sets the initial
            // wand flag. The subscription that follows keeps that flag current.
            ControllerWandBarcode.Init();
            if (ControllerWandBarcode.Connected)
            {
                _barcodeWandConnected = true;
            }
            // BackgroundThread delivery means OnBarcodeEvent runs on a pool thread rather than on
            // the publisher's thread.
            EventAggregator.GetEvent<BarcodeEvent>().Subscribe(OnBarcodeEvent, ThreadOption.BackgroundThread);
        }

        public override InstrumentDescriptor Descriptor
        {
            get
            {
                // Identifies this controller as the 96P instrument type.
                return InstrumentDescriptor.XFe96P;
            }
        }
        
        /// <summary>
        /// Calibrate the instrument.
        /// </summary>
        /// <param name="BoardToCalibrate">The calibration info.</param>
        public override void ExecuteCalibrate(object BoardToCalibrate)
        {
            //by Default, we are not going to abort the calibration
            EndCurrentAction = false;

            // With the XFe engine switch on, the engines saved in Connect are swapped in, the base
            // calibration runs, and the newer engines are put back. Plain locals hold the newer
            // engines during the swap so that the disposing setters of the Old properties are not
            // triggered.
            if (SwitchToXFeCalibrationEngine)
            {
                IAutoZeroCalibrationEngine OldAutoZeroCalibrationEngine = AutoZeroCalibrationEngine;
                IAutoLEDCalibrationEngine OldAutoLEDCalibrationEngine = AutoLEDCalibrationEngine;
                AutoZeroCalibrationEngine = this.OldAutoZeroCalibrationEngine;
                AutoLEDCalibrationEngine = this.OldAutoLEDCalibrationEngine;

                TraceHelper.WriteInfo("ExecuteCalibrate;");

                base.ExecuteCalibrate(BoardToCalibrate);

                AutoZeroCalibrationEngine = OldAutoZeroCalibrationEngine;
                AutoLEDCalibrationEngine = OldAutoLEDCalibrationEngine;
                return;
            }

            // BoardToCalibrate must be a CalibrationInfo. Any other type makes this cast throw
            // InvalidCastException.
            CalibrationInfo cali = (CalibrationInfo)BoardToCalibrate;

            // A request that does not use the new calibration has its flag set to true and is
            // handed to the base implementation. The caller's CalibrationInfo object is therefore
            // changed by this call.
            if (!cali.UseNewCalibration)
            {
                cali.UseNewCalibration = true;

                base.ExecuteCalibrate(cali);
                return;
            }

            // The current assay is cleared before calibration data and modifiers are written into
            // it below.
            AssayHelper.ClearAssay(_currentAssay);

            IList<string> boards = cali.AnalytesToCalibrate;

            // From here on, every exit path sets Calibrating to false and calls EndAction. The
            // non-zero codes passed on failure tell the failure points apart.
            StartAction("Calibrate");
            Calibrating = true;
            Calibration.ResetFlags(boards);
            // CalibrationDate is also the experiment start time, and the final recorded duration
            // is measured from it.
            Calibration.CalibrationDate = DateTime.Now;
            CurrentData.ExperimentStartTime = Calibration.CalibrationDate;
            CurrentData.InstrumentSerialNumber = InstrumentSerialNumber;


            // The cartridge barcode, type, serial and lot are copied from the barcode controller
            // at the start of calibration.
            Calibration.CartridgeBarcode = ControllerBarcode.CurrentCartridgeBarcode;

            Calibration.CartridgeType = ControllerBarcode.GetCartridgeType();
            Calibration.CartridgeSerial = ControllerBarcode.GetCartridgeSerial();
            Calibration.CartridgeLot = ControllerBarcode.GetCartridgeLot();
            Calibration.InstrumentSerial = InstrumentSerialNumber;


            // Ksv temperature correction is turned on whenever the tray heater set point differs
            // from exactly 37.0. A set point of 37.0 leaves it off, while 36.5 turns it on. The
            // comparison is exact, so 37.0001 also turns it on.
            bool _modProcessTemp = false;
            double _expectedTemperature = ControllerTemperature.TrayHeaterSetTemperature;
            double _expectedTempearatureTolerance = ConfigurationService.Get<double>(ConfigurationSetting.Temperature_Tolerance);

            if (_expectedTemperature != 37.0) _modProcessTemp = true;
            _currentAssay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = _modProcessTemp;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature = _expectedTemperature;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.TemperatureTolerance = _expectedTempearatureTolerance;
            // Records the 96P calibration method in the assay data set so that later processing
            // can tell which engine produced the data.
            _currentAssay.AssayDataSet.CalibrationMethod = (int)CalibrationMethodType.XFe96PCal;

            // startTime measures the duration reported in completion messages. It is separate from
            // CalibrationDate, which is used for the stored duration.
            DateTime startTime = DateTime.Now;

            ((ControllerEOSimulationBase)(ControllerEO as ControllerEOXFe_96PSim)).SynchronizeTimeEO(BoardAddress.All);

            //Initialize all targets with the config file value
            if (ControllerCommunication.SimulationMode == true)
            {
                // In simulation mode only, each requested board's LED target is read and written
                // straight back, so every target gets set once.
                foreach (string board in boards)
                {
                    SetLEDTarget(board, GetLEDTarget(board));
                }
            }

            //Make sure none of the LED is ON. This is done as a safety for older firmware.
            ControllerEO.AllLEDOff("", false /* OneWellOnly*/);

            // The cartridge is loaded only when the request asks for it. The positional arguments
            // of LoadCartridgeInfo are fixed here.
            if (cali.LoadCartridge)
            {
                LoadCartridgeInfo LCInfo = new LoadCartridgeInfo(cali.ReadBarcode, true, true, false, "", ClientAttentionRequest.Ok_Cancel,
                    true, false, true, "");

                ExecuteLoadCartridge(LCInfo);
            }

            // The calibrant plate is marked as loaded whether or not a load was requested.
            CalibrantPlateLoaded = true;

            // A true result from MonitorInstrument means something went wrong. This failure
            // reports completion only when no protocol is running, then throws if ThrowError is
            // set, or otherwise waits for the user to acknowledge.
            if (MonitorInstrument())
            {
                ControllerCommunication.PublishError("ControllerXFe_96P.Calibrate; MonitorInstrument returned true.");

                EndAction(false, 10);
                Calibrating = false;

                if (RunningProtocol == false)
                {
                    TimeSpan totalRunTime = DateTime.Now - startTime;
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.UnknownError, "Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                }

                if (cali.ThrowError)
                {
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridge);
                }

                WaitForUserAction("", false, ClientAttentionRequest.Ok, "Load Cartridge failure", true);
                return;
            }

            // ExecutePreCalibration returning true is treated as failure. That failure is reported
            // and handled like an autozero failure.
            if (cali.DoPreCalibration)
            {
                if(ExecutePreCalibration(cali))
                {
                    EndAction(false, 10);
                    Calibrating = false;
                    if (RunningProtocol == false)
                    {
                        TimeSpan totalRunTime = DateTime.Now - startTime;
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.UnknownError, "Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                    }

                    // Force an exception and stop assay
                    if (cali.ThrowError)
                    {
                        throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZero);
                    }

                    WaitForUserAction("", false, ClientAttentionRequest.Ok,
                       "Autozero Failure", true);
                    return;
                }
            }

            // The X motor is moved to the read position before the offset and LED stages, and the
            // instrument is checked afterwards.
            ControllerMotor.XMotorPosition = MotorPosition.Read;
            if (MonitorInstrument())
            {
                ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; MonitorInstrument returned true.");

                EndAction(false, 10);
                Calibrating = false;
                TimeSpan totalRunTime = DateTime.Now - startTime;

                // From this point on, completion is reported only when the calibration is added to
                // the current assay, and the partial calibration is sent with a false flag first.
                if (cali.AddToCurrentAssay)
                {
                    SendCalibrationToCurrentAssay(false);
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.UnknownError, "Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                }

                // Force an exception and stop assay
                if (cali.ThrowError)
                {
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZero);
                }

                WaitForUserAction("", false, ClientAttentionRequest.Ok,
                   "Autozero Failure", true);
                return;
            }

            //Give sled to calibration position only if we plan to calibrate LEDs
            if (cali.DoLed)
            {
                // The Z motor goes to the read position only when LED calibration is requested. An
                // offset-only calibration leaves it where it is.
                ControllerMotor.ZMotorPosition = MotorPosition.Read;
            }

            // This failure uses end code 11, so it can be told apart from the earlier monitor
            // checks that used 10.
            if (MonitorInstrument())
            {
                ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; MonitorInstrument returned true.");
                EndAction(false, 11);
                TimeSpan totalRunTime = DateTime.Now - startTime;
                Calibrating = false;

                if (cali.AddToCurrentAssay)
                {
                    SendCalibrationToCurrentAssay(false);
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.UnknownError, "Duration : " + totalRunTime.TotalMinutes.ToString("F2"));
                }

                // Force an exception and stop assay
                if (cali.ThrowError)
                {
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZero);
                }

                WaitForUserAction("", false, ClientAttentionRequest.Ok,
                                                   "Autozero Failure", true);
                return;
            }

            // runTime is measured from the protocol start rather than from this calibration's
            // start, and each later stage recomputes it the same way.
            DateTime timeSinceCartLoaded = DateTime.Now;
            TimeSpan runTime = timeSinceCartLoaded - _protocolStartTime;
            // The 50 ms pause gives the tray temperature time to update before it is read.
            Thread.Sleep(50); //allow temp to update;
                              //// Get initial temperature at start of calibration

            try
            {
                // If the first read fails, one retry follows after another 50 ms. The retry stores
                // only the start temperature, and a second failure propagates out of
                // ExecuteCalibrate.
                Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                if (cali.AddToCurrentAssay)
                {
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
                    _currentAssay.AssayDataSet.CalibrationValidityPercentage = CalibrationConfig.ValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationFinalValidityPercentage = CalibrationConfig.FinalValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationNumPoints =  CalibrationConfig.NumCalibrationPoints;
                }
            }
            catch (System.Exception)
            {
                // If first try fails, try once more
                Thread.Sleep(50);
                Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                if (cali.AddToCurrentAssay)
                {
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
                }
            }


            //Do autozero Calib
            //Always do autozero calibration for each well.
            if (cali.DoOffset)
            {
                // The offset stage is announced as a protocol item counting channels per analyte
                // times the number of available analytes. For example, 12 channels and 2 analytes
                // give 24.
                TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION OFFSET");
                try
                {

                    runTime = DateTime.Now - _protocolStartTime;
                    CControllerProtocolItemStatus CPStatus = new CControllerProtocolItemStatus(
                        (int)ProtocolSubInstruction.OffsetCalibration, runTime, DateTime.Now, _calibrationCommandIndex,
                        "OffsetCalibrate", ControllerEO.NumChannelsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count);
                    doControllerNextProtocolItem(CPStatus, true);

                    CalibrationCompletionCode res;

                    // DoAutozero reads the tray temperature again instead of using
                    // Calibration.Temperature. Any result other than OperationOK aborts the
                    // calibration with end code 12.
                    AutoZeroCalibrationEngine.CreateDebugFile = CreateCalibrationDebugFile;
                    res = AutoZeroCalibrationEngine.DoAutozero(ControllerTemperature.CurrentSampleTrayTemperature, boards, cali.ManualOffsetCalibration, null, cali.UseNewCalibration);

                    if (res != CalibrationCompletionCode.OperationOK)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; Autozero returned an error {0}", res);
                        EndAction(false, 12);
                        Calibrating = false;
                        TimeSpan totalRunTime = DateTime.Now - startTime;

                        if (cali.AddToCurrentAssay)
                        {
                            SendCalibrationToCurrentAssay(false);
                            doControllerCalibrationCompleted(false, res, "Autozero returned an error. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                        }
                        // The message includes the completion code name so that the user can see
                        // which autozero check failed.
                        string _msg = "Critical error during the Dark Offset Calibration: " + res.ToString() + ". The assay cannot continue.";
                        // Force an exception and stop assay
                        if (cali.ThrowError)
                        {
                            throw new XFEApplicationException(_msg, XFEApplicationExceptionType.AutoZero);
                        }

                        WaitForUserAction("", false, ClientAttentionRequest.Ok, _msg, true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from the autozero call and also the XFEApplicationException
                    // raised above when ThrowError is set. That path therefore finishes here with
                    // end code 13 and the Autozero_ThrowError code.
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                    EndAction(false, 13);
                    Calibrating = false;
                    TimeSpan totalRunTime = DateTime.Now - startTime;
                    if (cali.AddToCurrentAssay)
                    {
                        SendCalibrationToCurrentAssay(false);
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.Autozero_ThrowError, "Autozero Error thrown. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                    }

                    // Force an exception and stop assay
                    if (cali.ThrowError)
                    {
                        throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoZero);
                    }

                    WaitForUserAction("", false, ClientAttentionRequest.Ok, ex.Message, true);
                    return;
                }
                // Success is reported only after the try block completes, so a failed autozero
                // never reports the item as completed.
                doControllerProtocolItemCompleted(ProtocolSubInstruction.OffsetCalibration, "Success");

            }

            //Do AutoLED Calib
            if (cali.DoLed)
            {
                // The coarse LED stage counts wells per analyte times analytes. For example, 96
                // wells and 2 analytes give 192.
                try
                {
                    //Initialize Coarse section of the LED calibration
                    runTime = DateTime.Now - _protocolStartTime;
                    CControllerProtocolItemStatus CPStatus = new CControllerProtocolItemStatus(
                        (int)ProtocolSubInstruction.CoarseLEDCalibration, runTime, DateTime.Now, _calibrationCommandIndex,
                        "CoarseCalibrate", ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count);
                    doControllerNextProtocolItem(CPStatus, true);

                    //Continue Autoled calibration
                    TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");

                    AutoLEDCalibrationEngine.CreateDebugFile = CreateCalibrationDebugFile;
                    // The O2 and pH starting LED values come from the configuration. After
                    // DoAutoLED they are copied back and saved, so the next calibration starts
                    // where this one ended.
                    AutoLEDCalibrationEngine.O2StartDefault = InstrumentConfigurationData.Calibration.O2StartLEDValue;
                    AutoLEDCalibrationEngine.pHStartDefault = InstrumentConfigurationData.Calibration.pHStartLEDValue;
                    // res starts as OperationOK, so a pending EndCurrentAction skips DoAutoLED and
                    // the stage counts as successful.
                    CalibrationCompletionCode res = CalibrationCompletionCode.OperationOK;
                    if (!EndCurrentAction)
                    {
                        res = AutoLEDCalibrationEngine.DoAutoLED(boards, cali.ManualLEDCalibration, cali.AcceptSaturation, cali.UseNewCalibration);

                        //Save the start values for next time
                        InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
                        InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
                        InstrumentType.SaveCalibrationSettings();
                    }

                    if (res != CalibrationCompletionCode.OperationOK)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; AutoLED returned an error");

                        // The LEDs are switched off before ending the action on an LED failure,
                        // which uses end code 14.
                        ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                        EndAction(false, 14);
                        Calibrating = false;
                        TimeSpan totalRunTime = DateTime.Now - startTime;
                        if (cali.AddToCurrentAssay)
                        {
                            SendCalibrationToCurrentAssay(false);
                            doControllerCalibrationCompleted(false, res, "AutoLED returned an error. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                        }

                        // Force an exception and stop assay
                        if (cali.ThrowError)
                        {
                            throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLED);
                        }

                        WaitForUserAction("", false, ClientAttentionRequest.Ok, "Autoled Failure", true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Also receives the exception raised above when ThrowError is set. This path
                    // switches the LEDs off, ends with code 15 and reports AutoLED_ThrowError.
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; AutoLED Error thrown");

                    ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                    EndAction(false, 15);
                    Calibrating = false;
                    TimeSpan totalRunTime = DateTime.Now - startTime;
                    if (cali.AddToCurrentAssay)
                    {
                        SendCalibrationToCurrentAssay(false);
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutoLED_ThrowError, "AutoLED Error thrown. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                    }

                    // Force an exception and stop assay
                    if (cali.ThrowError)
                    {
                        throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoLED);
                    }

                    WaitForUserAction("", false, ClientAttentionRequest.Ok, ex.Message, true);
                    return;
                }

                // Marks the first coarse pass complete before the reference gain item is
                // announced.
                doControllerProtocolItemCompleted(ProtocolSubInstruction.CoarseLEDCalibration, "Success");

                /**** Reference gain part adjustment ***/
                //Initialize Reference gain section of the LED calibration
                runTime = DateTime.Now - _protocolStartTime;
                // The reference gain item is announced with a count of zero and then completed
                // straight away.
                CControllerProtocolItemStatus CPStatus2 = new CControllerProtocolItemStatus(
                    (int)ProtocolSubInstruction.ReferenceGainCalibration, runTime, DateTime.Now, _calibrationCommandIndex,
                    "GainCalibrate", 0);
                doControllerNextProtocolItem(CPStatus2, true);

                TraceHelper.WriteInfo("ExecuteCalibrate; DOING LED REFERENCE GAIN");

                doControllerProtocolItemCompleted(ProtocolSubInstruction.ReferenceGainCalibration, "Success");

                /**** Redo coarse LED cali with adjusted gain ***/
                //Initialize Coarse section of the LED calibration
                runTime = DateTime.Now - _protocolStartTime;
                // The second coarse pass repeats the first one, including its error handling and
                // end codes. The only difference is that its debug flag is taken from the
                // _createCalibrationDebugFile field.
                try
                {
                    CControllerProtocolItemStatus CPStatus3 = new CControllerProtocolItemStatus(
                        (int)ProtocolSubInstruction.CoarseLEDCalibration, runTime, DateTime.Now, _calibrationCommandIndex,
                        "CoarseCalibrate", ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count);
                    doControllerNextProtocolItem(CPStatus3, true);

                    //Continue Autoled calibration
                    TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");

                    AutoLEDCalibrationEngine.CreateDebugFile = _createCalibrationDebugFile;
                    AutoLEDCalibrationEngine.O2StartDefault = InstrumentConfigurationData.Calibration.O2StartLEDValue;
                    AutoLEDCalibrationEngine.pHStartDefault = InstrumentConfigurationData.Calibration.pHStartLEDValue;
                    CalibrationCompletionCode res2 = CalibrationCompletionCode.OperationOK;
                    if (!EndCurrentAction)
                    {
                        res2 = AutoLEDCalibrationEngine.DoAutoLED(boards, cali.ManualLEDCalibration, cali.AcceptSaturation, cali.UseNewCalibration);

                        //Save the start values for next time
                        InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
                        InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
                        InstrumentType.SaveCalibrationSettings();
                    }

                    if (res2 != CalibrationCompletionCode.OperationOK)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; AutoLED returned an error");

                        ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                        EndAction(false, 14);
                        Calibrating = false;
                        TimeSpan totalRunTime = DateTime.Now - startTime;
                        if (cali.AddToCurrentAssay)
                        {
                            SendCalibrationToCurrentAssay(false);
                            doControllerCalibrationCompleted(false, res2, "AutoLED returned an error. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                        }

                        // Force an exception and stop assay
                        if (cali.ThrowError)
                        {
                            throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLED);
                        }

                        WaitForUserAction("", false, ClientAttentionRequest.Ok, "Autoled Failure", true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; AutoLED Error thrown");

                    ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                    EndAction(false, 15);
                    Calibrating = false;
                    TimeSpan totalRunTime = DateTime.Now - startTime;
                    if (cali.AddToCurrentAssay)
                    {
                        SendCalibrationToCurrentAssay(false);
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutoLED_ThrowError, "AutoLED Error thrown. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                    }

                    // Force an exception and stop assay
                    if (cali.ThrowError)
                    {
                        throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.AutoLED);
                    }

                    WaitForUserAction("", false, ClientAttentionRequest.Ok, ex.Message, true);
                    return;
                }

                doControllerProtocolItemCompleted(ProtocolSubInstruction.CoarseLEDCalibration, "Success");
                /****  End reference gain adjust ***/

                runTime = DateTime.Now - _protocolStartTime;

                // Fine calibration uses a fixed measurement description over the calibrated
                // boards. Its duration of 10 also becomes the protocol item count.
                MeasureInfo MeasureData = new MeasureInfo(boards, 10 /*duration*/, 800, false, true, false, true); /*Calib = true*/

                CControllerProtocolItemStatus CPStatus4 = new CControllerProtocolItemStatus(
                    (int)ProtocolSubInstruction.FineLEDCalibration, runTime, DateTime.Now, _calibrationCommandIndex,
                    "FineCalibrate", (int)MeasureData.Duration);
                doControllerNextProtocolItem(CPStatus4, true);

                TraceHelper.WriteInfo("ExecuteCalibrate; DOING FINE CALIBRATION LED");
                try
                {
                    DateTime beginTime = DateTime.Now;

                    // The fine calibration's elapsed time is stored on the LED engine as
                    // CalibFineDuration. It is only set when ExecuteFineCalibrate returns without
                    // throwing.
                    ExecuteFineCalibrate(MeasureData);

                    DateTime endTime = DateTime.Now;
                    AutoLEDCalibrationEngine.CalibFineDuration = endTime - beginTime;
                }
                catch (Exception ex)
                {
                    // A failure in fine calibration ends the action with code 16 and reports
                    // DoMeasure_ThrowError.
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.Calibrate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                    
                    TimeSpan totalRunTime = DateTime.Now - startTime;
                    ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                    EndAction(false, 16);
                    Calibrating = false;

                    if (cali.AddToCurrentAssay)
                    {
                        SendCalibrationToCurrentAssay(false);
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.DoMeasure_ThrowError, "DoMeasure Error thrown. Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min");
                    }
                    // Force an exception and stop assay
                    if (cali.ThrowError)
                    {
                        throw new XFEApplicationException(ex.Message, XFEApplicationExceptionType.DoMeasure);
                    }

                    WaitForUserAction("", false, ClientAttentionRequest.Ok, ex.Message, true);
                    return;
                }

                doControllerProtocolItemCompleted(ProtocolSubInstruction.FineLEDCalibration, "Success");
            }

            // The LEDs are switched off on the success path too, before the duration is recorded.
            ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness

            // The recorded duration is the time since CalibrationDate, which already includes any
            // pre-calibration.
            runTime = DateTime.Now - Calibration.CalibrationDate;

            if (cali.AddToCurrentAssay)
            {
                // The duration is stored in minutes as an invariant-culture string and saved
                // before the calibration is sent to the assay.
                _configurationService.Set(ConfigurationSetting.Calibration_Duration, runTime.TotalMinutes.ToString(CultureInfo.InvariantCulture));
                _configurationService.SaveInstrumentConfigurationData();
                SendCalibrationToCurrentAssay(true);

                //Retake the temperature to make sure no value are off.
                try
                {
                    // The end temperature gets one retry after 50 ms. A second failure propagates
                    // from here.
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
                }
                catch (System.Exception)
                {
                    Thread.Sleep(50);
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
                }

                TimeSpan totalRunTime = DateTime.Now - startTime;

                // Success is reported with the Calibration object only when the calibration was
                // added to the current assay. Otherwise no completion event is raised.
                doControllerCalibrationCompleted(true, CalibrationCompletionCode.OperationOK, "Duration : " + totalRunTime.TotalMinutes.ToString("F2") + "min", false, Calibration);
            }

            Calibrating = false;

            // EndAction(true) closes the "Calibrate" action that was started near the top of the
            // method.
            EndAction(true);
        }

        /// <summary>
        /// Calibrate the instrument for fine cal portion. Assumes LCS is completed
        /// </summary>
        private void ExecuteFineCalibrate(MeasureInfo MeasureData)
        {
            // A nested "Fine Cal." action moves the X motor and then the Z motor to the read
            // position before FineAutoLED runs. A monitor failure ends the action with code 66 or
            // 67 and returns without throwing.
            try
            {
                StartAction("Fine Cal.");
                ControllerMotor.XMotorPosition = MotorPosition.Read;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.ExecuteFineCalibrate; MonitorInstrument returned true.");
                    EndAction(false, 66);
                    return;
                }

                //Give sled to calibration position
                ControllerMotor.ZMotorPosition = MotorPosition.Read;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("ControllerXFe_96PSim.ExecuteFineCalibrate; MonitorInstrument returned true.");
                    EndAction(false, 67);
                    return;
                }
                List<string> AnalytesToCal = MeasureData.AnalytesToMeasure;

                CalibrationCompletionCode fineRes = FineAutoLED(AnalytesToCal);
                if (fineRes != CalibrationCompletionCode.OperationOK)
                {
                    // A non-OK FineAutoLED result is turned into an exception so that the catch
                    // below does the LED shutdown and reporting.
                    throw new Exception("Fine Calibration failure: " + fineRes.ToString());
                }

                EndAction(true);
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerXFe_96PSim.ExecuteFineCalibrate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                EndAction(false, 5);

                // The exception is rethrown to the caller only when it was not already reported as
                // an instrument controller exception. In either case the LEDs are switched off
                // first and a fine calibration application exception is reported.
                bool reportedAsInstrumentControlerexception = ReportInstrumentControlerAndApplicationExceptions(ex);

                /* turn the LEDs off */
                ControllerEO.AllLEDOff("", false /* OneWellOnly*/);  // else locked in any further weirdness
                ReportLocalApplicationException("Fine Calibration failure (FineAutoLED)", XFEApplicationExceptionType.FineCalibration);


                if (!reportedAsInstrumentControlerexception) throw ex;
            }
        }

        public CalibrationCompletionCode FineAutoLED(List<string> Boards)
        {
            try
            {
                ActionEngine Action = new ActionEngine("Fine Cal.", ControllerMonitoring, ControllerLCD);
                bool retRes;
                // IntegrationTime is a constant here and is only passed to
                // SetCalibrationParameters below.
                int IntegrationTime = 30; //This is the default value used in the firmware.
                TraceHelper.WriteInfo("FineAutoLED; FineAutoLED Started");

                List<string> Boards1 = Boards;

                int NumChannelsPerAnalyte = 0;
                NumChannelsPerAnalyte = ControllerEO.NumChannelsPerAnalyte;

                // NumAnalyte counts every requested board, including ones that map to an invalid
                // address, so the progress total can be larger than the work actually done.
                int NumAnalyte = Boards1.Count;
                int NumRowsPerAnalyte = 8; //row
                int NumColumnsPerAnalyte = NumChannelsPerAnalyte; //column
                // Each analyte is laid out as 8 rows times NumChannelsPerAnalyte columns, and a
                // well's buffer index is row times columns plus column. With 12 channels there are
                // 96 LEDs, and row 2, column 5 is index 29.
                int NumLEDPerAnalyte = NumRowsPerAnalyte * NumColumnsPerAnalyte;

                // A list of NumLEDPerAnalyte zeros, used as the starting contents of the per-board
                // LED and emission lists.
                List<long> emisOneWell = new List<long>();

                for (int pos = 0; pos < NumLEDPerAnalyte; pos++)
                {
                    emisOneWell.Add(0);
                }

                // Dark and row reads pass through this 12-slot buffer, so NumChannelsPerAnalyte
                // must not exceed 12.
                long[] readDataRef = new long[12];

                //Initialization
                List<string> BoardsAssigned = new List<string>();
                // Boards whose name maps to BoardAddress.Invalid are dropped and get no
                // calibration at all.
                foreach (string board in Boards1)
                {
                    if (ControllerEO.MapBoard(board) != BoardAddress.Invalid)
                    {
                        BoardsAssigned.Add(board);
                    }
                }

                //Tick Storage by Board
                CXFE_PlateTickData PlateTickData = new CXFE_PlateTickData(96, BoardsAssigned);

                //Start Process
                Action.StartActionProgressMode("Calib. Meas.", NumAnalyte * ControllerEO.NumWellsPerAnalyte);

                //Measure Data OFF
                foreach (string board in BoardsAssigned)
                {
                    // Per board, the dark low-gain read of each column is copied into
                    // Reference_OFF for every row, and the dark high-gain read into Emission_OFF.
                    // Every well in a column therefore shares one dark value.
                    BoardAddress b = ControllerEO.MapBoard(board);

                    //We will record the Ref Data by Board.
                    for (int pos = 0; pos < NumColumnsPerAnalyte; pos++)
                    {
                        readDataRef[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetLowGainDark_ADC(b, pos);
                    }

                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {
                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);
                            // MapAnalyteOnBoard picks which physical column feeds logical position
                            // (i, j). The buffer itself is indexed by logical position.
                            PlateTickData.GetTickData(board).Reference_OFF[i * NumColumnsPerAnalyte + j] = (int)readDataRef[I2D.Column];
                        }
                    }

                    for (int pos = 0; pos < NumColumnsPerAnalyte; pos++)
                    {
                        readDataRef[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetHighGainDark_ADC(b, pos);
                    }

                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {
                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);
                            PlateTickData.GetTickData(board).Emission_OFF[i * NumColumnsPerAnalyte + j] = (int)readDataRef[I2D.Column];
                        }
                    }
                }

                foreach (string board in BoardsAssigned)
                {
                    BoardAddress b = ControllerEO.MapBoard(board);


                    //prefill the calibration object
                    long EmissionTarget = GetLEDTarget(board);
                    // Fine search parameters depend on the analyte, compared case-insensitively.
                    // O2 uses step 15 with a maximum of 1500, PH uses step 60 with a maximum of
                    // 8000, and anything else uses step 40 with a maximum of 5000. The gain is
                    // fixed at 2 and the minimum intensity at 0.
                    int gain = 2;
                    long step = 40;

                    if (string.Equals(board.ToUpper(), "O2"))
                    {
                        step = 15;
                    }
                    else if (string.Equals(board.ToUpper(), "PH"))
                    {
                        step = 60;
                    }

                    long MinimumIntensity = 0;
                    long MaximumIntensity = 5000;

                    if (string.Equals(board.ToUpper(), "O2"))
                    {
                        MaximumIntensity = 1500;
                    }
                    else if (string.Equals(board.ToUpper(), "PH"))
                    {
                        MaximumIntensity = 8000;
                    }

                    // The reference intensity window runs from 350 to 50000, with the upper bound
                    // declared just before the parameters are sent.
                    long ReferenceMinimumIntensity = 350;
                    // The minimum step is 15 percent of the emission target, using integer
                    // division. A target of 20000 gives 3000, and 1010 gives 151.
                    long MinimumSteps = 15L * EmissionTarget / 100;


                    //Share the target with the other code.

                    Calibration.GetCalibrationData(board).EmissionTarget = (int)EmissionTarget;

                    // LEDValues and readEmisDataON start as copies of the zero template, so they
                    // can be written by index. ExcitationResult starts empty and is filled by Add.
                    List<long> LEDValues = new List<long>(NumLEDPerAnalyte);
                    LEDValues.AddRange(emisOneWell);

                    List<long> readEmisDataON = new List<long>(NumLEDPerAnalyte);
                    readEmisDataON.AddRange(emisOneWell);

                    List<bool> ExcitationResult = new List<bool>(NumLEDPerAnalyte);

                    long ReferenceMaximumIntensity = 50000;
                    ((ControllerEOXFe_96PSim)ControllerEO).SetCalibrationParameters(b, EmissionTarget, gain, (int)IntegrationTime, (int)MinimumSteps, (int)step, MinimumIntensity, MaximumIntensity, ReferenceMaximumIntensity, ReferenceMinimumIntensity);
                    ((ControllerEOXFe_96PSim)ControllerEO).StartFineAutoLED(b);

                    //Load each board individually
                    retRes = false;
                    // Polls every 800 ms until bit 1 of status byte 2 clears, which marks the
                    // board's fine search as finished. A monitor failure cancels the procedure on
                    // all boards and throws. There is no other timeout.
                    while (!retRes)
                    {
                        if (MonitorInstrument(true))
                        {
                            ControllerCommunication.PublishError("ControllerXFe_96PSim.FineAutoLED; MonitorInstrument returned true");

                            ((ControllerEOXFe_96PSim)ControllerEO).CancelProcedure(BoardAddress.All);
                            throw new XFEApplicationException("Fine Cal. Failure", XFEApplicationExceptionType.FineCalibration);
                        }

                        Thread.Sleep(800);

                        //Measuring = false = > the calibration is done
                        byte[] bstat = ControllerEO.GetArgusBoardStatus(b);

                        if (ControllerMonitoring.BitStatus(1, bstat[2]) == false)
                        {
                            retRes = true;
                        }
                    }

                    //Read the result table
                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {
                        // Each row result has two bytes: bits 0 to 7 of byte 0, then bits 0 to 3
                        // of byte 1. That gives 12 pass flags per row, 96 over 8 rows, appended in
                        // order. The bufferpos lookup below therefore matches them only when there
                        // are 12 columns.
                        byte[] bstat = ((ControllerEOXFe_96PSim)ControllerEO).GetLEDRowResult(b, i);
                        int bitposition2 = 0;

                        for (int bitposition = 0; bitposition < 12; bitposition++)
                        {
                            if (bitposition <= 7)
                            {
                                ExcitationResult.Add(ControllerMonitoring.BitStatus(bitposition, bstat[0]));
                            }
                            else
                            {
                                ExcitationResult.Add(ControllerMonitoring.BitStatus(bitposition2, bstat[1]));
                                bitposition2 = bitposition2 + 1;
                            }
                        }
                    }

                    //Get LED Value for both directions
                    long[] readDataEmisWait = new long[12];

                    // Per row, the low-gain read fills Reference_ON and the high-gain read fills
                    // Emission_ON, both through the column mapping. The LED DAC values are read
                    // next.
                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {

                        //Emis ON
                        for (int pos = 0; pos < NumChannelsPerAnalyte; pos++)
                        {
                            readDataEmisWait[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetLowGain_ADC(b, i, pos);
                        }

                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            PlateTickData.GetTickData(board).Reference_ON[i * NumColumnsPerAnalyte + j] = (int)readDataEmisWait[ControllerEO.MapAnalyteOnBoard(board, i, j).Column];
                        }

                        for (int pos = 0; pos < NumChannelsPerAnalyte; pos++)
                        {
                            readDataEmisWait[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetHighGain_ADC(b, i, pos);
                        }

                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            PlateTickData.GetTickData(board).Emission_ON[i * NumColumnsPerAnalyte + j] = (int)readDataEmisWait[ControllerEO.MapAnalyteOnBoard(board, i, j).Column];
                        }

                        //Now Get LED Values
                        long[] readLED = new long[12];

                        for (int posrow = 0; posrow < NumChannelsPerAnalyte; posrow++)
                        {
                            readLED[posrow] = ((ControllerEOXFe_96PSim)ControllerEO).GetLED_DAC(b, i, posrow);
                        }

                        for (int posrow = 0; posrow < NumChannelsPerAnalyte; posrow++)
                        {
                            // Each well's LED value and quality are recorded. A well whose flag is
                            // clear is marked Bad and skipped. A Good well gets another LED search
                            // from its emission delta and reference, and its emission and initial
                            // reference delta are stored.
                            int bufferpos = i * NumColumnsPerAnalyte + posrow;
                            LEDValues[bufferpos] = readLED[ControllerEO.MapAnalyteOnBoard(board, i, posrow).Column];
                            readEmisDataON[bufferpos] = PlateTickData.GetTickData(board).Emission_ON[bufferpos];
                            Calibration.GetCalibrationData(board).LEDValues[bufferpos] = (int)LEDValues[bufferpos];

                            //Update the calibration object that is returned to caller
                            if (ExcitationResult[bufferpos])
                            {
                                Calibration.GetCalibrationData(board).LEDCalibrationQuality[bufferpos] = CalibrationQuality.Good;
                            }
                            else
                            {
                                Calibration.GetCalibrationData(board).LEDCalibrationQuality[bufferpos] = CalibrationQuality.Bad;
                            }

                            //Only well that are not suspicious are processed
                            if (Calibration.GetCalibrationData(board).LEDCalibrationQuality[bufferpos] != CalibrationQuality.Bad)
                            {
                                // The LED value is read back from the calibration object just
                                // written, so the search starts from the value the board reported.
                                long Temp_LEDValue = Calibration.GetCalibrationData(board).LEDValues[bufferpos];
                                long Temp_EmisSignal = PlateTickData.GetTickData(board).EmissionDelta(bufferpos);

                                //Search for better LED AGAIN.
                                doCalibrationLEDSearch(board, bufferpos, Temp_LEDValue, Temp_EmisSignal, PlateTickData.GetTickData(board).Reference_ON[bufferpos], -1, 1);

                                //Update the calibration object that is returned to caller
                                Calibration.GetCalibrationData(board).Emissions[bufferpos] = (int)Temp_EmisSignal;

                                long Temp_RefValue = PlateTickData.GetTickData(board).ReferenceDelta(bufferpos);
                                Calibration.GetCalibrationData(board).InitialReferenceDeltas[bufferpos] = (int)Temp_RefValue;
                            }

                            //Progress Bar
                            Action.SetActionProgress(board);
                        }
                    }

                    //For each board
                    Calibration.GetCalibrationData(board).LEDCalibrationDone = true;

                    // The board's calibration data is flagged as done just before this trace, and
                    // only after all its rows were processed.
                    TraceHelper.WriteDebug("FineAutoLED; Fine Calibration Completion END: " + board);
                }

                TraceHelper.WriteInfo("FineAutoLED; COMPLETED");
                EndAction(true);
                return CalibrationCompletionCode.OperationOK;

            }
            catch (Exception ex)
            {
                // Failures are published and handled here, and the method returns
                // FineCal_ThrowError instead of throwing. ExecuteFineCalibrate turns that code
                // into an exception.
                ControllerCommunication.PublishError("ControllerXFe_96PSim.FineAutoLED; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                ExceptionHelper.HandleException(ex);

                EndAction(false, 41);
                return CalibrationCompletionCode.FineCal_ThrowError;
            }
        }

        public override void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
        {
            // The event is never signalled, so Reset followed by WaitOne(800) is simply an 800 ms
            // pause.
            EventWaitHandle EngineEvent = new ManualResetEvent(false);

            foreach (string board in AnalytesToCalibrate)
            {
                BoardAddress b = ControllerEO.MapBoard(board);
                bool retRes = false;
                int NumWells = ControllerEO.NumRowsPerAnalyte * ControllerEO.NumColumnsPerAnalyte;
                int counter = 0;

                // counter is tested before it is incremented, so the loop ends on the pass where
                // it equals NumWells. That is NumWells plus one pauses, for example 97 pauses of
                // 800 ms (about 77.6 s) for 96 wells, before any gain work starts.
                while (!retRes)
                {
                    EngineEvent.Reset();
                    EngineEvent.WaitOne(800);

                    if (counter == NumWells)
                    {
                        retRes = true;
                    }

                    counter++;
                }


                //optimize the gain value for this board.
                for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                {
                    for (int j = 0; j < ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        // Both gains start at zero for every well. tempgain is the gain the next
                        // measurement is judged against, and gain is the value that is applied and
                        // stored.
                        int tempgain = 0;
                        int gain = tempgain = 0;

                        IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);
                        int bufferpos = i * ControllerEO.NumColumnsPerAnalyte + j;

                        bool redo;

                        redo = false;

                        // Each pass reads the reference diode with the LED off and then on, and
                        // uses the difference to pick the gain. The loop ends when the difference
                        // falls within 1000 to 25000 or the gain hits a limit.
                        while (!redo)
                        {
                            //Emission
                            long ref1 = ControllerEO.GetReferencePINDiodeData(b, I2D.Column);
                            //Do LED ON
                            ControllerEO.SetLEDStatus(b, I2D.Row, I2D.Column, true);
                            long ref2 = ControllerEO.GetReferencePINDiodeData(b, I2D.Column);
                            //Do LED Off
                            ControllerEO.SetLEDStatus(b, I2D.Row, I2D.Column, false);

                            long diff = ref2 - ref1;

                            //If the signal is too small.
                            bool foundgoodsignalfirsttry = false;
                            // A difference under 1000 steps the gain up through 0, 1, 2, 4 and so
                            // on up to 64, where no higher gain exists and the loop stops. For
                            // example, a difference of 500 at gain 0 moves to gain 1 for the next
                            // pass.
                            if (diff < 1000)
                            {
                                switch (tempgain)
                                {
                                    case 0:
                                        gain = 1;
                                        break;
                                    case 1:
                                        gain = 2;
                                        break;
                                    case 2:
                                        gain = 4;
                                        break;
                                    case 4:
                                        gain = 8;
                                        break;
                                    case 8:
                                        gain = 16;
                                        break;
                                    case 16:
                                        gain = 32;
                                        break;
                                    case 32:
                                        gain = 64;
                                        break;
                                    case 64:
                                        //can't continue, exit loop
                                        redo = true;
                                        break;

                                    default:
                                        break;

                                }
                            }
                            //If the signal is too high
                            else if (diff > 25000)
                            {
                                // A difference over 25000 steps the gain down the same ladder. At
                                // gain 0 it cannot go lower and the loop stops.
                                switch (tempgain)
                                {
                                    case 0:
                                        //cannot reduce more. Exit the while loop
                                        redo = true;
                                        break;
                                    case 1:
                                        gain = 0;
                                        break;
                                    case 2:
                                        gain = 1;
                                        break;
                                    case 4:
                                        gain = 2;
                                        break;
                                    case 8:
                                        gain = 4;
                                        break;
                                    case 16:
                                        gain = 8;
                                        break;
                                    case 32:
                                        gain = 16;
                                        break;
                                    case 64:
                                        gain = 32;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                //We have found the correct gain already, simply exit the while loop
                                redo = true;
                                // An in-range difference keeps the gain from the previous step, so
                                // the stored gain is the last value that was tried.
                                foundgoodsignalfirsttry = true;
                            }

                            //Adjust the reference pin diode PGA
                            doCalibrationReferenceGainSearch(board, bufferpos, gain, (int)ref2, true);

                            // tempgain follows the applied gain only while the search is still
                            // moving. This lets the next pass's switch choose the neighbouring
                            // step.
                            if (foundgoodsignalfirsttry == false)
                            {
                                tempgain = gain;
                            }

                            // The gain is written on every pass, and the last pass's value is the
                            // one that remains.
                            Calibration.GetCalibrationData(board).GainValues[bufferpos] = gain;

                            if (CreateCalibrationDebugFile == true)
                            {
                                TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + board + " gain for well : " + bufferpos.ToString() + " is : " + gain.ToString());
                            }
                        }
                    }
                }
                // EndAction(true) runs once per board, after all that board's wells are adjusted.
                EndAction(true);
            }
        }

        /// <summary>
        /// Measure the instrument
        /// </summary>
        /// <param name="MeasureData">the measurement parameters</param>
        /// <returns></returns>
        public override bool Measure(MeasureInfo MeasureData)
        {
            // With the XFe engine switch on, the base measurement runs instead of the row-based
            // loop below.
            if (SwitchToXFeCalibrationEngine)
            {
                return base.Measure(MeasureData);
            }

            try
            {
                TraceHelper.WriteInfo("Measure;");

                ActionEngine Action = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                EventWaitHandle EngineEvent = new ManualResetEvent(false);

                TraceHelper.WriteInfo("Measure; MeasureMultiboard was called");
                DateTime startTime = DateTime.Now;

                // The measurement loop assumes 12 columns and 8 rows per analyte. NumWellsPerBoard
                // counts rows, because each acquisition reads a whole row of 12.
                long[] readData = new long[12];     //12 correspond to 12 channels per analyte
                int NumRowsPerAnalyte = 8;         //8 correspond to 8 rows per analyte
                int NumColumnsPerAnalyte = 12;     //12 correspond to 12 channels per analyte
                int NumWellsPerBoard = NumRowsPerAnalyte;

                //Force time update before Measurement in case it was not done before
                ((ControllerEOSimulationBase)(ControllerEO as ControllerEOXFe_96PSim)).SynchronizeTimeEO(BoardAddress.All);

                bool VisibleMeasure = MeasureData.VisibleMeasure;

                //Initialization
                List<string> BoardsAssigned = new List<string>();
                // Boards that map to an invalid address are skipped, the same way as in
                // FineAutoLED.
                foreach (string board in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(board) != BoardAddress.Invalid)
                    {
                        BoardsAssigned.Add(board);
                    }
                }

                //Tick Storage by Board
                CXFE_PlateTickData PlateTickData = new CXFE_PlateTickData(96, BoardsAssigned);

                int BoardCounter = BoardsAssigned.Count;

                // SeqLengthMax adds 1 for O2 and 2 for PH. Measuring both gives 3, and only that
                // total doubles the row count used in the rate calculation.
                int SeqLengthMax = 0;
                //Calculate the number of tick for the sequence
                foreach (string board in BoardsAssigned)
                {
                    if (string.Equals(board.ToUpper(), "O2"))
                    {
                        SeqLengthMax++;
                    }
                    else if (string.Equals(board.ToUpper(), "PH"))
                    {
                        SeqLengthMax += 2;
                    }
                }

                // Short runs under 30 seconds advance the progress bar in BoardCounter times
                // Duration steps. Longer runs use a mode without increments and show remaining
                // time as text.
                if (MeasureData.Duration < 30)
                {
                    Action.StartActionProgressMode("Measuring", BoardCounter * (int)MeasureData.Duration);
                }
                else
                {
                    Action.StartActionProgressMode("Measuring", 0); //no progress bar increment
                }

                //Take the Initial Dark Measure (This will be needed after each measurement)

                foreach (string board in BoardsAssigned)
                {
                    // The door and cover are checked before the dark reads. An open one throws,
                    // which the outer catch turns into EndAction code 41 and a rethrow.
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; Door was open");

                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.DoMeasure);
                    }

                    if (((ControllerMonitoringSimulationBase)(ControllerMonitoring as ControllerMonitoringXFe_96PSim)).CoverStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; Cover was open");

                        throw new XFEApplicationException("Cover is open.", XFEApplicationExceptionType.DoMeasure);
                    }

                    BoardAddress b = ControllerEO.MapBoard(board);
                    TraceHelper.WriteDebug("Measure; Measure : " + board);

                    //Executing measurement procedure
                    CXFENewTickData NewTick = new CXFENewTickData(board, 96);
                    PlateTickData.SetTickData(NewTick);

                    //We will record the Ref and emission Data by Board.

                    for (int pos = 0; pos < 12; pos++)
                    {
                        // Dark readings are taken once per board before the loop. Low gain fills
                        // Reference_OFF and high gain fills Emission_OFF, the same way as in
                        // FineAutoLED.
                        readData[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetLowGainDark_ADC(b, pos);
                    }

                    //Update tick info
                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {
                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);
                            PlateTickData.GetTickData(board).Reference_OFF[i * NumColumnsPerAnalyte + j] = (int)readData[I2D.Column];
                        }
                    }

                    for (int pos = 0; pos < 12; pos++)
                    {
                        readData[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetHighGainDark_ADC(b, pos);
                    }

                    //Update tick info
                    for (int i = 0; i < NumRowsPerAnalyte; i++)
                    {
                        for (int j = 0; j < NumColumnsPerAnalyte; j++)
                        {
                            IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);
                            PlateTickData.GetTickData(board).Emission_OFF[i * NumColumnsPerAnalyte + j] = (int)readData[I2D.Column];
                        }
                    }
                }

                //Local variables

                long elapsedS = 0;                  //expire time in Sec
                bool StillLooping = true;           //condition to exit do loop
                bool FirstTick = true;              //a flag on first measurement
                long durationS = MeasureData.Duration;
                // expireTimeS equals the requested duration and feeds the tick count below.
                long expireTimeS = durationS;       //Expire time in Second. We can go over the duration defined. This is just an Expire time.
                long numOfMeasure = 0;              //tick counter

                // With O2 and PH together, the row count for timing is doubled from 8 to 16.
                if (SeqLengthMax == 3)
                {
                    NumRowsPerAnalyte *= 2;

                }

                // RateTmp is the seconds per tick, rows times 800 ms divided by 1000. That gives
                // 6.4 s for 8 rows and 12.8 s for 16.
                decimal RateTmp = 0;
                RateTmp = NumRowsPerAnalyte * 800;
                RateTmp /= 1000;

                long NumMeasTT = 0;
                // Durations under 30 take one tick per second of duration, so 10 gives 10 ticks.
                // Longer ones take truncate(duration / rate) + 1, so 300 s at 6.4 s gives 46 + 1 =
                // 47 ticks.
                if (MeasureData.Duration < 30)
                {
                    NumMeasTT = expireTimeS;
                }
                else
                {
                    NumMeasTT = ((long)decimal.Truncate(expireTimeS / RateTmp)) + 1;
                }

                // Each board gets the dwell time before the loop starts. It is not set again
                // between ticks.
                foreach (string board in BoardsAssigned)
                {
                    BoardAddress b = ControllerEO.MapBoard(board);

                    ((ControllerEOXFe_96PSim)ControllerEO).SetMeasureParametersEOBoard(b, (int)MeasureData.DwellTime);
                }

                bool is1stTimeLoop = true;

                DateTime TimeOverAnalysisStart = DateTime.Now;

                // Each pass builds a new tick with the current tray and ambient temperatures and
                // the dark values captured before the loop. It then measures every row of every
                // board.
                while (StillLooping == true)
                {
                    //Formulate data arrays and get ready to save
                    CXFE_PlateTickData Tick = new CXFE_PlateTickData(96, BoardsAssigned);
                    Tick.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    Tick.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;

                    //Initialize Tick info
                    foreach (string board in BoardsAssigned)
                    {
                        CXFENewTickData NewTick = new CXFENewTickData(board, 96);
                        NewTick.Temperature = Tick.Temperature;
                        NewTick.EnvTemperature = Tick.EnvTemperature;
                        TraceHelper.WriteDebug("Measure; Measure : " + board + " Step 3");
                        Tick.SetTickData(NewTick);
                        Tick.GetTickData(board).Reference_OFF = PlateTickData.GetTickData(board).Reference_OFF;
                        Tick.GetTickData(board).Emission_OFF = PlateTickData.GetTickData(board).Emission_OFF;
                    }

                    // A monitor failure is mapped to a message by MonitoringError: 1 means
                    // communication lost, 2 means cancelled and 3 means a motor error. Anything
                    // else gives "Unknown error", and the result is always thrown as a DoMeasure
                    // exception.
                    if (MonitorInstrument(true))
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; MonitorInstrument returned true");

                        string StrError = "Unknown error";
                        switch (MonitoringError)
                        {
                            case 1:
                                StrError = "Communication lost with instrument.";
                                break;
                            case 2:
                                StrError = "Assay was canceled.";
                                break;
                            case 3:
                                StrError = "Motor error during measure.";
                                break;
                        }


                        throw new XFEApplicationException(StrError, XFEApplicationExceptionType.DoMeasure);

                    }

                    //get all the VA reads here to calc elapsed, total, and expire time;
                    DateTime TimeOverAnalysisEnd = DateTime.Now;
                    // elapsedS is whole seconds since the measurement started and drives the
                    // remaining-time label.
                    TimeSpan durationOverAnalyis = TimeOverAnalysisEnd - startTime;
                    elapsedS = (long)durationOverAnalyis.TotalSeconds;

                    //Wait unitl it is the right time to do another tick measurement
                    if (is1stTimeLoop == false)
                    {
                        // From the second pass on, the loop waits out whatever is left of the tick
                        // period. With a 6.4 s rate and 5.1 s since the last tick started, it
                        // waits 1300 ms.
                        double timebetwenmeas = (TimeOverAnalysisEnd - TimeOverAnalysisStart).TotalSeconds;
                        double timetowait = (((double)RateTmp - timebetwenmeas) * 1000);
                        EngineEvent.Reset();
                        EngineEvent.WaitOne((int)timetowait);
                    }

                    TimeOverAnalysisStart = DateTime.Now;
                    is1stTimeLoop = false;

                    //Measure Data
                    //Update analyte counter
                    if (numOfMeasure < NumMeasTT - 1)
                    {
                        // The stop decision is made before measuring, so the current pass still
                        // runs. The pass started with numOfMeasure equal to NumMeasTT - 1 is the
                        // last, which gives NumMeasTT ticks in total.
                        StillLooping = true;
                    }
                    else
                    {
                        StillLooping = false;   //stop time reached
                    }

                    // The label shows the absolute gap between duration and elapsed time, so an
                    // overrun counts up again instead of going negative.
                    long tmpD = MeasureData.Duration - elapsedS;

                    if (tmpD < 0)
                    {
                        tmpD *= -1;
                    }

                    // Splits the seconds into hours, minutes and seconds, each zero-padded to two
                    // digits. 3725 s becomes "01:02:05".
                    long Hours = tmpD / 3600;
                    long Minutes = (tmpD - (Hours * 3600)) / 60;
                    long Seconds = tmpD - (Hours * 3600) - (Minutes * 60);
                    string StrSec = "";
                    string StrMin = "";
                    string StrHou = "";

                    if (Hours < 10)
                    {
                        StrHou = "0" + Hours.ToString() + ":";
                    }
                    else
                    {
                        StrHou = Hours.ToString() + ":";
                    }

                    if (Minutes < 10)
                    {
                        StrMin = "0" + Minutes.ToString() + ":";
                    }
                    else
                    {
                        StrMin = Minutes.ToString() + ":";
                    }

                    if (Seconds < 10)
                    {
                        StrSec = "0" + Seconds.ToString();
                    }
                    else
                    {
                        StrSec = Seconds.ToString();
                    }

                    string finalstr = StrHou + StrMin + StrSec;

                    // Only durations over 30 show the time text. A duration of exactly 30 uses the
                    // mode without increments but an empty label.
                    if (MeasureData.Duration > 30)
                    {
                        Action.SetActionProgress(finalstr);
                    }
                    else
                    {
                        Action.SetActionProgress("");
                    }

                    // Rows form the outer loop and boards the inner one, so the boards take turns
                    // row by row. The door and cover are checked before every row read.
                    for (int i = 0; i < NumWellsPerBoard; i++)
                    {
                        foreach (string board in BoardsAssigned)
                        {
                            //Sanity
                            if (ControllerMonitoring.DoorStatus)
                            {
                                ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; Door was open");

                                throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.DoMeasure);
                            }

                            if (((ControllerMonitoringSimulationBase)(ControllerMonitoring as ControllerMonitoringXFe_96PSim)).CoverStatus)
                            {
                                ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; Cover was open");

                                throw new XFEApplicationException("Cover is open.", XFEApplicationExceptionType.DoMeasure);
                            }
                            BoardAddress b = ControllerEO.MapBoard(board);

                            /**** STEP1: SEND MEASURE COMMAND ******/
                            ((ControllerEOXFe_96PSim)ControllerEO).AcquireRowSamples(b, i);

                            // A fixed 100 ms pause follows each row acquisition before the board
                            // status is read.
                            Thread.Sleep(100);
                            byte[] bstat2 = ControllerEO.GetArgusBoardStatus(b);

                            bool retRes = ControllerMonitoring.BitStatus(3 /*EngineConstants.RESULTS_READY_FLAG*/, bstat2[2]);

                            retRes = true;

                            int TimeOut = 0;

                            while (!retRes)
                            {
                                EngineEvent.Reset();
                                EngineEvent.WaitOne(10);
                                bstat2 = ControllerEO.GetArgusBoardStatus(b);
                                retRes = ControllerMonitoring.BitStatus(3 /*EngineConstants.RESULTS_READY_FLAG*/, bstat2[2]);

                                TimeOut++;

                                if (TimeOut > 500)
                                {
                                    ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; EO Firmware Measure delay");
                                    throw new XFEApplicationException("Measure command is timing out.", XFEApplicationExceptionType.DoMeasure);
                                }

                            }//while row ready
                            /**** UPDATE the Timestamp. For Ticks ****/
                            DateTime CreationTime = DateTime.Now;

                            // The tick's own time is set at row 0 for each board, so it ends up as
                            // the time the last board's first row was read.
                            if (i == 0)
                            {
                                Tick.CreationTime = CreationTime;
                            }

                            // Every well in the row gets the same creation time.
                            for (int pos = 0; pos < NumColumnsPerAnalyte; pos++)
                            {
                                Tick.GetTickData(board).CreationTimes[i * NumColumnsPerAnalyte + pos] = CreationTime;
                            }

                            /**** STEP2: GET Low GAIN DATA ******/
                            //Read data.
                            for (int pos = 0; pos < NumColumnsPerAnalyte; pos++)
                            {
                                // The low-gain row read becomes Reference_ON for the row through
                                // the column mapping.
                                readData[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetLowGain_ADC(b, i, pos);
                            }


                            for (int j = 0; j < NumColumnsPerAnalyte; j++)
                            {
                                Tick.GetTickData(board).Reference_ON[i * NumColumnsPerAnalyte + j] = (int)readData[ControllerEO.MapAnalyteOnBoard(board, i, j).Column];
                            }

                            /**** STEP3: GET High GAIN DATA ******/

                            //Now Get Emission Values
                            for (int pos = 0; pos < NumColumnsPerAnalyte; pos++)
                            {
                                readData[pos] = ((ControllerEOXFe_96PSim)ControllerEO).GetHighGain_ADC(b, i, pos);
                            }

                            string StrData = "DATA : ";
                            for (int pos = 0; pos < 12; pos++)
                            {
                                StrData = StrData + " " + readData[pos].ToString();
                            }

                            for (int j = 0; j < NumColumnsPerAnalyte; j++)
                            {
                                IXfePoint2D I2D = ControllerEO.MapAnalyteOnBoard(board, i, j);

                                Tick.GetTickData(board).Emission_ON[i * NumColumnsPerAnalyte + j] = (int)readData[I2D.Column];

                                TraceHelper.WriteDebug("Measure; mdddebug col = " + j.ToString() + " mappos = " + I2D.Column + " databuffer = " + readData[I2D.Column]);

                                // Corrected emission is computed only outside calibration runs.
                                // Calibration measurements leave CorrectedEmission as it was
                                // created.
                                if (MeasureData.Calibration == false)
                                {
                                    //only sum up data once calibration has been done.
                                    double EmissionSignal = Tick.GetTickData(board).Emission_ON[i * NumColumnsPerAnalyte + j];
                                    double EmissionOffSignal = Tick.GetTickData(board).Emission_OFF[i * NumColumnsPerAnalyte + j];
                                    double ReferenceSignal = Tick.GetTickData(board).ReferenceDelta(i * NumColumnsPerAnalyte + j);

                                    // For a calibrated board with a non-zero reference delta,
                                    // corrected emission is (ON - OFF) times the initial reference
                                    // delta over the current one. For example, (12000 - 2000) ×
                                    // 5000 / 4000 = 12500. Otherwise it is ON minus OFF. This
                                    // needs CurrentAssay to be an XfeAssay with a calibration
                                    // entry for the board.
                                    if (Calibration.GetCalibrationDone(board) == true && ReferenceSignal != 0)
                                    {
                                        //correct the data in the storage map with the ReferenceRatio
                                        double RefFactor = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[board].IntialReferenceDeltaValues[i][j];
                                        Tick.GetTickData(board).CorrectedEmission[i * NumColumnsPerAnalyte + j] = (EmissionSignal - EmissionOffSignal) * (RefFactor / ReferenceSignal);
                                    }
                                    else
                                    {
                                        Tick.GetTickData(board).CorrectedEmission[i * NumColumnsPerAnalyte + j] =  EmissionSignal - EmissionOffSignal;
                                    }
                                }
                            }

                        }
                    }

                    foreach (string board in BoardsAssigned)
                    {
                        TraceHelper.WriteDebug("Measure; Measure Completed : " + board);
                    }


                    // The tick is counted, stored and published with the FirstTick flag.
                    // _LastMeasureIsValid is cleared on the first tick only.
                    numOfMeasure++;   //Update Tick counter

                    //Save the Tick
                    CurrentData.AddTick(Tick, FirstTick);

                    //Insert Measure Event
                    doControllerNewTick(Tick, FirstTick, false, MeasureData.VisibleMeasure);

                    if (FirstTick)
                    {
                        _LastMeasureIsValid = false;
                    }
                    FirstTick = false;
                }//end of while loop

                TraceHelper.WriteInfo("Measure; Completed");
                EndAction(true);

            }
            catch (Exception ex)
            {
                // Failures are published, handled, end the action with code 41 and are rethrown,
                // so callers see errors as exceptions.
                ControllerCommunication.PublishError("ControllerXFe_96PSim.MeasureMultiBoard; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                ExceptionHelper.HandleException(ex);

                EndAction(false, 41);
                throw ex;
            }

            // Reached after a completed run, so success also returns false.
            return false;
        }

        public override bool Measure2(MeasureInfo MeasureData)
        {
            // Always calls the base measurement directly, bypassing this class's row-based Measure
            // whatever the switch says.
            return base.Measure(MeasureData);
        }

        /// <summary>
        /// Does nothing while disconnected. Otherwise it fills the base fields, adds the Pic24
        /// revision with two decimals in the current culture, and saves the configuration.
        /// </summary>
        public virtual void FillVersionInfo(XFeVersionInfo vInfo)
        {
            //this will crash if the instrument is not connected
            if (!ControllerCommunication.Connected)
            {
                return;
            }

            base.FillVersionInfo(vInfo);
            //pic24 version, unique to 96p
            vInfo.Pic24Version = (ControllerMonitoring as ControllerMonitoringXFe_96PSim).Pic24Revision.ToString("F2");
            ConfigurationService.SaveInstrumentConfigurationData();
        }

        public override double GetRevisionFromS19File(string FileName)
        {
            // Adds nothing to the base implementation.
            return base.GetRevisionFromS19File(FileName);
        }

        public override string GetPartNumberFromS19FileName(string FileName)
        {
            // Only the file name is examined, not the directory. Names shorter than 14 characters
            // give "". Otherwise the first 11 characters are taken with underscores turned into
            // hyphens, so "S7850_80102..." gives "S7850-80102".
            string baseFileName = Path.GetFileName(FileName);
            if (baseFileName.Length < 14)
            {
                return "";
            }

            return baseFileName.Substring(0, 11).Replace("_", "-");
        }

        public override double GetRevisionFromS19FileName(string FileName)
        {
            // Names shorter than 21 characters give revision 0. Otherwise the digit at index 13 is
            // the major and the two digits at 16 and 17 the minor, so '3' and "07" give 3.07. A
            // non-digit in those positions makes int.Parse throw FormatException.
            string baseFileName = Path.GetFileName(FileName);
            if (baseFileName.Length < 21)
            {
                return 0;
            }

            int major = int.Parse(baseFileName.Substring(13, 1));
            int minor = int.Parse(baseFileName.Substring(16, 2));
            return major + minor / 100.0;
        }

        /// <summary>
        /// Function to compare the file name against the board.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="Board"></param>
        /// <returns></returns>
        public override bool IsFirmwareCompatible(string FileName, BoardAddress Board)
        {
            // A file whose name ends in ".HEX" in any letter case counts as a hex file.
            string Part = GetPartNumberFromS19FileName(FileName);
            bool hexFile = false;
            if (FileName.ToUpper().EndsWith(".HEX"))
            {
                hexFile = true;
            }

            TraceHelper.WriteDebug("IsFirmwareCompatible; PartNumber = {0}", FileName);

            // For the two Argus boards, the file's part number must equal the part number that
            // communication reports for that board.
            if (Board == BoardAddress.ArgusBoard1 || Board == BoardAddress.ArgusBoard2)
            {
                // checking for wrong eo board
                // O2 local (*080)    O2 remote (*080) -  pH local (*081)    pH remote (*081)
                string eoPartNumber = ControllerCommunication.GetEOFirmwarePartNumber(Descriptor, Board);

                if (!string.Equals(Part, eoPartNumber)) return false;
            }

            // These two part numbers are accepted only for the Engine board, and the second also
            // only as a hex file. Everything not rejected here is accepted.
            if (string.Equals(Part, "S7850-80101") && Board != BoardAddress.Engine)
            {
                return false;
            }

            if (string.Equals(Part, "S7850-80102") && Board != BoardAddress.Engine)
            {
                return false;
            }

            if (string.Equals(Part, "S7850-80102") && !hexFile)
            {
                return false;
            }

            return true;
        }

        public override bool IsEOFirmwareCompatible(bool SendMessage = false)
        {
            TraceHelper.WriteDebug("IsEOFirmwareCompatible; Called ");

            // Always reports the EO firmware as compatible.
            return true;
        }

        public override bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askForUserInput = true)
        {
            TraceHelper.WriteInfo("LoadFirmwareOnBoard; Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());
            TraceHelper.WriteInfo("LoadFirmwareOnBoard; LoadFirmwareOnBoard Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());

            // Save default baud rate
            int defaultBaud = ControllerCommunication.BaudRate;

            // Every early exit below publishes a FirmwareLoadEvent whose last number tells the
            // cases apart. Each of them returns true, and only the final path returns the loader's
            // own result.
            var FirmwareLoadEvent = EventAggregator.GetEvent<FirmwareLoadEvent>();

            if (!ControllerCommunication.Connected)
            {
                var FirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.Error, Board, 1);
                FirmwareLoadEvent.Publish(FirmwareChange);
                // Without a connection, an error is published and an exception is thrown instead
                // of returning.
                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.COMMUNICATION_CONTROLLER);
            }

            //Get Part from filename
            string filePart = GetPartNumberFromS19FileName(FileName);
            //return revision of the file being loaded
            var fileRevision = GetRevisionFromS19FileName(FileName);

            //check if file is compatible with the controller board
            if (!IsFirmwareCompatible(FileName, Board))
            {
                if (askForUserInput)
                {
                    // The user sees the incompatibility only when input is allowed, but the error
                    // event is always published.
                    RequestDisplayError("Load Firmware Failure", "Revision is not compatible.", ClientAttentionRequest.Cancel, LEDColor.Red);
                }
                var FirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.Error, Board, 2);
                FirmwareLoadEvent.Publish(FirmwareChange);
                return true;
            }

            //get the firmware revision from the board
            bool hexFile = false;
            if (FileName.ToUpper().EndsWith(".HEX"))
            {
                hexFile = true;
            }


            double currentRevision = 0;
            // For hex files, the board's current revision comes from the monitor's Pic24Revision.
            // Otherwise it comes from the communication firmware revision. Only the Engine branch
            // uses this value.
            if (hexFile)
            {
                currentRevision = (double)ControllerMonitoring.GetSpecialProperty("Pic24Revision");
            }
            else
            {
                currentRevision = ControllerCommunication.FirmwareRevision;
            }

            //our firmware is newer than the firmware on the board
            if (Board == BoardAddress.Engine)
            {
                // A file that is not newer than the installed firmware publishes a same-or-older
                // event. With input allowed, the user may choose to continue; without it, the load
                // is skipped with a warning.
                if (fileRevision <= currentRevision)
                {
                    var FirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.FirmSameOrOlderThanOnBoard, Board, 4);
                    FirmwareLoadEvent.Publish(FirmwareChange);

                    if (askForUserInput)
                    {
                        WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.Yes_No);
                        if (EndCurrentAction == true)
                        {
                            FirmwareChange.Type = LoadFirmwareChangeType.SkipFirmwareLoad;
                            FirmwareChange.Info = 1;
                            FirmwareLoadEvent.Publish(FirmwareChange);
                            return true;
                        }
                    }
                    else
                    {
                        FirmwareChange.Type = LoadFirmwareChangeType.Warning;
                        FirmwareChange.Info = 1;
                        FirmwareLoadEvent.Publish(FirmwareChange);
                        return true;
                    }
                }
            }
            else
            {
                // For the other boards, the file revision is compared with that board's EO
                // firmware revision instead.
                if (fileRevision <= ControllerCommunication.GetEOFirmwareRevision(Board))
                {
                    var FirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.FirmSameOrOlderThanOnBoard, Board, 4);
                    FirmwareLoadEvent.Publish(FirmwareChange);

                    if (askForUserInput)
                    {
                        WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.Yes_No);
                        if (EndCurrentAction == true)
                        {
                            FirmwareChange.Type = LoadFirmwareChangeType.SkipFirmwareLoad;
                            FirmwareChange.Info = 1;
                            FirmwareLoadEvent.Publish(FirmwareChange);
                            return true;
                        }
                    }
                    else
                    {
                        FirmwareChange.Type = LoadFirmwareChangeType.Warning;
                        FirmwareChange.Info = 1;
                        FirmwareLoadEvent.Publish(FirmwareChange);
                        return true;
                    }
                }
            }
            // A true result from PrepareLoadFirmwareOnBoard is treated as failure, and the load
            // stops before any baud change.
            if (ControllerLoader.PrepareLoadFirmwareOnBoard(Board, FileName))
            {
                var FirmwareChange = new LoadFirmwareChange(LoadFirmwareChangeType.Error, Board, 1);
                FirmwareLoadEvent.Publish(FirmwareChange);
                return true;
            }

            // Non-hex loads reconnect at 9600 baud and pause 1 s first. Afterwards they restore
            // the saved baud rate and pause 2 s, so later traffic returns to its normal speed.
            if (!hexFile)
            {
                ControllerCommunication.Disconnect();
                ControllerCommunication.BaudRate = 9600;
                ControllerCommunication.Connect();
                Thread.Sleep(1000);
            }

            bool res = false;
            TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; Calling LoadFirmware");
            res = ControllerLoader.LoadFirmware(Board, FileName, ForcePowerCycle);

            if (!hexFile)
            {
                // Restore the default baud rate
                ControllerCommunication.Disconnect();
                ControllerCommunication.BaudRate = defaultBaud;
                ControllerCommunication.Connect();
                Thread.Sleep(2000);
            }

            return res;
        }

        public override bool IsCartridgeTooOld(DateTime expirationDate)
        {
            // The extra cutoff check runs only when the base check has not already rejected the
            // cartridge.
            bool retValue = base.IsCartridgeTooOld(expirationDate);

            if (retValue == false)
            {
                //Extra check on the 96 P for a date before which the cartridge barcode was not made correctly (missing checksum)
                DateTime cutoffDate = new DateTime(2021, 9, 9);
                // The comparison includes the cutoff itself. The cutoff is midnight, so an
                // expiration later that same day passes.
                if (expirationDate <= cutoffDate)
                {
                    TraceHelper.WriteInfo("IsCartridgeTooOld; Cartridge is too old for instrument");

                    retValue = true;
                }
            }
            return retValue;
        }

        public override bool BarcodeWandConnected
        {
            get
            {
                // Reflects the state set in InitInterfaces and by OnBarcodeEvent, without asking
                // the wand again.
                return _barcodeWandConnected;
            }
        }

        public override bool BarcodeWandEnabled
        {
            get
            {
                // Both accessors cast ControllerWandBarcode to the concrete wand type created in
                // InitInterfaces and forward to its ListenToWand flag.
                return ((ControllerBarcodeWandXFe_96PSim)ControllerWandBarcode).ListenToWand;
            }
            set
            {
                ((ControllerBarcodeWandXFe_96PSim)ControllerWandBarcode).ListenToWand = value;
            }
        }
        private void OnBarcodeEvent(BarcodeEventArgs barcodeEventArgs)
        {
            // Events from a wand of another model are ignored. Only connect and disconnect events
            // change the flag, and any other event type leaves it as it was.
            if (barcodeEventArgs.Model != ((ControllerBarcodeWandXFe_96PSim)ControllerWandBarcode).Model)
            {
                return;
            }
            switch (barcodeEventArgs.EventType)
            {
                case BarcodeEventType.Connect:
                    _barcodeWandConnected = true;
                    break;
                case BarcodeEventType.Disconnect:
                    _barcodeWandConnected = false;
                    break;
            }
        }

        public override void doConnectionStatus(ConnectionDescriptor Connection, bool Success)
        {
            // The version comes from the ProductVersion of the executing assembly's file.
            string _version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            //Add to audit log
            string str;
            // A successful instrument connection also logs the engine firmware, each EO board's
            // firmware (addresses 1 up to NumEOBoards) and the Pic24 revision. Failures and other
            // connection kinds log only the success flag.
            if (Connection == ConnectionDescriptor.Instrument)
            {
                str = "doConnectionStatus; " + Connection.ToString() + " Version: " + _version + " Serial: " + InstrumentSerialNumber;
                if (Success == true)
                {
                    str = str + " Firmware: " + ControllerCommunication.FirmwareRevision.ToString();
                    for (int i = 0; i < ControllerEO.NumEOBoards; i++)
                    {
                        str = str + " EOBoard" + (i + 1).ToString() + " Firmware: " + ControllerCommunication.GetEOFirmwareRevision((BoardAddress)(i + 1)).ToString();
                    }
                    str = str + " PIC 24: " + (ControllerMonitoring as ControllerMonitoringXFe_96PSim).Pic24Revision.ToString("F2");
                    str = str + " Success = " + Success.ToString();
                }
                else
                {
                    str = str + " " + Success.ToString();
                }
            }
            else
            {
                str = Connection.ToString() + " " + Success.ToString();
            }
            // The same text goes both to the instrument audit log as an application startup entry
            // and to the trace.
            ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.ApplicationStartup, str);
            TraceHelper.WriteInfo(str);
        }

        /// <summary>
        /// Remembers the last color requested. Before the first call it holds the enum's default
        /// value.
        /// </summary>
        private LEDColor _currentLED;

        // This is a control functions for the status LED on the outside of the instrument
        // it cannot be more than one color so it is an exclusive OR
        // Controls the LEDs on the outside of the instrument
        public override LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            // Returns the previous color and leaves only the requested LED lit. Green and Blue
            // both light BlueLED, yet the requested color is what gets stored. A color with no
            // case below switches all three off. With no monitor nothing changes, and any
            // exception is swallowed and _currentLED returned.
            try
            {
                TraceHelper.WriteInfo("StatusLEDOn; " + color.ToString());

                if (ControllerMonitoring == null)
                {
                    return _currentLED;
                }
                LEDColor retcolor = _currentLED;

                // only need to turn off on color, the one that's not sent
                if ((ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLED && color != LEDColor.Amber)
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLED = false;
                }
                if ((ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLED && color != LEDColor.Blue)
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLED = false;
                }
                if ((ControllerMonitoring as ControllerMonitoringXFe_96PSim).RedLED && color != LEDColor.Red)
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_96PSim).RedLED = false;
                }

                // turn on new color
                switch (color)
                {
                    case LEDColor.Amber:
                        (ControllerMonitoring as ControllerMonitoringXFe_96PSim).AmberLED = true;
                        break;
                    case LEDColor.Green:
                    case LEDColor.Blue:
                        (ControllerMonitoring as ControllerMonitoringXFe_96PSim).BlueLED = true;
                        break;
                    case LEDColor.Red:
                        (ControllerMonitoring as ControllerMonitoringXFe_96PSim).RedLED = true;
                        break;
                }
                // The requested color is stored before the event is published, so subscribers and
                // later calls see the new value.
                _currentLED = color;
                if (publishEvent)
                {
                    EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);
                }

                return retcolor;

            }
            catch
            {
            }
            return _currentLED;
        }
    }
}
