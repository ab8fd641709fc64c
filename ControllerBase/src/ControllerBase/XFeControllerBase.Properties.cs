/*
 * Runs plate load, plate eject and agitation on named worker threads, each guarded by its own
 * thread field so that a call made while the previous one is still running is turned away. The
 * rest of this part of the controller is state and settings access: most properties wrap a backing
 * field, and a few also save to the configuration service or to EEPROM hooks, which do nothing
 * here. Serial numbers are checked for length and digits, then mapped to an instrument descriptor
 * by their first two non-zero digits. The motor, monitoring and injection setters attach or detach
 * this controller's event handlers as their sub-controllers are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// Starts a plate load and returns true when the load was not started or did not succeed.
        /// It returns false when the load finished with PlateLoaded, or when a new worker thread
        /// was started. The LoadPlateInfo passed to ExecuteLoadPlate carries the message, the
        /// attention request and whether the plate barcode should be read.
        /// </summary>
        public bool DoLoadPlate(bool SeperatedThread = true, string Message = "",
            ClientAttentionRequest Request = ClientAttentionRequest.PlateLoadRequest, bool readPlateBarcode = false)
        {
            TraceHelper.WriteInfo("DoLoadPlate; Do Load plate was called");
            var Info = new LoadPlateInfo(Message, Request, false, readPlateBarcode);
            // In the synchronous path ExecuteLoadPlate runs on the caller's thread, so
            // LastLoadPlateResult already holds this load's outcome when it is checked below.
            if (!SeperatedThread)
            {
                ExecuteLoadPlate(Info);
                if (LastLoadPlateResult != XFELoadPlateResultType.PlateLoaded)
                    return true;
                return false;
            }

            // A running strip-cartridge thread blocks a plate load, so the two tray operations
            // never run at once on separate threads.
            if (_RunThreadStripCartridge != null)
            {
                if (_RunThreadStripCartridge.IsAlive)
                    return true;
                // A thread that has finished is dropped here, so that the next check and the new
                // thread below start from a clean field.
                _RunThreadStripCartridge = null;
            }

            if (_RunThreadLoadPlate != null)
            {
                if (_RunThreadLoadPlate.IsAlive)
                    return true;
                _RunThreadLoadPlate = null;
            }

            // Runs in the background through the object overload of ExecuteLoadPlate. The caller
            // gets false right away and has to read LastLoadPlateResult later to learn the
            // outcome.
            _RunThreadLoadPlate = new Thread(ExecuteLoadPlate);
            _RunThreadLoadPlate.Name = "LoadPlateThread";
            _RunThreadLoadPlate.Start(Info);

            return false;
        }

        /// <summary>
        /// Starts a plate eject. It returns true only when an earlier eject thread is still alive,
        /// and false otherwise, including after a synchronous eject.
        /// </summary>
        public bool DoEjectPlate(bool SeperatedThread = true, string Message = "",
            ClientAttentionRequest Request = ClientAttentionRequest.PlateEjectRequest)
        {
            TraceHelper.WriteInfo("DoEjectPlate; Do Eject Plate was called");
            // For a protocol assay the default eject request is swapped for a user-action request;
            // any other request passes through unchanged. CurrentAssay has to hold an XfeAssay
            // here, because the cast is not checked.
            if (((XfeAssay) CurrentAssay).AssayType == AssayType.Protocol &&
                Request == ClientAttentionRequest.PlateEjectRequest) Request = ClientAttentionRequest.UserActionRequest;
            var Info = new LoadPlateInfo(Message, Request);
            if (!SeperatedThread)
            {
                ExecuteEjectPlate(Info);
                return false;
            }

            // Only one eject thread at a time: a live thread makes the call return true without
            // starting another.
            if (_RunThreadEjectPlate != null)
            {
                if (_RunThreadEjectPlate.IsAlive)
                    return true;
                _RunThreadEjectPlate = null;
            }

            _RunThreadEjectPlate = new Thread(ExecuteEjectPlate);
            _RunThreadEjectPlate.Name = "EjectPlateThread";
            _RunThreadEjectPlate.Start(Info);

            return false;
        }

        /// <summary>
        /// Switches agitation on or off on a worker thread, after setting the agitation parameters
        /// on the motor controller. It returns true when an agitate thread is still running, or
        /// when the tray check fails on switch-on. It returns false once the thread has been
        /// started.
        /// </summary>
        public bool DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile)
        {
            TraceHelper.WriteInfo("DoSetAgitateStatus; Do Set Agitate Status was called {0}", Status);

            if (_RunThreadAgitate != null)
            {
                if (_RunThreadAgitate.IsAlive)
                    return true;
                _RunThreadAgitate = null;
            }

            if (Status)
            {
                // CheckTrayContent(true) must report OK before agitation starts. On any other
                // result the X motor is still moved to POS_AGITATE, but no thread is started and
                // the call returns true.
                var iRes = CheckTrayContent(true);
                if (iRes != XFEMoveResultType.OK)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.POS_AGITATE;
                    return true;
                }

                ControllerMotor.XMotorPosition = MotorPosition.POS_AGITATE;

                // Read barcode
                var plateType = _controllerBarcode.GetPlateType();
                // The three values start at 0, and 0 is later read as "leave the motor setting
                // unchanged".
                var speed = 0;
                var strokeLength = 0;
                var dwellTime = 0;
                // AutoSave is held false while the agitation values are written and set back to
                // true afterwards. It ends up true on both branches, whatever it was before the
                // call.
                _controllerMotor.AutoSave = false;
                // from plate
                if (useSettingsFromPlateFile && PlateService.IsPlateTypeAvailable(plateType))
                {
                    // Plate-file values are used only when the caller asks for them and
                    // PlateService knows the plate type read from the barcode. Otherwise the
                    // agitator section of the instrument configuration supplies them.
                    speed = PlateService.AgitateSpeedFromPlateType(plateType);
                    strokeLength = PlateService.StrokeLengthFromPlateType(plateType);
                    dwellTime = PlateService.DwellTimeFromPlateType(plateType);
                }
                else // from config
                {
                    speed = ((XfeConfigurationData) _configurationService.InstrumentConfigurationData).Agitator.Speed;
                    strokeLength = ((XfeConfigurationData) _configurationService.InstrumentConfigurationData)
                        .Agitator.StrokeLength;
                    dwellTime = ((XfeConfigurationData) _configurationService.InstrumentConfigurationData)
                        .Agitator.DwellTime;
                }

                // For example, a plate type with speed 0 and stroke length 5 changes only the
                // stroke length; the motor keeps whatever speed it had last, which may come from
                // an earlier plate.
                if (speed != 0) _controllerMotor.AgitationSpeed = speed;
                if (strokeLength != 0) _controllerMotor.AgitationStrokeLength = strokeLength;
                if (dwellTime != 0) _controllerMotor.AgitationDwellTime = dwellTime;
                _controllerMotor.AutoSave = true;
            }
            else
            {
                // When agitation is switched off, the configuration values are always written
                // back, zeros included, which restores the defaults after a plate-specific run.
                _controllerMotor.AutoSave = false;
                // From config file
                _controllerMotor.AgitationSpeed =
                    ((XfeConfigurationData) _configurationService.InstrumentConfigurationData).Agitator.Speed;
                _controllerMotor.AgitationStrokeLength =
                    ((XfeConfigurationData) _configurationService.InstrumentConfigurationData).Agitator.StrokeLength;
                _controllerMotor.AgitationDwellTime =
                    ((XfeConfigurationData) _configurationService.InstrumentConfigurationData).Agitator.DwellTime;
                _controllerMotor.AutoSave = true;
            }

            // The boxed Status is handed to ExecuteSetAgitateStatus, which does the actual
            // switching on this new thread.
            _RunThreadAgitate = new Thread(ExecuteSetAgitateStatus);
            _RunThreadAgitate.Name = "AgitateThread";
            _RunThreadAgitate.Start(Status);
            return false;
        }

        /// <summary>
        /// The base controller reports no barcode wand; subclasses with a wand override both
        /// properties. The base setter of BarcodeWandEnabled ignores the value.
        /// </summary>
        public virtual bool BarcodeWandConnected
        {
            get { return false; }
        }

        public virtual bool BarcodeWandEnabled
        {
            get { return false; }
            set { }
        }

        public bool InitialAutozeroValid
        {
            get { return _initialAutozeroValid; }
        }

        //-------------------------------------------------------------------------------
        public TimeSpan AutozeroCalibrationDuration
        {
            // These calibration durations are read live from the calibration engines and are not
            // cached on the controller.
            get { return _AutozeroCalibrationEngine.CalibDuration; }
        }
        //---------------------------------------------------------------------------

        public TimeSpan CoarseCalibrationDuration
        {
            get { return AutoLEDCalibrationEngine.CalibCoarseDuration; }
        }
        //---------------------------------------------------------------------------
        public TimeSpan FineCalibrationDuration
        {
            get { return AutoLEDCalibrationEngine.CalibFineDuration; }
        }
        //---------------------------------------------------------------------------

        public long CartridgeDetectionOFF
        {
            get { return _cartridgeDetectionOFF; }
            set { _cartridgeDetectionOFF = value; }
        }
        //---------------------------------------------------------------------------

        public long CartridgeDetectionON
        {
            get { return _cartridgeDetectionON; }
            set { _cartridgeDetectionON = value; }
        }

        //---------------------------------------------------------------------------

        public double CartridgeDetectionRatio
        {
            get { return _cartridgeDetectionRatio; }
            set { _cartridgeDetectionRatio = value; }
        }

        //---------------------------------------------------------------------------
        public TimeSpan PreCalibrationDuration
        {
            get { return _precalibrationDuration; }
            set { _precalibrationDuration = value; }
        }

        //---------------------------------------------------------------------------
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        //---------------------------------------------------------------------------
        public bool CreateCalibrationDebugFile
        {
            get { return _createCalibrationDebugFile; }
            set
            {
                // Besides the local field, the flag is copied into the instrument configuration
                // and saved at once, so it persists across restarts.
                _createCalibrationDebugFile = value;
                InstrumentConfigurationData.CreateDebugFile = value;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }

        public XFELoadCartridgeResultType LastLoadCartridgeResult
        {
            get { return _lastCartridgeResult; }
            set { _lastCartridgeResult = value; }
        }

        public XFEStripCartridgeResultType LastStripCartridgeResult
        {
            get { return _lastStripCartridgeResult; }
            set { _lastStripCartridgeResult = value; }
        }

        public XFELoadPlateResultType LastLoadPlateResult
        {
            get { return _lastPlateResult; }
            set { _lastPlateResult = value; }
        }

        public XFEMoveResultType LastMoveResult
        {
            get { return _lastMoveResult; }
            set { _lastMoveResult = value; }
        }

        public virtual InstrumentDescriptor Descriptor
        {
            get { return _ControllerDescriptor; }
        }

        /// <summary>
        /// The base controller reports hardware mode; a simulation subclass overrides this, and the
        /// InstrumentSerialNumber setter uses it to skip the EEPROM write.
        /// </summary>
        public virtual bool SimulationMode
        {
            get { return false; }
        }

        public IInstrumentType InstrumentType
        {
            get { return _InstrumentType; }
        }

        public bool PreCalibrating
        {
            get { return _preCalibrating; }
            set { _preCalibrating = value; }
        }

        public bool CartridgeOnTray
        {
            get { return _cartridgeOnTray; }
            set { _cartridgeOnTray = value; }
        }

        public bool LastMeasureIsValid
        {
            get { return _LastMeasureIsValid; }
            set { _LastMeasureIsValid = value; }
        }

        public object CurrentAssay
        {
            get { return _currentAssay; }
            set
            {
                // The value is stored as XfeAssay. A non-null assay is stamped with
                // InstrumentSerialNumber, which runs the validating getter and can clear a stored
                // serial that fails the check.
                _currentAssay = value as XfeAssay;
                if (value != null) _currentAssay.InstrumentSerialNumber = InstrumentSerialNumber;
            }
        }

        public string BarcodeFromUser
        {
            get { return _barcodeFromUser; }
            set { _barcodeFromUser = value; }
        }

        public bool UseCartridgeDetection
        {
            get { return _useCartridgeDetection; }
            set { _useCartridgeDetection = value; }
        }

        public bool CartridgeWasLoaded
        {
            get { return _cartridgeWasLoaded; }
            set { _cartridgeWasLoaded = value; }
        }

        public bool CartridgeDetected
        {
            get { return _cartridgeDetected; }
            set { _cartridgeDetected = value; }
        }

        public bool AskForBarcode
        {
            get { return _askForBarcode; }
            set { _askForBarcode = value; }
        }

        public bool ActionCanBeRetried
        {
            get { return _actionCanBeRetried; }
            set { _actionCanBeRetried = value; }
        }

        public bool CellPlateLoaded
        {
            get { return _plateWasLoaded; }
            set
            {
                // Loading or unloading a cell plate also sets PlateOnTray. So setting either this
                // or CalibrantPlateLoaded to false clears PlateOnTray even while the other flag is
                // still true.
                _plateWasLoaded = value;
                _plateOnTray = value;
            }
        }

        public bool CalibrantPlateLoaded
        {
            get { return _cplateWasLoaded; }
            set
            {
                _cplateWasLoaded = value;
                _plateOnTray = value;
            }
        }

        public bool PlateOnTray
        {
            get { return _plateOnTray; }
            set { _plateOnTray = value; }
        }


        //---------------------------------------------------------------------------

        public double DefaultAtmPressure
        {
            get
            {
                // Every read fetches the value from configuration again and refreshes the cached
                // field, so the getter reflects changes made through the configuration service.
                _atmPressure = _configurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);
                return _atmPressure;
            }
            set
            {
                _atmPressure = value;
                // The value is written with the invariant culture, so 101.325 is stored as
                // "101.325" and not "101,325" on a comma-decimal system.
                _configurationService.Set(
                    ConfigurationSetting.AtmosphericPressure,
                    _atmPressure.ToString(CultureInfo.InvariantCulture),
                    "");
                _configurationService.SaveInstrumentConfigurationData();
                // The configuration is saved first, then the value goes to EEPROM, which does
                // nothing unless a subclass overrides SaveSettingToEEPROM.
                SaveSettingToEEPROM("AtmosphericPressure", _atmPressure);
            }
        }

        public bool IgnoreError
        {
            get { return _ignoreError; }
            set { _ignoreError = value; }
        }

        public bool EndCurrentAction
        {
            get { return _endAction; }
            set { _endAction = value; }
        }

        public bool NeedToInterruptAssay
        {
            get { return _needToInterruptAssay; }
            set { _needToInterruptAssay = value; }
        }

        public IXFECalibrationPreSteps PreCalibrationStepsSettings
        {
            get { return _PreCalibrationStepsSettings; }
        }

        /// <summary>
        /// The pre-calibration timing properties have no fields of their own; each one reads and
        /// writes straight through to the pre-calibration steps settings object.
        /// </summary>
        public int PreCalibrationWaitTime
        {
            get { return _PreCalibrationStepsSettings.WaitTime; }
            set { _PreCalibrationStepsSettings.WaitTime = value; }
        }

        public int PreCalibrationMixTime
        {
            get { return _PreCalibrationStepsSettings.MixTime; }
            set { _PreCalibrationStepsSettings.MixTime = value; }
        }

        public int PreCalibrationNumCycles
        {
            get { return _PreCalibrationStepsSettings.NumMixWaitCycles; }
            set { _PreCalibrationStepsSettings.NumMixWaitCycles = value; }
        }

        public int PreCalibrationWaitAfterLoading
        {
            get { return _PreCalibrationStepsSettings.WaitAfterLoading; }
            set { _PreCalibrationStepsSettings.WaitAfterLoading = value; }
        }

        public int PreCalibrationWaitAfterLoadingAdjustment
        {
            get { return _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment; }
            set { _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = value; }
        }
        //-------------------------------------------------------------------------------

        public CXFECalibration Calibration
        {
            get { return _Calibration; }
            set
            {
                _Calibration = value;
                // Each time a calibration is assigned, the settings derived from it are reloaded
                // at once, so the controller never keeps settings from the previous calibration.
                LoadCalibrationSettings(false, true);
            }
        }
        //-------------------------------------------------------------------------------

        public CXFERawData CurrentData
        {
            get { return _RawData; }
            set { _RawData = value; }
        }
        //-------------------------------------------------------------------------------

        public List<InstructionBase> RunningProtocolList
        {
            get { return _runningProtocolList; }
        }
        //-------------------------------------------------------------------------------

        public IXFECalibrationConfiguration CalibrationConfig
        {
            get { return _CalibrationConfig; }
        }
        //-------------------------------------------------------------------------------

        public double LastTrayTemperature
        {
            get { return _lastTrayTemperature; }
        }
        //-------------------------------------------------------------------------------

        public bool NeedToOpenTray
        {
            get { return _needToOpenTray; }
            set { _needToOpenTray = value; }
        }
        //-------------------------------------------------------------------------------

        public bool OpenTrayForBarcode
        {
            get { return _openTrayForBarcode; }
            set { _openTrayForBarcode = value; }
        }
        //-------------------------------------------------------------------------------

        public CXFEProbesMonitor XFEProbesMonitor
        {
            get { return _ProbesMonitor; }
        }
        //-------------------------------------------------------------------------------

        public CXFETrayMonitor XFETrayMonitor
        {
            get { return _TrayMonitor; }
        }
        // ------------------------------------------------------------------------------

        public IConfigurationService ConfigurationService
        {
            get { return _configurationService; }
        }

        /// <summary>
        /// The Monitoring, Motor and Injection setters read ControllerCommunication.SimulationMode,
        /// so this property has to be set before any of them.
        /// </summary>
        public IControllerCommunication ControllerCommunication
        {
            get { return _controllerCommunication; }
            set { _controllerCommunication = value; }
        }

        /// <summary>
        /// Validates a serial number and also returns a user-facing message. Unlike
        /// IsSerialNumberValid it accepts 6 digits as well as 8, unless forceDouble0 demands 8.
        /// With serialNumber null it checks the stored InstrumentSerialNumber.
        /// </summary>
        public bool IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber = null,
            bool forceDouble0 = false)
        {
            var serial = InstrumentSerialNumber;
            errorMessage = "";
            if (serialNumber != null) serial = serialNumber;

            // For example, "1234567" (7 characters) fails here; with forceDouble0 the message
            // states the 8-digit rule and otherwise the 6-or-8 rule.
            if (serial.Length != 8 && serial.Length != 6)
            {
                if (forceDouble0)
                    errorMessage = "Serial number consists of 8 digits.";
                else
                    errorMessage = "Serial number must have 8 or 6 digits.";
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : Length is {0}", serial.Length);
                return false;
            }

            // A 6-digit serial passes the first length check but is turned away here when
            // forceDouble0 is set.
            if (serial.Length != 8 && forceDouble0)
            {
                errorMessage = "Serial number consists of 8 digits.";
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : Length is {0}", serial.Length);
                return false;
            }

            //  only numbers
            foreach (var ch in serial)
                if ((ch < 48) || (ch > 57))
                {
                    // Any character outside the ASCII range '0' to '9' (codes 48 to 57) ends the
                    // check, including signs, spaces and letters.
                    errorMessage = "Serial number consists of 8 digits (0-9).";
                    TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : NOT A NUMBER");
                    return false;
                }

            // Indexing serial[0] and serial[1] is safe at this point because the length has already been
            // checked to be 6 or 8.
            if ((serial[0] != '0' || serial[1] != '0') && forceDouble0)
            {
                errorMessage = "Serial number must start with 00.";
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : it should start by 00 ");
                return false;
            }

            // The last check compares the serial's family with this controller's Descriptor. For
            // example, "00421234" maps to XFE, so it passes only on an XFE controller.
            var serialDescriptor = InstrumentDescriptorFromSerial(serial);
            if (serialDescriptor != Descriptor)
            {
                errorMessage = "Invalid serial number for this instrument type.";
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : Descriptor does not match: " +
                                       Descriptor + " " + serialDescriptor);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A stricter variant with no message: it accepts exactly 8 digits, whatever forceDouble0
        /// says, and applies the same 00 and descriptor checks.
        /// </summary>
        public bool IsSerialNumberValid(string serialNumber = null, bool forceDouble0 = false)
        {
            var serial = "";
            if (serialNumber != null)
                serial = serialNumber;
            else
                serial = InstrumentSerialNumber;

            // Only 8 digits pass here, and that length also guarantees serial[0] and serial[1] exist for
            // the 00 check below.
            if (serial.Length != 8)
            {
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : Length is {0}", serial.Length);
                return false;
            }

            //  only numbers
            foreach (var ch in serial)
                if ((ch < 48) || (ch > 57))
                {
                    TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : NOT A NUMBER");
                    return false;
                }

            // With forceDouble0 false the leading-zero rule is skipped, so a serial such as
            // "42123456" can still pass if its descriptor matches.
            if ((serial[0] != '0' || serial[1] != '0') && forceDouble0)
            {
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : it should start by 00 ");
                return false;
            }


            var serialDescriptor = InstrumentDescriptorFromSerial(serial);
            if (serialDescriptor != Descriptor)
            {
                TraceHelper.WriteError("IsSerialNumberValid; INVALID SERIAL NUMBER : Descriptor does not match: " +
                                       Descriptor + " " + serialDescriptor);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a serial to an instrument family by the first two digits left after all leading
        /// zeros are removed. For example, "00431234" becomes "431234", prefix "43", which is
        /// XFE_PlusPP.
        /// </summary>
        public InstrumentDescriptor InstrumentDescriptorFromSerial(string serial)
        {
            var InstrumentType = InstrumentDescriptor.Unknown;

            // TrimStart strips every leading zero, not just two, so "00041234" is read with prefix
            // "41".
            var trimmedSerial = serial.TrimStart(new[] {'0'});
            // A serial made only of zeros, or with a single non-zero digit, gives fewer than two
            // characters and is reported as Unknown.
            if (trimmedSerial.Length < 2)
                return InstrumentType;
            // Prefixes "43" and "44" both give XFE_PlusPP; any prefix not listed stays Unknown.
            switch (trimmedSerial.Substring(0, 2))
            {
                case "46":
                    InstrumentType = InstrumentDescriptor.Ventana;
                    break;
                case "45":
                    InstrumentType = InstrumentDescriptor.Templit;
                    break;
                case "44":
                    InstrumentType = InstrumentDescriptor.XFE_PlusPP;
                    break;
                case "43":
                    InstrumentType = InstrumentDescriptor.XFE_PlusPP;
                    break;
                case "42":
                    InstrumentType = InstrumentDescriptor.XFE;
                    break;
                case "41":
                    InstrumentType = InstrumentDescriptor.XT;
                    break;
            }

            return InstrumentType;
        }

        /// <summary>
        /// Produces a placeholder serial whose prefix maps back to this controller's Descriptor
        /// through InstrumentDescriptorFromSerial. For XFE_PlusPP the "44" form is used, and any
        /// other descriptor gives an empty string.
        /// </summary>
        public string GetSimulationInstrumentSerial()
        {
            var res = "";
            switch (Descriptor)
            {
                case InstrumentDescriptor.Ventana:
                    res = "00460000";
                    break;
                case InstrumentDescriptor.Templit:
                    res = "00450000";
                    break;
                case InstrumentDescriptor.XFE_PlusPP:
                    res = "00440000";
                    break;
                case InstrumentDescriptor.XFE:
                    res = "00420000";
                    break;
                case InstrumentDescriptor.XT:
                    res = "00410000";
                    break;
            }

            return res;
        }


        // Set / Get the instrument serial number
        // Transfered from Controller
        public string InstrumentSerialNumber
        {
            get
            {
                // The getter reads the manifest serial on every call and validates it with the
                // strict 8-digit rule.
                var serial = InstrumentConfigurationData.InstrumentManifest.serialNumber;
                // A 9-character manifest value has its first character dropped, and the remaining
                // 8 are validated.
                if (serial.Length == 9)
                    serial = serial.Substring(1, 8);
                // An invalid stored serial is cleared through the setter, which writes an audit
                // entry, saves the configuration and, outside simulation, writes the EEPROM. The
                // getter then returns an empty string.
                if (!IsSerialNumberValid(serial))
                {
                    InstrumentSerialNumber = "";
                    return "";
                }

                return serial;
            }
            set
            {
                // Assigning the current value does nothing, so no audit entry or save happens.
                // This also stops repeated clears of an already empty serial from writing again.
                if (InstrumentConfigurationData.InstrumentManifest.serialNumber == value)
                    return;
                InstrumentConfigurationData.InstrumentManifest.AddEntryToAuditTrail("InstrumentSerialNumber",
                    InstrumentConfigurationData.InstrumentManifest.serialNumber, value);
                InstrumentConfigurationData.InstrumentManifest.serialNumber = value;
                _configurationService.SaveInstrumentConfigurationData();
                // In simulation mode the serial is kept only in configuration and never sent to
                // InstrumentSerialNumberEEPROM.
                if (SimulationMode)
                    return;
                InstrumentSerialNumberEEPROM = value;
            }
        }

        /// <summary>
        /// These EEPROM members are hooks for hardware subclasses; in the base controller writes
        /// are ignored and reads give an empty string or a boxed 0.
        /// </summary>
        public virtual string InstrumentSerialNumberEEPROM
        {
            get { return ""; }
            set { }
        }

        public virtual void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate = false)
        {
        }

        public virtual void SaveAllSettingsToEEPROM()
        {
        }

        public virtual object ReadSettingFromEEPROM(string Name)
        {
            return 0;
        }

        public virtual void SaveSettingToEEPROM(string Name, object Value)
        {
        }

        //-------------------------------------------------------------------------------

        public bool RunningProtocol
        {
            get { return _runningProtocol; }
            set { _runningProtocol = value; }
        }
        //-------------------------------------------------------------------------------

        public bool RunningTests
        {
            // The value is taken from the test service provider and not kept on the controller.
            get { return TestServiceProvider.RunningTests; }
        }
        //-------------------------------------------------------------------------------

        public bool Calibrating
        {
            get { return _calibrating; }
            set { _calibrating = value; }
        }

        //Controller objects        
        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
            set
            {
                // Which base class the monitor is cast to, for event wiring, depends on the
                // communication's simulation mode. A monitor of the other kind makes the cast
                // throw.
                if (ControllerCommunication.SimulationMode)
                {
                    // Assigning null unsubscribes the busy-status handler from the current monitor
                    // before clearing it. A non-null assignment only subscribes the new monitor
                    // and leaves any earlier one subscribed.
                    if (value == null)
                    {
                        ((ControllerMonitoringSimulationBase) _controllerMonitoring).ControllerBusyStatusChangedEvent -=
                            myBusyStatusChangedEventHandler;

                        _controllerMonitoring = value;
                    }
                    else
                    {
                        // The field is assigned before subscribing, because the subscription goes
                        // through the field and not through value.
                        _controllerMonitoring = value;
                        ((ControllerMonitoringSimulationBase) _controllerMonitoring)
                            .ControllerBusyStatusChangedEvent += myBusyStatusChangedEventHandler;
                    }
                }
                else
                {
                    if (value == null)
                    {
                        ((ControllerMonitoringBase) _controllerMonitoring).ControllerBusyStatusChangedEvent -=
                            myBusyStatusChangedEventHandler;
                        _controllerMonitoring = value;
                    }
                    else
                    {
                        _controllerMonitoring = value;
                        ((ControllerMonitoringBase) _controllerMonitoring).ControllerBusyStatusChangedEvent +=
                            myBusyStatusChangedEventHandler;
                    }
                }
            }
        }

        public IControllerMotor ControllerMotor
        {
            get { return _controllerMotor; }
            set
            {
                // Same pattern as ControllerMonitoring, for the automatic door-close and
                // motor-state events: null detaches both from the current motor, and a non-null
                // value is stored and then attached.
                if (ControllerCommunication.SimulationMode)
                {
                    if (value == null)
                    {
                        ((ControllerMotorSimulationBase) _controllerMotor).AutomaticDoorCloseEvent -=
                            myAutomaticDoorCloseEventHandler;
                        ((ControllerMotorSimulationBase) _controllerMotor).MotorStateEvent -= myMotorStateEventHandler;
                        _controllerMotor = value;
                    }
                    else
                    {
                        _controllerMotor = value;
                        ((ControllerMotorSimulationBase) _controllerMotor).AutomaticDoorCloseEvent +=
                            myAutomaticDoorCloseEventHandler;
                        ((ControllerMotorSimulationBase) _controllerMotor).MotorStateEvent += myMotorStateEventHandler;
                    }
                }
                else
                {
                    if (value == null)
                    {
                        ((ControllerMotorBase) _controllerMotor).AutomaticDoorCloseEvent -=
                            myAutomaticDoorCloseEventHandler;
                        ((ControllerMotorBase) _controllerMotor).MotorStateEvent -= myMotorStateEventHandler;
                        _controllerMotor = value;
                    }
                    else
                    {
                        _controllerMotor = value;
                        ((ControllerMotorBase) _controllerMotor).AutomaticDoorCloseEvent +=
                            myAutomaticDoorCloseEventHandler;
                        ((ControllerMotorBase) _controllerMotor).MotorStateEvent += myMotorStateEventHandler;
                    }
                }
            }
        }

        public IControllerLCD ControllerLCD
        {
            get { return _controllerLCD; }
            set { _controllerLCD = value; }
        }

        public IControllerTemperature ControllerTemperature
        {
            get { return _controllerTemperature; }
            set { _controllerTemperature = value; }
        }

        public IControllerEO ControllerEO
        {
            get { return _controllerEO; }
            set { _controllerEO = value; }
        }

        public IControllerInjection ControllerInjection
        {
            get { return _controllerInjection; }
            set
            {
                // Follows the same simulation or hardware split: null detaches the injection
                // handler from the current controller, and a non-null value is stored first and
                // then wired.
                if (ControllerCommunication.SimulationMode)
                {
                    if (value == null)
                    {
                        ((ControllerInjectionSimulationBase) _controllerInjection).ControllerNewInjectionEvent -=
                            myInjectionEventHandler;
                        ((ControllerInjectionSimulationBase) _controllerInjection).ControllerNewInjectionEvent -=
                            myInjectionEventHandler;
                        _controllerInjection = value;
                    }
                    else
                    {
                        _controllerInjection = value;
                        ((ControllerInjectionSimulationBase) _controllerInjection).ControllerNewInjectionEvent +=
                            myInjectionEventHandler;
                        ((ControllerInjectionSimulationBase) _controllerInjection).ControllerNewInjectionEvent +=
                            myInjectionEventHandler;
                    }
                }
                else
                {
                    if (value == null)
                    {
                        ((ControllerInjectionBase) _controllerInjection).ControllerNewInjectionEvent -=
                            myInjectionEventHandler;
                        ((ControllerInjectionBase) _controllerInjection).ControllerNewInjectionEvent -=
                            myInjectionEventHandler;
                        _controllerInjection = value;
                    }
                    else
                    {
                        _controllerInjection = value;
                        ((ControllerInjectionBase) _controllerInjection).ControllerNewInjectionEvent +=
                            myInjectionEventHandler;
                        ((ControllerInjectionBase) _controllerInjection).ControllerNewInjectionEvent +=
                            myInjectionEventHandler;
                    }
                }
            }
        }

        public IControllerBarcode ControllerBarcode
        {
            get { return _controllerBarcode; }
            set
            {
                // Assigning null disposes the current barcode reader before dropping the
                // reference; a non-null assignment replaces it without disposing the old one.
                if (value == null) _controllerBarcode.Dispose();
                _controllerBarcode = value;
            }
        }

        public IControllerBarcode ControllerWandBarcode
        {
            get { return _controllerWandBarcode; }
            set
            {
                if (value == null) _controllerWandBarcode.Dispose();
                _controllerWandBarcode = value;
            }
        }

        public IControllerLoader ControllerLoader
        {
            get { return _controllerLoader; }
            set { _controllerLoader = value; }
        }

        /// <summary>
        /// Resets the motor's door timer, then sends the pending wait-for-user-action request again
        /// so the user prompt stays current.
        /// </summary>
        public void ResetDoorTimer()
        {
            _controllerMotor.ResetDoorTimer();
            doResendWaitForUserAction();
        }


        /// <summary>
        /// Copies the four sensor variables from barcode info into the C1 to C4 gain-equation
        /// coefficients of the matching analyte. An analyte not listed in the calibration
        /// descriptors leaves every equation unchanged.
        /// </summary>
        public void SetGainEquation(string AnalyteName, BarcodeSensorInfo Info)
        {
            var count = 0;
            // Set the new GainEquation
            foreach (var s in _CalibrationConfig.Descriptors)
            {
                // Names are compared exactly, case included, and only the first match is updated
                // before the loop ends.
                if (AnalyteName == s)
                {
                    _Calibration.GetCalibrationData(AnalyteName).GainEquation.C1 = Info.SensorVariable0;
                    _Calibration.GetCalibrationData(AnalyteName).GainEquation.C2 = Info.SensorVariable1;
                    _Calibration.GetCalibrationData(AnalyteName).GainEquation.C3 = Info.SensorVariable2;
                    _Calibration.GetCalibrationData(AnalyteName).GainEquation.C4 = Info.SensorVariable3;
                    break;
                }

                count++;
            }
        }

        public void SaveLEDSettingsToService()
        {
            InstrumentConfigurationData.LedSettings.maximumLedExcitation = _CalibrationConfig.MaximumLED;
            // The fractional tolerance is scaled to a percentage and truncated, not rounded: 0.257
            // becomes 25.7 and is stored as 25.
            InstrumentConfigurationData.LedSettings.calibrationTolerance =
                (int) (_CalibrationConfig.ValidityPercentage * 100.0);
            // Both LED values are saved to configuration together in one save after the fields are
            // set.
            _configurationService.SaveInstrumentConfigurationData();
        }
    }
}
