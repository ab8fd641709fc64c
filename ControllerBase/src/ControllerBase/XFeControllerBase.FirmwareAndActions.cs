/*
 * Handles instrument controller actions outside measurement itself: it copies a finished
 * calibration into the current assay and the calibration file, removes the last measurement,
 * checks firmware files and boards, and handles user replies to pause prompts. Firmware checks run
 * in a fixed order: the part number and revision come from the file name, IsFirmwareCompatible
 * compares them with the board and its minimum, and LoadFirmwareFile then calls
 * LoadFirmwareOnBoard for the master board or for each EO board in turn. User-reply methods share
 * one pattern: they set flags such as EndCurrentAction, IgnoreError or BarcodeFromUser, clear
 * PreviousAttentionRequestArgs, then signal requestPauseCompletedManualResetEvent so the thread
 * waiting on a prompt wakes and reads those flags. Private handlers turn motor, door, busy and
 * injection events into monitor status updates, prompts or assay injection records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using XFECore;
using Xfe.Instrument.Controller.Exceptions;

namespace ControllerBase
{
    /// <summary>
    /// This class contains the generic behaviors that are common to all instruments. 
    /// Any required change to a behavior can be made in the functions below; or the class can be 
    /// extended and the function can be overwritten.
    /// </summary>
    public abstract partial class XFeControllerBase
    {
        // This function notifie the controller that a full Calibration was done for the current Assay and should be saved.
        public void SendCalibrationToCurrentAssay(bool Success)
        {
            // The run time, cartridge barcode and an empty plate barcode are stamped on the assay
            // whatever Success is; a failed calibration therefore still updates these fields but
            // adds no calibration data.
            DateTime t = DateTime.Now;
            _currentAssay.LastRunOn = t;
            _currentAssay.CartridgeBarcode = _controllerBarcode.CurrentCartridgeBarcode;
            _currentAssay.Cartridge.SetBarcode(_currentAssay.CartridgeBarcode);
            _currentAssay.PlateBarcode = "";

            TraceHelper.WriteDebug("SendCalibrationToCurrentAssay; OnCalibrationCompletedHandler: time {0} ",
                                   t.ToShortTimeString());

            // Only a successful calibration sets the default atmospheric pressure on the assay and
            // its data set and is written to the calibration file.
            if (Success)
            {
                _currentAssay.AtmosphericPressure = DefaultAtmPressure;
                _currentAssay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = DefaultAtmPressure;
                // Turns the pressure fix on and hides its option, so the default pressure just set
                // is applied to the data set.
                _currentAssay.AssayDataSet.EnvironmentDataModifiers.ApplyAtmPressureFix = true;
                _currentAssay.AssayDataSet.EnvironmentDataModifiers.DisplayAtmPressureFixOption = false;
                // Save calibration to DB
                var cal = new CalibrationData();
                // Serial and lot are both decoded from the same cartridge barcode stamped above;
                // the three analyte slots start as null and are filled only for analytes the
                // switch below recognises.
                cal.CartridgeSerial = BarcodeDecoder.GetCartridgeSerial(_currentAssay.CartridgeBarcode);
                cal.CartridgeLot = BarcodeDecoder.GetCartridgeLot(_currentAssay.CartridgeBarcode);
                cal.CO2Data = null;
                cal.O2Data = null;
                cal.PHData = null;

                // One AnalyteCalibration is built per analyte reported by the EO controller, so
                // the analyte set and its order come from that controller and not from the
                // calibration config.
                foreach (string ad in _controllerEO.GetAvailableAnalytes())
                {
                    var newAnalyteCalibration = new AnalyteCalibration();
                    newAnalyteCalibration.AnalyteName = ad;
                    // Each value is read again from Calibration.GetCalibrationData for the same
                    // analyte; the date, emission target and four gain coefficients are copied
                    // into a new GainEquation rather than sharing the stored one.
                    newAnalyteCalibration.WhenCalibrated = Calibration.GetCalibrationData(ad).CalibrationDate;
                    newAnalyteCalibration.TargetEmissionValue = Calibration.GetCalibrationData(ad).EmissionTarget;
                    GainEquation geGain = new GainEquation();
                    geGain.C1 = Calibration.GetCalibrationData(ad).GainEquation.C1;
                    geGain.C2 = Calibration.GetCalibrationData(ad).GainEquation.C2;
                    geGain.C3 = Calibration.GetCalibrationData(ad).GainEquation.C3;
                    geGain.C4 = Calibration.GetCalibrationData(ad).GainEquation.C4;
                    newAnalyteCalibration.GainEquation = geGain;

                    // channel walks the flat per-analyte arrays in row-major order, so for each
                    // row the inner loop takes nCols consecutive entries. With 2 rows and 3
                    // columns, row 0 reads channels 0 to 2 and row 1 reads 3 to 5; the flat arrays
                    // need at least nRows * nCols entries.
                    int nRows = _controllerEO.NumRowsPerAnalyte;
                    int nCols = _controllerEO.NumColumnsPerAnalyte;
                    int channel = 0;

                    for (int row = 0; row < nRows; row++)
                    {
                        var emissions = new List<double>();
                        var delta = new List<int>();
                        var led = new List<int>();
                        var ledStatus = new List<CalibrationQuality>();
                        var gain = new List<int>();

                        for (int oCol = 0; oCol < nCols; oCol++)
                        {
                            emissions.Add(
                                    Calibration.GetCalibrationData(ad).Emissions[channel]);
                            delta.Add(
                                    Calibration.GetCalibrationData(ad).InitialReferenceDeltas[channel]);
                            led.Add(Calibration.GetCalibrationData(ad).LEDValues[channel]);
                            ledStatus.Add(Calibration.GetCalibrationData(ad).LEDCalibrationQuality[channel]);
                            gain.Add(Calibration.GetCalibrationData(ad).GainValues[channel]);
                            ++channel;
                        }

                        // Each row's values are added as a new list, giving one inner list per
                        // plate row in each of the five per-row collections.
                        newAnalyteCalibration.CalibrationEmissionValues.Add(new List<double>(emissions));
                        newAnalyteCalibration.IntialReferenceDeltaValues.Add(new List<int>(delta));
                        newAnalyteCalibration.LedValues.Add(new List<int>(led));
                        newAnalyteCalibration.GainValues.Add(new List<int>(gain));
                        newAnalyteCalibration.LedStatusValues.Add(new List<CalibrationQuality>(ledStatus));
                    }

                    // Offsets and dark emissions are not split by row; they are appended as flat
                    // lists.
                    newAnalyteCalibration.OffsetValues.AddRange(Calibration.GetCalibrationData(ad).Offsets);
                    newAnalyteCalibration.DarkValues.AddRange(Calibration.GetCalibrationData(ad).DarkEmissions);

                    // The assay data set keeps every analyte by name, including any that the
                    // switch below does not store in the calibration file entry.
                    _currentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Add(ad, newAnalyteCalibration);

                    // Matching is exact and case-sensitive; an analyte named other than "O2",
                    // "CO2" or "pH" leaves all three slots unchanged.
                    switch (ad)
                    {
                        case "O2":
                            {
                                cal.O2Data = newAnalyteCalibration;
                                break;
                            }

                        case "CO2":
                            {
                                cal.CO2Data = newAnalyteCalibration;
                                break;
                            }

                        case "pH":
                            {
                                cal.PHData = newAnalyteCalibration;
                                break;
                            }
                    }
                }

                // The calibration file receives one entry per successful call, holding whichever
                // of the three analyte slots were filled.
                CalibrationFileManager.AddCalibrationDataEntry(cal);
            }
        }
        // This function removes the last measurement from the current Assay
        public void DeleteLastMeasurementInCurrentAssay()
        {
            TraceHelper.WriteDebug("DeleteLastMeasurementInCurrentAssay; Deleting last measurement");
            // Expects at least one rate span. The last span's tick range is inclusive, so a span
            // from tick 10 to tick 14 gives size 5.
            int rateSpanIndex = _currentAssay.AssayDataSet.RateSpans.Count - 1;
            int size = _currentAssay.AssayDataSet.RateSpans[rateSpanIndex].EndTickIndex -
                       _currentAssay.AssayDataSet.RateSpans[rateSpanIndex].StartTickIndex + 1;


            // Removes that span's ticks from the plate tick list by position and then the span
            // itself, so the ticks and the span are removed together.
            _currentAssay.AssayDataSet.PlateTickDataSets.RemoveRange(
                    _currentAssay.AssayDataSet.RateSpans[rateSpanIndex].StartTickIndex, size);
            _currentAssay.AssayDataSet.RateSpans.RemoveAt(rateSpanIndex);
        }

        // Check if the specified assay is compatible with the current revision
        public bool IsAssayCompatible(IXfeAssay theAssay)
        {
            // An assay is accepted only if it is an XfeAssay whose plate has exactly the row and
            // column counts the EO controller uses per analyte; null, another IXfeAssay type or
            // any size mismatch gives false.
            if (null == theAssay)
            {
                return false;
            }

            var assay = theAssay as MIRONO.Client.Domain.Assay.XfeAssay;
            if (null == assay)
            {
                return false;
            }

            // Check Revisions
            if (ControllerEO.NumColumnsPerAnalyte != assay.Plate.ColumnCount)
            {
                return false;
            }

            if (ControllerEO.NumRowsPerAnalyte != assay.Plate.RowCount)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Gets the minimum required firmware for the specified board.
        /// </summary>
        public double GetMinimumFirmware(BoardAddress Board)
        {
            // The master board's minimum comes from the monitoring controller; any other board
            // address, including each EO board, uses the EO controller's minimum.
            return (Board == BoardAddress.MASTER ? ControllerMonitoring.MinimumFirmware : ControllerEO.MinimumFirmware);
        }

        // This function is used to get the revision in a configuration file;
        public virtual double GetRevisionFromS19File(string FileName)
        {
            return 0.0;
        }

        /// <summary>
        /// Gives back the first 10 characters of the file name, with any directory removed, as the
        /// part number. Names shorter than 14 characters give an empty string, which matches
        /// neither part number checked below.
        /// </summary>
        public virtual string GetPartNumberFromS19FileName(string FileName)
        {
            var fileOnly = Path.GetFileName(FileName);
            if (fileOnly.Length < 14)
            {
                return "";
            }

            return fileOnly.Substring(0, 10);
        }
        /// <summary>
        /// Reads the revision from fixed positions in the file name, with any directory removed.
        /// Names shorter than 21 characters give 0.0.
        /// </summary>
        public virtual double GetRevisionFromS19FileName(string FileName)
        {
            var fileOnly = Path.GetFileName(FileName);
            if (fileOnly.Length < 21)
            {
                return 0.0;
            }

            // Major is the single character at index 12 and minor the two characters at 15 and 16.
            // With '3' and "07" the result is 3 + 7 / 100.0 = 3.07. A non-digit at those places
            // makes int.Parse throw FormatException.
            var majorRev = int.Parse(fileOnly.Substring(12, 1));
            var minorRev = int.Parse(fileOnly.Substring(15, 2));
            return majorRev + (minorRev / (double)100);
        }

        // This is used after an EEPROM or firmware update to reload the defaults
        public void ReloadEEPROMDefaults(bool reload = false)
        {
            // With reload false, the EEPROM reload step is skipped, but the wait, the user prompt
            // and the reset event still happen.
            if (reload)
            {
                // It reload the EEPROM wo we do not have to do it twice.
                ControllerCommunication.ReloadEEPROM();
            }

            // The five-second wait comes before the prompt and the event, so both happen only
            // after this pause.
            Thread.Sleep(5000);
            // wait for 5 seconds to make sure the EEPROM is initialized.

            // Then re-establish communication, so the board is connected again.
            WaitForUserAction("The utility will close automatically. Please turn off the power on the instrument for 5 sec after the closure of the utility. ", false,
                    ClientAttentionRequest.FirmwareUpdateDone, "", true); // Inform the user that the EEPROM was deinitialized
            // A Reset event for the master board with info 1 tells subscribers to reconnect to the
            // instrument.
            FirmwareLoadEvent evt = EventAggregator.GetEvent<FirmwareLoadEvent>();
            var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.Reset, BoardAddress.MASTER, 1);
            evt.Publish(evtData);
        }

        // This is used to load a S19 firmware file
        public virtual bool LoadFirmwareFile(string FileName, bool askUserInput = true)
        {
            // The file name's part number picks the board path; any other part number returns
            // false without contacting a board.
            TraceHelper.WriteInfo("LoadFirmwareFile; LoadFirmwareFile Board = {0}", FileName);
            var PartNo = GetPartNumberFromS19FileName(FileName);
            if (PartNo == "101565-251") // The BB
            {
                // An incompatible file returns true, so the caller gets the same result as for a
                // load that was not attempted.
                if (!IsFirmwareCompatible(FileName, BoardAddress.MASTER))
                {
                    return true;
                }
                bool retOK = LoadFirmwareOnBoard(BoardAddress.MASTER, FileName, false, askUserInput);
                // After a failed master load, the EEPROM is reloaded, then after a five-second
                // wait the Reset event is published so communication is set up again.
                if (!retOK)
                {
                    // We need to reload the eeprom to bypass the problem occurring when the revision of the EEPROM is incompatible with the utility
                    ControllerCommunication.ReloadEEPROM();
                    Thread.Sleep(5000);
                    // Then re-establish communication, so the board is connected again.
                    FirmwareLoadEvent evt = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.Reset, BoardAddress.MASTER, 1);
                    evt.Publish(evtData);
                }
                return retOK;
            }
            if (PartNo == "101567-251") // The EO
            {
                // Compatibility is checked once, using the first EO board; the same file is then
                // loaded on every EO board.
                if (!IsFirmwareCompatible(FileName, BoardAddress.EOBOARD1))
                {
                    return true;
                }

                // Each EO board is loaded in turn, stopping at the first failure. This
                // relies on the BoardAddress values for the EO boards starting at 1.
                for (int i = 1; i <= ControllerEO.NumEOBoards; i++)
                {
                    bool retOK = LoadFirmwareOnBoard((BoardAddress)i, FileName, true, askUserInput);
                    if (!retOK)
                    {
                        // A failed EO load waits and publishes the master Reset event but skips
                        // the EEPROM reload done in the master path.
                        Thread.Sleep(5000);
                        // Then re-establish communication, so the board is connected again.
                        FirmwareLoadEvent evt = EventAggregator.GetEvent<FirmwareLoadEvent>();
                        var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.Reset, BoardAddress.MASTER, 1);
                        evt.Publish(evtData);
                    }
                    // The loop returns on the first failure or after the last board, so later
                    // boards are not tried once one fails. If NumEOBoards is 0 the loop never runs
                    // and the method falls through to false.
                    if (!retOK || i == ControllerEO.NumEOBoards)
                    {
                        return retOK;
                    }
                }
            }
            return false;
        }

        // This is used to verify that the specified firmware file is compatible with the specified board
        public virtual bool IsFirmwareCompatible(string FileName, BoardAddress Board)
        {
            // Checks in order: the part number must belong to the requested board, then the file
            // revision must be at least that board type's minimum firmware.
            TraceHelper.WriteInfo("IsFirmwareCompatible; IsFirmwareCompatible Board = {0}", FileName);
            var PartNo = GetPartNumberFromS19FileName(FileName);
            // A file without the master part number is refused for the master board.
            if (PartNo != "101565-251")
            {
                if (Board == BoardAddress.MASTER)
                {
                    return false;
                }
            }
            // A file without the EO part number is refused for EO boards 1 and 2; other board
            // addresses pass this check.
            if (PartNo != "101567-251")
            {
                if (Board == BoardAddress.EOBOARD1 || Board == BoardAddress.EOBOARD2)
                {
                    return false;
                }
            }
            // The revision is only read after the part number checks, so a name that fails them
            // never reaches int.Parse here.
            double fileRev = GetRevisionFromS19FileName(FileName);

            // The master minimum applies only to master part numbers; every other part number uses
            // the EO minimum. A file at 2.05 against a minimum of 2.10 gives false, while an equal
            // revision passes.
            if (PartNo == "101565-251")
            {
                if (GetMinimumFirmware(BoardAddress.MASTER) > fileRev)
                {
                    return false;
                }
            }
            else
            {
                if (GetMinimumFirmware(BoardAddress.EOBOARD1) > fileRev)
                {
                    return false;
                }
            }

            return true;
        }

        // This method check if the EO Firmware is compatible
        public virtual bool IsEOFirmwareCompatible(bool DisplayMessage = false)
        {
            TraceHelper.WriteInfo("IsEOFirmwareCompatible; returning true");
            return true;
        }

        // Load firmware to a specified board from a S19 firmware file. It can also force to power cycle the Controller
        public virtual bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askUserInput = true)
        {
            // Lost communication publishes Cancelled with info 1 and throws; an incompatible file
            // publishes Cancelled with info 2 and returns true; a file revision not above the
            // board's current one publishes IsOlder with info 4 and may ask the user. Each of
            // these returns true or throws; false is returned only when none of them stops the
            // call.
            TraceHelper.WriteInfo("LoadFirmwareOnBoard; LoadFirmwareOnBoard Board = {0}, File = {1} force = {2}", Board.ToString(), FileName, ForcePowerCycle.ToString());
            int baudRate = ControllerCommunication.BaudRate;

            FirmwareLoadEvent evt = EventAggregator.GetEvent<FirmwareLoadEvent>();

            // The check throws instead of returning, so callers such as LoadFirmwareFile must
            // expect XFEInstrumentControllerException.
            if (!ControllerCommunication.Connected)
            {
                var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.Cancelled, Board, 1);
                evt.Publish(evtData);
                throw new XFEInstrumentControllerException(
                        "Lost communication", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.LostCommunication);
            }

            string PartNo = GetPartNumberFromS19FileName(FileName);
            double fileRev = GetRevisionFromS19FileName(FileName);
            // With askUserInput false, no error is displayed and only the Cancelled event is
            // published.
            if (!IsFirmwareCompatible(FileName, Board))
            {
                if (askUserInput)
                {
                    RequestDisplayError("Load Firmware Failure", "Revision is not compatible.", ClientAttentionRequest.GenericError, LEDColor.RED);
                }
                var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.Cancelled, Board, 2);
                evt.Publish(evtData);
                return true;
            }
            // The master board is compared with ControllerCommunication.FirmwareRevision and each
            // EO board with its own revision, so an equal revision counts as not newer.
            if (Board == BoardAddress.MASTER)
            {
                if (fileRev <= ControllerCommunication.FirmwareRevision)
                {
                    var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.IsOlder, Board, 4);
                    evt.Publish(evtData);
                    if (askUserInput)
                    {
                        WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.FirmwareUpdateDone, "", true);
                        // When the user's reply sets EndCurrentAction, the same event object is
                        // published again as Success with info 1 and true is returned. Any other
                        // reply lets the method go on to return false.
                        if (EndCurrentAction == true)
                        {
                            evtData.Type = LoadFirmwareChangeType.Success;
                            evtData.Info = 1;
                            evt.Publish(evtData);
                            return true;
                        }
                    }
                    else
                    {
                        // Without user input, an older or equal file is not loaded: the event is
                        // republished as Failure with info 1 and true is returned.
                        evtData.Type = LoadFirmwareChangeType.Failure;
                        evtData.Info = 1;
                        evt.Publish(evtData);
                        return true;
                    }
                }

            }
            else
            {
                // Same decision as the master branch, but the current revision is read for the
                // specific EO board being loaded.
                if (fileRev <= ControllerCommunication.GetEOFirmwareRevision(Board))
                {
                    var evtData = new LoadFirmwareChange(LoadFirmwareChangeType.IsOlder, Board, 4);
                    evt.Publish(evtData);
                    if (askUserInput)
                    {
                        WaitForUserAction("Firmware is not newer. Load it anyway?", true, ClientAttentionRequest.FirmwareUpdateDone, "", true);
                        if (EndCurrentAction == true)
                        {
                            evtData.Type = LoadFirmwareChangeType.Success;
                            evtData.Info = 1;
                            evt.Publish(evtData);
                            return true;
                        }
                    }
                    else
                    {
                        evtData.Type = LoadFirmwareChangeType.Failure;
                        evtData.Info = 1;
                        evt.Publish(evtData);
                        return true;
                    }
                }
            }
            return false;
        }

        public void AbortAction()
        {
            // When abort is not available, the call acts as a plain ContinueAction without its
            // abort flag, so the waiting action goes on.
            if (!_abortAvailable)
            {
                ContinueAction();
            }
            else
            {
                TraceHelper.WriteInfo("AbortAction; Abort was called");

                // Both calibration engines are stopped only while a calibration is running.
                if (_calibrating)
                {
                    AutoLEDCalibrationEngine.AbortCalibration();
                    AutoZeroCalibrationEngine.AbortCalibration();
                }

                EndCurrentAction = true;
                // Motors are stopped directly only when the motor controller is not waiting for
                // the end of a move.
                if (!_controllerMotor.DoWaitWhileMoving)
                {
                    _controllerMotor.StopMotors();
                }
                // An active agitation is marked off and its action ended with success true and
                // info -1 before the forced stop is set.
                if (_controllerMotor.AgitateStatus)
                {
                    _controllerMotor.AgitateStatus = false;
                    EndAction(true, -1);
                }
                _controllerMotor.ForceStop = true;

                // All flags are set before the reset event is signalled, so the thread released by
                // Set already sees EndCurrentAction and ForceStop.
                PreviousAttentionRequestArgs = null;
                requestPauseCompletedManualResetEvent.Set();
            }
        }

        public void ContinueAction(bool Abort = false)
        {
            // During an automatic door close the call does nothing, so a prompt shown for that
            // close cannot be dismissed this way.
            if (_controllerMotor.AutomaticClosing)
            {
                return;
            }

            // Stops the open-door timer so the automatic close does not start after the user has
            // replied.
            _controllerMotor.EndOpenDoorTimer();

            TraceHelper.WriteInfo("ContinueAction; ContinueAction was called {0}", Abort);
            // With Abort true the waiting action sees EndCurrentAction and the motors see
            // ForceStop when released; with false it simply continues.
            if (Abort)
            {
                EndCurrentAction = true;
                _controllerMotor.ForceStop = true;
            }
            PreviousAttentionRequestArgs = null;
            requestPauseCompletedManualResetEvent.Set();
        }

        public void SetContinueCondition(int Condition)
        {
            // Holds a single value until GetContinueCondition reads it; a second call to this
            // setter overwrites the first.
            _continueCondition = Condition;
        }

        public int GetContinueCondition()
        {
            // Read-and-clear: the first call returns the stored condition and resets it, so a
            // second call returns 0 until it is set again.
            int condition = _continueCondition;
            _continueCondition = 0;
            return condition;
        }

        public void PauseAssay()
        {
            // Only requests an interruption through NeedToInterruptAssay, and only while a
            // protocol runs and no end is pending; the running protocol decides when to act on it.
            if (!EndCurrentAction && RunningProtocol)
            {
                NeedToInterruptAssay = true;
            }
        }

        public void IgnoreErrorInAction()
        {
            // Like ContinueAction, ignored during an automatic door close.
            if (_controllerMotor.AutomaticClosing)
            {
                return;
            }
            _controllerMotor.EndOpenDoorTimer();
            TraceHelper.WriteInfo("IgnoreErrorInAction; IgnoreErrorInAction was called");
            // IgnoreError is set before the waiting thread is released so it reads the user's
            // choice when it resumes.
            IgnoreError = true;
            PreviousAttentionRequestArgs = null;
            requestPauseCompletedManualResetEvent.Set();
        }

        public bool SetBarcodeAndContinueAction(string Barcode)
        {
            // Returns true when the barcode is ignored because the door is closing automatically,
            // and false when the barcode was accepted.
            if (_controllerMotor.AutomaticClosing)
            {
                return true;
            }

            TraceHelper.WriteInfo("SetBarcodeAndContinueAction; SetBarcodeAndContinueAction was called : {0}", Barcode);
            // The barcode is stored before the reset event is signalled so the released thread can
            // read it.
            BarcodeFromUser = Barcode;
            _controllerMotor.EndOpenDoorTimer();
            PreviousAttentionRequestArgs = null;
            requestPauseCompletedManualResetEvent.Set();
            return false;
        }

        public bool SetOpenTrayForBarcode(bool open)
        {
            TraceHelper.WriteInfo("SetOpenTrayForBarcode; Openning Tray for barcode {0}", open.ToString());

            // Returns true and changes nothing during an automatic close; otherwise it clears
            // ForceStop and records a tray-open request, returning false.
            if (_controllerMotor.AutomaticClosing)
            {
                return true;
            }
            // ForceStop is cleared so a stop set by an earlier abort does not block the tray move
            // requested here.
            _controllerMotor.ForceStop = false;
            _needToOpenTray = true;
            _openTrayForBarcode = open;
            return false;
        }

        /// <summary>
        /// The Controller should call this when the GUI asks for manual barcode entry
        /// </summary>
        public void EnableManualBarcodeInput()
        {
            TraceHelper.WriteInfo("EnableManualBarcodeInput; EnableManualBarcodeInput was called");
            // Unlike the other reply methods this does not check for an automatic door close, so
            // it always releases the waiting thread.
            AskForBarcode = true;
            PreviousAttentionRequestArgs = null;
            requestPauseCompletedManualResetEvent.Set();
        }

        // Automatic Door Close to prevent temperature loss if needed function it closes the door after a specified time if the user did nothing
        private void myAutomaticDoorCloseEventHandler(object sender, AutomaticDoorCloseEventArgs e)
        {
            // Each TimeLeft value handled here shows its own prompt: 30 lets the user respond,
            // while 0, -1 and -2 show messages with no continue option. Any other value shows
            // nothing.
            if (e.TimeLeft == 30)
            {
                // Waiting for the user to close the door
                doWaitForUserAction(
                        "Door Will Be close to prevent temperature lost. Press Continue, Reset or Cancel",
                        true,
                        ClientAttentionRequest.MotorWarningNotification,
                        null);
            }
            else if (e.TimeLeft == 0)
            {
                // Waiting for the controller to close the door
                doWaitForUserAction(
                        "Please wait door is closing to prevent temperature loss.",
                        false,
                        ClientAttentionRequest.MotorWarningAutoClosing,
                        null);
            }
            else if (e.TimeLeft == -1)
            {
                doWaitForUserAction(
                        "Door was closed to prevent temperature loss. Press Ok to re-open the door.",
                        false,
                        ClientAttentionRequest.MotorWarningAutoClosed,
                        null);
            }
            else if (e.TimeLeft == -2)
            {
                doWaitForUserAction(
                        "",
                        false,
                        ClientAttentionRequest.MotorInfoAutoClosing,
                        null);
            }
        }

        // Called by the controller when a motor changes status
        private void myMotorStateEventHandler(object sender, MotorStateChangeEventArgs e)
        {
            // The boolean isError is used to determine whether the monitors display an error on wait.
            bool isError = false;
            // Only the tray and probe axes are mapped to monitor statuses; events for other axes
            // are ignored.
            MotorAxis Axis = e.Axis;

            switch (Axis)
            {
                case MotorAxis.TRAY:
                {
                    // TrayClosing is the fallback: it remains when a stopped tray reports an
                    // unlisted position or an unlisted error status.
                    MIRONO.Infrastructure.Events.DeviceStatusChangeEventType eventType =
                            DeviceStatusChangeEventType.TrayClosing;
                    // A stopped tray with Successful status maps by position; Stalled is reported
                    // without the error flag; every other status sets isError, even when it is not
                    // among the named cases.
                    if (!e.Moving)
                    {
                        if (e.Status == MotorStatus.Successful)
                        {
                            MotorPosition pos = e.Position;
                            switch (pos)
                            {
                                case MotorPosition.CLOSED:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayClosedManual;
                                    break;
                                }
                                case MotorPosition.OPEN:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayOpenedManual;
                                    break;
                                }
                                case MotorPosition.UNDEFINED:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayStopped;
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                        else if (e.Status == MotorStatus.Stalled)
                        {
                            eventType = DeviceStatusChangeEventType.TrayStalled;
                        }
                        else
                        {
                            isError = true;
                            switch (e.Status)
                            {
                                case MotorStatus.NotConnected:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayNotConnected;
                                    break;
                                }
                                case MotorStatus.Homing:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayHoming;
                                    break;
                                }
                                case MotorStatus.FailedResetLimit:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayFailedResetLimit;
                                    break;
                                }
                                case MotorStatus.FailedResetPosition:
                                {
                                    eventType = DeviceStatusChangeEventType.TrayFailedResetPosition;
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A moving tray gets a separate status while a protocol is running.
                        if (RunningProtocol)
                        {
                            eventType = DeviceStatusChangeEventType.TrayMovingRunning;
                        }
                        else
                        {
                            eventType = DeviceStatusChangeEventType.TrayMoving;
                        }
                    }

                    // The tray status always passes false for the cartridge flag, unlike the
                    // probes status below.
                    XFETrayMonitor.SetStatus(eventType, isError, false, XFEMotorErrorDescription.MotorErrorDescription(e.Status));
                    break;
                }

                case MotorAxis.PROBES:
                {
                    // PodClosing is the fallback in the same way as TrayClosing for the tray.
                    DeviceStatusChangeEventType eventID = DeviceStatusChangeEventType.PodClosing;
                    if (!e.Moving)
                    {
                        if (e.Status == MotorStatus.Successful)
                        {
                            switch (e.Position)
                            {
                                case MotorPosition.PIPETTING:
                                {
                                    eventID = DeviceStatusChangeEventType.PodAlignedPipetting;
                                    break;
                                }
                                case MotorPosition.OPEN:
                                {
                                    eventID = DeviceStatusChangeEventType.PodOpenedManual;
                                    break;
                                }
                                case MotorPosition.UNDEFINED:
                                {
                                    eventID = DeviceStatusChangeEventType.PodStopped;
                                    break;
                                }
                                // EJECT reports the same PodStopped status as UNDEFINED.
                                case MotorPosition.EJECT:
                                {
                                    eventID = DeviceStatusChangeEventType.PodStopped;
                                    break;
                                }
                                case MotorPosition.SNAP:
                                {
                                    eventID = DeviceStatusChangeEventType.PodAlignedSnap;
                                    break;
                                }
                                case MotorPosition.GRIP:
                                {
                                    eventID = DeviceStatusChangeEventType.PodAlignedGrip;
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                        else if (e.Status == MotorStatus.Stalled)
                        {
                            eventID = DeviceStatusChangeEventType.PodStalled;
                        }
                        else
                        {
                            isError = true;
                            switch (e.Status)
                            {
                                case MotorStatus.NotConnected:
                                {
                                    eventID = DeviceStatusChangeEventType.PodNotConnected;
                                    break;
                                }
                                case MotorStatus.Homing:
                                {
                                    eventID = DeviceStatusChangeEventType.PodHoming;
                                    break;
                                }
                                case MotorStatus.FailedResetLimit:
                                {
                                    eventID = DeviceStatusChangeEventType.PodFailedResetLimit;
                                    break;
                                }
                                case MotorStatus.FailedResetPosition:
                                {
                                    eventID = DeviceStatusChangeEventType.PodFailedResetPosition;
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (RunningProtocol)
                        {
                            eventID = DeviceStatusChangeEventType.PodMovingRunning;
                        }
                        else
                        {
                            eventID = DeviceStatusChangeEventType.PodMoving;
                        }

                        // Agitation overrides both moving statuses, running protocol or not.
                        if (e.Agitating)
                        {
                            eventID = DeviceStatusChangeEventType.PodAgitating;
                        }
                    }

                    // The probes monitor also gets the current cartridge detection state along
                    // with the status.
                    XFEProbesMonitor.SetStatus(eventID, isError, CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(e.Status));
                    break;
                }
            }
        }

        private void myInjectionEventHandler(object sender, ControllerNewInjectionEventArgs e)
        {
            // Injections are recorded only during a protocol run. Time is in minutes from the
            // experiment start: an injection 90 seconds in is recorded at 1.5 together with its
            // port.
            if (RunningProtocol)
            {
                var elapsed = DateTime.Now - CurrentData.ExperimentStartTime;
                var newReading = new CXFEInjectionInfo(elapsed.TotalMinutes, e.Port);
                CurrentData.AddInjection(newReading);
            }
        }

        //This function is used to get the current tray temperature. (the last reading value)
        public double GetCurrentTrayTemperature()
        {
            // Gives the last stored reading without querying the instrument.
            return _lastTrayTemperature;
        }

        public virtual void ReadAllSettingsFromEEProm(string ModuleName = "")
        {
            // An empty name selects both modules; "Motor" or "Injection" selects one; any other
            // name does nothing.
            if (ModuleName == "" || ModuleName == "Motor")
            {
                ControllerMotor.ReadAllSettingsFromEEPROM();
            }
            if (ModuleName == "" || ModuleName == "Injection")
            {
                ControllerInjection.ReadAllSettingsFromEEPROM();
            }
        }

        public virtual void SaveAllSettingsToEEProm(string ModuleName = "")
        {
            // Uses the same module selection as ReadAllSettingsFromEEProm.
            if (ModuleName == "" || ModuleName == "Motor")
            {
                ControllerMotor.SaveAllSettingsToEEPROM();
            }
            if (ModuleName == "" || ModuleName == "Injection")
            {
                ControllerInjection.SaveAllSettingsToEEPROM();
            }
        }
        // This function is used to set the new parameters to the Autozero
        public void SetAutozeroParameters(int DefaultOffset, int TargetEmission)
        {
            // When no autozero engine exists the values are not kept anywhere; callers also save
            // them in CalibrationConfig.
            if (AutoZeroCalibrationEngine != null)
            {
                AutoZeroCalibrationEngine.DefaultOffset = DefaultOffset;
                AutoZeroCalibrationEngine.TargetEmission = TargetEmission;
            }
        }

        /// <summary>
        /// The function will get called during the change in the busy status of the device. it can end the wait for user
        /// </summary>
        /// <param name="sender"> The object that is sending the called.</param>
        /// <param name="e"> The event argument with the information of the new desired status.</param>
        private void myBusyStatusChangedEventHandler(object sender, ControllerBusyStatusChangedEventArgs e)
        {
            // Busy true and false each send a prompt with no continue option; the prompt type
            // tells the client which state was entered.
            if (e.NewStatus)
            {
                doWaitForUserAction("", false, ClientAttentionRequest.ControllerBusy, null);
            }
            else
            {
                doWaitForUserAction("", false, ClientAttentionRequest.ControllerNotBusy, null);
            }
        }

        // Get/Set access to the led calibration target
        public void SetLEDTarget(string AnalyteName, long Target)
        {
            // The LEDTargets slot is the analyte's position in the EO controller's list; the high
            // gain is adjusted only for a matching name.
            int i = 0;
            foreach (string ad in ControllerEO.GetAvailableAnalytes())
            {
                if (AnalyteName == ad)
                {
                    CalibrationConfig.LEDTargets[i] = Target;
                    _controllerEO.AdjustHighGain(AnalyteName, Target);
                    break;
                }
                ++i;
            }
            // Settings are saved even when no analyte matched and nothing changed.
            InstrumentType.SaveCalibrationSettings();
        }

        public long GetLEDTarget(string AnalyteName)
        {
            // Looks the target up by position in CalibrationConfig.Descriptors; an unknown name
            // gives 0.
            int i = 0;
            foreach (string ad in CalibrationConfig.Descriptors)
            {
                if (string.Equals(ad, AnalyteName))
                {
                    return CalibrationConfig.LEDTargets[i];
                }
                ++i;
            }
            return 0;
        }

        //  Get/Set the darkoffset target
        public long GetDarkOffsetTarget(string AnalyteName)
        {
            // One dark target is shared, so AnalyteName does not affect the result.
            return CalibrationConfig.DarkTarget;
        }

        public void SetDarkOffsetTarget(long Target)
        {
            // The new target is saved and then pushed to the autozero engine together with the
            // current default offset.
            CalibrationConfig.DarkTarget = Target;
            InstrumentType.SaveCalibrationSettings();
            SetAutozeroParameters((int)(CalibrationConfig.AutozeroDefault), (int)Target);
        }

        // Get/Set the AutoZero offset targets
        public long GetDefaultOffsetTarget()
        {
            return CalibrationConfig.AutozeroDefault;
        }

        public void SetDefaultOffsetTarget(int Default, int Min = 0, int Max = 0)
        {
            CalibrationConfig.AutozeroDefault = Default;
            // A Min or Max of 0 leaves the stored limit as it is, so neither limit can be set to 0
            // here.
            if (Min != 0)
            {
                CalibrationConfig.AutozeroMin = Min;
            }
            if (Max != 0)
            {
                CalibrationConfig.AutozeroMax = Max;
            }
            // After saving, the default and the current dark target are sent to the autozero
            // engine.
            InstrumentType.SaveCalibrationSettings();
            SetAutozeroParameters(Default, (int)(CalibrationConfig.DarkTarget));
        }

        public void SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue)
        {
            // Uses the same row-major layout as SendCalibrationToCurrentAssay: with 3 columns per
            // analyte, row 1 column 2 is index 5.
            Calibration.GetCalibrationData(AnalyteName).LEDValues[Row * ControllerEO.NumColumnsPerAnalyte + Column] = LedValue;
        }

        public void SetOffsetInCalibration(string AnalyteName, int Channel, int Offset)
        {
            // Offsets are indexed by channel directly, without a row and column.
            Calibration.GetCalibrationData(AnalyteName).Offsets[Channel] = Offset;
        }

        public void SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value)
        {
            // Gain values share the row-major index used for LED values.
            Calibration.GetCalibrationData(AnalyteName).GainValues[Row * ControllerEO.NumColumnsPerAnalyte + Column] = Value;
        }

        // Get/Set the percentage of calibrated wells that is allowed by instrument
        public double CalibrationValidityPercentage
        {
            get
            {
                return (CalibrationConfig.ValidityPercentage);
            }
            set
            {
                // The setter saves the calibration settings each time, so every assignment is
                // persisted.
                CalibrationConfig.ValidityPercentage = value;
                InstrumentType.SaveCalibrationSettings();
            }
        }

        // Get/Set the Maximum LED allowed 
        public int CalibrationMaximumLED
        {
            get
            {
                return (CalibrationConfig.MaximumLED);
            }
            set
            {
                // As with the validity percentage, each assignment saves the calibration settings.
                CalibrationConfig.MaximumLED = value;
                InstrumentType.SaveCalibrationSettings();
            }
        }
    }
}
