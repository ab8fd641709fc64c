using Controller.XFe_24;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using ElvaVio.Util;
using BoardAddress = MIRONO.Client.Domain.BoardAddress;

namespace ControllerXFe_24P
{
    /// <summary>
    /// MEF shares one instance of this controller for every importer of IInstrumentController.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IInstrumentController))]
    public class ControllerXFe_24P : ControllerXFe_24, IInstrumentController
    {
        

        /// <summary>
        /// Only the name is set here. ControllerMonitoring, which every EEPROM accessor and
        /// sub-controller in this class goes through, is created later by InitInterfaces, and the
        /// calibration engines are replaced in Connect.
        /// </summary>
        public ControllerXFe_24P()
        {
            // Name identifies this controller among the exported IInstrumentController parts.
            this.Name = "ControllerXFe_24P";
        }

        public XFe24PAutozeroCalibrationEngine _AutozeroCalibrationEngine;
        public XFe24PAutoLEDCalibrationEngine _AutoLEDCalibrationEngine;

        #region EEPROM Functions
        /// <summary>
        /// NOTE: - THIS PARTICULAR FUNCTION IS ONLY INTENDED TO BE USED AT STARTUP TIME!!! -
        /// NOTE: - Updates the instrument with the calibration and power values stored in the Config file.
        /// NOTE: - Only when the instrument/firmware does not have EEPROM data in the proper place with the proper format.
        /// NOTE: - Used when connecting or after loading new firmware.
        /// </summary>
        /// <param name="forceEEPROMUpdate"></param>
        public override void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate)
        {
            // Collects whether any of the four loaders asks for a config save. The one save at the
            // end then covers all groups, instead of one save per group.
            bool SaveNeeded = false;

            // The groups load in this order: equilibration, measurement, calibration, power. Each
            // loader pulls its EEPROM block into memory and config. When its marker value is 0 or
            // less, or forceEEPROMUpdate is true, it writes config to EEPROM instead. The same
            // flag goes to all four, so one forced call rewrites every group.
            if (LoadEquilibrationSettings(forceEEPROMUpdate))
                SaveNeeded = true;

            if (LoadMeasurementSettingsFromEEProm(forceEEPROMUpdate))
                SaveNeeded = true;

            // The calibration loader is an override whose base implementation is also reached from
            // inside it, either below firmware 0.34 or when it pushes config to an empty EEPROM.
            if (LoadCalibrationSettings(forceEEPROMUpdate))
                SaveNeeded = true;

            // Power is loaded last. Its one-shot factory flag resets LED powers even when no
            // EEPROM work follows.
            if (LoadPowerSettings(forceEEPROMUpdate))
                SaveNeeded = true;

            // Only the shown Load* overrides in this class always return false, so this save only
            // runs if a base implementation reports a change.
            if (SaveNeeded)
                _configurationService.SaveInstrumentConfigurationData();
        }

