/*
 * Part of the controller class that reads and checks calibration data, verifies the autozero,
 * detects a sensor cartridge by switching an LED and reading a PIN diode, and runs the instrument
 * monitoring loop. MonitorInstrument works as the polling step: the user-wait loops
 * (RequestDisplayError, WaitForUserAction) call it, and so does mixing. It returns true when the
 * caller should stop, and it sets MonitoringError to say why. Temperature readings are cached in
 * _lastTrayTemperature and passed to MonitorTemperatureRange. That method uses
 * _TemperatureMonitoringInfo as the source for the tray target and heater state, and it raises an
 * attention event when the temperature is out of range. The user prompts wait on the shared static
 * requestPauseCompletedManualResetEvent, and EndCurrentAction carries a cancel through all of
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;

using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using XFECore;

using System.Reflection;


namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    //----------------------------------------------------------------------------------
    {

        #region Calibration
        /// <summary>
        /// Returns one stored calibration value for an analyte, chosen by a case-insensitive name
        /// and a list index. The value comes back boxed as object, so callers must cast it to the
        /// element type of the chosen list. An unknown name, or an Index at or beyond the list's
        /// Count, gives a boxed int 0. For example, asking for "Gain" with Index 3 on a list of 2
        /// gains returns 0.
        /// </summary>
        public object GetCurrentCalibrationValue(string AnalyteName, string Name, int Index = 0)
        //-------------------------------------------------------------------
        {
            // Lowercasing Name makes "LEDValue", "ledvalue" and "LEDVALUE" select the same case; a
            // null Name throws here.
            switch (Name.ToLower())
            {
                case "offset":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).Offsets.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).Offsets[Index];
                    }
                    break;
                case "darkemission":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).DarkEmissions.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).DarkEmissions[Index];
                    }
                    break;
                case "ledvalue":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).LEDValues.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).LEDValues[Index];
                    }
                    break;
                case "emission":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).Emissions.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).Emissions[Index];
                    }
                    break;
                case "initialreferencedelta":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[Index];
                    }
                    break;
                // This case ignores Index and returns the analyte-level done flag rather than a
                // per-well entry.
                case "calibrationdone":
                    return Calibration.GetCalibrationDone(AnalyteName);
                case "ledcalibrationquality":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[Index];
                    }
                    break;
                case "validoffsetcalibration":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).ValidOffsetCalibrations.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).ValidOffsetCalibrations[Index];
                    }
                    break;
                case "gain":
                    if (Index < Calibration.GetCalibrationData(AnalyteName).GainValues.Count)
                    {
                        return Calibration.GetCalibrationData(AnalyteName).GainValues[Index];
                    }
                    break;
            }

            // Reached for unmatched names and for out-of-range indexes; a caller cannot tell these
            // apart from a stored value of zero.
            return 0;
        }

        /// <summary>
        /// Check for existing calibration data.
        /// </summary>
        public bool DoWeHaveCalibrationData(object BoardToCalibrate)
        //-----------------------------------------------------
        {
            // BoardToCalibrate must be a CalibrationInfo; any other type throws
            // InvalidCastException. An empty AnalytesToCalibrate list skips the loop and returns
            // true.
            foreach (string key in ((CalibrationInfo)BoardToCalibrate).AnalytesToCalibrate)
            {
                // An analyte with no stored data at all fails at once, before its LED flag is
                // read.
                if (!Calibration.DataExist(key))
                {
                    return false;
                }
                // check if LED values are present
                // if data is present but no LED values or some LED values missing, return false
                // force LED calibration.
                if (!Calibration.GetCalibrationData(key).LEDCalibrationDone)
                {
                    return false;
                }
            }

            // Reached only when every listed analyte has data and its LEDCalibrationDone flag set.
            return true;

        }

        #region Calibration Support

        /// <summary>
        /// Get the problematic calibration and return a message to describe them.
        /// </summary>
        /// <returns>The message describing the error.</returns>
        public string CheckCalibration(object BoardToCalibrate)
        //----------------------------------------------
        {
            // Builds a sentence that counts, for each analyte, how many wells have Bad LED
            // calibration quality, and returns string.Empty when none are bad.
            List<string> analyteList = ((CalibrationInfo)BoardToCalibrate).AnalytesToCalibrate;
            StringBuilder errorStringBuilder = new StringBuilder("Please note that ");
            int errorCount = 0;

            // Wells are read from index 0 up to NumWellsPerAnalyte - 1, so each analyte's
            // LEDCalibrationQuality list must hold at least that many entries.
            int wellCountPerAnalyte = _controllerEO.NumWellsPerAnalyte;
            int wellCount;

            foreach (string analyteName in analyteList)
            {
                wellCount = 0;
                for (int wellIndex = 0; wellIndex < wellCountPerAnalyte; wellIndex++)
                {
                    if (Calibration.GetCalibrationData(analyteName).LEDCalibrationQuality[wellIndex] == CalibrationQuality.Bad)
                    {
                        wellCount++;
                    }
                }
                if (wellCount > 0)
                {
                    errorCount += wellCount; //Add to overall counter...
                    // errorCount equals wellCount only for the first analyte with failures, so "
                    // and " is placed between entries but not before the first. Example: pH with 2
                    // bad wells and O2 with 1 gives "Please note that (2) wells failed pH
                    // calibration and (1) well failed O2 calibration."
                    if (errorCount > wellCount)
                    {
                        errorStringBuilder.Append(" and ");
                    }

                    string wellPlural = (wellCount > 1) ? "wells" : "well";
                    errorStringBuilder.Append(string.Format("({0}) {1} failed {2} calibration", wellCount, wellPlural, analyteName));
                }
            }

            if (errorCount > 0)
            {
                errorStringBuilder.Append(".");
            }

            // The "Please note that " prefix is discarded when nothing failed, so callers can test
            // for an empty string.
            return errorCount > 0 ? errorStringBuilder.ToString() : string.Empty;

        }

        /// <summary>
        /// Checks the current autozero and, if needed, updates the current autozero.
        /// </summary>
        /// <returns>If the autozero passed.</returns>
        public bool CheckCurrentAutozero(bool DoAutoZero = true, List<string> Analytes = null, List<int> ChannelList = null)
        //----------------------------------------
        {
            // Result starts true, and any channel whose emission error exceeds the limit turns it
            // false.
            bool Result = true;



            // An open door or removed cover makes the check fail before any reading is taken.
            if (ControllerMonitoring.DoorStatus || ControllerMonitoring.CoverStatus)
            {
                return false;
            }


            // When cartridge detection is turned off, the check passes without reading the diodes
            // or running an autozero.
            if (UseCartridgeDetection == false)
            {
                return true;
            }

            //Create channel list and analytes if needed
            if (ChannelList == null)
            {
                // A null ChannelList becomes every channel from 0 to NumChannelsPerAnalyte - 1.
                // The caller's list is not modified because a new list is built.
                ChannelList = new List<int>();
                for (int channelIndex = 0; channelIndex < ControllerEO.NumChannelsPerAnalyte; channelIndex++)
                {
                    ChannelList.Add(channelIndex);
                }

            }

            if (Analytes == null)
            {
                // A null Analytes list becomes all analytes the instrument reports as available.
                // This list is also passed to DoAutozero below.
                Analytes = ControllerEO.GetAvailableAnalytes();
            }



            //Check All Analytes
            double MaxPercentError = 0;

            foreach (string analyte in Analytes)
            {
                // Each analyte maps to its own board, and each logical channel maps to a channel
                // number on that board before the diode is read.
                BoardAddress board = ControllerEO.MapBoard(analyte);


                foreach (int channel in ChannelList)
                {
                    int channelOnBoard = ControllerEO.MapChannelOnBoard(analyte, channel);

                    double Emission = ControllerEO.GetHighGainPINDiodeData(board, channelOnBoard);

                    // The error is the absolute deviation from the target as a percentage of the
                    // target. Example: with target 1000 and emission 1050, |1050 - 1000| * 100 /
                    // 1000 = 5, which is above 4 and fails.
                    MaxPercentError = Math.Abs(Emission - AutoZeroCalibrationEngine.TargetEmission) * 100 / AutoZeroCalibrationEngine.TargetEmission;

                    if (MaxPercentError > 4)
                    {
                        Result = false;
                        // The break leaves only the channel loop; the outer loop still goes on to
                        // the remaining analytes, so the value logged below is the one from the
                        // last channel read.
                        break;
                    }
                }
            }
            // Records whether the autozero was valid before any automatic correction, so this flag
            // is unaffected by the autozero run below.
            _initialAutozeroValid = Result;

            if (!Result)
            {
                _controllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Masterlab_Debug, "Initial autozero is invalid by: " + MaxPercentError.ToString() + "%");
            }

            // The non-short-circuit & gives the same result as && here because both operands are
            // plain bools.
            if (!Result & DoAutoZero)
            {
                _controllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Masterlab_Debug, "Doing an automatic autozero. ");
                DateTime Start = DateTime.Now;
                // Runs a full autozero at the current sample tray temperature over the same
                // analytes and channels that were just checked. It blocks until done, and its
                // duration is traced below.
                CalibrationCompletionCode completionCode = AutoZeroCalibrationEngine.DoAutozero(ControllerTemperature.CurrentSampleTrayTemperature, Analytes, false, ChannelList, true);
                TimeSpan Delta = DateTime.Now - Start;

                TraceHelper.WriteInfo("CheckCurrentAutozero; Autozero time {0}", Delta.TotalSeconds);

                // Any completion code other than Passed leaves Result false; a pass here sets it
                // to true, so a successful automatic autozero returns true.
                if (completionCode != CalibrationCompletionCode.Passed)
                {
                    Result = false;
                }
                else
                {
                    Result = true;
                }


                _controllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Masterlab_Debug, "The autozero result is : " + completionCode.ToString());
            }
            // The method returns false when the door or cover is open, when the initial check
            // fails with DoAutoZero false, or when the automatic autozero does not pass.
            return Result;
        }

        #endregion

        /// <summary>
        /// Set the LED status for a given well and acquisition
        /// Throw an exception if the instrument is not connected.
        /// </summary>
        public virtual void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        //---------------------------------------------------------------------------
        {
            // The connection is checked first, so a disconnected instrument reports NoConnection
            // even when Acq is also out of range.
            if (!ControllerCommunication.Connected)
            {
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)",XFEApplicationExceptionType.NoConnection);
            }

            // Acq values of 8 or more are rejected with InvalidParameters.
            if (Acq >= 8)
            {
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)", XFEApplicationExceptionType.InvalidParameters);
            }
        }

        /// <summary>
        /// For Calibration LED Search use. Publish this data
        /// amoung a collection of listeners.
        /// </summary>
        public void doCalibrationLEDSearch(string Analyte, int LED, Int64 Power, Int64 Emission, Int64 Reference, int Position, int Type)
        //-------------------------------------------------------
        {
            // Maps the search sample onto the event payload (LED becomes LEDIndex, Position
            // becomes SearchPosition) and publishes it through the event aggregator to any
            // subscribers.
            EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Publish(new CalibrationLEDSearchEventData
            {
                Analyte = Analyte,
                LEDIndex = LED,
                Power = Power,
                Emission = Emission,
                Reference = Reference,
                SearchPosition = Position,
                Type = Type
            });
        }

        /// <summary>
        /// Calculate pH well gain based off temperature and current gain calibration
        /// </summary>
        /// <param name="wellIndex">linear index of the well</param>
        /// <returns>gain</returns>
        public double CalculatepHWellGain(int wellIndex)
        //-------------------------------
        {
            // The current assay's calibration set must contain an entry keyed exactly "pH";
            // otherwise an ArgumentException names _currentAssay.
            if (!(_currentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey("pH")))
            {
                throw new ArgumentException("Missing pH analyte in the calibration. ", "_currentAssay");
            }


            // The emission grid is indexed by plate row, then column, so the linear wellIndex is
            // split using the plate's column count.
            var pHGainCalibration = _currentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];

            //get gain calibration
            int rowIndex = wellIndex / _currentAssay.Plate.ColumnCount;
            // Example: with 12 columns, wellIndex 25 gives row 25 / 12 = 2 and column 25 % 12 = 1.
            int columnIndex = wellIndex % _currentAssay.Plate.ColumnCount;
            // E is the stored calibration emission for this well and feeds the cubic gain equation
            // below.
            double E = pHGainCalibration.CalibrationEmissionValues[rowIndex][columnIndex];
            double C1 = pHGainCalibration.GainEquation.C1;
            double C2 = pHGainCalibration.GainEquation.C2;
            double C3 = pHGainCalibration.GainEquation.C3;
            double C4 = pHGainCalibration.GainEquation.C4;

            //calculate gain aa Gain = C1 * E^3 + C2 * E^2 + C3 * E + C4
            double Gain = C1 * Math.Pow(E, 3) + C2 * Math.Pow(E, 2) + C3 * E + C4;
            // When the assay enables temperature gain correction, the polynomial result is scaled
            // by the stored correction factor. Example: C1 = 0, C2 = 0, C3 = 2, C4 = 1 and E = 3
            // give 7, and a factor of 1.1 makes it 7.7.
            if (_currentAssay.AssayDataSet.pHDataModifiers.DoTemperatureGainCorrection)
            {
                Gain = Gain * _currentAssay.AssayDataSet.pHDataModifiers.TemperatureGainCorrection;
            }

            return Gain;

        }

        #region Initialization Support

        /// <summary>
        /// Set the flag to indicate that this is the first time 
        /// that the OEM Service is used. Subclass should override.
        /// </summary>
        public virtual void SetFirstUseFlag(bool status)
        //----------------------------------------------
        {

            // The setting is stored as the text "true" or "false", not as a bool.
            if (status)
            {
                ConfigurationService.Set(ConfigurationSetting.FirstUseConfiguration, "true");

            }
            else
            {
                ConfigurationService.Set(ConfigurationSetting.FirstUseConfiguration, "false");
            }

        }
        #endregion
        #endregion


        #region detect cartridge support
        /// <summary>
        /// Detection the cartridge by monitoring the changes in light intensity when an LED is turn ON then OFF.
        /// The intensity of the light emited is measured using the PIN Diode installed close to the LED.
        /// </summary>
        /// <param name="Analyte">The Analyte sensor row chosen to perform the detecttion</param>
        /// <param name="Row">The cartridge row to test the presence of the cartridge.</param>
        /// <param name="Column">The cartridge column to test the presence of the cartridge.</param>
        /// <param name="CheckAutozero">Should the autozero check be done before testing</param>
        /// <param name="LEDPower">the light intensity of the LED</param>
        /// <param name="Threshold">the threshlod set o determine the presense of the cartridge. This value is a
        /// percentage of chante inthe PIN Diode ouput that should occure to indicate the presence of the cartridge. 
        /// The default is 120 which mean that to detect the presence of the cartridge the PIN Diode output
        /// should increase by at least 120% by turning the LED ON./// </param>
        public virtual bool DetectCartridge(string Analyte = "O2",
                                          int Row = 0,
                                          int Column = 0,
                                          bool CheckAutozero = false,
                                          int LEDPower = 5000,
                                          double Threshold = 120)
        //-------------------------------------------------------------------------------
        {
            // Result holds only this call's reading; the returned value is the CartridgeDetected
            // property, which early exits leave unchanged.
            bool Result = false;

            // The diagnostic readings are cleared at the start, so an early return leaves them at
            // zero instead of showing the previous detection.
            CartridgeDetectionON = 0L;
            CartridgeDetectionOFF = 0L;
            CartridgeDetectionRatio = 0.0;

            TraceHelper.WriteInfo("DetectCartridge; Detect Cartridge was called");
            // With detection turned off, the method returns false without touching
            // CartridgeDetected or the hardware.
            if (UseCartridgeDetection == false)
            {
                return false;
            }

            // The test runs only with the Z motor at its home position. Otherwise it logs the
            // motor state and returns the last known detection status.
            if (ControllerMotor.ZMotorPosition != MotorPosition.HOrx)
            {
                MotorStatus Status = ControllerMotor.GetMotorStatus(MotorAxis.ZMotor);
                var ZValue = ControllerMotor.ZMotorPositionValue;

                TraceHelper.WriteError("DetectCartridge; Z not at home {0} {1} {2} {3}", ControllerMotor.ZMotorPosition, ControllerMotor.ZMotorPositionValue, Status.ToString(), ZValue.ToString());
                return CartridgeDetected;
            }


            //Sanity check for invalid parameters for the cartridge position
            if (Row >= ControllerEO.NumRowsPerAnalyte || Column >= ControllerEO.NumColumnsPerAnalyte)
            {
                TraceHelper.WriteError("DetectCartridge; Invalid Row Or Column {0} {1}", Row, Column);
                return CartridgeDetected;
            }

            if (!ControllerEO.GetAvailableAnalytes().Contains(Analyte))
            {
                TraceHelper.WriteError("DetectCartridge; Invalid Analyte {0} ", Analyte);
                return CartridgeDetected;
            }

            List<string> AnalyteList = new List<string>(); //O2  Analytes to detect
            AnalyteList.Add(Analyte);

            List<int> ChannelList = new List<int>();
            ChannelList.Add(0);



            // Translates the cartridge row and column into board coordinates for the LED. A
            // separate mapping gives the PIN diode channel read below.
            MIRONO.Infrastructure.Interfaces.IXfePoint2D BoardPosition = ControllerEO.MapAnalyteOnBoard(Analyte, Row, Column);
            int nRow = BoardPosition.Row;
            int nColumn = BoardPosition.Column;

            int PinDiodIndex = ControllerEO.MapChannelOnBoard(Analyte, Row, Column);

            MIRONO.Client.Domain.BoardAddress Board = ControllerEO.MapBoard(Analyte);


            // All LEDs are switched off first, so the off reading measures only the diode with no
            // light from any LED.
            ControllerEO.AllLEDOff("", true);
            // This handle is local and never signalled, so each WaitOne(800) always times out and
            // acts as an 800 ms settling delay after an LED change.
            EventWaitHandle handler = new EventWaitHandle(false, EventResetMode.ManualReset);
            handler.Reset();
            handler.WaitOne(800);
            //Read PIN Diod idata when LED is off..
            var offReading = ControllerEO.GetHighGainPINDiodeData(Board, PinDiodIndex);

            //Read Led Values
            var LEDValue = ControllerEO.GetLEDValue(Board, nRow, nColumn);

            ControllerEO.SetLEDValue(Board, nRow, nColumn, LEDPower);
            ControllerEO.SetLEDStatus(Board, nRow, nColumn, true);
            handler.Reset();
            handler.WaitOne(800);

            var onReading = ControllerEO.GetHighGainPINDiodeData(Board, PinDiodIndex);

            _cartridgeDetectionON = onReading;


            // A reading of 65535, the largest 16-bit unsigned value, makes the test repeat once at
            // half of LEDPower. The second reading replaces the first.
            if (onReading == 65535)
            {
                ControllerEO.SetLEDValue(Board, nRow, nColumn, LEDPower / 2);
                ControllerEO.SetLEDStatus(Board, nRow, nColumn, true);
                handler.Reset();
                handler.WaitOne(800);

                onReading = ControllerEO.GetHighGainPINDiodeData(Board, PinDiodIndex);

                _cartridgeDetectionON = onReading;

            }


            // The LED is switched off before its saved value is written back, which leaves it in
            // its previous setting.
            ControllerEO.SetLEDStatus(Board, nRow, nColumn, false);
            ControllerEO.SetLEDValue(Board, nRow, nColumn, LEDValue);

            // Detection is a percentage rise over the off reading. Example: off 1000 and on 2500
            // give (2500 - 1000) / 1000 * 100 = 150, which is above the default threshold of 120,
            // so a cartridge is reported.
            double PercentChange = ((double)(onReading - offReading)) / offReading * 100;
            if (PercentChange > Threshold)
            {
                Result = true;
            }

            CartridgeDetectionOFF = offReading;
            CartridgeDetectionON = onReading;
            CartridgeDetectionRatio = PercentChange;
            // The probes monitor is told only when the detected state actually changes, not on
            // every call.
            if (CartridgeDetected != Result)
            {
                CartridgeDetected = Result;
                XFEProbesMonitor.SetCartridgeStatus(CartridgeDetected);
            }
            TraceHelper.WriteInfo("DetectCartridge; OFF = {0} ON = {1} PRCT = {2} Detection = {3} Power = {4}", offReading, onReading, PercentChange, CartridgeDetected, LEDPower);
            return CartridgeDetected;
        }

        #endregion

        #region Monitoring

        /// <summary>
        /// Returns true when the caller should stop its current operation, with MonitoringError set
        /// to 1 (not connected), 2 (end of action requested) or 3 (move failure or motion error).
        /// Returns false when monitoring finds nothing to stop for.
        /// </summary>
        public bool MonitorInstrument(bool ReadTemperature = true)
        //------------------------------------------
        {


            if (!ControllerCommunication.Connected)
            {
                MonitoringError = 1;
                return true;
            }

            // Check for the need of user change
            if (NeedToOpenTray)
            {
                // The flag is cleared before acting, so a pending tray-open request is handled
                // only once even if the move below fails.
                NeedToOpenTray = false;

                // For barcode reading, the tray is moved to Hx1Y. A requested end of action or a
                // failed move stops monitoring with code 2 or 3.
                if (OpenTrayForBarcode)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.Hx1Y;
                    MoveInfo MoveStruct = new MoveInfo(MotorAxis.XMotor, MotorPosition.Hx1Y);
                    XFEMoveResultType Result = PerformeMove(MoveStruct, false);
                    if ((EndCurrentAction) || (Result != XFEMoveResultType.Passed))
                    {
                        TraceHelper.WriteInfo("MonitorInstrument; open tray abort");
                        if (EndCurrentAction)
                        {
                            MonitoringError = 2;

                        }
                        else
                        {
                            MonitoringError = 3;
                        }

                        return true;
                    }
                }
                else
                {
                    #region Open Tray

                    #region User Messages

                    // Otherwise the user is reminded to put back the cartridge or plate, depending
                    // on what is loading, before the X motor is sent to Hx3Y.
                    if (LoadingCartridge)
                    {
                        DialogService.ShowMessage("Please make sure that the Sensor Cartridge is put back on the Calibrant Utility Plate with no lid on it.", "OK");

                    }

                    if (LoadingPlate)
                    {
                        DialogService.ShowMessage("Please make sure that the Cell plate is put back on the thermal tray with no lid on it.", "OK");

                    }

                    #endregion

                    ControllerMotor.XMotorPosition = MotorPosition.Hx3Y;
                    #endregion
                }



            }

            // Runs on every call that gets past the connection check, so an automatic door close
            // proceeds while callers poll this method.
            if (_controllerMotor.AutomaticClosing)
            {
                _controllerMotor.AutomaticCloseDoor();
            }

            DateTime Time = DateTime.Now;
            // Delta is computed before _LastMonitorTime is updated, so both temperature blocks
            // below see the same elapsed time and run on the same call.
            TimeSpan Delta = Time - _LastMonitorTime;

            // The tray temperature is read at most once every 30 seconds, and only when
            // ReadTemperature is true and a temperature controller exists.
            if (ReadTemperature && _controllerTemperature != null && Delta.TotalSeconds > 30)
            {
                _LastMonitorTime = Time;
                // Up to three attempts are made, each after waiting up to 200 ms on _waitHandle. A
                // failed attempt is logged and retried, the third failure is rethrown to the
                // caller, and the first success breaks out of the loop.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(200);

                        double LastTemperature;

                        LastTemperature = _controllerTemperature.CurrentSampleTrayTemperature;
                        _lastTrayTemperature = LastTemperature;
                    }
                    catch (Exception ex)
                    {

                        TraceHelper.WriteError("MonitorInstrument; ControllerBase Monitor Instrument " + ex.Message);
                        if (i == 2)
                        {
                            throw;
                        }
                        else
                        {
                            continue;
                        }

                    }
                    break;
                }

                double CurrentTemperature;

                // A further reading is taken after the retry loop, and it overwrites the cached
                // value from the loop.
                CurrentTemperature = _controllerTemperature.CurrentSampleTrayTemperature;
                _lastTrayTemperature = CurrentTemperature;


            }

            if (_controllerTemperature != null && ReadTemperature && Delta.TotalSeconds > 30)
            {
                // Passes the cached reading to the temperature controller on the same 30-second
                // schedule.
                _controllerTemperature.doTemperature(_lastTrayTemperature);
            }


            // A pending end of action stops the motors before the motion error and end checks
            // decide the return code.
            if (_endAction)
            {
                _controllerMotor.StopMotors();
            }

            // A motion error is checked before the end-action flag, so when both are set the
            // caller sees code 3.
            if (_controllerMotor.MotionError)
            {
                TraceHelper.WriteInfo("MonitorInstrument; MotionError detected");
                MonitoringError = 3;
                return true;
            }

            if (_endAction)
            {
                TraceHelper.WriteInfo("MonitorInstrument; EndAction was asked ");
                MonitoringError = 2;
                return true;
            }

            if (ReadTemperature) // Make sure that we do this only during an Assay, not during calibration
            {
                // The range check uses the controller's LastTrayTemperature property, not the
                // _lastTrayTemperature field set above.
                MonitorTemperatureRange(ControllerTemperature.LastTrayTemperature);
            }

            return false;
        }


        /// <summary>
        /// Monitors the temperature range using the appropriate XFE Data collection method.
        /// </summary>
        public virtual double MonitorTemperature()
        //----------------------------------
        {

            // This will prevent the tray from reporting temperature when a test is running
            if (TestServiceProvider.RunningTests)
            {
                // While tests are running, the cached value is returned and no reading or range
                // check takes place.
                return _lastTrayTemperature;
            }
            if (!ControllerCommunication.Connected)
            {
                // When disconnected, the target temperature is returned in place of a reading.
                return ControllerTemperature.CurrentTrayTargetTemperature;
            }

            // A fresh reading is taken only when monitoring is idle and no protocol is running.
            // Otherwise the last cached value is returned.
            if (!ControllerMonitoring.Busy && !RunningProtocol)
            {
                double LastTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
                _lastTrayTemperature = LastTemperature;

                // A reading of exactly 0 is cached but not range-checked. The check passes false,
                // so it can resync the heater but never raises the alarm.
                if (_lastTrayTemperature != 0)
                {
                    MonitorTemperatureRange(_lastTrayTemperature, false);
                }
            }
            return _lastTrayTemperature;

        }

        /// <summary>
        /// Monitors the door status in the client and if the door is open
        /// receives the open door event.
        /// </summary>
        public virtual bool MonitorDoor()
        //--------------------
        {
            // The base implementation reports no door event; subclasses that can sense the door
            // override it.
            return false;
        }

        /// <summary>
        /// Monitors the cover status in the client and if the cover is off
        /// receives the lid off event.
        /// </summary>
        public virtual bool MonitorCover()
        //-----------------------
        {
            // The base implementation reports no cover event; subclasses that can sense the cover
            // override it.
            return false;
        }


        /// <summary>
        /// Function to read current temperature and check against range and raise the event if it is outside range.
        /// </summary>
        /// <param name="currentTemperature">Value of current assay runnig temperature.</param>
        public virtual void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        //-------------------------------
        {
            if (ControllerTemperature == null) return;  // This should not happen

            if (!ControllerCommunication.Connected) return;
            // _TemperatureMonitoringInfo holds the wanted state: the tray target and the heater
            // on/off state are written to the hardware whenever they differ from it.
            if (ControllerTemperature.CurrentTrayTargetTemperature != _TemperatureMonitoringInfo.TemperatureTarget)
            {
                ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            }

            if (ControllerTemperature.TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus)
            {
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", _TemperatureMonitoringInfo.HeaterStatus.ToString());
                ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }
            // The out-of-range decision belongs to _TemperatureMonitoringInfo. When FireAlararm is
            // false, only the hardware resync above takes effect.
            if (_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange)
            {
                if (FireAlararm)
                {
                    ClientAttentionRequestedEventArgs tempMessage = null;
                    // The attention request is published on the background event, and the
                    // offending temperature is written to the audit log as an error.
                    tempMessage = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.InvalidTempDetected, "Temperature is out of acceptable range.", false, false, null);
                    EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(tempMessage);
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.Error, "Temperature: " + currentTemperature.ToString() + " is out of range.");
                }
            }

        }

        /// <summary>
        /// Updates the internal variable storing the temperature monitoring info. 
        /// If there is any change to the temperature monitoring info a request
        /// to store the setting to the EEPROM is performed. 
        /// </summary>
        public void SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget)
        //----------------------------------------------------------------------------------------------------------------------
        {
            // The settings are written to EEPROM only when at least one value differs, so repeated
            // calls with the same settings cause no EEPROM write. The doubles are compared
            // exactly.
            if (_TemperatureMonitoringInfo.HeaterStatus != HeaterStatus ||
               _TemperatureMonitoringInfo.Active != Active ||
               _TemperatureMonitoringInfo.TemperatureDrift != TemperatureDrift ||
               _TemperatureMonitoringInfo.TemperatureTarget != TemperatureTarget)
            {
                _TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;
                _TemperatureMonitoringInfo.Active = Active;
                _TemperatureMonitoringInfo.TemperatureDrift = TemperatureDrift;
                _TemperatureMonitoringInfo.TemperatureTarget = TemperatureTarget;

                //Write In EEPROM
                ControllerTemperature.SaveAllSettingsToEEPROM();

            }
        }

        /// <summary>
        /// Relay the call to Temperature Monitoring Instance.
        /// </summary>
        public void ResetTemperatureAlarm()
        //------------------------
        {
            _TemperatureMonitoringInfo.ResetAlarm();
            TraceHelper.WriteInfo("ResetTemperatureAlarm;");
        }

        /// <summary>
        /// Relay the call to Temperature Monitoring Instance.
        /// </summary>
        public bool IsCurrentTemperatureValid()
        //----------------------------------
        {
            // Checks the controller's LastTrayTemperature property against the configured range.
            return _TemperatureMonitoringInfo.IsTemperatureInRange(LastTrayTemperature);
        }

        /// <summary>
        /// Check that the protocol is running and that we have a warning 
        /// the the temperature goes over the limits.
        /// </summary>
        public bool GetCurrentTemperatureAlarmStatus()
        //------------------------------------
        {
            // A temperature warning counts only while a protocol is running; outside a protocol
            // this returns false even if the warning flag is set.
            return RunningProtocol && _TemperatureMonitoringInfo.Warning;


        }


        #endregion

        #region Actions
        /// <summary>
        /// Status must be a boxed bool; true starts mixing and false stops it. Any other type
        /// throws inside the try and goes through the failure path below.
        /// </summary>
        public virtual void ExecuteSetAgitateStatus(object Status)
        //------------------
        {
            try
            {

                bool data = (bool)Status;

                string Action = "Mix";

                StartAction(Action);


                // The engine reports "Mixing" progress for this action through the monitoring and
                // LCD objects.
                ActionEngine Engine = new ActionEngine(Action, ControllerMonitoring, ControllerLCD);

                if (data) // Start Mixing
                {
                    Engine.StartActionProgressMode("Mixing", 0);
                    // Mixing starts only when the X motor is at RHx2Yr. In other positions,
                    // progress mode is entered but no motor command is sent.
                    if (ControllerMotor.XMotorPosition == MotorPosition.RHx2Yr)
                    {
                        // MonitorInstrument(false) is called before and after lowering the Z
                        // probes, without reading temperature. A stop condition ends the action
                        // with code 70 or 71 and throws MixFailure.
                        if (MonitorInstrument(false))
                        {
                            ControllerCommunication.PublishError("XFeControllerBase.Agitate; MonitorInstrument returned true.");
                            EndAction(false, 70);

                            throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                        }

                        TraceHelper.WriteInfo("ExecuteSetAgitateStatus; Sending probes to bottom mix");
                        ControllerMotor.ZMotorPosition = MotorPosition.ZCart_Cell03;
                        if (MonitorInstrument(false))
                        {
                            ControllerCommunication.PublishError("XFeControllerBase.Agitate; MonitorInstrument returned true.");
                            EndAction(false, 71);

                            throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);

                        }


                        // Agitation is switched on only after the probes have been sent to
                        // ZCart_Cell03 and monitoring has reported no stop condition.
                        ControllerMotor.AgitateStatus = true;
                    }

                }
                else
                {
                    ControllerMotor.AgitateStatus = false;

                }
            }
            catch (Exception ex)
            {

                ControllerCommunication.PublishError("XFeControllerBase.Agitate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                // The catch also handles the MixFailure thrown above, so that path calls EndAction
                // twice: first with 70 or 71, then with 8.
                EndAction(false, 8);

                TraceHelper.WriteError("ExecuteSetAgitateStatus; Value of endoperation " + EndCurrentAction.ToString());
                // A local mix failure is always reported. The original exception is rethrown only
                // when the instrument and application reporting did not handle it.
                bool Reported = ReportInstrumentControlerAndApplicationExceptions(ex);

                ReportLocalApplicationException("Mix failure", XFEApplicationExceptionType.MeasureFailure);
                if (!Reported)
                {
                    throw ex;
                }
            }
        }
        #region MISCELLANEOUS
        public virtual void RequestDisplayError(string Message, string Qualifier, ClientAttentionRequest Request, LEDColor color = LEDColor.Amber)
        //----------------------------------------------------------------
        {

            // The shared static event is reset before the cancel check, so a completion signal
            // from an earlier prompt cannot end this wait early.
            XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();

            if (EndCurrentAction)
            {
                return;
            }
            // The message and qualifier are joined with a space for the displayed text, and the
            // qualifier is also passed on its own.
            doWaitForUserAction(Message + " " + Qualifier, false, Request, Qualifier);

            bool response = false;
            try
            {
                // Polls every 100 ms until the prompt signals completion, calling
                // MonitorInstrument between polls so door closing and stop checks continue. The
                // loop does not watch EndCurrentAction, and it skips monitoring while firmware is
                // loading.
                while (!response)
                {
                    response = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);
                    if (!ControllerLoader.LoadingFirmware)
                    {
                        MonitorInstrument(false);
                    }

                }//while(!response)


            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("XFeControllerBase.RequestDisplayError; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                // Exceptions from the wait loop are passed to the exception helper and do not
                // reach the caller.
                ExceptionHelper.HandleException(ex);
            }




        }


        public virtual void WaitForUserAction(string Message,
                                              bool Cancel,
                                              ClientAttentionRequest Type,
                                              string Qualifier = "",
                                              bool Wait = true)
        //--------------------------------------------------------------------------------------------
        {

            // IgnoreError is cleared before each prompt.
            IgnoreError = false;

            // The shared event is reset before the prompt is shown, so only a response to this
            // prompt ends the wait.
            XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();
            doWaitForUserAction(Message, Cancel, Type, Qualifier);

            bool response = false;
            // EndCurrentAction is cleared after the prompt is shown. A cancel from this prompt
            // then sets it again and ends the loop below.
            EndCurrentAction = false;
            try
            {
                var AssayRunning = RunningProtocol ;

                    // With Wait false, the prompt is shown and the method goes on without
                    // blocking. The loop ends on a completion signal or on cancel, polling every
                    // 100 ms.
                    if (Wait)
                    {
                    while (!response && !EndCurrentAction)
                        {
                            response = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);
                            if (!ControllerLoader.LoadingFirmware)
                            {
                                MonitorInstrument(false);
                            }

                        }//while(!response)
                    }
                    if (!ControllerLoader.LoadingFirmware)
                    {

                        // After the wait, an X motor with no known position is sent home unless
                        // firmware is loading.
                        var motorPosition = ControllerMotor.XMotorPosition;
                        if (motorPosition == MotorPosition.None)
                        {
                            ControllerMotor.XMotorPosition = MotorPosition.HOrx; // go to home position
                        }
                    }

                }
        catch (Exception ex)
        {
                ControllerCommunication.PublishError("XFeControllerBase.WaitForUserAction; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
            // Exceptions are handled here and not rethrown, so callers learn of a cancel only
            // through EndCurrentAction.
            ExceptionHelper.HandleException(ex);
        }
    }

        /// <summary>
        /// This function will handle the multi-user load/Unload Tray operation
        /// to ease this action.
        /// </summary>
        public XFELoadCartridgeResultType PreLoadCartridgeOperation(bool AskForCalibrant = true, bool NeedUser = true,
                                                              ClientAttentionRequest Request = ClientAttentionRequest.Comment,
                                                              string Message = "")
        //----------------------------------
        {

            TraceHelper.WriteInfo("PreLoadCartridgeOperation; PreLoadCartridge was called");

            // This check is outside the try, so a pending cancel throws LoadCartridgeFailure to
            // the caller instead of returning a result code.
            if (EndCurrentAction)
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
            
            // A lost connection ends the action with code 53 and returns Error without starting
            // the LoadCartridge action.
            if (!ControllerCommunication.Connected)
            {
                // Return error
                EndAction(false, 53);
                return XFELoadCartridgeResultType.Error;
            }


            try
            {
                StartAction("LoadCartridge");

                // With NeedUser false, the action is started and Passed is returned with no prompt
                // or tray move.
                if (NeedUser)
                {
                    do
                    {

                        if (AskForCalibrant)
                        {
                            if (EndCurrentAction)
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                            
                            // On OrionLight and OrionPro instruments, and outside test runs, the
                            // user is asked first about the calibration method when
                            // SwitchToXFeCalibrationEngine is set. A cancel there aborts the load.
                            if((Descriptor == InstrumentDescriptor.OrionLight) || (Descriptor == InstrumentDescriptor.OrionPro))
                            {
                                if(SwitchToXFeCalibrationEngine && !RunningTests)
                                {
                                    WaitForUserAction("The Calibration method is not set to the preferred method?", true, ClientAttentionRequest.DialogNo);
                                    if (EndCurrentAction)
                                        throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                                }
                            }
                            WaitForUserAction("Are you ready to load the Calibrant Utility Plate and Sensor Cartridge?", true, ClientAttentionRequest.Comment);
                            if (EndCurrentAction)
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                        }

                        MoveInfo MoveStruct = new MoveInfo(MotorAxis.XMotor, MotorPosition.Hx1Y);


                        // The tray is moved out to Hx1Y for loading. A cancel or any move result
                        // other than Passed aborts through the catch below.
                        XFEMoveResultType Result = PerformeMove(MoveStruct, false);
                        if ((EndCurrentAction) || (Result != XFEMoveResultType.Passed))
                        {
                            throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                        }


                        // An empty Message selects the default placement instructions with the
                        // "Maintenance" qualifier; otherwise the caller's text is shown with no
                        // qualifier.
                        if (Message.Length == 0)
                        {
                            WaitForUserAction("Please place the cartridge on a supporting plate and put them on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to end.", true, Request, "Maintenance");
                            
                        }
                        else
                        {
                            WaitForUserAction(Message, true, Request);
                        }

                        if (EndCurrentAction)
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                        



                    } while (ControllerMotor.XMotorPosition != MotorPosition.Hx1Y);



                }

            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("XFeControllerBase.PreLoadCartridgeOperation; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);

                // With the door reported open and no cancel pending, ForceStop is cleared so the
                // tray can return home. The comment below explains why a cancel skips this.
                if (ControllerMonitoring.DoorStatus)
                {
                    if (!EndCurrentAction) // Don't allow a transition to Home when cancel is pushed.
                    {
                        ControllerMotor.ForceStop = false;
                        ControllerMotor.XMotorPosition = MotorPosition.HOrx;                        
                    }

                }
      
                // Every failure in the try ends the action with code 53, the same code used for a
                // lost connection.
                EndAction(false, 53);


                // A tray still at the load position is sent home before XFELoadCartridgeFailure is
                // returned.
                if (ControllerMotor.XMotorPosition == MotorPosition.Hx1Y)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.HOrx;
                }
                return XFELoadCartridgeResultType.XFELoadCartridgeFailure;
            }

            return XFELoadCartridgeResultType.Passed;
        }
        #endregion

        #endregion

    }
}