        /// <summary>
        /// Writes every group from the current in-memory or config values. The order matches the
        /// load order in ReadAllSettingsFromEEPROM.
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            // The EEPROM part of each of these saves is skipped below firmware 0.34.
            // SaveCalibrationSettings and SavePowerSettings still run their base save first, so
            // config-side storage is refreshed even on old firmware.
            SaveEquilibrationSettingsToEEPROM();
            SaveMeasurementSettingsToEEPROM();
            // Called with its default true, so the calibration values, dark target and
            // pre-calibration timings are written to EEPROM from the live calibration objects.
            SaveCalibrationSettings();
            SavePowerSettings();
        }

        /// <summary>
        /// Maps a setting name to its EEPROM accessor. Names must match exactly, including case. An
        /// unknown name is only logged and yields boxed int 0, so a caller that unboxes it as
        /// double, long or bool gets an InvalidCastException.
        /// </summary>
        public override object ReadSettingFromEEPROM(string Name)
        {
            // The LED power names go to the monitoring object. Every other name reads one of the
            // *_EEPROM properties in this class, so from firmware 0.34 on each lookup costs a
            // request to the analyzer. Callers that read one name several times pay for each read.
            switch (Name)
            {
                // Green and Blue share one stored power value; both names read the Green slot.
                case "GreenLEDPower":
                case "BlueLEDPower":
                    // The as-cast relies on InitInterfaces having created a
                    // ControllerMonitoringXFe_24P. With any other monitoring type the cast gives
                    // null and the call throws NullReferenceException.
                    return (ControllerMonitoring as ControllerMonitoringXFe_24P).ReadLEDPowerFromEEPROM(LEDColor.Green);
                case "AmberLEDPower":
                    return (ControllerMonitoring as ControllerMonitoringXFe_24P).ReadLEDPowerFromEEPROM(LEDColor.Amber);
                case "RedLEDPower":
                    return (ControllerMonitoring as ControllerMonitoringXFe_24P).ReadLEDPowerFromEEPROM(LEDColor.Red);
                // The boxed type differs per setting (int, long, double or bool). Callers must
                // unbox to the matching type, because unboxing a boxed int as long, for example,
                // throws.
                case "DarkTarget":
                    // DarkTarget and the other 16-bit slots, including the pre-calibration timings
                    // and the equilibration counts and times, come back boxed as int.
                    return DarkTarget_EEPROM;
                case "MaximumLEDExcitation":
                    return MaximumLED_EEPROM;
                // The two percentages come from float slots and are boxed as double, so callers
                // unbox them with (double), as LoadCalibrationSettings does.
                case "CalibrationTolerance":
                    return CalibrationTolerance_EEPROM;
                case "FinalValidityPercentage":
                    return FinalValidityPrct_EEPROM;
                case "NumCalibrationPoint":
                    return NumCalibrationPoint_EEPROM;

                // The three autozero names box a long. A caller must unbox with (long) before
                // narrowing, which is why LoadCalibrationSettings reads them into long locals
                // first.
                case "AutozeroDefault":
                    return AutoZeroDefault_EEPROM;
                case "AutozeroMin":
                    return AutoZeroMinimum_EEPROM;
                case "AutozeroMax":
                    return AutoZeroMaximum_EEPROM;

                // The five pre-calibration names feed PreCalibrationStepsSettings in
                // LoadCalibrationSettings, and SaveCalibrationSettings writes them back under the
                // same names.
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

                // Boxed as double. LoadMeasurementSettingsFromEEProm uses this value both as its
                // empty marker and as the new DefaultAtmPressure.
                case "AtmosphericPressure":
                    return AtmosphericPressure_EEPROM;

                // EquilibrateON and FirstUse box a bool decoded from a 16-bit word, so they must
                // be unboxed with (bool).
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
            }

            // Reached only when no case matched. A caller that unboxes the result with (int) gets
            // 0, which the Load* methods treat as the empty-EEPROM marker and answer by writing
            // config values to EEPROM.
            TraceHelper.WriteInfo("ReadSettingFromEEPROM; Invalid name " + Name);
            return 0;
        }
                
        /// <summary>
        /// Value must already be boxed as the exact type each case casts to. Passing an int for
        /// AutozeroDefault, for example, fails the (long) unbox with an InvalidCastException.
        /// </summary>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            // Each case unboxes Value and assigns the matching *_EEPROM property, whose setter
            // performs the device write. The LED powers go to the monitoring object instead. Every
            // case returns at once, so only the default case reaches the end of the switch.
            switch (Name)
            {
                // Blue and Green write the same Green slot, so the last of the two writes wins.
                case "GreenLEDPower":
                case "BlueLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).WriteLEDPowerToEEPROM(LEDColor.Green, (int)Value);
                    return;

                case "AmberLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).WriteLEDPowerToEEPROM(LEDColor.Amber, (int)Value);
                    return;

                case "RedLEDPower":
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).WriteLEDPowerToEEPROM(LEDColor.Red, (int)Value);
                    return;

                case "DarkTarget":
                    // The property setter narrows the int to 16 bits before sending. Values from 0
                    // to 65535 are the ones that fit the slot.
                    DarkTarget_EEPROM = (int)Value;
                    return;

                case "MaximumLEDExcitation":
                    MaximumLED_EEPROM = (int)Value;
                    return;
                case "CalibrationTolerance":
                    // Doubles are stored in float slots. For example 0.1 is written as the nearest
                    // float, about 0.100000001, and reads back as that value.
                    CalibrationTolerance_EEPROM = (double)Value;
                    return;
                case "FinalValidityPercentage":
                    FinalValidityPrct_EEPROM = (double)Value;
                    return;
                case "NumCalibrationPoint":
                    NumCalibrationPoint_EEPROM = (int)Value;
                    return;

                case "AutozeroDefault":
                    // These three write the autozero window that LoadCalibrationSettings reads
                    // back and passes to SetDefaultOffsetTarget as default, minimum and maximum.
                    AutoZeroDefault_EEPROM = (long)Value;
                    return;
                case "AutozeroMin":
                    AutoZeroMinimum_EEPROM = (long)Value;
                    return;
                case "AutozeroMax":
                    AutoZeroMaximum_EEPROM = (long)Value;
                    return;

                case "PreCalibrationCycleCountTime":
                    PreCalibrationCycleCount_EEPROM = (int)Value;
                    return;
                case "PreCalibrationMixTime":
                    PreCalibrationMixTime_EEPROM = (int)Value;
                    return;
                case "PreCalibrationWaitTime":
                    PreCalibrationWaitTime_EEPROM = (int)Value;
                    return;
                case "PreCalibrationWaitAfterTempAdjustmentLoadTime":
                    PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM = (int)Value;
                    return;
                case "WaitAfterLoadingDuration":
                    WaitAfterLoadingDuration_EEPROM = (int)Value;
                    return;

                // Rounded to float precision on the way. The getter maps anything below 1 to 0, so
                // writing 0.5 reads back as 0.
                case "AtmosphericPressure":
                    AtmosphericPressure_EEPROM = (double)Value;
                    return;

                // The setter sends 1 in the low byte for true and 0 for false.
                case "EquilibrateON":
                    EquilibrateON_EEPROM = (bool)Value;
                    return;
                case "EquilibrateCycleCount":
                    EquilibrateCycleCount_EEPROM = (int)Value;
                    return;
                case "EquilibrateMixTime":
                    EquilibrateMixTime_EEPROM = (int)Value;
                    return;
                case "EquilibrateWaitTime":
                    EquilibrateWaitTime_EEPROM = (int)Value;
                    return;
                case "InitialEquilibrateCycleCount":
                    InitialEquilibrateCycleCount_EEPROM = (int)Value;
                    return;
                case "InitialEquilibrateMixTime":
                    InitialEquilibrateMixTime_EEPROM = (int)Value;
                    return;
                case "InitialEquilibrateWaitTime":
                    InitialEquilibrateWaitTime_EEPROM = (int)Value;
                    return;
                case "FirstUse":
                    // Also reached from SetFirstUseFlag and SaveMeasurementSettingsToEEPROM, both
                    // with a bool taken straight from a flag.
                    FirstUse_EEPROM = (bool)Value;
                    return;
                // An unknown name is only traced; nothing is written and no error is raised.
                default:
                    // Nothing is sent to the device on this path, so the call returns normally and
                    // the caller cannot tell the value was dropped.
                    TraceHelper.WriteInfo("SaveSettingToEEPROM; Invalid name " + Name);
                    break;
            }
        }

        /// <summary>
        /// The serial number is stored on the analyzer as three 3-character parts. Reads return ""
        /// when communication fails or the joined value fails IsSerialNumberValid. An invalid
        /// stored value is also cleared on the device as a side effect of the read.
        /// </summary>
        public override string InstrumentSerialNumberEEPROM
        {
            get
            {
                // Starts empty so that every failure path, and an invalid stored serial, ends with
                // "".
                string returnValue = "";
                try
                {
                    // Each part getter builds exactly three characters from three reply bytes, so
                    // the join below is always 9 characters long and the trim to 8 always applies.
                    // Reading the serial costs three device requests.
                    string part1 = InstrumentSerialPart1;
                    string part2 = InstrumentSerialPart2;
                    string part3 = InstrumentSerialPart3;

                    // Parts are joined high to low. For example "012" + "345" + "678" gives
                    // "012345678".
                    string serialNumber = part1 + part2 + part3;

                    // The setter left-pads part 1 to three characters, so a 9-character join drops
                    // its first character. For example "012345678" becomes "12345678".
                    if (serialNumber.Length == 9)
                        serialNumber = serialNumber.Substring(1, 8);

                    // Validation runs on the trimmed 8-character form. The second argument false
                    // selects the base class's two-argument check, which differs from the
                    // parameterless check Connect uses at the end.
                    if (!IsSerialNumberValid(serialNumber, false))
                    {
                        // Clearing happens through the setter, so an invalid serial is overwritten
                        // with zeros on the instrument. The read itself then returns "".
                        InstrumentSerialNumberEEPROM = "";
                        returnValue = "";
                    }
                    else
                    {
                        returnValue = serialNumber;
                    }

                }
                catch (Exception e)
                {
                    // Errors are reported, not thrown, so callers only ever see "" on failure.
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerXFe_96P (get InstrumentSerialNumberEEPROM) Exception {0} ", new object[] { e.Message });

                    // The part getters throw on lost communication or a failed transfer, and those
                    // exceptions land here. A disconnected analyzer therefore also reads as an
                    // empty serial instead of raising an error.
                    returnValue = "";
                }
                return returnValue;
            }
            // Splits the value from the right into 3-character parts, and each part setter pads to
            // three. For example "12345678" gives part 3 "678", part 2 "345" and part 1 "12",
            // which is stored as "012". Values longer than 9 characters fall through every branch
            // and write nothing.
            set
            {
                // Parts are written in the order 3, 2, 1. If one write throws, the parts already
                // written keep their new value and the rest keep their old value, and the error is
                // only published.
                try
                {
                    // Up to 3 characters go into part 3 only, and parts 1 and 2 are zeroed.
                    if (value.Length <= 3)
                    {
                        // An empty string, as written by the getter when it clears the serial,
                        // lands here and writes "000" to all three parts. The next read joins
                        // "000000000" and trims it to "00000000", which Connect handles like an
                        // empty serial.
                        InstrumentSerialPart3 = value;

                        InstrumentSerialPart2 = "000";
                        InstrumentSerialPart1 = "000";
                    }
                    else if (value.Length <= 6)
                    {
                        // For example "12345" gives part 3 "345" and part 2 "12", which the part
                        // setter pads to "012".
                        InstrumentSerialPart3 = value.Substring(value.Length - 3, 3);

                        InstrumentSerialPart2 = value.Substring(0, value.Length - 3);

                        InstrumentSerialPart1 = "000";
                    }
                    else if (value.Length <= 9)
                    {
                        // A 9-character value fills all three parts without padding. For example
                        // "912345678" gives "912", "345" and "678", and the getter then drops the
                        // leading "9" when it trims the join to 8 characters.
                        InstrumentSerialPart3 = value.Substring(value.Length - 3, 3);

                        InstrumentSerialPart2 = value.Substring(value.Length - 6, 3);

                        InstrumentSerialPart1 = value.Substring(0, value.Length - 6);
                    }
                }
                catch (Exception e)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError($"ControllerXFe_96P (set InstrumentSerialNumberEEPROM) Exception {{0}} ", new object[] { e.Message });
                }
            }
        }

        /// <summary>
        /// One 3-character slice of the serial number. The reply carries the characters in bytes 1
        /// to 3, and byte 0 is skipped.
        /// </summary>
        public string InstrumentSerialPart1
        {
            get
            {
                // Checked before sending, so a disconnected instrument yields a controller
                // exception rather than a failed transfer.
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart1; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInstrumentSerialPart1)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                // The three part getters differ only in this second byte (1, 2 and 3) and in their
                // messages. The reply layout is the same for all three.
                byte[] sendBuffer = new byte[]
                {
                        164,
                        1,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    string part = "";
                    // The part is always read as exactly 3 characters, so stored padding zeros are
                    // kept.
                    for (int i = 1; i < 4; i++) // read not 0 fixed lenght 
                    {
                        // Each reply byte is cast straight to a char, so a zero byte becomes '\0'
                        // rather than '0' and still counts toward the three characters.
                        char c = (char)receiveBuffer[i];
                        part += c.ToString();
                    }
                    return part;
                }
                catch
                {
                    // Any transfer exception is replaced by an XFEApplicationException with a
                    // fixed message, so the original exception text is not carried to the caller.
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart1; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InstrumentSerialPart1)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                // The setter checks the connection before validating the length, so a disconnected
                // analyzer throws the communication exception even for a value that is too long.
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart1; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInstrumentSerialPart1)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                // Longer values are rejected, so the serial setter must split into 3-character
                // parts first.
                if (value.Length > 3)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart1; bad value");
                    throw new XFEInstrumentControllerException("Invalid value (SetInstrumentSerialPart1)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_InvalidTask);
                }
                // The three part setters differ in this leading byte (172, 173 and 174), and each
                // carries the padded characters in bytes 1 to 3.
                byte[] sendBuffer = new byte[]
                {
            172,
            0,
            0,
            0
                };
                byte[] receiveBuffer = new byte[4];
                string paddedValue = value;
                // Left-pads with '0' to exactly 3 characters. For example "7" becomes "007", so
                // the three bytes sent are always filled.
                if (value.Length == 2)
                {
                    paddedValue = "0" + value;
                }
                else
                {
                    if (value.Length == 1)
                    {
                        paddedValue = "00" + value;
                    }
                    else
                    {
                        if (value.Length == 0)
                        {
                            paddedValue = "000";
                        }
                    }
                }
                // Each character is sent as its low byte in bytes 1 to 3 of the request.
                for (int i = 0; i < 3; i++)
                {
                    char c = paddedValue[i];
                    // (byte)c keeps only the low 8 bits of each UTF-16 character. Digits and plain
                    // ASCII letters pass unchanged, but characters above 255 are sent as a
                    // different byte.
                    sendBuffer[i + 1] = (byte)c;
                }
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart1; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InstrumentSerialPart1)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// Middle 3-character slice of the serial number. It is read and written like part 1.
        /// </summary>
        public string InstrumentSerialPart2
        {
            get   
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)

                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart2; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInstrumentSerialPart2)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                // Same request shape and error handling as part 1, with 2 in the second byte.
                byte[] sendBuffer = new byte[]
                {
                        164,
                        2,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    string part = "";
                    for (int i = 1; i < 4; i++) // read not 0 fixed lenght 
                    {
                        char c = (char)receiveBuffer[i];
                        part += c.ToString();
                    }
                    return part;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart2; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InstrumentSerialPart2)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart2; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInstrumentSerialPart2)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                if (value.Length > 3)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart2; bad value");
                    throw new XFEInstrumentControllerException("Invalid value (SetInstrumentSerialPart2)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_InvalidTask);
                }
                // Same padding and byte layout as the part 1 setter, with its own leading byte.
                byte[] sendBuffer = new byte[]
                {
            173,
            0,
            0,
            0
                };
                byte[] receiveBuffer = new byte[4];
                string paddedValue = value;
                if (value.Length == 2)
                {
                    paddedValue = "0" + value;
                }
                else
                {
                    if (value.Length == 1)
                    {
                        paddedValue = "00" + value;
                    }
                    else
                    {
                        if (value.Length == 0)
                        {
                            paddedValue = "000";
                        }
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    char c = paddedValue[i];
                    sendBuffer[i + 1] = (byte)c;
                }
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart2; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InstrumentSerialPart2)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// Last 3-character slice of the serial number. It is read and written like part 1.
        /// </summary>
        public string InstrumentSerialPart3
        {
            get
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart3; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInstrumentSerialPart3)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                // Same request shape as part 1, with 3 in the second byte.
                byte[] sendBuffer = new byte[]
                {
                        164,
                        3,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    string part = "";
                    for (int i = 1; i < 4; i++) // read not 0 fixed lenght 
                    {
                        char c = (char)receiveBuffer[i];
                        part += c.ToString();
                    }
                    return part;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetInstrumentSerialPart3; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InstrumentSerialPart3)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart3; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInstrumentSerialPart3)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                if (value.Length > 3)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart2; bad value");
                    throw new XFEInstrumentControllerException("Invalid value (SetInstrumentSerialPart2)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_InvalidTask);
                }
                // The padding below matches the other two part setters, so "5" is sent as "005".
                byte[] sendBuffer = new byte[]
                {
            174,
            0,
            0,
            0
                };
                byte[] receiveBuffer = new byte[4];
                string paddedValue = value;
                if (value.Length == 2)
                {
                    paddedValue = "0" + value;
                }
                else
                {
                    if (value.Length == 1)
                    {
                        paddedValue = "00" + value;
                    }
                    else
                    {
                        if (value.Length == 0)
                        {
                            paddedValue = "000";
                        }
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    char c = paddedValue[i];
                    sendBuffer[i + 1] = (byte)c;
                }
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.SetInstrumentSerialPart3; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InstrumentSerialPart3)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }



        /// <summary>
        /// Pulls the equilibration settings from EEPROM into config. If the initial cycle count
        /// reads 0 or less, or an update is forced, it pushes the config values to EEPROM instead.
        /// It does nothing below firmware 0.34, and it saves the config itself, so it always
        /// returns false.
        /// </summary>
        public bool LoadEquilibrationSettings(bool forceEEPROMUpdate)
        {
            // Below 0.34 every equilibration accessor returns config values anyway, so there is
            // nothing to pull and nothing is pushed.
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return false;

            int initialCycleCount = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
            // A count of 0 or less is taken to mean the EEPROM was never written.
            if ((int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount") <= 0 || forceEEPROMUpdate)
            {
                // The audit entry and trace are written on both triggers, a marker of 0 or less
                // and a forced update, with the same text.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Equilibration settings in EEPROM. Sending Equilibration settings from the Config file to the EEPROM.", new object[0]),
                    Queue = false
                });
                TraceHelper.WriteInfo("LoadEquilibrationSettings; No Equilibration settings in EEPROM. Sending Equilibration settings from the Config file to the EEPROM.");
                // Pushes the seven config values to EEPROM. The config is not saved on this path
                // because it was not changed.
                this.SaveEquilibrationSettingsToEEPROM();
            }
            else
            {
                // Each ReadSettingFromEEPROM call is a separate device request, so this branch
                // reads the marker slot a third time before copying it into config. The branch
                // makes nine reads in all.
                int storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateCycleCount");
                // Values are stored with the invariant culture so the config file parses the same
                // under any locale.
                this.ConfigurationService.Set(ConfigurationSetting.InitialEquilibrateCount24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

                storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateMixTime");
                this.ConfigurationService.Set(ConfigurationSetting.InitialEquilibrateMixTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

                storedValue = (int)ReadSettingFromEEPROM("InitialEquilibrateWaitTime");
                this.ConfigurationService.Set(ConfigurationSetting.InitialEquilibrateWaitTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");


                storedValue = (int)ReadSettingFromEEPROM("EquilibrateCycleCount");
                this.ConfigurationService.Set(ConfigurationSetting.EquilibrateCount24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

                storedValue = (int)ReadSettingFromEEPROM("EquilibrateMixTime");
                this.ConfigurationService.Set(ConfigurationSetting.EquilibrateMixTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

                storedValue = (int)ReadSettingFromEEPROM("EquilibrateWaitTime");
                this.ConfigurationService.Set(ConfigurationSetting.EquilibrateWaitTime24P, storedValue.ToString(CultureInfo.InvariantCulture), "");

                // EquilibrateON comes back as a boxed bool, and bool.ToString gives "True" or
                // "False" for the config entry.
                bool equilibrateOn = (bool)ReadSettingFromEEPROM("EquilibrateON");
                this.ConfigurationService.Set(ConfigurationSetting.EquilibrateON24P, equilibrateOn.ToString(CultureInfo.InvariantCulture), "");

                // Saved once, after all seven Set calls, so a failed read earlier in the branch
                // leaves the config file unsaved.
                this.ConfigurationService.SaveInstrumentConfigurationData();
            }
            // The return value does not reflect either branch, so ReadAllSettingsFromEEPROM never
            // saves because of this group.
            return false;
        }

        /// <summary>
        /// Pushes the seven equilibration values from config to EEPROM. It is skipped below
        /// firmware 0.34, where the EEPROM has no slots for them.
        /// </summary>
        public void SaveEquilibrationSettingsToEEPROM()
        {
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return;

            // Get<int> yields an int, which matches the (int) unbox in SaveSettingToEEPROM. The
            // marker slot is written first, so if a later write throws, the next load sees a
            // positive marker and pulls a partly written block.
            SaveSettingToEEPROM("InitialEquilibrateCycleCount", this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateCount24P));
            SaveSettingToEEPROM("InitialEquilibrateMixTime", this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateMixTime24P));
            SaveSettingToEEPROM("InitialEquilibrateWaitTime", this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateWaitTime24P));

            SaveSettingToEEPROM("EquilibrateCycleCount", this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateCount24P));
            SaveSettingToEEPROM("EquilibrateMixTime", this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateMixTime24P));
            SaveSettingToEEPROM("EquilibrateWaitTime", this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateWaitTime24P));
            // Get<bool> matches the (bool) unbox of the EquilibrateON case.
            SaveSettingToEEPROM("EquilibrateON", this.ConfigurationService.Get<bool>(ConfigurationSetting.EquilibrateON24P));

        }

        /// <summary>
        /// A 16-bit EEPROM value. The reply holds it in bytes 2 (high) and 3 (low). Below firmware
        /// 0.34 the getter returns the config value and the setter does nothing.
        /// </summary>
        public int EquilibrateMixTime_EEPROM
        {
            get
            {
                // Below 0.34 the value comes straight from config, so reads on old firmware never
                // touch the device.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateMixTime24P);

                // The connection check comes after the firmware check, so reads on old firmware
                // work while disconnected.
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetEquilibrateMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                // Each 16-bit slot has fixed leading bytes, with a different second byte for its
                // getter and its setter. The reply value sits in bytes 2 and 3.
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA3,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // MakeLong joins the low byte (receiveBuffer[3]) and the high byte (receiveBuffer[2]). For
                    // example, 0x01 and 0x2C give 300.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get EquilibrateMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                // Below 0.34 the write is dropped without notice, so config stays the only copy of
                // the value.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetEquilibrateMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                // Bytes 2 and 3 start at 0 and are filled from value below, after the connection
                // check.
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA2,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                // Only the low 16 bits are sent. The value goes high byte first in byte 2, then
                // low byte in byte 3.
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set EquilibrateMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// A 16-bit EEPROM value with the same layout and firmware fallback as
        /// EquilibrateMixTime_EEPROM.
        /// </summary>
        public int EquilibrateWaitTime_EEPROM
        {
            get
            {
                // Below 0.34 this returns the config wait time without any device access.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateWaitTime24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetEquilibrateWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA5,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // Same decoding as the mix time: byte 3 is the low byte and byte 2 the high
                    // byte. For example 0x00 and 0x3C give 60.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get EquilibrateWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetEquilibrateWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA4,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set EquilibrateWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// A 16-bit EEPROM value with the same layout and firmware fallback as
        /// EquilibrateMixTime_EEPROM.
        /// </summary>
        public int EquilibrateCycleCount_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateCount24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (EquilibrateCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA1,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // For example bytes 0x00 and 0x03 give 3.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get EquilibrateCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetEquilibrateCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA0,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set EquilibrateCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }


        /// <summary>
        /// A 16-bit EEPROM value. LoadEquilibrationSettings reads it as the marker: 0 or less means
        /// no equilibration settings are stored.
        /// </summary>
        public int InitialEquilibrateCycleCount_EEPROM
        {
            get
            {
                // On old firmware the marker comes from config, but LoadEquilibrationSettings
                // never reads it there because it returns before reading.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateCount24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (InitialEquilibrateCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA7,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // This value is the marker that LoadEquilibrationSettings tests. A stored 0
                    // makes it push config, and any positive value makes it pull the whole block.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InitialEquilibrateCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInitialEquilibrateCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA6,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InitialEquilibrateCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value with the same layout and firmware fallback as the other
        /// equilibration settings.
        /// </summary>
        public int InitialEquilibrateMixTime_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateMixTime24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInitialEquilibrateMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA9,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InitialEquilibrateMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInitialEquilibrateMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xA8,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InitialEquilibrateMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value with the same layout and firmware fallback as the other
        /// equilibration settings.
        /// </summary>
        public int InitialEquilibrateWaitTime_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<int>(ConfigurationSetting.InitialEquilibrateWaitTime24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetInitialEquilibrateWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xAB,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get InitialEquilibrateWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetInitialEquilibrateWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xAA,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("InitialEquilibrateWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set InitialEquilibrateWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// Stored as a 16-bit value in which only 1 means true. Any other value read back,
        /// including 0xFFFF from a blank cell, gives false.
        /// </summary>
        public bool EquilibrateON_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<bool>(ConfigurationSetting.EquilibrateON24P);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateON_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (EquilibrateON_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x9F,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // Only exactly 1 gives true. A stored 2 or 0x0100, for example, reads as
                    // false.
                    if ((int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]) == 1)
                        return true;
                    return false;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateON_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get EquilibrateON_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                // Below 0.34 the flag lives only in config, and nothing is sent.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateON_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetEquilibrateON_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x9E,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                // The flag travels in the low byte, and the high byte is forced to 0.
                if (value)
                    sendBuffer[3] = 1;
                else
                    sendBuffer[3] = 0;
                // Byte 2 is set to 0 after byte 3 is chosen. The array initializer had already put
                // 0 there, so the request has the same bytes either way.
                sendBuffer[2] = 0;
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("EquilibrateON_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set EquilibrateON_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }



        /// <summary>
        /// Below firmware 0.34 it loads from the base and saves back. Otherwise an empty EEPROM
        /// (maximum LED of 0 or less) or a forced update pushes the config to EEPROM, and any other
        /// state pulls the EEPROM into the calibration config. It returns false on every path.
        /// </summary>
        public override bool LoadCalibrationSettings(bool forceEEPROMUpdate, bool saveIfNeeded = false)
        {
            bool SaveNeeded = false;

            // The firmware check comes first, so on old firmware neither the marker nor
            // forceEEPROMUpdate is consulted.
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
            {
                // Below firmware 0.34 the EEPROM accessors return in-memory values, so this round
                // trip only refreshes those values and the base storage.
                base.LoadCalibrationSettings(forceEEPROMUpdate, saveIfNeeded);
                // Called with its default true, but the override returns before its EEPROM writes
                // on this firmware, so only the base save runs.
                SaveCalibrationSettings(); 
                return false;
            }

            // The maximum LED excitation doubles as the marker: 0 or less means no calibration
            // settings are stored.
            if ((int)ReadSettingFromEEPROM("MaximumLEDExcitation") <= 0 || forceEEPROMUpdate)
            {
                // Logged on both triggers, a marker of 0 or less and a forced update.
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Calibration settings in EEPROM. Sending Calibration settings from the Config file to the EEPROM.", new object[0]),
                    Queue = false
                });
                TraceHelper.WriteInfo("LoadCalibrationSettings; No Calibration settings in EEPROM. Sending Calibration settings from the Config file to the EEPROM.");
                // Load settings to controller from service.
                base.LoadCalibrationSettings(false);
                // Now save them to the EEPROM
                SaveCalibrationSettings();
            }
            else
            {
                // The dark target is read first and applied through SetDarkOffsetTarget, with one
                // value for all analytes.
                int DarkTarget = (int)ReadSettingFromEEPROM("DarkTarget");
                // The dark target must be applied before SaveCalibrationSettings, which reads it
                // back through GetDarkOffsetTarget("O2").
                SetDarkOffsetTarget(DarkTarget);
                // CalibrationMaximumLED takes the marker value that the test above read. Reading
                // it again costs one more device request.
                CalibrationMaximumLED = (int)ReadSettingFromEEPROM("MaximumLEDExcitation");
                // The tolerance goes to CalibrationValidityPercentage on the controller, while the
                // final percentage and the point count go into CalibrationConfig directly.
                CalibrationValidityPercentage = (double)ReadSettingFromEEPROM("CalibrationTolerance");
                CalibrationConfig.FinalValidityPercentage = (double)ReadSettingFromEEPROM("FinalValidityPercentage");
                CalibrationConfig.NumCalibrationPoints = (int)ReadSettingFromEEPROM("NumCalibrationPoint");

                // The autozero values come back boxed as long but are narrowed to int. They came
                // from 16-bit EEPROM words, so they fit.
                long autozeroDefault = (long)ReadSettingFromEEPROM("AutozeroDefault");
                long autozeroMin = (long)ReadSettingFromEEPROM("AutozeroMin");
                long autozeroMax = (long)ReadSettingFromEEPROM("AutozeroMax");
                // SetDefaultOffsetTarget takes default, minimum and maximum in that order. The
                // same order is used when Connect builds the new autozero engine.
                SetDefaultOffsetTarget((int)autozeroDefault, (int)autozeroMin, (int)autozeroMax);

                // The five pre-calibration values go into PreCalibrationStepsSettings.
                // SaveCalibrationSettings(false) below then stores them in config without writing
                // them back to EEPROM.
                PreCalibrationStepsSettings.NumMixWaitCycles = (int)ReadSettingFromEEPROM("PreCalibrationCycleCountTime");
                PreCalibrationStepsSettings.MixTime = (int)ReadSettingFromEEPROM("PreCalibrationMixTime");
                PreCalibrationStepsSettings.WaitTime = (int)ReadSettingFromEEPROM("PreCalibrationWaitTime");
                PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = (int)ReadSettingFromEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime");
                PreCalibrationStepsSettings.WaitAfterLoading = (int)ReadSettingFromEEPROM("WaitAfterLoadingDuration");

                // Always save Cal and LED Settings
                SaveCalibrationSettings(false);
                // Runs after the calibration save, so config holds the LED settings that match the
                // values just pulled from EEPROM.
                SaveLEDSettingsToService();
            }

            return SaveNeeded;
        }

        /// <summary>
        /// The base is always saved with true, whatever saveToEEPROM says. The flag only controls
        /// the EEPROM writes in this override, which are skipped below firmware 0.34.
        /// </summary>
        public override void SaveCalibrationSettings(bool saveToEEPROM = true)
        {
            // The base save runs before the firmware check, so old firmware still gets the
            // config-side save.
            base.SaveCalibrationSettings(true);

            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return;

            if (saveToEEPROM)
            {
                // The EEPROM holds one dark target, taken from the O2 analyte.
                int darkTarget = (int)GetDarkOffsetTarget("O2");
                SaveSettingToEEPROM("DarkTarget", darkTarget);

                // LoadCalibrationSettings reads this value back as its empty-EEPROM marker.
                // Writing a CalibrationMaximumLED of 0 makes the next load push config again
                // instead of pulling.
                SaveSettingToEEPROM("MaximumLEDExcitation", CalibrationMaximumLED);
                SaveSettingToEEPROM("CalibrationTolerance", CalibrationValidityPercentage);
                SaveSettingToEEPROM("FinalValidityPercentage", CalibrationConfig.FinalValidityPercentage);
                SaveSettingToEEPROM("NumCalibrationPoint", CalibrationConfig.NumCalibrationPoints);

                // Passed as they are. Their boxed type must be long to pass the (long) unbox in
                // SaveSettingToEEPROM.
                SaveSettingToEEPROM("AutozeroDefault", CalibrationConfig.AutozeroDefault);
                SaveSettingToEEPROM("AutozeroMin", CalibrationConfig.AutozeroMin);
                SaveSettingToEEPROM("AutozeroMax", CalibrationConfig.AutozeroMax);

                // The five pre-calibration values go out in the same order LoadCalibrationSettings
                // reads them.
                SaveSettingToEEPROM("PreCalibrationCycleCountTime", PreCalibrationStepsSettings.NumMixWaitCycles);
                SaveSettingToEEPROM("PreCalibrationMixTime", PreCalibrationStepsSettings.MixTime);
                SaveSettingToEEPROM("PreCalibrationWaitTime", PreCalibrationStepsSettings.WaitTime);
                SaveSettingToEEPROM("PreCalibrationWaitAfterTempAdjustmentLoadTime", PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment);
                SaveSettingToEEPROM("WaitAfterLoadingDuration", PreCalibrationStepsSettings.WaitAfterLoading);
            }
        }


        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the in-memory
        /// CalibrationMaximumLED.
        /// </summary>
        public int MaximumLED_EEPROM
        {
            get
            {
                // Below 0.34 it returns CalibrationMaximumLED. LoadCalibrationSettings never tests
                // this value there because it returns earlier on that firmware.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return CalibrationMaximumLED;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("MaximumLED_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetMaximumLED_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x7F,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // For example bytes 0x0F and 0xA0 give 4000.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("GetMaximumLED_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get MaximumLED_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("MaximumLED_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetMaximumLED_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x7E,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("SetMaximumLED_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set MaximumLED_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the default offset target.
        /// </summary>
        public int DarkTarget_EEPROM
        {
            get
            {
                // Below 0.34 it returns GetDefaultOffsetTarget(), while SaveCalibrationSettings
                // writes the slot from the O2 dark offset target.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return (int)GetDefaultOffsetTarget();

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("DarkTarget_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetDarkTarget_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x81,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("DarkTarget_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get DarkTarget_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("DarkTarget_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetDarkTarget_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x80,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("DarkTarget_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set DarkTarget_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the calibration config count.
        /// </summary>
        public int NumCalibrationPoint_EEPROM
        {
            get
            {
                // Below 0.34 the count comes from CalibrationConfig, the same object
                // LoadCalibrationSettings fills on newer firmware.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return CalibrationConfig.NumCalibrationPoints;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("NumCalibrationPoint_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetNumCalibrationPoint_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x93,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("NumCalibrationPoint_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get NumCalibrationPoint_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("NumCalibrationPoint_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetNumCalibrationPoint_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x92,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("NumCalibrationPoint_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set NumCalibrationPoint_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// Stored as 16 bits. The setter keeps only the low 16 bits of the long, and the getter
        /// returns the word as an unsigned 0 to 65535 value widened to long.
        /// </summary>
        public long AutoZeroDefault_EEPROM
        {
            get
            {
                // Below 0.34 the autozero default comes from CalibrationConfig, widened to long.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return CalibrationConfig.AutozeroDefault;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroDefault_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetAutoZeroDefault_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x91,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // The int result widens to long on return. For example bytes 0x01 and 0xF4
                    // give 500.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroDefault_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get AutoZeroDefault_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroDefault_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetAutoZeroDefault_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x90,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroDefault_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set AutoZeroDefault_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// Stored as 16 bits, with the same narrowing as AutoZeroDefault_EEPROM.
        /// </summary>
        public long AutoZeroMinimum_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return CalibrationConfig.AutozeroMin;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMinimum_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetAutoZeroMinimum_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8D,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMinimum_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get AutoZeroMinimum_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMinimum_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetAutoZeroMinimum_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8C,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMinimum_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set AutoZeroMinimum_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// Stored as 16 bits, with the same narrowing as AutoZeroDefault_EEPROM.
        /// </summary>
        public long AutoZeroMaximum_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return CalibrationConfig.AutozeroMax;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMaximum_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetAutoZeroMaximum_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8F,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMaximum_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get AutoZeroMaximum_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMaximum_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetAutoZeroMaximum_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8E,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("AutoZeroMaximum_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set AutoZeroMaximum_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the pre-calibration settings.
        /// </summary>
        public int PreCalibrationCycleCount_EEPROM
        {
            get
            {
                // Below 0.34 these five accessors return the live PreCalibrationStepsSettings, so
                // a read and a save on old firmware see the same values.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return PreCalibrationStepsSettings.NumMixWaitCycles;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetPreCalibrationCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x83,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // Same 16-bit decoding as the other pre-calibration slots.
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get PreCalibrationCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationCycleCount_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetPreCalibrationCycleCount_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x82,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationCycleCount_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set PreCalibrationCycleCount_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the pre-calibration settings.
        /// </summary>
        public int PreCalibrationMixTime_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return PreCalibrationStepsSettings.MixTime;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetPreCalibrationMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x85,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get PreCalibrationMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                   return;
                
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationMixTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetPreCalibrationMixTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x84,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationMixTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set PreCalibrationMixTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the pre-calibration settings.
        /// </summary>
        public int PreCalibrationWaitTime_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return PreCalibrationStepsSettings.WaitTime;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetPreCalibrationWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x87,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get PreCalibrationWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetPreCalibrationWaitTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x86,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set PreCalibrationWaitTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the pre-calibration settings.
        /// </summary>
        public int PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetPreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8B,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetPreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x8A,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set PreCalibrationWaitAfterTempAdjustmentLoadTime_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }
        /// <summary>
        /// A 16-bit EEPROM value. Below firmware 0.34 it returns the pre-calibration settings.
        /// </summary>
        public int WaitAfterLoadingDuration_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return PreCalibrationStepsSettings.WaitAfterLoading;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("WaitAfterLoadingDuration_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetWaitAfterLoadingDuration_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x89,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    return (int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("WaitAfterLoadingDuration_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get WaitAfterLoadingDuration_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("WaitAfterLoadingDuration_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetWaitAfterLoadingDuration_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0x88,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                sendBuffer[2] = BitHelper.HiByte((short)value);
                sendBuffer[3] = BitHelper.LoByte((short)value);
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("WaitAfterLoadingDuration_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set WaitAfterLoadingDuration_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }

        /// <summary>
        /// Stored as an IEEE 754 single in float slot 0x30, so the double is rounded to float
        /// precision on write.
        /// </summary>
        public double CalibrationTolerance_EEPROM
        {
            get
            {
                // Below 0.34 the tolerance is read from CalibrationValidityPercentage, the
                // property LoadCalibrationSettings sets from this slot on newer firmware.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.CalibrationValidityPercentage;

                // Unlike the 16-bit accessors, there is no connection check here; any failure
                // comes from the communication layer.
                return ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x30);
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                // The double is cast to float before storing, so digits beyond single precision
                // are lost.
                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x30, (float)value);

            }
        }

        /// <summary>
        /// A float in slot 0x31. Reads below 0.005 are returned as 0.
        /// </summary>
        public double FinalValidityPrct_EEPROM
        {
            get
            {
                // Below 0.34 the final percentage comes from CalibrationConfig without any device
                // access.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.CalibrationConfig.FinalValidityPercentage;

                // The float slot is read as a double. For example a stored 0.003 reads back as 0,
                // and 2.5 reads back as 2.5.
                double dVal = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x31);
                // Treats near-zero floats as unset, so a tiny residue reads as exactly 0.
                if (dVal < 0.005)
                    dVal = 0;
                return dVal;
            }
            set
            {
                // This setter has no firmware check, unlike the other setters.
                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x31, (float)value);
            }
        }

        #region MeasurementSettings
        /// <summary>
        /// Called from Connect().
        /// Retrieves the Atmospheric Pressure and First Use data from the EEProm
        /// Check for invalid values and if EEprom contains default values (zero is default for these settings).
        /// </summary>
        /// <returns></returns>
        public bool LoadMeasurementSettingsFromEEProm(bool forceEEPROMUpdate)
        {
            // Below 0.34 nothing is read or written, and DefaultAtmPressure and FirstUse are left
            // unchanged by this method.
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return false;

            // An atmospheric pressure of 0 or less is the marker for missing measurement settings.
            // The getter maps anything below 1 to 0, so it triggers this branch.
            if ((double)ReadSettingFromEEPROM("AtmosphericPressure") <= 0 || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Measurement settings in EEPROM. Sending Measurement settings from the Config file to the EEPROM.", new object[0]),
                    Queue = false
                });
                TraceHelper.WriteInfo("LoadMeasurementSettingsFromEEProm; No Measurement settings in EEPROM. Sending Measurement settings from the Config file to the EEPROM.");
                // Writes DefaultAtmPressure and the config FirstUse flag. A pressure below 1
                // written here reads back as 0, so the next load pushes config again.
                SaveMeasurementSettingsToEEPROM();
            }
            else
            {
                // The EEPROM value replaces DefaultAtmPressure, and FirstUse is copied into
                // config. The config is not saved here.
                DefaultAtmPressure = (double)ReadSettingFromEEPROM("AtmosphericPressure");
                // Unboxed with (bool) because FirstUse_EEPROM returns bool. The string stored in
                // config is "True" or "False".
                bool firstUse = (bool)ReadSettingFromEEPROM("FirstUse");
                ConfigurationService.Set(ConfigurationSetting.FirstUse, firstUse.ToString(CultureInfo.InvariantCulture), "");
            }
            return false;
        }
        /// <summary>
        /// Call whenever a new setting needs to be saved.
        /// </summary>
        public void SaveMeasurementSettingsToEEPROM()
        {
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return;

            // DefaultAtmPressure is passed as a double, which matches the (double) unbox of the
            // AtmosphericPressure case.
            SaveSettingToEEPROM("AtmosphericPressure", DefaultAtmPressure);
            // Get<bool> matches the (bool) unbox of the FirstUse case.
            SaveSettingToEEPROM("FirstUse", ConfigurationService.Get<bool>(ConfigurationSetting.FirstUse));

        }

        /// <summary>
        /// A float in slot 0x34. Readings below 1 are returned as 0 so they count as unset.
        /// </summary>
        public double AtmosphericPressure_EEPROM
        {
            get
            {
                // Below 0.34 the pressure comes from config as a double.
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);

                // For example a stored 0.5 reads as 0, and 1013.25 reads back unchanged because it
                // is exact in single precision.
                double dVal = ControllerMonitoring.XFECommunication.FetchOutboundIEEE754Float(0x34);
                if (dVal < 1)
                    return 0;
                else
                    return dVal;
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                ControllerMonitoring.XFECommunication.StoreInboundIEEE754Float(0x34, (float)value);
            }
        }

        /// <summary>
        /// Stored as a 16-bit value in which only 1 means true, like EquilibrateON_EEPROM.
        /// </summary>
        public bool FirstUse_EEPROM
        {
            get
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return this.ConfigurationService.Get<bool>(ConfigurationSetting.FirstUse);

                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("FirstUse_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (FirstUse_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }
                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xAD,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                    // Same rule as EquilibrateON_EEPROM: only a word equal to 1 reads as true.
                    if ((int)BitHelper.MakeLong(receiveBuffer[3], receiveBuffer[2]) == 1)
                        return true;
                    return false;
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("FirstUse_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Get FirstUse_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
            set
            {
                if (this.ControllerCommunication.FirmwareRevision < 0.34)
                    return;

                // The trace comes before the connection check, so a write that fails on a lost
                // connection is still traced.
                TraceHelper.WriteInfo("FirstUse_EEPROM; Writing FirstUse EEPROM " + value.ToString());
                if (!this.ControllerMonitoring.XFECommunication.Connected)
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("FirstUse_EEPROM; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (SetFirstUse_EEPROM)", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
                }

                byte[] sendBuffer = new byte[]
                {
                        0xA3,
                        0xAC,
                        0,
                        0
                };
                byte[] receiveBuffer = new byte[4];
                // The flag travels in the low byte, and the high byte is set to 0 below.
                if (value)
                    sendBuffer[3] = 1;
                else
                    sendBuffer[3] = 0;
                sendBuffer[2] = 0;
                try
                {
                    this.ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Analyzer, sendBuffer, receiveBuffer, true);
                }
                catch
                {
                    this.ControllerMonitoring.XFECommunication.PublishError("FirstUse_EEPROM; Communication Error");
                    throw new XFEApplicationException("Communication Error  (Set FirstUse_EEPROM)", XFEApplicationExceptionType.ExceptionInDropOperation);
                }
            }
        }


        #endregion MeasurementSettings

        #region PowerSettings
        /// <summary>
        /// Power settings follow a different order. A one-shot factory flag first resets all LEDs
        /// to 90 and is then cleared. Below firmware 0.34, power lives only in the config. From
        /// 0.34 on, the Green slot is the marker for empty EEPROM. It always returns false.
        /// </summary>
        public override bool LoadPowerSettings(bool forceEEPROMUpdate)
        {
            // The flag is cleared and saved right away, so the reset to 90 happens only once.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.Factory_255_YellowLED24P))
            {
                // Only the config fields change here. SavePowerSettings then runs the base save
                // and, from 0.34 on, writes the monitoring object's amber, blue and red powers to
                // EEPROM.
                InstrumentConfigurationData.PowerSettings.amberLEDPower = 90;
                InstrumentConfigurationData.PowerSettings.blueLEDPower = 90;
                InstrumentConfigurationData.PowerSettings.redLEDPower = 90;
                SavePowerSettings();
                ConfigurationService.Set(ConfigurationSetting.Factory_255_YellowLED24P, false.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.SaveInstrumentConfigurationData();
            }
            if (this.ControllerCommunication.FirmwareRevision < 0.34)
            {
                // An amber power of 0 or less in config is treated as unset, and all three LEDs
                // get 90.
                if (InstrumentConfigurationData.PowerSettings.amberLEDPower <= 0)
                {
                    // For example an amber power of 0 or -5 in config sets all three LEDs to 90
                    // and saves with the default true. The override skips its EEPROM writes on
                    // this firmware.
                    InstrumentConfigurationData.PowerSettings.amberLEDPower = 90;
                    InstrumentConfigurationData.PowerSettings.blueLEDPower = 90;
                    InstrumentConfigurationData.PowerSettings.redLEDPower = 90;
                    SavePowerSettings();
                }
                else
                {
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLEDPower = InstrumentConfigurationData.PowerSettings.amberLEDPower;
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLEDPower = InstrumentConfigurationData.PowerSettings.blueLEDPower;
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).RedLEDPower = InstrumentConfigurationData.PowerSettings.redLEDPower;
                    // false keeps the base from writing to EEPROM, because these values came from
                    // config.
                    SavePowerSettings(false);
                }
                // The EEPROM branch below is not reached on old firmware, so forceEEPROMUpdate has
                // no effect here.
                return false;
            }

            // A Green (shared with Blue) power of 0 or less means no power settings are stored in
            // EEPROM.
            if ((int)ReadSettingFromEEPROM("GreenLEDPower") <= 0 || forceEEPROMUpdate)
            {
                AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                {
                    TimeStamp = DateTime.Now,
                    Component = "EEPROM",
                    Description = string.Format("No Power settings in EEPROM. Sending Power settings from the Config file to the EEPROM.", new object[0]),
                    Queue = false
                });
                TraceHelper.WriteInfo("LoadPowerSettings; No Power settings in EEPROM. Sending Power settings from the Config file to the EEPROM.");
                // The base load runs first with forceEEPROMUpdate false, then SavePowerSettings
                // writes the result to EEPROM with its default true.
                base.LoadPowerSettings(false);
                SavePowerSettings();
            }
            else
            {
                (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLEDPower = (int)ReadSettingFromEEPROM("AmberLEDPower");
                (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLEDPower = (int)ReadSettingFromEEPROM("GreenLEDPower");
                (ControllerMonitoring as ControllerMonitoringXFe_24P).RedLEDPower = (int)ReadSettingFromEEPROM("RedLEDPower");

                // Always save Power Settings
                SavePowerSettings(false);
            }

            return false;
        }

        /// <summary>
        /// The base save always runs. The EEPROM writes here are skipped below firmware 0.34 or
        /// when saveToEEPROM is false.
        /// </summary>
        public override void SavePowerSettings(bool saveToEEPROM = true)
        {
            // Unlike SaveCalibrationSettings, the flag is passed to the base unchanged.
            base.SavePowerSettings(saveToEEPROM);

            if (this.ControllerCommunication.FirmwareRevision < 0.34)
                return;

            if (saveToEEPROM)
            {
                // The three powers are boxed as int to match the (int) unbox. Blue is written to
                // the Green slot, so afterwards the Green slot equals BlueLEDPower, which is the
                // marker LoadPowerSettings tests.
                SaveSettingToEEPROM("AmberLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLEDPower);
                SaveSettingToEEPROM("BlueLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLEDPower);
                SaveSettingToEEPROM("RedLEDPower", (ControllerMonitoring as ControllerMonitoringXFe_24P).RedLEDPower);
            }
        }

        #endregion

        #endregion EEPROM Functions

        /// <summary>
        /// Resolved lazily from the service locator on first use, unless a value was injected
        /// through the setter.
        /// </summary>
        protected IDialogService DialogService
        {
            get
            {
                // Connect shows its serial-format messages through this property, while the
                // invalid-serial and power-cycle messages resolve IDialogService from the locator
                // on each call.
                if (_dialogService == null)
                    _dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                return _dialogService;
            }

            set
            {
                _dialogService = value;
            }
        }

        #region Private Data Members

        /// <summary>
        /// Set from the wand's state in InitInterfaces and afterwards changed only by
        /// OnBarcodeEvent. BarcodeWandConnected returns it.
        /// </summary>
        private bool _barcodeWandConnected = false;
        /// <summary>
        /// Backing field for DialogService. It stays null until the first get, or until a value is
        /// injected through the setter.
        /// </summary>
        private IDialogService _dialogService;
        /// <summary>
        /// Backing fields for the engines that Connect moves aside when the new calibration method
        /// is on. The property setters dispose the previous value.
        /// </summary>
        private IAutoZeroCalibrationEngine _OldAutozeroCalibrationEngine;
        private IAutoLEDCalibrationEngine _OldAutoLEDCalibrationEngine;
        /// <summary>
        /// The last colour passed to StatusLEDOn. Until that runs, it holds the LEDColor value 0.
        /// </summary>
        private LEDColor _currentLED;
        /// <summary>
        /// Holds the engine that the new calibration method replaces, so ExecuteCalibrate can swap
        /// it back. Assigning a new value disposes the previous one.
        /// </summary>
        public IAutoZeroCalibrationEngine OldAutoZeroCalibrationEngine
        {
            get { return _OldAutozeroCalibrationEngine; }
            set
            {
                // Only the engine held before is disposed. The new value is kept without being
                // disposed.
                if (_OldAutozeroCalibrationEngine != null)
                    _OldAutozeroCalibrationEngine.Dispose();
                _OldAutozeroCalibrationEngine = value;
            }
        }
        /// <summary>
        /// Same dispose-on-replace rule as OldAutoZeroCalibrationEngine, applied to the LED engine.
        /// </summary>
        public IAutoLEDCalibrationEngine OldAutoLEDCalibrationEngine
        {
            get { return _OldAutoLEDCalibrationEngine; }
            set
            {
                if (_OldAutoLEDCalibrationEngine != null)
                    _OldAutoLEDCalibrationEngine.Dispose();
                _OldAutoLEDCalibrationEngine = value;
            }
        }

        #endregion

        #region Initialization
        /// <summary>
        /// Builds the 24P sub-controllers around one shared monitoring object, so they must be
        /// created after ControllerMonitoring.
        /// </summary>
        public override void InitInterfaces()
        {
            // The sub-controllers below receive base.ControllerMonitoring, which after this line
            // is the new 24P monitoring object. The monitoring object must therefore be assigned
            // first.
            this.ControllerMonitoring = new ControllerMonitoringXFe_24P(base.ControllerCommunication, base.EventAggregator);
            // The LCD controller comes from the ControllerXFe_24 family, unlike the 24P injection,
            // motor and other controllers below.
            this.ControllerLCD = new ControllerLCDXFe_24(base.ControllerMonitoring);
            // Injection, motor and EO controllers also receive the configuration service, which
            // they use for their own settings.
            this.ControllerInjection = new ControllerInjectionXFe_24P(base.ControllerMonitoring, base.ConfigurationService);
            // The barcode reader differs by OS bitness: 32-bit systems get the older reader,
            // 64-bit systems the other one.
            if (Environment.Is64BitOperatingSystem == false)
                this.ControllerBarcode = new ControllerBarcodeXFe_24(base.ControllerMonitoring, base.ConfigurationService, base.EventAggregator);
            else
                this.ControllerBarcode = new ControllerBarcodeXFeWin10_24(base.ControllerMonitoring, base.ConfigurationService, base.EventAggregator, base.PlateService, "PL-3307-B100R");
            // Connect later asks the motor, temperature and injection controllers created here
            // whether their EEPROM blocks are empty.
            this.ControllerMotor = new ControllerMotorXFe_24P(base.ControllerMonitoring, base.ConfigurationService);
            this.ControllerTemperature = new ControllerTemperatureXFe_24P(base.ControllerMonitoring, base.ConfigurationService, base.EventAggregator);
            this.ControllerLoader = new ControllerLoaderXFe_24P(base.ControllerMonitoring, base.EventAggregator);
            this.ControllerEO = new ControllerEOXFe_24P(base.ControllerMonitoring, base.ConfigurationService);
            // Recording to file is read from config once, at initialisation.
            base.ControllerCommunication.RecordToFile = base._configurationService.Get<bool>(ConfigurationSetting.RecordController);

            // The wand reader is created apart from the cartridge barcode reader above and is
            // initialised at once.
            ControllerWandBarcode = new ControllerBarcodeWandXFe_24P(base.EventAggregator, base.PlateService);

            // Init runs before the connected check, so the check below reads the state after
            // initialisation.
            base.ControllerWandBarcode.Init();
            // Reflects the wand state at startup. Later changes arrive through OnBarcodeEvent.
            if (base.ControllerWandBarcode.Connected == true)
                _barcodeWandConnected = true;
            // Barcode events are handled on a background thread, so OnBarcodeEvent must not touch
            // UI state.
            base.EventAggregator.GetEvent<BarcodeEvent>().Subscribe(OnBarcodeEvent, ThreadOption.BackgroundThread);
        }

        /// <summary>
        /// Only forwards to the base, and keeps the default CheckSerialNumber of true.
        /// </summary>
        public override bool AfterConnect(bool CheckSerialNumber = true)
        {
            return base.AfterConnect(CheckSerialNumber);
        }
        /// <summary>
        /// The base connects without its serial check, because the serial is reconciled here first.
        /// It is checked at the end only when CheckSerialNumber is set. Returns true only after a
        /// successful connection with a valid serial.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // The base connect runs with its serial check off. Everything below runs only when it
            // succeeds; otherwise the failure status and the amber LED at the end are set.
            bool baseConnectReturn = base.Connect(Instrument, false);

            if (baseConnectReturn)
            {
                // The EEPROM update mode flag is cleared and saved at once, so it applies to this
                // connection only. The local copy still drives the forced writes below and the
                // shutdown at the end.
                bool forceReadEEProm = base.ConfigurationService.Get<bool>(ConfigurationSetting.EEPromUpdateMode);
                
                if (forceReadEEProm)
                {
                    // Clear Flag
                    base.ConfigurationService.Set(ConfigurationSetting.EEPromUpdateMode, "False", "");
                    // Save Config file
                    base.ConfigurationService.SaveInstrumentConfigurationData();
                }

                // A one-shot flag like EEPromUpdateMode: it is applied once and then cleared and
                // saved.
                if (base.ConfigurationService.Get<bool>(ConfigurationSetting.ForceInjectOpenTime24P))
                {
                    // Set Local Injection Open time to the config default value

                    string injectionOpenTime = ConfigurationService.GetDefault("InjectionOpenTimeInMilliseconds24P");
                    // An empty default leaves the current injection time unchanged;
                    // Convert.ToInt32 throws on non-numeric text.
                    if (injectionOpenTime.Length > 0)  
                        ControllerInjection.InjectionDuration = Convert.ToInt32(injectionOpenTime);

                    // Clear Flag
                    base.ConfigurationService.Set(ConfigurationSetting.ForceInjectOpenTime24P, "False", "");
                    // Save Config file
                    base.ConfigurationService.SaveInstrumentConfigurationData();
                }
                
                // The engines from the base are kept as the "Old" ones so the base calibration
                // path can still use them.
                if (base.CalibrationConfig.UseNewCalibrationMethod == true)
                {
                    // Assigning through the Old properties disposes any engine they held from an
                    // earlier Connect.
                    OldAutoZeroCalibrationEngine = base.AutoZeroCalibrationEngine;
                    OldAutoLEDCalibrationEngine = base.AutoLEDCalibrationEngine;

                    // The new autozero engine gets the autozero window and dark target from
                    // CalibrationConfig, each narrowed to int.
                    this.AutoZeroCalibrationEngine = new XFe24PAutozeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                       (int)base.CalibrationConfig.AutozeroMin, (int)base.CalibrationConfig.AutozeroMax, (int)base.CalibrationConfig.AutozeroDefault, (int)base.CalibrationConfig.DarkTarget, base.EventAggregator);

                    // The LED engine receives true and 6 as fixed arguments, together with the
                    // shared calibration config and event aggregator.
                    this.AutoLEDCalibrationEngine = new XFe24PAutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                        true, 6, CalibrationConfig, EventAggregator);
                }
                
                // Each sub-controller either reads its EEPROM block or, when the block is empty or
                // an update is forced, writes the config values to it.
                if (this.ControllerMotor.IsEEPROMEmpty() == false && forceReadEEProm == false)
                {
                    // Motor, temperature and injection are synced in this fixed order, each with
                    // its own empty check. A forced update sends all three to the write branch.
                    TraceHelper.WriteInfo("Connect; --> Reading Motor settings from the EEPROM.");
                    
                    this.ControllerMotor.ReadAllSettingsFromEEPROM();
                }
                else
                {
                    TraceHelper.WriteInfo("Connect; No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM.");
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Motor settings in EEPROM. Sending Motor settings from the Config file to the EEPROM.", new object[0]),
                        Queue = false
                    });
                    this.ControllerMotor.SaveAllSettingsToEEPROM();
                }

                // Same read-or-write choice as the motor block, for the temperature controller.
                if (this.ControllerTemperature.IsEEPROMEmpty() == false && forceReadEEProm == false)
                {
                    TraceHelper.WriteInfo("Connect; --> Reading Temperature settings from the EEPROM.");
                    this.ControllerTemperature.ReadAllSettingsFromEEPROM();
                }
                else
                {
                    TraceHelper.WriteInfo("Connect; No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM.");
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Temperature settings in EEPROM. Sending Temperature settings from the Config file to the EEPROM.", new object[0]),
                        Queue = false
                    });
                    this.ControllerTemperature.SaveAllSettingsToEEPROM();
                }

                // Same read-or-write choice for the injection controller. Both paths leave an
                // audit entry only when config is written.
                if (this.ControllerInjection.IsEEPROMEmpty() == false && forceReadEEProm == false)
                {
                    TraceHelper.WriteInfo("Connect; Reading Injection settings from the EEPROM.");
                    this.ControllerInjection.ReadAllSettingsFromEEPROM();
                }
                else
                {
                    TraceHelper.WriteInfo("Connect; No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM.");
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Injection settings in EEPROM. Sending Injection settings from the Config file to the EEPROM.", new object[0]),
                        Queue = false
                    });
                    this.ControllerInjection.SaveAllSettingsToEEPROM();
                }

                // A non-empty value is written to the EEPROM. ExecuteLoadFirmwareOnBoard sets it
                // before reflashing.
                string NewSerialNumber = ConfigurationService.Get<string>(ConfigurationSetting.InstrumentNewSerialNumber);                
                // NewSerial number is used to write a fresh serial number to the EEPROM
                if (NewSerialNumber != "")
                {
                    // Logged before the write, so the audit entry exists even if the write fails.
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("Resetting the original Serial number to the EEPROM.", new object[0]),
                        Queue = false
                    });
                    //Clear Flag asap to avoid doing it constantly
                    InstrumentSerialNumberEEPROM = NewSerialNumber;
                    // The local copy is emptied and stored, so the flag is cleared even when the
                    // serial setter above swallowed an error.
                    NewSerialNumber = "";
                    ConfigurationService.Set(ConfigurationSetting.InstrumentNewSerialNumber, NewSerialNumber.ToString(CultureInfo.InvariantCulture), "");

                    // Save Config file
                    ConfigurationService.SaveInstrumentConfigurationData();
                }


                // The EEPROM serial is read again on each comparison, which means several device
                // round trips.
                if ((InstrumentSerialNumberEEPROM == "" || InstrumentSerialNumberEEPROM == "00000000") && InstrumentSerialNumber != "")
                {
                    // There is no actual serial number saved in EEprom, because empty, or missing.
                    // Use the serial number of the Config file and write it to EEPROM.
                    bool needRestart = false;
                    // This branch needs both an empty or all-zero EEPROM serial and a non-empty
                    // config serial.
                    AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry
                    {
                        TimeStamp = DateTime.Now,
                        Component = "EEPROM",
                        Description = string.Format("No Instrument Serial in EEPROM. Sending Instrument Serial from the Config file to the EEPROM.", new object[0]),
                        Queue = false
                    });
                    // A 6-character serial that starts with two non-zero characters is treated as
                    // the old format and gets the "00" prefix. For example "123456" becomes
                    // "00123456". The process is then ended so the next start uses the new value.
                    if (InstrumentSerialNumber.Length == 6 && InstrumentSerialNumber[0] != '0' && InstrumentSerialNumber[1] != '0')
                    {
                        InstrumentSerialNumber = "00" + InstrumentSerialNumber;
                        needRestart = true;
                    }

                    // Written through the splitting setter. For example "00123456" stores parts
                    // "000", "123" and "456", and reads back as "00123456".
                    InstrumentSerialNumberEEPROM = InstrumentSerialNumber;
                    if (needRestart)
                    {
                        // Ends the first process with this name after the user acknowledges the
                        // dialog.
                        Process[] AppToClose = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                        DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                        AppToClose[0].Kill();
                    }
                }
                else
                {
                    //Check the format of the serial number in the EEPROM and if it needs updating
                    bool needRestart = false;
                    // This branch also runs when the config serial is empty. An empty EEPROM
                    // serial then passes through unchanged and is copied into config.
                    string serialNumber = InstrumentSerialNumberEEPROM;
                    // The same 6-character rule as above, applied to the EEPROM value. For example
                    // "654321" is stored again as "00654321".
                    if (serialNumber.Length == 6 && serialNumber[0] != '0' && serialNumber[1] != '0')
                    {
                        serialNumber = "00" + serialNumber;
                        InstrumentSerialNumberEEPROM = serialNumber;
                        needRestart = true;
                    }
                    // The EEPROM is authoritative, so the config serial is overwritten with
                    // whatever the EEPROM now holds.
                    InstrumentSerialNumber = InstrumentSerialNumberEEPROM;

                    if (needRestart)
                    {
                        Process[] AppToClose = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                        DialogService.ShowMessage("Old Format for Serial number was detected. Format has been updated, please restart Wave.", "OK");
                        AppToClose[0].Kill();
                    }
                }

                // If the serial is served neither by the EEPROM nor by the Config file, then warn and close
                if (InstrumentSerialNumberEEPROM.Length == 0)
                {
                    // Reached when neither source supplied a serial. The EEPROM is read again for
                    // the length test above.
                    string myName = Process.GetCurrentProcess().ProcessName;
                    // The process is only ended when it runs under this process name; other hosts
                    // continue with an empty serial.
                    if (myName == "XFE")
                    {
                        // The error dialog is shown before the kill, so the user sees it first.
                        DialogService.ShowError("Serial number error", "The Serial number has not bee set on the instrument. Please contact Agilent Cell Analysis Technical Support.");
                        Process[] AppToClose = Process.GetProcessesByName(myName);
                        AppToClose[0].Kill();
                    }
                }
               
                // These two run again here, besides the loads already run by
                // ReadAllSettingsFromEEPROM, so the forced flag from this connection is applied.
                LoadMeasurementSettingsFromEEProm(forceReadEEProm);
                // Both loaders get the connection's force flag, so a forced update rewrites these
                // two groups here as well.
                LoadEquilibrationSettings(forceReadEEProm);

                // This uses the parameterless IsSerialNumberValid, unlike the two-argument form in
                // the serial getter.
                if (CheckSerialNumber && !IsSerialNumberValid())
                {
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                    // An invalid serial marks the connection as failed and shows amber on the
                    // status light.
                    this.doConnectionStatus(ConnectionDescriptor.Instrument, false);
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLED = false;
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLED = true;
                    return false;
                }
                // The success status is recorded before the LED changes, and doConnectionStatus
                // adds the firmware revisions to the audit line.
                this.doConnectionStatus(ConnectionDescriptor.Instrument, true);
                StatusLEDOn(LEDColor.Green);

                // The EEPROM update mode was set, a power cycle is needed, then close
                if (forceReadEEProm)
                {
                    // A forced EEPROM sync ends in a process exit, even after a successful
                    // connection.
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowWarning("Power Cycle needed", "After the application has shutdown, please cycle the power OFF/ ON on the instrument and restart the Wave software.", "Ok");
                    Environment.Exit(1);
                    return false;
                }

                return true;
            }
            // Reached only when the base connect failed.
            this.doConnectionStatus(ConnectionDescriptor.Instrument, false);
            StatusLEDOn(LEDColor.Amber);
            return false;
        }
        /// <summary>
        /// Stores the current serial as the new serial before flashing. The next Connect then
        /// writes it back to the EEPROM after the new firmware is loaded.
        /// </summary>
        public override void ExecuteLoadFirmwareOnBoard(object Info)
        {
            try
            {
                // Taken from the current serial, so the next Connect writes back the serial that
                // was in use before the flash.
                string newSerialNumber = this.InstrumentSerialNumber;
                this._configurationService.Set(ConfigurationSetting.InstrumentNewSerialNumber, newSerialNumber.ToString(CultureInfo.InvariantCulture), "");
                this._configurationService.SaveInstrumentConfigurationData();

                base.ExecuteLoadFirmwareOnBoard(Info);
            }
            catch (Exception e)
            {
                // Errors from saving config or from the base load are published and end the action
                // with code 5 instead of propagating.
                this.ControllerCommunication.PublishError("ControllerBase Exception Caught in ExecuteLoadFirmware 24P  {0} {1}", new object[] { e.Message, e.InnerException });
                this.EndAction(false, 5);
            }
        }

        #endregion

        /// <summary>
        /// Identifies this controller's instrument type to callers.
        /// </summary>
        public override InstrumentDescriptor Descriptor
        {
            get
            {
                return InstrumentDescriptor.XFe_24P_XF;
            }
        }

        #region Protocol Execution
        /// <summary>
        /// Runs the calibration steps in order: load cartridge, pre-calibration, autozero offset,
        /// coarse LED, reference gain, a second coarse LED pass and the fine LED pass. Every
        /// failure ends the action and either throws (ThrowError) or waits for the user. After a
        /// failure the method never continues.
        /// </summary>
        public override void ExecuteCalibrate(object BoardToCalibrate)
        {
            // Reset first, so a stop request left over from before this call does not skip the LED
            // steps below.
            this.EndCurrentAction = false;

            // Temporarily restores the old engines so the base calibration runs with them, then
            // puts the new ones back. If the base throws, the old engines stay installed.
            if (SwitchToXFeCalibrationEngine)
            {
                IAutoZeroCalibrationEngine TempAZCE = AutoZeroCalibrationEngine;
                IAutoLEDCalibrationEngine TempLEDCE = AutoLEDCalibrationEngine;
                AutoZeroCalibrationEngine = OldAutoZeroCalibrationEngine;
                AutoLEDCalibrationEngine = OldAutoLEDCalibrationEngine;
                base.ExecuteCalibrate(BoardToCalibrate);
                AutoZeroCalibrationEngine = TempAZCE;
                AutoLEDCalibrationEngine = TempLEDCE;
                return;
            }
            
            TraceHelper.WriteInfo("ExecuteCalibrate; Calling ControllerXFe_24P.ExecuteCalibrate");
            // The argument must be a CalibrationInfo. Any other type throws InvalidCastException
            // here, before any action has started.
            CalibrationInfo Data = (CalibrationInfo)BoardToCalibrate;
            // This path always uses the new calibration method, whatever the caller requested.
            if (Data.UseNewCalibration == false)
                Data.UseNewCalibration = true; //force

            // Only LED and pre-calibration steps trigger a cartridge load. An offset-only run
            // proceeds without one.
            if (Data.DoLed || Data.DoPreCalibration)
            {
                // LED and pre-calibration steps need a cartridge, so one is loaded if none is
                // detected.
                if (!base.CartridgeDetected)
                    Data.LoadCartridge = true;
            }

            // The current assay is cleared before the run, and the calibration results are later
            // added to it through SendCalibrationToCurrentAssay.
            MIRONO.Client.Domain.Assay.AssayHelper.ClearAssay(this._currentAssay, true, false);
            IList<string> BoardsToCalibrate = Data.AnalytesToCalibrate;
            

            // Opens the action that every failure path below closes with EndAction(false, code).
            base.StartAction("Calibrate");
            base.Calibrating = true;
            // Only the flags of the analytes in AnalytesToCalibrate are passed for reset.
            base.Calibration.ResetFlags(BoardsToCalibrate);
            // CalibrationDate is also the start point of the duration stored in config at the end.
            base.Calibration.CalibrationDate = DateTime.Now;
            base.CurrentData.ExperimentStartTime = base.Calibration.CalibrationDate;
            base.CurrentData.InstrumentSerialNumber = base.InstrumentSerialNumber;
            // Cartridge barcode, type, serial and lot are copied from the barcode controller
            // before any load, so they reflect the cartridge known at this moment.
            base.Calibration.CartridgeBarcode = base.ControllerBarcode.CurrentCartridgeBarcode;
            base.Calibration.CartridgeType = base.ControllerBarcode.GetCartridgeType(null);
            base.Calibration.CartridgeSerial = base.ControllerBarcode.GetCartridgeSerial(null);
            base.Calibration.CartridgeLot = base.ControllerBarcode.GetCartridgeLot(null);
            base.Calibration.InstrumentSerial = base.InstrumentSerialNumber;

            bool shouldEnableKsvCorrection = false;
            double temperature = base.ControllerTemperature.TrayHeaterSetTemperature;
            double temperatureTolerance = base.ConfigurationService.Get<double>(ConfigurationSetting.TemperatureTolerance);
            // KSV temperature correction is switched on for any tray set point other than 37.0,
            // using an exact comparison.
            if (temperature != 37.0)
                shouldEnableKsvCorrection = true;
            // For example a set point of 37.0 leaves the correction off, while 36.9 or 37.1 turns
            // it on.
            _currentAssay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = shouldEnableKsvCorrection;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature = temperature;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.TemperatureTolerance = temperatureTolerance;
            // Always 2 here, because UseNewCalibration was forced to true above.
            if (Data.UseNewCalibration == true)
                _currentAssay.AssayDataSet.CalibrationMethod = 2;
            else
                _currentAssay.AssayDataSet.CalibrationMethod = 1;

            // ProtocolStartTime is used for the durations reported on failure.
            // CalibrationStepStartTime and _protocolStartTime time the protocol items.
            DateTime ProtocolStartTime = System.DateTime.Now;

            //Before going any further sync the date between the eo boards and the controller circuit,
            //as the timestamp for firmware 48 is based off that date.
            (ControllerEO as ControllerEOXFe_24P).SynchronizeTimeEO(BoardAddress.All);

            // Only for simulation, every requested analyte's LED target is read and written back
            // before anything else.
            if (ControllerCommunication.SimulationMode == true)
            {
                // In simulation mode the controller and system service are out of sync for the LED DAC values. Simply
                // read back the LED DAC Target and reset it to make them match.
                foreach (string boardName in BoardsToCalibrate)
                {
                    // Reads each LED target and writes it back so the simulated controller and the
                    // service agree.
                    SetLEDTarget(boardName, GetLEDTarget(boardName));
                }
            }


            // All LEDs are switched off before any cartridge load or measurement.
            ControllerEO.AllLEDOff();

            // Set by the caller, or set above when LED or pre-calibration work is requested
            // without a detected cartridge.
            if (Data.LoadCartridge)
            {
                // LoadCartridgeInfo gets the caller's ReadBarcode flag and fixed values for every
                // other setting.
                LoadCartridgeInfo LCInfo = new LoadCartridgeInfo(Data.ReadBarcode, true, true, false, "", ClientAttentionRequest.None, true, false, true, "", true);
                ExecuteLoadCartridge(LCInfo);
            }

            // Marked as loaded whether or not a load was requested.
            CalibrantPlateLoaded = true;  


            // MonitorInstrument returning true means a fault or a cancel, so calibration stops
            // here.
            if (this.MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; MonitorInstrument returned true.");

                // The codes passed to EndAction differ by failure point: 10 for the first three
                // checks, then 11 to 16 for the later steps.
                this.EndAction(false, 10);
                this.Calibrating = false;
                // The first two failure paths raise the completion event only when no protocol is
                // running. The later ones raise it only when AddToCurrentAssay is set.
                if (!RunningProtocol)
                {
                    TimeSpan Dur = DateTime.Now - ProtocolStartTime;
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.LoadCartridgeError, "Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                }
                if (Data.ThrowError)
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailed);
                else
                    this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Load Cartridge failure");

                return;
            }

            if (Data.DoPreCalibration)
            {
                // A true result is treated as failure and ends the calibration.
                bool preCalibrationFailed = ExecutePreCalibration(Data);
                if (preCalibrationFailed)
                {
                    // Critical error during the pre-calibration, we can't continue the assay
                    this.EndAction(false, 10);
                    this.Calibrating = false;
                    if (!RunningProtocol)
                    {
                        TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                        doControllerCalibrationCompleted(false, CalibrationCompletionCode.LoadCartridgeError, "Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                    }

                    if (Data.ThrowError)
                        throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutozeroCalibrationFailed);
                    else
                        this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Autozero Failure");

                    return;
                }
            }

            // After preCal or a Cal (with suction?), the head is out of position for Fine Cal.
            ControllerMotor.XMotorPosition = MotorPosition.Measure;

            // Checks for a fault after the X move before Z is moved.
            if (this.MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; MonitorInstrument returned true.");
                this.EndAction(false, 10);
                this.Calibrating = false;
                TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                if (Data.AddToCurrentAssay)
                {
                    this.SendCalibrationToCurrentAssay(false);
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.LoadCartridgeError, "Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                }
                if (Data.ThrowError)
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutozeroCalibrationFailed);
                else
                    this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Autozero Failure");

                return;
            }

            // The Z axis is moved to the measure position only for LED calibration.
            if (Data.DoLed)
                ControllerMotor.ZMotorPosition = MotorPosition.Measure;

            // A fault after the Z move ends the action with code 11.
            if (this.MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; MonitorInstrument returned true.");
                this.EndAction(false, 11);
                TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                this.Calibrating = false;
                if (Data.AddToCurrentAssay)
                {
                    this.SendCalibrationToCurrentAssay(false);
                    doControllerCalibrationCompleted(false, CalibrationCompletionCode.LoadCartridgeError, "Duration : " + Dur.TotalMinutes.ToString("F2"));
                }
                if (Data.ThrowError)
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutozeroCalibrationFailed);
                else
                    this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Autozero Failure");

                return;
            }

            DateTime CalibrationStepStartTime = System.DateTime.Now;
            // The time since the protocol start, used as the offset on each protocol item status
            // below.
            TimeSpan CurrentProtocolTimeSpan = CalibrationStepStartTime - _protocolStartTime;

            // A short pause before the temperature read; if the read throws, it is retried once
            // after another 50 ms.
            Thread.Sleep(50);
            try
            {
                base.Calibration.Temperature = base.ControllerTemperature.CurrentSampleTrayTemperature;
                if (Data.AddToCurrentAssay)
                {
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = base.Calibration.Temperature;
                    // The validity settings and point count are copied to the assay together with
                    // the start temperature, and only when AddToCurrentAssay is set.
                    _currentAssay.AssayDataSet.CalibrationValidityPercentage = base.CalibrationConfig.ValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationFinalValidityPercentage = base.CalibrationConfig.FinalValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationNumPoints = base.CalibrationConfig.NumCalibrationPoints;
                }
            }
            catch (Exception)
            {
                //race condition with new temp readback
                Thread.Sleep(50);
                // The retry is not wrapped in a try, so a second failure propagates out of
                // ExecuteCalibrate.
                base.Calibration.Temperature = base.ControllerTemperature.CurrentSampleTrayTemperature;
                if (Data.AddToCurrentAssay)
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = base.Calibration.Temperature;
            }

            // Device controller for XFe 24P performs lid movement and EO shift internally when
            // "OffsetCalibrate" command is submitted with Z and X motor position.
            if (Data.DoOffset)
            {
                TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION OFFSET");
                try
                {

                    // The item count is channels per analyte times the number of available
                    // analytes. With 4 channels and 2 analytes it is 8.
                    CControllerProtocolItemStatus cpis = new CControllerProtocolItemStatus(
                             (int)ProtocolSubInstruction.ExecuteAutoZero,
                             CurrentProtocolTimeSpan,
                             CalibrationStepStartTime, _calibrationCommandIndex, "OffsetCalibrate",
                             ControllerEO.NumChannelsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");
                    this.doControllerNextProtocolItem(cpis);

                    // The debug flag comes from base.CreateCalibrationDebugFile, while the LED
                    // passes below use _createCalibrationDebugFile.
                    this.AutoZeroCalibrationEngine.CreateDebugFile = base.CreateCalibrationDebugFile;
                    TraceHelper.WriteInfo("ExecuteCalibrate; Calling Do Autozero XF24P");
                    // The temperature is read again here rather than taken from
                    // Calibration.Temperature set above.
                    CalibrationCompletionCode OffsetAnalysis = AutoZeroCalibrationEngine.DoAutozero(base.ControllerTemperature.CurrentSampleTrayTemperature, BoardsToCalibrate, Data.ManualOffsetCalibration, null, Data.UseNewCalibration);                    
                    TraceHelper.WriteInfo("ExecuteCalibrate; Autozero Result = " + OffsetAnalysis.ToString());
                   
                    if (OffsetAnalysis != CalibrationCompletionCode.CalSuccess)
                    {
                        TraceHelper.WriteInfo("ExecuteCalibrate; Publishing error ");
                        base.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; Autozero returned an error {0}", new object[] { OffsetAnalysis });
                        this.EndAction(false, 12);
                        this.Calibrating = false;
                        TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                        if (Data.AddToCurrentAssay)
                        {
                            TraceHelper.WriteInfo("ExecuteCalibrate; Calling SendCalibrationToCurrentAssay ");
                            // The calibration so far is sent with false before the completion
                            // event is raised.
                            base.SendCalibrationToCurrentAssay(false);
                            TraceHelper.WriteInfo("ExecuteCalibrate; Calling doControllerCalibrationCompleted ");
                            base.doControllerCalibrationCompleted(false, OffsetAnalysis, "Autozero returned an error. Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                        }
                        // The same text goes to the exception or to the user prompt.
                        string msg = "Critical error during the Dark Offset Calibration: " + OffsetAnalysis.ToString() + ". The assay cannot continue.";
                        if (Data.ThrowError)
                            throw new XFEApplicationException(msg, XFEApplicationExceptionType.AutozeroCalibrationFailed);
                        else
                            this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, msg);

                        return;
                    }
                }
                catch (Exception e)
                {
                    this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { e.Message, e.InnerException });
                    this.EndAction(false, 13);
                    this.Calibrating = false;
                    TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                    if (Data.AddToCurrentAssay)
                    {
                        this.SendCalibrationToCurrentAssay(false);

                        base.doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutoZeroError, "Autozero Error thrown. Duration : " + Dur.TotalMinutes.ToString("F2"));
                    }
                    if (Data.ThrowError)
                        throw new XFEApplicationException(e.Message, XFEApplicationExceptionType.AutozeroCalibrationFailed);
                    else
                        this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, e.Message);

                    return;
                }

                // Reported only after DoAutozero returned CalSuccess without throwing.
                base.doControllerProtocolItemCompleted(ProtocolSubInstruction.ExecuteAutoZero, "Success");
            }

            if (Data.DoLed)
            {
                // Device controller for XFe 24P performs lid movement internally when
                // "CoarseCalibrate" command is submitted with Z motor position.

                // Execute Coarse.
                try
                {

                    // The count uses wells per analyte, unlike the autozero item, which uses
                    // channels per analyte.
                    CControllerProtocolItemStatus cpis = new CControllerProtocolItemStatus(
                               (int)ProtocolSubInstruction.ExecuteCalibrateCoarse,
                               CurrentProtocolTimeSpan,
                               CalibrationStepStartTime, _calibrationCommandIndex, "CoarseCalibrate",
                               ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");

                    this.doControllerNextProtocolItem(cpis);

                    TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");
                    AutoLEDCalibrationEngine.CreateDebugFile = _createCalibrationDebugFile;
                    // The start values come from config on each pass, and the engine's end values
                    // are stored back, so the second coarse pass starts where the first ended.
                    AutoLEDCalibrationEngine.O2StartDefault = this.InstrumentConfigurationData.Calibration.O2StartLEDValue;
                    AutoLEDCalibrationEngine.pHStartDefault = this.InstrumentConfigurationData.Calibration.pHStartLEDValue;
                    CalibrationCompletionCode LedAnalysis = CalibrationCompletionCode.LoadCartridgeError;
                    // If the action was cancelled, LedAnalysis stays at LoadCartridgeError, which
                    // leads into the failure path below.
                    if (!base.EndCurrentAction)
                    {
                        LedAnalysis = AutoLEDCalibrationEngine.DoAutoLED(BoardsToCalibrate, Data.ManualLEDCalibration, Data.AcceptSaturation, Data.UseNewCalibration);

                        // The start values the engine ends with are stored back to the config, so
                        // the next run starts from them.
                        this.InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
                        this.InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
                        // Saved through the instrument type, so the new start values persist even
                        // when a later step fails.
                        base.InstrumentType.SaveCalibrationSettings();
                    }

                    if (LedAnalysis != CalibrationCompletionCode.CalSuccess)
                    {
                        this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; AutoLED returned an error");
                        // The LEDs are switched off on every LED and fine-pass failure path before
                        // the action ends.
                        this.ControllerEO.AllLEDOff();
                        this.EndAction(false, 14);
                        this.Calibrating = false;
                        TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                        if (Data.AddToCurrentAssay)
                        {
                            this.SendCalibrationToCurrentAssay(false);
                            base.doControllerCalibrationCompleted(false, LedAnalysis, "AutoLED returned an error. Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                        }
                        if (Data.ThrowError)
                            throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLEDCalibrationFailed);
                        else
                            this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Autoled Failure");

                        return;
                    }
                }
                catch (Exception e)
                {
                    this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; AutoLED Error thrown {0}", new object[] { e.Message });
                    this.ControllerEO.AllLEDOff();
                    this.EndAction(false, 15);
                    this.Calibrating = false;
                    TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                    if (Data.AddToCurrentAssay)
                    {
                        this.SendCalibrationToCurrentAssay(false);
                        base.doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutoLEDError, "AutoLED Error thrown. Duration : " + Dur.TotalMinutes.ToString("F2"));
                    }
                    if (Data.ThrowError)
                        throw new XFEApplicationException(e.Message, XFEApplicationExceptionType.AutoLEDCalibrationFailed);
                    else
                        this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, e.Message);

                    return;
                }

                // Marks the first coarse pass complete before the gain step starts.
                base.doControllerProtocolItemCompleted(ProtocolSubInstruction.ExecuteCalibrateCoarse, "Success");


                //Reset Instrument Timer
                CurrentProtocolTimeSpan = System.DateTime.Now - _protocolStartTime;




                // Reference count calibration.

                CControllerProtocolItemStatus rgcpis = new CControllerProtocolItemStatus(
                                                            (int)ProtocolSubInstruction.ReferenceCorrectionCalibration,
                                                            CurrentProtocolTimeSpan,
                                                            DateTime.Now, _calibrationCommandIndex, "GainCalibrate",
                                                            0, "");
                // The gain item has a count of 0 and a start time of now, unlike the coarse items.
                this.doControllerNextProtocolItem(rgcpis);
                TraceHelper.WriteInfo("ExecuteCalibrate; DOING LED REFERENCE GAIN");
                // Reference gain runs between the two coarse passes, so the second pass uses the
                // adjusted gains.
                ExecuteReferenceGainAdjust(Data.AnalytesToCalibrate);
                // An exception from the gain step is not caught in this method and propagates to
                // the caller.
                base.doControllerProtocolItemCompleted(ProtocolSubInstruction.ReferenceCorrectionCalibration, "Success");

                //Reset Instrument Timer
                CurrentProtocolTimeSpan = System.DateTime.Now - _protocolStartTime;




                // Execute Coarse again

                try
                {
                    // The second coarse item reuses CalibrationStepStartTime from before autozero,
                    // while its time span is taken after the gain step.
                    CControllerProtocolItemStatus cpis = new CControllerProtocolItemStatus(
                                   (int)ProtocolSubInstruction.ExecuteCalibrateCoarse,
                                   CurrentProtocolTimeSpan,
                                   CalibrationStepStartTime, _calibrationCommandIndex, "CoarseCalibrate",
                                   ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count, "");

                    this.doControllerNextProtocolItem(cpis);

                    TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");
                    AutoLEDCalibrationEngine.CreateDebugFile = _createCalibrationDebugFile;
                    AutoLEDCalibrationEngine.O2StartDefault = this.InstrumentConfigurationData.Calibration.O2StartLEDValue;
                    AutoLEDCalibrationEngine.pHStartDefault = this.InstrumentConfigurationData.Calibration.pHStartLEDValue;
                    CalibrationCompletionCode LedAnalysis = CalibrationCompletionCode.LoadCartridgeError;
                    if (!base.EndCurrentAction)
                    {
                        LedAnalysis = AutoLEDCalibrationEngine.DoAutoLED(BoardsToCalibrate, Data.ManualLEDCalibration, Data.AcceptSaturation, Data.UseNewCalibration);

                        this.InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
                        this.InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
                        base.InstrumentType.SaveCalibrationSettings();
                    }

                    if (LedAnalysis != CalibrationCompletionCode.CalSuccess)
                    {
                        this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; AutoLED returned an error");
                        this.ControllerEO.AllLEDOff();
                        // The second pass ends with the same codes, 14 and 15, as the first pass.
                        this.EndAction(false, 14);
                        this.Calibrating = false;
                        TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                        if (Data.AddToCurrentAssay)
                        {
                            this.SendCalibrationToCurrentAssay(false);
                            base.doControllerCalibrationCompleted(false, LedAnalysis, "AutoLED returned an error. Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                        }
                        if (Data.ThrowError)
                            throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLEDCalibrationFailed);
                        else
                            this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, "Autoled Failure");

                        return;
                    }
                }
                catch (Exception e)
                {
                    this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; AutoLED Error thrown {0}", new object[] { e.Message });
                    this.ControllerEO.AllLEDOff();
                    this.EndAction(false, 15);
                    this.Calibrating = false;
                    TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                    if (Data.AddToCurrentAssay)
                    {
                        this.SendCalibrationToCurrentAssay(false);
                        base.doControllerCalibrationCompleted(false, CalibrationCompletionCode.AutoLEDError, "AutoLED Error thrown. Duration : " + Dur.TotalMinutes.ToString("F2"));
                    }
                    if (Data.ThrowError)
                        throw new XFEApplicationException(e.Message, XFEApplicationExceptionType.AutoLEDCalibrationFailed);
                    else
                        this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, e.Message);

                    return;
                }

                base.doControllerProtocolItemCompleted(ProtocolSubInstruction.ExecuteCalibrateCoarse, "Success");



                //Reset Instrument Timer
                CurrentProtocolTimeSpan = System.DateTime.Now - _protocolStartTime;



                // Do Measure and send data to system service.
                MeasureInfo measureData = new MeasureInfo(BoardsToCalibrate, 10, 800, false, true, false, true);
                // The fine item's count is the measureData.Duration value.
                CControllerProtocolItemStatus cpisMeasure = new CControllerProtocolItemStatus(
                                              (int)ProtocolSubInstruction.ExecuteCalibrateFine,
                                              CurrentProtocolTimeSpan,
                                              System.DateTime.Now, _calibrationCommandIndex, "FineCalibrate",
                                              (int)measureData.Duration, "");
                this.doControllerNextProtocolItem(cpisMeasure);
                TraceHelper.WriteInfo("ExecuteCalibrate; DOING FINE CALIBRATION LED");
                try
                {

                    System.DateTime CalFineStart = System.DateTime.Now;

                    // Runs the X and Z moves and the fine pass inside its own action. The elapsed
                    // time is stored on the LED engine afterwards.
                    ExecuteFineCalibrate(measureData);

                    System.DateTime CalFineEnd = System.DateTime.Now;
                    // Stored only when ExecuteFineCalibrate returns without throwing.
                    this.AutoLEDCalibrationEngine.CalibFineDuration = CalFineEnd - CalFineStart;
                }
                catch (Exception e)
                {
                    this.ControllerCommunication.PublishError("ControllerXFe_24P.Calibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { e.Message, e.InnerException });
                    TimeSpan Dur = System.DateTime.Now - ProtocolStartTime;
                    this.ControllerEO.AllLEDOff();
                    this.EndAction(false, 16);
                    this.Calibrating = false;
                    if (Data.AddToCurrentAssay)
                    {
                        this.SendCalibrationToCurrentAssay(false);
                        base.doControllerCalibrationCompleted(false, CalibrationCompletionCode.DoMeasureError, "DoMeasure Error thrown. Duration : " + Dur.TotalMinutes.ToString("F2") + "min");
                    }
                    if (Data.ThrowError)
                        throw new XFEApplicationException(e.Message, XFEApplicationExceptionType.AutoLEDCalibrationFailed);
                    else
                        this.WaitForUserAction(string.Empty, false, ClientAttentionRequest.CheckPlateNotDetected, e.Message);

                    return;
                }

                // The fine item is marked complete only after ExecuteFineCalibrate returned.
                base.doControllerProtocolItemCompleted(ProtocolSubInstruction.ExecuteCalibrateFine, "Success");
            }

            // Calibration done. shut off LEDS.
            ControllerEO.AllLEDOff();

            // The recorded duration is measured from the calibration start, so it covers the whole
            // calibration, pre-calibration included.
            TimeSpan Duration = System.DateTime.Now - Calibration.CalibrationDate;
            if (Data.AddToCurrentAssay)
            {
                // Stored in minutes with the invariant culture, for example "12.5" for twelve and
                // a half minutes.
                ConfigurationService.Set(ConfigurationSetting.DurationOfLastCalibrationUsed24P, Duration.TotalMinutes.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.SaveInstrumentConfigurationData();
                // Sent with true here, while every failure path sends false.
                this.SendCalibrationToCurrentAssay(true);

                try
                {
                    // The end temperature uses the same single retry after 50 ms as the start
                    // temperature.
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = base.ControllerTemperature.CurrentSampleTrayTemperature;
                }
                catch (Exception)
                {
                    //race condition with new temp readback
                    Thread.Sleep(50);
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = base.ControllerTemperature.CurrentSampleTrayTemperature;
                }

                TimeSpan Dur = (System.DateTime.Now - ProtocolStartTime);

                // The success event carries the Calibration object, unlike the failure events.
                base.doControllerCalibrationCompleted(true, CalibrationCompletionCode.CalSuccess, "Duration : " + Dur.TotalMinutes.ToString("F2") + "min", false, base.Calibration);
            }


            // Also reached when neither DoOffset nor DoLed is set, so a request with no step flags
            // still ends as a successful action.
            base.Calibrating = false;
            base.EndAction(true);
        }

        /// <summary>
        /// Moves X and then Z to the measure position, checking for faults after each move, and
        /// then runs the fine LED pass. Exceptions are reported, the LEDs are switched off, and the
        /// exception is rethrown only when ReportInstrumentControlerAndApplicationExceptions
        /// returns false.
        /// </summary>
        private void ExecuteFineCalibrate(MeasureInfo MeasureData)
        {
            try
            {
                // This nested action ends on every path: EndAction(true) on success, code 66 or 67
                // on a fault after a move, and 5 on an exception.
                base.StartAction("Fine Cal.");
                ControllerMotor.XMotorPosition = MotorPosition.Measure;
                
                if (this.MonitorInstrument(false))
                {
                    base.ControllerCommunication.PublishError("ControllerXFe_24P.ExecuteFineCalibrate; MonitorInstrument returned true.");
                    this.EndAction(false, 66);
                    return;
                }
                else
                    ControllerMotor.ZMotorPosition = MotorPosition.Measure;
                
                
                if (this.MonitorInstrument(false))
                {
                    base.ControllerCommunication.PublishError("ControllerXFe_24P.ExecuteFineCalibrate; MonitorInstrument returned true.");
                    this.EndAction(false, 67);
                    return;
                }

                List<string> boardsToMeasure = MeasureData.AnalytesToMeasure;


                // A non-success code is turned into an exception, so the catch below handles it
                // like any other failure.
                if (FineAutoLED(boardsToMeasure) != CalibrationCompletionCode.CalSuccess)
                    throw new Exception("Fine Cal. Failure");

                base.EndAction(true);
            }
            catch (Exception e)
            {
                base.ControllerCommunication.PublishError("ControllerXFe_24P.ExecuteFineCalibrate; Exception Caught. Ending Assay  {0} {1}", new object[] { e.Message, e.InnerException });
                this.EndAction(false, 5);

                // The report call decides whether the exception is rethrown. It runs before the
                // LEDs are switched off and before the local exception is reported.
                bool rethrow = ReportInstrumentControlerAndApplicationExceptions(e);
                ControllerEO.AllLEDOff();
                // Reported as a fine calibration failure with the AutosuctionFailed type, whatever
                // the original exception was.
                ReportLocalApplicationException(@"Fine Calibration failure (FineAutoLED)", XFEApplicationExceptionType.AutosuctionFailed);

                if (rethrow == false)
                    throw e;

            }

        }
                
        //Using the controller Auto-LED Fine
        //boards: List of Boards
        public CalibrationCompletionCode FineAutoLED(List<string> Boards)
        {

            // For each analyte it reads the dark reference and emission, loads the target and
            // search limits into the board, starts the firmware fine search and polls until it
            // finishes. It then reads each row's done bits, ADC values and LED DACs into
            // Calibration and raises the search and found events. Any exception ends the action
            // with code 41 and returns DoMeasureGenericError instead of throwing.
            try
            {
                ActionEngine ae = new ActionEngine("Fine Cal.", ControllerMonitoring, ControllerLCD);

                EventWaitHandle wh = new EventWaitHandle(false, EventResetMode.ManualReset);

                // The average count is sent to each board with the calibration parameters.
                int averages = 10;

                TraceHelper.WriteInfo("FineAutoLED; FineAutoLED Started");

                List<string> boards = Boards;
                int numBoards = 0;
                // numBoards holds the channel count per analyte and sets the size of the
                // per-channel lists below.
                numBoards = ControllerEO.NumChannelsPerAnalyte;

                int activeBoards = boards.Count;
                int numChannels = 4;
                int numRows = 6;
                // The 24 wells are 6 rows by 4 channels. Well index = channel × 6 + row, so
                // channel 2, row 3 is well 15.
                int wells = numRows * numChannels;
                List<long> currentLEDs = new List<long>();
                List<int> results = new List<int>();
                List<bool> done = new List<bool>();
                List<double> AvgEmission = new List<double>();

                for (int i = 0; i < numBoards; i++)
                {
                    currentLEDs.Add(0);
                    results.Add(0);
                    done.Add(false);
                    AvgEmission.Add(0.0);
                }

                // targets holds 24 zeros and is used to size currentLEDsPerLoop.
                List<long> targets = new List<long>();

                for (int i = 0; i < wells; i++)
                {
                    targets.Add(0);
                }

                List<int> LedValues = new List<int>(numBoards);
                LedValues.AddRange(results);

                // Room for 12 values, of which each pass below fills only the first four.
                long[] adcVals = new long[12];

                // Analytes that MapBoard cannot place are dropped, so unknown names are skipped
                // without an error.
                List<String> LoggingBoards = new List<String>();
                foreach (string s in boards)
                {
                    if (ControllerEO.MapBoard(s) != BoardAddress.None)
                        LoggingBoards.Add(s);
                }
                // One tick record per analyte with 24 wells. It holds the dark and lit readings
                // from which the emission and reference deltas are computed.
                CXFE_PlateTickData PlateTickForLogging = new CXFE_PlateTickData(24, LoggingBoards);
                // Progress counts one step per well of each requested analyte, advanced once per
                // well in the result loop.
                ae.StartActionProgressMode("Calib. Meas.", activeBoards * ControllerEO.NumWellsPerAnalyte);

                foreach (string aBoard in LoggingBoards)
                {
                    BoardAddress Board = ControllerEO.MapBoard(aBoard);
                    //Reference Dark Readings
                    for (int j = 0; j < numChannels; j++)
                    { 
                        // Logical channel j is mapped to the board's channel index before the
                        // low-gain dark read.
                        int channel = ControllerEO.MapChannelOnBoard(aBoard, j);
                        adcVals[j] = ((ControllerEOXFe_24P)ControllerEO).GetLowGainDark_ADC(Board, channel);
                    }

                    for (int i = 0; i < numChannels; i++)
                    {
                        for (int j = 0; j < numRows; j++)
                        {
                            // Every well's reference dark takes the channel-4 value (adcVals[3]).
                            PlateTickForLogging.GetTickData(aBoard).Reference_OFF[i * numRows + j] = (int)adcVals[3]; //always grab from Channel 4
                        }
                    }

                    //Emission Dark 
                    for (int j = 0; j < numChannels; j++)
                    {
                        int channel = ControllerEO.MapChannelOnBoard(aBoard, j);
                        adcVals[j] = ((ControllerEOXFe_24P)ControllerEO).GetHighGainDark_ADC(Board, channel);
                    }

                    for (int i = 0; i < numChannels; i++)
                    {
                        for (int j = 0; j < numRows; j++)
                        {
                            // Each emission dark value is copied to all six rows of its channel.
                            // For example channel 1 fills wells 6 to 11.
                            PlateTickForLogging.GetTickData(aBoard).Emission_OFF[i * numRows + j] = (int)adcVals[i];
                        }
                    }
                }

                foreach (string aBoard in LoggingBoards)
                {
                    BoardAddress Board = ControllerEO.MapBoard(aBoard);

                    // The target comes from GetLEDTarget for each analyte and is also stored as
                    // the EmissionTarget of its calibration data.
                    long target = GetLEDTarget(aBoard);

                    // The threshold of 2 is sent to the board unchanged.
                    int threshold = 2;
                    int maxAttempts = 0;
                                        
                    // Each analyte has its own search limits: 40 attempts for O2 and 60 for pH.
                    // Any other analyte keeps 0 attempts and no initial step.
                    if (string.Equals(aBoard.ToUpper(), "O2"))
                        maxAttempts = 40;
                    else if  (string.Equals(aBoard.ToUpper(), "PH"))
                        maxAttempts = 60;


                    // The start and previous LED values are both 50000, and the step size is 350
                    // for every analyte.
                    long startLED = 50000;
                    long initialDirection = 0;

                    if (string.Equals(aBoard.ToUpper(), "O2"))
                        initialDirection = 1500;
                    else if (string.Equals(aBoard.ToUpper(), "PH"))
                        initialDirection = 5000;

                    long stepSize = 350;
                    
                    
                    // The tolerance band is 15% of the target, using integer division. For
                    // example, a target of 20000 gives 3000.
                    long plusOrMinus = ((15L * target) / 100);



                    // Set before the search starts, so the target is recorded even if the search
                    // later fails.
                    this.Calibration.GetCalibrationData(aBoard).EmissionTarget = (int)target;

                    List<long> currentLEDsPerLoop = new List<long>(wells);
                    currentLEDsPerLoop.AddRange(targets);
                    // Starts empty and receives 24 entries after the search, which the row loop
                    // then overwrites with the board's bits.
                    List<bool> doneFlags = new List<bool>(wells);

                    long prevLED = 50000;

                    ((ControllerEOXFe_24P)ControllerEO).SetAnalyteToCapture(Board,aBoard);                    
                    ((ControllerEOXFe_24P)ControllerEO).SetCalibrationParameters(Board, target, threshold, averages, (int)plusOrMinus, maxAttempts, startLED, initialDirection, prevLED, stepSize);

                    // The capture analyte and the parameters are sent to the board before this
                    // start request.
                    TraceHelper.WriteInfo("FineAutoLED; Starting Fine AutoLED");
                    ((ControllerEOXFe_24P)ControllerEO).StartFineAutoLED(Board);
                    
                    // Wait until the EO board has completed the fine calibration.
                    bool FineCalibrationCompleted = false;
                    // Polls every 800 ms until busy bit 1 of status byte 2 clears. A fault
                    // detected by MonitorInstrument cancels the procedure on every board and
                    // throws.
                    while (!FineCalibrationCompleted)
                    {
                        if (MonitorInstrument(true))
                        {
                            this.ControllerCommunication.PublishError("ControllerXFe_24P.FineAutoLED; MonitorInstrument returned true");
                            ((ControllerEOXFe_24P)ControllerEO).CancelProcedure(BoardAddress.All);                            
                            throw new XFEApplicationException("Fine Cal. Failure", XFEApplicationExceptionType.AutosuctionFailed);                            
                        }
                        wh.Reset();
                        // WaitOne on a handle that is never signalled acts as an 800 ms sleep.
                        wh.WaitOne(800);
                        // Status byte 2 is read after each wait. Busy is tested only after the
                        // first sleep, so even a fast board costs at least 800 ms.
                        byte[] EOStatus = ControllerEO.GetArgusBoardStatus(Board);
                        bool ControllerBusy = ControllerMonitoring.BitStatus(1, EOStatus[2]);
                        if (ControllerBusy == false)
                            FineCalibrationCompleted = true;
                    }
                    TraceHelper.WriteInfo("FineAutoLED; Fine AutoLED Completed");
                    // doneFlags tells whether the counts can be used; with the initial readings the quality would be invalid
                    for (int i = 0; i < 24; i++)
                        doneFlags.Add(true);

                    // One result read per row gives the done bits for all four channels of that
                    // row.
                    for (int row = 0; row < numRows; row++)
                    {
                        byte[] rowStatus = ((ControllerEOXFe_24P)ControllerEO).GetLEDRowResult(Board, row);

                        for (int channel = 0; channel < numChannels; channel++)
                        {
                            // For example channel 3, row 5 is well 23, the last of the 24.
                            int well = (channel * numRows) + row;

                            int ledChannel = ControllerEO.MapChannelOnBoard(aBoard, channel);
                            int ledBit;
                            // Channels 0 to 3 map to bits 3 down to 0 of status byte 1, and
                            // channels 4 to 11 to bits 7 down to 0 of status byte 0. For example,
                            // channel 5 is bit 6 of byte 0.
                            if (ledChannel <= 3)
                            {
                                // For example ledChannel 2 tests bit 1 of rowStatus[1], and
                                // ledChannel 11 tests bit 0 of rowStatus[0].
                                ledBit = 3 - ledChannel;
                                doneFlags[well] = ControllerMonitoring.BitStatus(ledBit, rowStatus[1]);
                            }
                            else
                            {
                                ledBit = 11 - ledChannel;
                                doneFlags[well] = ControllerMonitoring.BitStatus(ledBit, rowStatus[0]);
                            }

                        }
                    }
                    // Only the first four of its 12 slots are used, one per channel.
                    long[] LEDSinRow = new long[12];

                    for (int row = 0; row < numRows; row++)
                    {
                        for (int col = 0; col < numChannels; col++)
                        {
                            // The mapping gives the board row and column for this logical column
                            // and row. The three reads in this row use it for low gain, high gain
                            // and the LED DAC.
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, col, row);
                            adcVals[col] = ((ControllerEOXFe_24P)ControllerEO).GetLowGain_ADC(Board, Map.Row, Map.Column);
                        }
                        for (int i = 0; i < numChannels; i++)
                        {
                            PlateTickForLogging.GetTickData(aBoard).Reference_ON[i * numRows + row] = (int)adcVals[i];
                        }

                        for (int col = 0; col < numChannels; col++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, col, row);
                            adcVals[col] = ((ControllerEOXFe_24P)ControllerEO).GetHighGain_ADC(Board, Map.Row, Map.Column);
                        }
                        for (int i = 0; i < numChannels; i++)
                        {
                            PlateTickForLogging.GetTickData(aBoard).Emission_ON[i * numRows + row] = (int)adcVals[i];
                        }

                        for (int col = 0; col < numChannels; col++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, col, row);
                            LEDSinRow[col] = ((ControllerEOXFe_24P)ControllerEO).GetLED_DAC(Board, Map.Row, Map.Column);
                        }

                        for (int i = 0; i < numChannels; i++)
                        {
                            int well = (i * numRows) + row;
                            // The DAC value read from the board becomes the well's calibrated LED
                            // value.
                            currentLEDsPerLoop[well] = LEDSinRow[i];
                            this.Calibration.GetCalibrationData(aBoard).LEDValues[well] = (int)currentLEDsPerLoop[well];
                            // A well whose done bit is clear keeps its LED value but is marked
                            // Invalid_LEDLimitNOK.
                            if (doneFlags[well] == true)
                                this.Calibration.GetCalibrationData(aBoard).LEDCalibrationQuality[well] = CalibrationQuality.Valid;
                            else
                                this.Calibration.GetCalibrationData(aBoard).LEDCalibrationQuality[well] = CalibrationQuality.Invalid_LEDLimitNOK;

                            // The emission passed on is the on-minus-off difference computed by
                            // the tick data.
                            long LED = this.Calibration.GetCalibrationData(aBoard).LEDValues[well];
                            long emission = PlateTickForLogging.GetTickData(aBoard).EmissionDelta(well);

                            // The search event reports the LED, the emission and the lit
                            // reference, with -1 and 1 as fixed trailing arguments.
                            this.doCalibrationLEDSearch(aBoard, well, LED, emission, PlateTickForLogging.GetTickData(aBoard).Reference_ON[well], -1, 1);
                            this.Calibration.GetCalibrationData(aBoard).Emissions[well] = (int)emission;

                            // The reference delta is stored as the initial reference delta, which
                            // Measure later uses to scale emission.
                            long referenceDelta = PlateTickForLogging.GetTickData(aBoard).ReferenceDelta(well);
                            this.Calibration.GetCalibrationData(aBoard).InitialReferenceDeltas[well] = (int)referenceDelta;

                            // The found event carries the stored LED, emission and quality,
                            // labelled "Fine in Measure".
                            this.doCalibrationFoundLED(aBoard, well, this.Calibration.GetCalibrationData(aBoard).LEDValues[well], this.Calibration.GetCalibrationData(aBoard).Emissions[well], this.Calibration.GetCalibrationData(aBoard).LEDCalibrationQuality[well], "Fine in Measure");
                            ae.SetActionProgress("");
                        }
                    }
                    
                    // Set only after all 24 wells of this analyte have been processed.
                    this.Calibration.GetCalibrationData(aBoard).LEDCalibrationDone = true;

                    TraceHelper.WriteDebug("FineAutoLED; Fine Calibration Completion END: " + aBoard);
                }
               
                TraceHelper.WriteInfo("FineAutoLED; COMPLETED");
                // EndAction(true) is called here, and ExecuteFineCalibrate ends its own action
                // again on success.
                this.EndAction(true);
                return CalibrationCompletionCode.CalSuccess;
            }
            catch (Exception e)
            {

                base.ControllerCommunication.PublishError("ControllerXFe_24P.FineAutoLED; Exception Caught. Ending Assay  {0} {1}", new object[] { e.Message, e.InnerException });
                // The exception is handled here and not rethrown, so callers see only the returned
                // code.
                ExceptionHelper.HandleException(e);
                base.EndAction(false, 41);
                return CalibrationCompletionCode.DoMeasureGenericError;
            }

        }

        /// <summary>
        /// When the XFe engine switch is set, gain is adjusted here in software. Otherwise the
        /// firmware runs the gain algorithm on each board and the results are read back.
        /// </summary>
        public override void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
        {
            if (SwitchToXFeCalibrationEngine)
            {
                // This handle is never signalled, so every WaitOne below is a fixed delay.
                EventWaitHandle wh = new EventWaitHandle(false, EventResetMode.ManualReset);
                // A separate action tracks progress for the gain adjustment.
                ActionEngine gainAe = new ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);
                int analyteCount = AnalytesToCalibrate.Count;
                int rowsPerAnalyte = ControllerEO.NumRowsPerAnalyte;
                gainAe.StartActionProgressMode("Ref. Gain", analyteCount * rowsPerAnalyte);
                foreach (string aBoard in AnalytesToCalibrate)
                {
                    // The analyte's LEDs are switched off before the first pass reads the
                    // reference diode in the dark.
                    ControllerEO.AllLEDOff(aBoard);
                    List<int> opt = new List<int>();
                    BoardAddress Board = ControllerEO.MapBoard(aBoard);
                    List<long> PINOffList = new List<long>();
                    // First pass: for each well the gain is read and the reference diode value
                    // with LEDs off is stored in column-then-row order.
                    for (int col = 0; col < ControllerEO.NumColumnsPerAnalyte; col++)
                    {
                        gainAe.SetActionProgress(aBoard);
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            ControllerEO.GetReferenceGain(Board, Channel);
                            PINOffList.Add(ControllerEO.GetReferencePINDiodeData(Board, Channel));
                        }
                    }
                    // Second pass: each column's wells are lit at their calibrated LED value, then
                    // after the wait the gain and lit diode value are read and reported, and the
                    // new gain is chosen.
                    for (int col = 0; col < ControllerEO.NumColumnsPerAnalyte; col++)
                    {
                        gainAe.SetActionProgress("");
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            // The well index here is row × columns + col, a different order from
                            // FineAutoLED's channel × 6 + row. With 4 columns, row 2, col 1 is
                            // well 9.
                            int well = row * ControllerEO.NumColumnsPerAnalyte + col;
                            ControllerEO.SetLEDValue(Board, Map.Row, Map.Column, Calibration.GetCalibrationData(aBoard).LEDValues[well]);
                            ControllerEO.SetLEDStatus(Board, Map.Row, Map.Column, Status: true);
                        }
                        wh.Reset();
                        // Lets the LED settle for 800 ms before the reference diode is read.
                        wh.WaitOne(800);
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            int gain = ControllerEO.GetReferenceGain(Board, Channel);
                            int well = row * ControllerEO.NumColumnsPerAnalyte + col;
                            long RawPINOn = ControllerEO.GetReferencePINDiodeData(Board, Channel);
                            ControllerEO.SetLEDStatus(Board, Map.Row, Map.Column, Status: false);
                            // The gain chosen is 4 for pH and 8 for every other analyte.
                            if (aBoard == "pH")
                                opt.Add(4);
                            else
                                opt.Add(8);
                            doCalibrationReferenceGainSearch(aBoard, well, gain, (int)(RawPINOn), false);
                        }
                    }
                    // The dark list is rebuilt below at the new gains before the final lit pass.
                    PINOffList.Clear();
                    ControllerEO.AllLEDOff(aBoard);
                    for (int col = 0; col < ControllerEO.NumColumnsPerAnalyte; col++)
                    {
                        gainAe.SetActionProgress("");
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            int well = row * ControllerEO.NumColumnsPerAnalyte + col;
                            // The new gain is set and 800 ms pass before each dark reading, so
                            // this pass waits per well rather than per column.
                            ControllerEO.SetReferenceGain(Board, Channel, opt[well]);
                            wh.Reset();
                            wh.WaitOne(800);
                            // Dark values are appended column by column, so the lookup in the
                            // final pass uses col × rows + row.
                            PINOffList.Add(ControllerEO.GetReferencePINDiodeData(Board, Channel));
                        }
                    }
                    // Final pass: each column is lit at the chosen gain, and the reference delta
                    // and gain are recorded for every well.
                    for (int col = 0; col < ControllerEO.NumColumnsPerAnalyte; col++)
                    {
                        gainAe.SetActionProgress("");
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            int well = row * ControllerEO.NumColumnsPerAnalyte + col;
                            ControllerEO.SetReferenceGain(Board, Channel, opt[well]);
                            ControllerEO.SetLEDValue(Board, Map.Row, Map.Column, Calibration.GetCalibrationData(aBoard).LEDValues[well]);
                            ControllerEO.SetLEDStatus(Board, Map.Row, Map.Column, Status: true);
                        }
                        wh.Reset();
                        wh.WaitOne(800);
                        for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, row, col);
                            int Channel = ControllerEO.MapChannelOnBoard(aBoard, row, col);
                            int well = row * ControllerEO.NumColumnsPerAnalyte + col;
                            long RawPINOn = ControllerEO.GetReferencePINDiodeData(Board, Channel);
                            ControllerEO.SetLEDStatus(Board, Map.Row, Map.Column, Status: false);
                            doCalibrationReferenceGainSearch(aBoard, well, opt[well], (int)(RawPINOn), true);
                            // The initial reference delta is the diode reading with the LED on
                            // minus the reading taken at the same gain with it off.
                            Calibration.GetCalibrationData(aBoard).InitialReferenceDeltas[well] = (int)(RawPINOn - PINOffList[col * ControllerEO.NumRowsPerAnalyte + row]);
                            // The chosen gain is stored per well next to the initial reference
                            // delta.
                            Calibration.GetCalibrationData(aBoard).GainValues[well] = opt[well];
                            if (CreateCalibrationDebugFile)
                            {
                                TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + aBoard + " gain for well : " + well + " is : " + opt[well]);
                            }
                        }
                    }
                }
                return;
            }

            // Firmware path: each board runs its own reference gain search, and the results are
            // read back well by well.
            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);

            ActionEngine ae = new ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);
            int numBoards = AnalytesToCalibrate.Count;
            // The progress count assumes 4 columns per analyte.
            int numEOBoards = ControllerEO.NumRowsPerAnalyte * 4;
            ae.StartActionProgressMode("Ref. Gain", numBoards * numEOBoards);
            foreach (string boardName in AnalytesToCalibrate)
            {
                // The analyte to capture is set before the search starts on that board.
                BoardAddress TheBoard = ControllerEO.MapBoard(boardName);
                ((ControllerEOXFe_24P)ControllerEO).SetAnalyteToCapture(TheBoard, boardName);

                ((ControllerEOXFe_24P)ControllerEO).StartReferenceGain(TheBoard);
                // The wait below covers one board at a time, so the analytes are searched one
                // after another.
                bool BLAlgoFinished = false;
                // Polls every 800 ms until busy bit 1 clears. This loop has no timeout and no
                // fault check.
                while (BLAlgoFinished == false)
                {
                    wait.Reset();
                    wait.WaitOne(800);
                    byte[] EOStatus = ControllerEO.GetArgusBoardStatus(TheBoard);
                    bool ControllerBusy = ControllerMonitoring.BitStatus(1, EOStatus[2]);
                    if (ControllerBusy == false)
                        BLAlgoFinished = true;
                }

                // The results are read only after the board reports it is no longer busy.
                for (int col = 0; col < ControllerEO.NumColumnsPerAnalyte; col++)
                {
                    ae.SetActionProgress(boardName);
                    for (int row = 0; row < ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(boardName, row, col);
                        // Same row × columns + col well index as the software path.
                        int flatIndex = (row * ControllerEO.NumColumnsPerAnalyte) + col;
                        
                        ((ControllerEOXFe_24P)ControllerEO).GetLowGainDark_ADC(TheBoard, Map.Column);

                        long adc = ((ControllerEOXFe_24P)ControllerEO).GetLowGain_ADC(TheBoard, Map.Row, Map.Column);
                        // GetReferenceGain with row and column returns the gain, held in rawDelta,
                        // which is both reported and stored as the well's gain.
                        long rawDelta = ((ControllerEOXFe_24P)ControllerEO).GetReferenceGain(TheBoard, Map.Row, Map.Column);
                        
                        doCalibrationReferenceGainSearch(boardName, flatIndex, (int)rawDelta, (int)adc, true);
                        // The gain is stored as an int, after the search event has been raised
                        // with it.
                        Calibration.GetCalibrationData(boardName).GainValues[flatIndex] = ((int)rawDelta);

                        if (CreateCalibrationDebugFile)
                        {
                            TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + boardName + " gain for well : " + flatIndex + " is : " + rawDelta);
                        }
                    }
                }
                // EndAction runs once per analyte, inside the loop.
                EndAction(true);
            }
        }

        /// <summary>
        /// Takes timed ticks. Durations under 30 run a fixed number of ticks (one per second of
        /// Duration). Longer durations run until Duration seconds have passed since the start. Each
        /// tick reads the six rows of every board, overlapping the next row's capture with the
        /// current read. It always returns false, and failures are rethrown after being reported.
        /// </summary>
        public override bool Measure(MeasureInfo MeasureData)
        {
            // With the XFe engine switch set, the base Measure runs and this method returns its
            // result.
            if (SwitchToXFeCalibrationEngine)
                return base.Measure(MeasureData);

            try
            {
                // The action is ended on success below and with code 41 on any exception.
                ActionEngine ae = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                EventWaitHandle wh = new EventWaitHandle(false, EventResetMode.ManualReset);
                TraceHelper.WriteInfo("Measure; Measure was called");
                // measureStartTime drives the elapsed-second checks for long runs and the
                // remaining-time text.
                System.DateTime measureStartTime = System.DateTime.Now;
                long[] adcOut = new long[12];

                int NumChannels = 4;
                int NumRows = 6;

                (ControllerEO as ControllerEOXFe_24P).SynchronizeTimeEO(0);

                bool VisibleMeasure = MeasureData.VisibleMeasure;

                // Only analytes that MapBoard can place are measured, and the rest are skipped
                // without an error.
                List<string> boards = new List<string>();
                foreach (string aBoard in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(aBoard) != BoardAddress.None)
                        boards.Add(aBoard);
                }
                CXFE_PlateTickData PlateTick = new CXFE_PlateTickData(24, boards);
                int NumBoards = boards.Count;
                // Short runs show progress per tick per board, and long runs show a countdown
                // instead.
                if (MeasureData.Duration < 30)
                {
                    ae.StartActionProgressMode("Measuring", NumBoards * (int)MeasureData.Duration);
                }
                else
                {
                    ae.StartActionProgressMode("Measuring", 0);
                }
                //Grab Reference & Emission dark readings - only 2 readings per complete dark reading
                //Reference Dark Readings
                foreach (string aBoard in boards)
                {
                    // Door and cover are checked for each board before the dark readings and again
                    // before every row of every tick.
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24P.MeasureSingleBoard; Door was open");
                        throw new XFEApplicationException("Door is Open.", XFEApplicationExceptionType.AutosuctionFailed);
                    }

                    if (((ControllerMonitoringXFe_24P)ControllerMonitoring).CoverStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24P.MeasureSingleBoard; Cover was open");
                        throw new XFEApplicationException("Cover is Open.", XFEApplicationExceptionType.AutosuctionFailed);
                    }

                    BoardAddress Board = ControllerEO.MapBoard(aBoard);
                    TraceHelper.WriteDebug("Measure; Measure : " + aBoard);
                    // Fresh tick data for each board holds the dark readings that every later tick
                    // reuses.
                    CXFENewTickData TickData = new CXFENewTickData(aBoard, 24);
                    PlateTick.SetTickData(TickData);

                    //Take Reference Dark
                    ((ControllerEOXFe_24)ControllerEO).DoArgusADC(Board, ADCType.LowGain);
                    ((ControllerEOXFe_24)ControllerEO).WaitWhileBoardBusy(Board);              
                    ((ControllerEOXFe_24)ControllerEO).GetADC(Board, adcOut);
                    // One ADC pass returns all channels. Each well takes adcOut at the column its
                    // mapping gives.
                    for (int row = 0; row < NumRows; row++)
                    {
                        for (int col = 0; col < NumChannels; col++)
                        {
                            IXfePoint2D map = ControllerEO.MapAnalyteOnBoard(aBoard, col, row);
                            // Stored at channel × 6 + row, the same layout as FineAutoLED.
                            PlateTick.GetTickData(aBoard).Reference_OFF[col * NumRows + row] = (int)(adcOut[map.Column]);
                        }
                    }
                

                    //Take Emission Dark 
                    ((ControllerEOXFe_24)ControllerEO).DoArgusADC(Board, ADCType.HighGain);
                    ((ControllerEOXFe_24)ControllerEO).WaitWhileBoardBusy(Board);
                    ((ControllerEOXFe_24)ControllerEO).GetADC(Board, adcOut);
                    for (int row = 0; row < NumRows; row++)
                    {
                        for (int col = 0; col < NumChannels; col++)
                        {
                            IXfePoint2D map = ControllerEO.MapAnalyteOnBoard(aBoard, col, row);
                            PlateTick.GetTickData(aBoard).Emission_OFF[col * NumRows + row] = (int)(adcOut[map.Column]);
                        }
                    }
                }
               
                long ticks = 0;
                long loops = 0;
               
                bool measuring = true;
                bool firstTick = true;
                long totalDurationInSeconds = MeasureData.Duration;
                decimal duration = 11.34m;
                long totalTicks = 0;
                // For short runs totalTicks equals Duration. For example, Duration 10 gives 10
                // ticks, and Duration 0 or 1 still gives one tick.
                if (MeasureData.Duration < 30)
                    totalTicks = totalDurationInSeconds;
                else
                    totalTicks = (long)Math.Ceiling((decimal)totalDurationInSeconds / duration); //always end with up value so we guarantee longer or equal runs             

                // Capture analyte and dwell time are set once per board before the loop. The loop
                // sets the capture again on each tick.
                foreach (string aBoard in boards)
                {
                    BoardAddress Board = ControllerEO.MapBoard(aBoard);
                    int dwellTime = MeasureData.DwellTime;
                    
                    ((ControllerEOXFe_24P)ControllerEO).SetAnalyteToCapture(Board, aBoard);

                    ((ControllerEOXFe_24P)ControllerEO).SetMeasureParametersEOBoard(Board, dwellTime);                
                }

                // The base that the board timestamps are added to.
                System.DateTime loopStartTime = System.DateTime.Now;
                while (measuring)
                {
                    // Each pass builds a new plate tick, so listeners receive a separate object
                    // per tick.
                    CXFE_PlateTickData LocalPlateTick = new CXFE_PlateTickData(24, boards);

                    // The tray and environment temperatures are read once per tick and copied into
                    // each board's tick data.
                    LocalPlateTick.Temperature = base.ControllerTemperature.CurrentSampleTrayTemperature;
                    LocalPlateTick.EnvTemperature = base.ControllerTemperature.CurrentEnvTemperature;
                    foreach (string aBoard in boards)
                    {
                        BoardAddress Board = ControllerEO.MapBoard(aBoard);
                        ((ControllerEOXFe_24P)ControllerEO).SetAnalyteToCapture(Board, aBoard);

                        CXFENewTickData localTickData = new CXFENewTickData(aBoard, 24);
                        localTickData.Temperature = LocalPlateTick.Temperature;
                        localTickData.EnvTemperature = LocalPlateTick.EnvTemperature;                        
                        TraceHelper.WriteDebug("Measure; Measure : " + aBoard + " Step 3");
                        LocalPlateTick.SetTickData(localTickData);
                        // The dark arrays are assigned, not copied, so every tick shares the
                        // arrays read before the loop.
                        LocalPlateTick.GetTickData(aBoard).Reference_OFF = PlateTick.GetTickData(aBoard).Reference_OFF;
                        LocalPlateTick.GetTickData(aBoard).Emission_OFF = PlateTick.GetTickData(aBoard).Emission_OFF;

                        // Checked for each board on each tick, before any row is read.
                        if (MonitorInstrument(true))
                        {
                            //failure
                            ControllerCommunication.PublishError("ControllerXFe_24P.Measure; MonitorInstrument returned true");

                            string error = "Unknown error";
                            // MonitoringError is translated into a message for the exception;
                            // unknown codes keep "Unknown error".
                            switch (MonitoringError)
                            {
                                case 1: error = "Communication lost with instrument."; break;
                                case 2: error = "Assay was canceled."; break;
                                case 3: error = "Motor error during measure."; break;
                                default: break;
                            }

                            throw new XFEApplicationException(error, XFEApplicationExceptionType.AutosuctionFailed);

                        }

                        //check time
                        System.TimeSpan elapsed = System.DateTime.Now - measureStartTime;
                        // Truncated to whole seconds, for example 29.9 s gives 29.
                        ticks = (long)elapsed.TotalSeconds;

                        if (MeasureData.Duration < 30)
                        {
                            // measuring is cleared on the last pass, but the current pass still
                            // finishes, so exactly totalTicks passes run.
                            if (loops < (totalTicks - 1))
                            {
                                measuring = true;
                            }
                            else
                            {
                                measuring = false;
                            }
                        }
                        else
                        {
                            // For example a Duration of 60 keeps measuring while fewer than 60
                            // whole seconds have passed at this board's check.
                            if (ticks < MeasureData.Duration)
                            {
                                measuring = true;
                            }
                            else
                            {
                                measuring = false;//abort
                            }
                        }


                        // Remaining time shown as HH:MM:SS. For example, 3725 s gives 01:02:05.
                        // Overrun is shown as a positive value.
                        long UISeconds = MeasureData.Duration - ticks;
                        if (UISeconds < 0)
                            UISeconds *= -1;
                        long hours = UISeconds / 3600;
                        long minutes = ((UISeconds - (hours * 3600)) / 60);
                        long seconds = (UISeconds - (hours * 3600) - (minutes * 60));
                        string hr, min, sec;
                        if (hours < 10)
                            hr = "0" + hours.ToString() + ":";
                        else
                            hr = hours.ToString() + ":";

                        if (minutes < 10)
                            min = "0" + minutes.ToString() + ":";
                        else
                            min = minutes.ToString() + ":";
                        if (seconds < 10)
                            sec = "0" + seconds.ToString();
                        else
                            sec = seconds.ToString();

                        string remainingTime = hr + min + sec;

                        // A Duration of exactly 30 runs in the time-based mode but shows no
                        // remaining time, because this test uses > 30 while the others use < 30.
                        if (MeasureData.Duration > 30)
                            ae.SetActionProgress(remainingTime, "");
                        else
                            ae.SetActionProgress("");

                        for (int i = 0; i < NumRows; i++)
                        {

                            if (ControllerMonitoring.DoorStatus)
                            {
                                ControllerCommunication.PublishError("ControllerXFe_24P.Measure; Door was open");
                                throw new XFEApplicationException("Door is Open.", XFEApplicationExceptionType.AutosuctionFailed);
                            }

                            if (((ControllerMonitoringXFe_24P)ControllerMonitoring).CoverStatus)
                            {
                                ControllerCommunication.PublishError("ControllerXFe_24P.Measured; Cover was open");
                                throw new XFEApplicationException("Cover is open.", XFEApplicationExceptionType.AutosuctionFailed);
                            }
                            
                            // The board row for logical row i is taken from column 0's mapping.
                            int argusRow = ControllerEO.MapAnalyteOnBoard(aBoard, 0, i).Row;

                            // Only the first row is started here; each later row is started while
                            // the previous one is read.
                            if (i == 0)
                            {                                
                                ((ControllerEOXFe_24P)ControllerEO).AcquireRowSamples(Board, argusRow);
                            }
                            byte[] EOStatus = ControllerEO.GetArgusBoardStatus(Board);
                            // The wait below ends once bit 3 of status byte 2 is set.
                            bool ControllerBusy = ControllerMonitoring.BitStatus(3, EOStatus[2]);
                            int tries = 0;
                            
                            // Waits until bit 3 of status byte 2 is set, checking every 10 ms.
                            // After 1000 tries (about 10 s or more) it throws.
                            while (ControllerBusy == false)
                            {
                                wh.Reset();
                                wh.WaitOne(10);
                                EOStatus = ControllerEO.GetArgusBoardStatus(Board);
                                ControllerBusy = ControllerMonitoring.BitStatus(3, EOStatus[2]);
                                tries++;
                                if (tries > 1000)
                                {
                                    ControllerCommunication.PublishError("ControllerXFe_24P.MeasureMultiBoard; EO Firmware Measure delay");
                                    throw new XFEApplicationException("Measure command is timing out.", XFEApplicationExceptionType.AutosuctionFailed);
                                }

                            }
                            
                            //we can send the next row if it's the not last row.                            
                            int nextArgusRow = 0;
                            // The last row starts no follow-up, so row 0 of the next tick is
                            // started afresh when i is 0.
                            if (i < (NumRows - 1))
                            {
                                nextArgusRow = ControllerEO.MapAnalyteOnBoard(aBoard, 0, i + 1).Row;

                                ((ControllerEOXFe_24P)ControllerEO).AcquireRowSamples(Board, nextArgusRow);
                            }

                            // The seconds and milliseconds are read separately for the row just
                            // captured.
                            int timeStampSeconds = (int)((ControllerEOXFe_24P)ControllerEO).GetTimeStampSeconds(Board, argusRow);
                            int timeStampMilliseconds = (int)((ControllerEOXFe_24P)ControllerEO).GetTimeStampMilliseconds(Board, argusRow);
                            // Board timestamps are offsets from the start of the loop (loopStartTime), which
                            // relies on the time synchronisation at the start.
                            System.DateTime timeStamp = loopStartTime.AddSeconds(timeStampSeconds);
                            timeStamp = timeStamp.AddMilliseconds(timeStampMilliseconds);
                            // The tick's creation time comes from row 0 of the O2 board only.
                            if ((i == 0) && (aBoard == "O2"))
                            {
                                LocalPlateTick.CreationTime = timeStamp;
                            }

                            for (int j = 0; j < NumChannels; j++)
                            {
                                // All four wells of the row get the same timestamp.
                                LocalPlateTick.GetTickData(aBoard).CreationTimes[(j * NumRows) + i] = timeStamp;
                            }
                            
                            for (int col = 0; col < NumChannels; col++)
                            {
                                IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, col, i);
                                adcOut[col] = ((ControllerEOXFe_24P)ControllerEO).GetLowGain_ADC(Board, Map.Row, Map.Column);
                            }
                           
                            for (int col = 0; col < NumChannels; col++)
                            {
                                // The lit reference values are stored per well, channel × 6 + row,
                                // for the reference delta used below.
                                LocalPlateTick.GetTickData(aBoard).Reference_ON[col * NumRows + i] = (int)(adcOut[col]);
                            }

                            for (int col = 0; col < NumChannels; col++)
                            {
                                IXfePoint2D Map = ControllerEO.MapAnalyteOnBoard(aBoard, col, i);
                                adcOut[col] = ((ControllerEOXFe_24P)ControllerEO).GetHighGain_ADC(Board, Map.Row, Map.Column);
                            }

                            for (int col = 0; col < NumChannels; col++)
                            {
                                int well = col * NumRows + i;

                                LocalPlateTick.GetTickData(aBoard).Emission_ON[well] = (int)(adcOut[col]);

                                // Emission on and off are read back as doubles so the scaling
                                // below is done in floating point.
                                double emissionON = (double)LocalPlateTick.GetTickData(aBoard).Emission_ON[well];
                                double emissionOFF = (double)LocalPlateTick.GetTickData(aBoard).Emission_OFF[well];
                                double ReferenceDelta = (double)LocalPlateTick.GetTickData(aBoard).ReferenceDelta(well);
                                // Once calibrated, the net emission is scaled by the initial
                                // reference delta over the current one. For example, a net of 1000
                                // with a factor of 500 and a delta of 400 gives 1250. A delta of 0
                                // skips the scaling to avoid dividing by zero.
                                if (Calibration.GetCalibrationDone(aBoard) && (ReferenceDelta != 0.0))
                                {
                                    // Once the analyte is calibrated, CurrentAssay must be an
                                    // XfeAssay with calibration data for this analyte, or this
                                    // line throws.
                                    double Factor = ((CurrentAssay as MIRONO.Client.Domain.Assay.XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[aBoard].IntialReferenceDeltaValues[col][i]);
                                    
                                    LocalPlateTick.GetTickData(aBoard).CorrectedEmission[well] = (emissionON - emissionOFF) * (Factor / ReferenceDelta);
                                }
                                else
                                {
                                    LocalPlateTick.GetTickData(aBoard).CorrectedEmission[well] = emissionON - emissionOFF;
                                }
                                
                            }                          
                        }
                        TraceHelper.WriteDebug("Measure; Measure Completed : " + aBoard);    
                    }//Done with rows
                    // Counted after every board has been read, so loops counts whole ticks.
                    loops++;

                    // The tick goes to the current data and to the listeners with the same
                    // firstTick flag.
                    CurrentData.AddTick(LocalPlateTick, firstTick);
                    doControllerNewTick(LocalPlateTick, firstTick, false, VisibleMeasure);

                    // The first tick clears the last-measure-valid flag.
                    if (firstTick)
                    {
                        //we are still in process of measuring & the instrument has seen at least 1 tick since conditions
                        _LastMeasureIsValid = false;
                    }
                    firstTick = false;
                }//Done with ticks
                TraceHelper.WriteInfo("Measure; Completed");
                // Closes the action only after the last tick has been delivered.
                this.EndAction(true);
            }
            catch (Exception e)
            {
                base.ControllerCommunication.PublishError("ControllerXFe_24P.MeasureMultiBoard; Exception Caught. Ending Assay  {0} {1}", new object[] { e.Message, e.InnerException });
                // The exception is handled and logged before the action is closed and the
                // exception is rethrown.
                ExceptionHelper.HandleException(e);
                this.EndAction(false, 41);
                throw e;
            }
            // Reached only on success, because a failure leaves through the throw above.
            return false;
        }


        /// <summary>
        /// Forwards to Measure, so the XFe engine switch also decides which Measure runs here.
        /// </summary>
        public override bool Measure2(MeasureInfo MeasureData)
        {
            return Measure(MeasureData);
        }


        /// <summary>
        /// Brings the tray set point and heater state in line with the monitoring info, then raises
        /// an overlay and an audit entry when the temperature is out of range. It does nothing
        /// while disconnected or without a temperature controller.
        /// </summary>
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {
            if (this.ControllerTemperature == null)
            {
                return;
            }
            if (!base.ControllerCommunication.Connected)
            {
                return;
            }
            // The tray set point is pushed only when it differs, so repeated calls with a steady
            // target send nothing.
            if (this.ControllerTemperature.CurrentTrayTargetTemperature != this._TemperatureMonitoringInfo.TemperatureTarget)
            {
                this.ControllerTemperature.TrayHeaterSetTemperature = this._TemperatureMonitoringInfo.TemperatureTarget;
            }
            // A change of heater status also switches the manifold heater to the same state.
            if (((ControllerTemperatureXFe_24P)ControllerTemperature).TrayHeaterStatus != this._TemperatureMonitoringInfo.HeaterStatus)
            {
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", this._TemperatureMonitoringInfo.HeaterStatus.ToString());
                this.ControllerTemperature.TrayHeaterStatus = this._TemperatureMonitoringInfo.HeaterStatus;
                ((ControllerTemperatureXFe_24P)ControllerTemperature).ManifoldHeaterStatus = this._TemperatureMonitoringInfo.HeaterStatus;
            }
            if (this._TemperatureMonitoringInfo.Active)
            {
                // The alarm needs an active monitor, an out-of-range reading and FireAlararm true.
                // With FireAlararm false the set point and heater changes above still apply.
                if ((this._TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange) && (FireAlararm == true))
                {
                    ClientAttentionRequestedEventArgs args = null;
                    args = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.SetOverlayInfo, "Temperature is out of acceptable range.", false);
                    this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(args);
                    base.ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.InstrumentLog, "Temperature: " + currentTemperature.ToString() + " is out of range.");
                }
            }
        }

        /// <summary>
        /// Adds a cut-off on top of the base check: any cartridge expiring before the fixed date is
        /// rejected.
        /// </summary>
        public override bool IsCartridgeTooOld(DateTime expirationDate)
        {

            // When the base already reports the cartridge as too old, that result is returned
            // without the extra check.
            bool tooOld = base.IsCartridgeTooOld(expirationDate);

            if (tooOld == false)
            {
                // The comparison uses the full DateTime, so an expiration at midnight on the
                // cut-off day passes.
                DateTime validation24P = new DateTime(2024, 7, 18);
                if (expirationDate < validation24P)
                {
                    TraceHelper.WriteInfo("IsCartridgeTooOld; Cartridge is too old for instrument");
                    tooOld = true;
                }
            }

            return tooOld;
        }


        /// <summary>
        /// Switches off every status LED other than the requested color, then lights the requested
        /// one. Returns the previous color. Any exception is swallowed and the current color is
        /// returned.
        /// </summary>
        public override LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            try
            {
                TraceHelper.WriteInfo("StatusLEDOn; Setting LED STATUS Color " + color.ToString());
                // Before InitInterfaces no LED is changed and the last recorded colour is
                // returned.
                if (ControllerMonitoring == null)
                    return _currentLED;

                LEDColor retVal = _currentLED;


                // Lit LEDs other than the requested one are switched off first. For Green, a lit
                // blue LED is switched off here and switched on again by the switch below.
                if ((ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLED && color != LEDColor.Amber)
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLED = false;
                if ((ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLED && color != LEDColor.Blue)
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLED = false;
                if ((ControllerMonitoring as ControllerMonitoringXFe_24P).RedLED && color != LEDColor.Red)
                    (ControllerMonitoring as ControllerMonitoringXFe_24P).RedLED = false;

                // A colour without a case lights nothing but is still recorded as the current
                // colour.
                switch (color)
                {                    
                    case LEDColor.Amber:
                        (ControllerMonitoring as ControllerMonitoringXFe_24P).AmberLED = true;
                        break;
                    case LEDColor.Blue:
                    // Green is shown on the blue LED.
                    case LEDColor.Green:
                        (ControllerMonitoring as ControllerMonitoringXFe_24P).BlueLED = true;
                        break;
                    case LEDColor.Red:
                        (ControllerMonitoring as ControllerMonitoringXFe_24P).RedLED = true;
                        break;
                }
                
                _currentLED = color;

                // The event carries the new colour, while the method returns the old one.
                if (publishEvent)
                    EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);

                return retVal;
            }
            catch
            {

            }
            // Reached only when the try threw, and then no event is published.
            return _currentLED;
        }

        #endregion Protocol Execution

        /// <summary>
        /// Skipped while disconnected. Otherwise the base fields are filled, the PIC24 revision is
        /// added with two decimals (for example 1.5 as "1.50"), and the config is saved.
        /// </summary>
        public virtual void FillVersionInfo(XFeVersionInfo vInfo)
        {
            if (!base.ControllerCommunication.Connected)
                return;

            base.FillVersionInfo(vInfo);
            vInfo.Pic24Version = (ControllerMonitoring as ControllerMonitoringXFe_24P).Pic24Revision.ToString("F2");

            base.ConfigurationService.SaveInstrumentConfigurationData();
        }

        #region LOAD FIRMWARE
        public override double GetRevisionFromS19File(string FileName)
        {
            return base.GetRevisionFromS19File(FileName);
        }

        /// <summary>
        /// EO boards accept only one part number. Two other part numbers are restricted to the
        /// analyzer, and one of those also needs a .hex file. Anything not rejected is accepted.
        /// </summary>
        public override bool IsFirmwareCompatible(string FileName, BoardAddress Board)
        {
            

            // The part number is the first 11 characters of the file name, or "" for short names.
            string PartNumber = GetPartNumberFromS19FileName(FileName);
            bool HexFile = false;
            if (FileName.ToUpper().EndsWith(".HEX"))
                HexFile = true;
            TraceHelper.WriteDebug("IsFirmwareCompatible; PartNumber = {0}", FileName);
            // For EO1 or EO2 any other part number is rejected, including the "" returned for a
            // short name.
            if (string.Equals(PartNumber, "S7850-80103") == false && Board == BoardAddress.EO1)
                return false;
            if (string.Equals(PartNumber, "S7850-80103") == false && Board == BoardAddress.EO2)
                return false;

            if (string.Equals(PartNumber,"S7850-80101") == true && Board != BoardAddress.Analyzer)
                return false;
            if (string.Equals(PartNumber, "S7850-80102") == true && Board != BoardAddress.Analyzer)
                return false;
            // The hex rule is tested after the analyzer rule, so this part number needs both the
            // analyzer board and a .hex file.
            if (string.Equals(PartNumber, "S7850-80102") == true && HexFile != true)
                return false;

            // An empty part number passes for the analyzer and for every board other than EO1 and
            // EO2.
            return true;
        }

        public override string GetPartNumberFromS19FileName(string FileName)
        {
            // Path.GetFileName strips the folder, so only the bare name is measured. For example a
            // 20-character name gives its first 11 characters.
            string fileOnly = System.IO.Path.GetFileName(FileName);

            // The first 11 characters of the file name are the part number. Names shorter than 14
            // give "".
            if (fileOnly.Length < 14)
                return "";
            else
                return fileOnly.Substring(0, 11);
        }

        public override double GetRevisionFromS19FileName(string FileName)
        {
            string fileOnly = System.IO.Path.GetFileName(FileName);
            // The revision is the digit at position 13 plus the two digits at 16 and 17 divided by
            // 100. For example, digits "1" and "05" give 1.05. Names shorter than 21 give 0, and
            // non-digits there make Convert throw.
            if (fileOnly.Length < 21)
                return 0;
            else
            {
                int majorRev = System.Convert.ToInt32(fileOnly.Substring(13, 1));
                int minorRev = System.Convert.ToInt32(fileOnly.Substring(16, 2));
                // For example a major digit of 2 and minor digits "10" give 2.10.
                return majorRev + ((minorRev) / (100d));
            }
        }

        /// <summary>
        /// Reports compatible for every board and only traces the call.
        /// </summary>
        public override bool IsEOFirmwareCompatible(bool SendMessage = false)
        {
            TraceHelper.WriteDebug("IsEOFirmwareCompatible; Called ");
            return true;
        }

        /// <summary>
        /// The return value is inverted on the early exits: incompatible, not newer or prepare
        /// failed all return true. Otherwise it returns the loader result. Hex files are compared
        /// against the PIC24 revision; other analyzer files are compared against the controller
        /// firmware revision.
        /// </summary>
        public override bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askForUserInput = true)
        {
            TraceHelper.WriteInfo("LoadFirmwareOnBoard; LoadFirmwareOnBoard Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());
            // The baud rate is captured before any change so it can be restored after a non-hex
            // load.
            int BaudRate = base.ControllerCommunication.BaudRate;
            MIRONO.Infrastructure.Events.FirmwareLoadEvent EventName = this.EventAggregator.GetEvent<MIRONO.Infrastructure.Events.FirmwareLoadEvent>();
            // With no connection an error event with info 1 is published before the exception is
            // thrown.
            if (!base.ControllerCommunication.Connected)
            {
                MIRONO.Infrastructure.Events.LoadFirmwareChange Event = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Error, Board, 1);
                EventName.Publish(Event);
                throw new XFEInstrumentControllerException("Lost communication", XFEInstrumentControllerExceptionType.InstrumentControllerExceptionType_CommunicationIssue);
            }
            GetPartNumberFromS19FileName(FileName);
            // A name under 21 characters gives 0, so such a file is treated as not newer than any
            // revision of 0 or more.
            double Rev = GetRevisionFromS19FileName(FileName);
            if (IsFirmwareCompatible(FileName, Board) == false)
            {
                if (askForUserInput == true)
                    this.RequestDisplayError("Load Firmware Failure", "Revision is not compatible.", ClientAttentionRequest.FirmwareError, LEDColor.Red);
                MIRONO.Infrastructure.Events.LoadFirmwareChange Event = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Error, Board, 2);
                EventName.Publish(Event);
                // Events carry an info code: 1 for lost communication or a prepare failure, 2 for
                // incompatible and 4 for not newer.
                return true;
            }
            bool HexFile = false;
            if (FileName.ToUpper().EndsWith(".HEX"))
                HexFile = true;
            double CurrentRev = 0;
            // For example a .hex file of 1.05 is compared against a PIC24 revision of 1.04 and
            // counts as newer.
            if (HexFile)
            {
                CurrentRev = (double)ControllerMonitoring.GetSpecialProperty("Pic24Revision");
            }
            else
            {
                CurrentRev = base.ControllerCommunication.FirmwareRevision;
            }
            if (Board == BoardAddress.Analyzer)
            {
                if (Rev <= CurrentRev)
                {
                    TraceHelper.WriteInfo($"LoadFirmwareOnBoard; File version {Rev}. Version of {Board}: {CurrentRev}");
                    MIRONO.Infrastructure.Events.LoadFirmwareChange Event = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Warning, Board, 4);
                    EventName.Publish(Event);
                    if (askForUserInput == true)
                    {
                        WaitForUserAction(@"Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.Question, "");

                        // EndCurrentAction set by the user's answer means the load was declined.
                        if (this.EndCurrentAction == true)
                        {
                            Event.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Cancelled;
                            Event.Info = 1;                     //Cancelled
                            EventName.Publish(Event);
                            return true;
                        }
                    }
                    else
                    {
                        // Without user input a file that is not newer is never loaded. The event
                        // type changes to LoadControllerFirmwareError with info 1.
                        Event.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.LoadControllerFirmwareError;
                        Event.Info = 1;  //Cancel automatic firmware load.
                        EventName.Publish(Event);

                        return true;
                    }
                }
            }
            else
            {
                // EO boards are compared against their own revision from the communication layer,
                // for both hex and non-hex files.
                double CurrentEORev = base.ControllerCommunication.GetEOFirmwareRevision(Board);
                if (Rev <= CurrentEORev)
                {

                    TraceHelper.WriteInfo($"LoadFirmwareOnBoard; File version {Rev}. Version of {Board}: {CurrentEORev}");
                    MIRONO.Infrastructure.Events.LoadFirmwareChange Event = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Warning, Board, 4);
                    EventName.Publish(Event);
                    if (askForUserInput == true)
                    {
                        WaitForUserAction(@"Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.Question, "");

                        if (this.EndCurrentAction == true)
                        {
                            Event.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Cancelled;
                            Event.Info = 1;                     //Cancelled
                            EventName.Publish(Event);
                            return true;

                        }
                    }
                    else
                    {
                        Event.Type = MIRONO.Infrastructure.Events.LoadFirmwareChangeType.LoadControllerFirmwareError;
                        Event.Info = 1;  //Cancel automatic firmware load.
                        EventName.Publish(Event);

                        return true;
                    }
                }
            }
            //*******************************************************************
            //Return motors to park
            //*******************************************************************
            base.ControllerMotor.HomeAxis(MIRONO.Client.Domain.MotorAxis.Z);
            base.ControllerMotor.HomeAxis(MIRONO.Client.Domain.MotorAxis.X);
            // The two HomeAxis calls above are followed by direct home commands for Z and X, with
            // pauses of 500, 1000 and 1000 ms before the prepare step.
            System.Threading.Thread.Sleep(500);
            (base.ControllerMotor as ControllerMotorBase).SendHomeAxisCommand(MIRONO.Client.Domain.MotorAxis.Z);
            System.Threading.Thread.Sleep(1000);
            (base.ControllerMotor as ControllerMotorBase).SendHomeAxisCommand(MIRONO.Client.Domain.MotorAxis.X);
            System.Threading.Thread.Sleep(1000);
            //*******************************************************************
            if (base.ControllerLoader.PrepareLoadFirmwareOnBoard(Board, FileName))
            {
                // A true result from the prepare step means failure. The load is abandoned and
                // true is returned.
                TraceHelper.WriteInfo("LoadFirmwareOnBoard; Prepare load return error");
                MIRONO.Infrastructure.Events.LoadFirmwareChange Event = new MIRONO.Infrastructure.Events.LoadFirmwareChange(MIRONO.Infrastructure.Events.LoadFirmwareChangeType.Error, Board, 1);
                EventName.Publish(Event);
                return true;
            }

            // Non-hex loads run at 9600 baud. The previous baud rate is restored afterwards, and
            // the pause after reconnecting gives the board time to restart.
            if(HexFile == false)
            {
                base.ControllerCommunication.Disconnect();
                base.ControllerCommunication.BaudRate = 9600;
                base.ControllerCommunication.Connect();
                System.Threading.Thread.Sleep(1000);
            }
            bool bResult = false;

            // The loader runs between the two baud-rate switches for non-hex files.
            bResult = base.ControllerLoader.LoadFirmware(Board, FileName, ForcePowerCycle);

            if (HexFile == false)
            {
                base.ControllerCommunication.Disconnect();
                base.ControllerCommunication.BaudRate = BaudRate;
                base.ControllerCommunication.Connect();
                System.Threading.Thread.Sleep(2000);
            }

            // The loader's result is returned unchanged. On this path the baud rate has been
            // switched and restored for non-hex files.
            return bResult;
        }

        /// <summary>
        /// Sets the flag in the base and also writes it straight to the EEPROM.
        /// </summary>
        public override void SetFirstUseFlag(bool status)
        {
            // The base flag is set first, then the EEPROM slot is written through
            // SaveSettingToEEPROM.
            base.SetFirstUseFlag(status);
            SaveSettingToEEPROM("FirstUse", status);
        }
        #endregion LOAD FIRMWARE
        #region WAND BARCODE

        /// <summary>
        /// Reflects the wand state kept by InitInterfaces and OnBarcodeEvent.
        /// </summary>
        public override bool BarcodeWandConnected { get { return _barcodeWandConnected; } }

        /// <summary>
        /// Reads and writes the wand's ListenToWand, so it requires the wand created in
        /// InitInterfaces.
        /// </summary>
        public override bool BarcodeWandEnabled
        {
            get
            {
                return (ControllerWandBarcode as ControllerBarcodeWandXFe_24P).ListenToWand;
            }
            set
            {
                (ControllerWandBarcode as ControllerBarcodeWandXFe_24P).ListenToWand = value;
            }
        }

        /// <summary>
        /// Runs on the background thread named in the subscription, and it changes only the
        /// connected flag.
        /// </summary>
        private void OnBarcodeEvent(BarcodeEventArgs barcodeEventArgs)
        {
            if (ControllerWandBarcode == null)
                return;

            // Events from other wand models are ignored.
            if (barcodeEventArgs.Model != (ControllerWandBarcode as ControllerBarcodeWandXFe_24P).Model)
                return;

            // Only Connected and Disconnected change the flag, and every other event type is
            // ignored.
            switch (barcodeEventArgs.EventType)
            {
                case BarcodeEventType.Connected:
                    {
                        _barcodeWandConnected = true;
                        break;
                    }
                case BarcodeEventType.Disconnected:
                    {
                        _barcodeWandConnected = false;
                        break;
                    }
                default:
                    break;
            }
        }
        #endregion WAND BARCODE
        #region Audit Log

        /// <summary>
        /// Builds one audit and trace line with the software version, serial number and, on
        /// success, every firmware revision. EO boards are addressed as 1 to NumEOBoards.
        /// </summary>
        public override void doConnectionStatus(ConnectionDescriptor Connection, bool Success)
        {
            // The version comes from the ProductVersion of the executing assembly.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string version = myFileVersionInfo.ProductVersion;
            
            string s;
            if (Connection == ConnectionDescriptor.Instrument)
            {
                s = @"doConnectionStatus; " + Connection.ToString() + " Version: " + version + " Serial: " + this.InstrumentSerialNumber;
                if (Success == true)
                {
                    s = s + " Firmware: " + base.ControllerCommunication.FirmwareRevision.ToString();
                    // For example with two EO boards the line gets EOBoard1 and EOBoard2 entries,
                    // read from board addresses 1 and 2.
                    for (int i = 0; i < ControllerEO.NumEOBoards; i++)
                    {
                        s = s + " EOBoard" + (i + 1).ToString() + " Firmware: " + base.ControllerCommunication.GetEOFirmwareRevision((BoardAddress)(i + 1)).ToString();
                    }
                    s = s + " PIC 24: " + (ControllerMonitoring as ControllerMonitoringXFe_24P).Pic24Revision.ToString("F2");
                    s = s + " Success = " + Success.ToString();
                }
                else
                {
                    // A failed instrument connection records only the success flag, without
                    // firmware revisions.
                    s = s + " " + Success.ToString();
                }
            }
            else
            {
                s = Connection.ToString() + " " + Success.ToString();
            }
            // The same text goes to the audit log as a connect or disconnect entry and to the
            // trace.
            base.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.ConnectDisconnect, s);
            TraceHelper.WriteInfo(s);
        }
        #endregion Audit Log
    }
}
