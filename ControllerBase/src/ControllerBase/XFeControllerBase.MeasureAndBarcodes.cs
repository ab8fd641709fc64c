/*
 * Runs controller commands that calibrate reference gains, position the motors for a measurement,
 * check the tray and read cartridge and plate barcodes, inject, and move the probes. The handlers
 * share base-class state: the motor positions in ControllerMotor, the current barcodes held by
 * ControllerBarcode, the one-shot `_barcodeFromUser`, and the ActionCanBeRetried and AskForBarcode
 * flags that tell the caller how a failure may be handled. Most steps follow one pattern: command
 * a motor, call MonitorInstrument(false), and if it returns true publish an error, call
 * EndAction(false, code) with a numeric code, and return. Successful commands close their action
 * with EndAction(true).
 */
using System;
using System.Threading;
using System.Collections.Generic;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Events;
using XFECore;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;

namespace ControllerBase
{
	public abstract partial class XFeControllerBase
	{

		#region Commands

		/// <summary>
		/// Using XLED values saved in the calibration file, find what gain
		/// must be set for the PIN diode measurement to be around zero and set the gains to these values.
		/// Also measure the initial "PIN reference offsets"
		/// This method can work on many potential analytes
		/// </summary>
		/// <param name="AnalytesToCalibrate">A list of analytes to Calibrate</param>
		public virtual void ExecuteReferenceGainAdjust(List<string> AnalytesToCalibrate)
        {
            // The handle is local and nothing here ever sets it, so each WaitOne(n) below returns
            // only after its n-millisecond timeout and works as a plain pause.
            EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);
            ActionEngine ctl = new ActionEngine("Ref. Gain", ControllerMonitoring, ControllerLCD);
            int analytecount = AnalytesToCalibrate.Count;
            // The progress total is NumRowsPerAnalyte * 4 per analyte. SetActionProgress, however,
            // is called once per column in each of the four passes below, not once per well.
            int wellsperanalyte = ControllerEO.NumRowsPerAnalyte * 4;
            ctl.StartActionProgressMode("Ref. Gain", analytecount * wellsperanalyte);
            // Each analyte goes through four passes over its block, always column by column. The
            // first reads dark offsets, and the second lights the LEDs and picks a gain for each
            // well. The third re-reads dark offsets at the picked gains, and the fourth re-reads
            // with the LEDs lit and stores the results in the calibration data.
            foreach (string Analyte in AnalytesToCalibrate)
            {
                // Every LED of the analyte starts off so that the first pass reads the PIN diodes
                // with no light.
                ControllerEO.AllLEDOff(Analyte);
                List<int> goodGain = new List<int>();
                List<int> badGain = new List<int>();
                BoardAddress BA = ControllerEO.MapBoard(Analyte);
                // zeroData is filled in the same column-major order as goodGain. It is therefore
                // indexed like goodGain, at j * NumRowsPerAnalyte + i.
                List<long> zeroData = new List<long>();
                for (int j = 0; j < ControllerEO.NumColumnsPerAnalyte; j++)
                {
                    ctl.SetActionProgress(Analyte);
                    // Measure offsets with LED off
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);

                        ControllerEO.GetReferenceGain(BA, chan);
                        // Dark reading for this channel at whatever reference gain is currently
                        // set.
                        zeroData.Add(ControllerEO.GetReferencePINDiodeData(BA, chan));
                    }
                }
                // See if initial gain is appropriate for each well
                for (int j = 0; j < ControllerEO.NumColumnsPerAnalyte; j++)
                {
                    ctl.SetActionProgress(Analyte);
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);
                        // Cells are numbered row-major across the analyte block. goodGain,
                        // however, is filled in column-major order by these loops, so
                        // the later passes read it at j * NumRowsPerAnalyte + i, not at cellNumber.
                        int cellNumber = i * ControllerEO.NumColumnsPerAnalyte + j;

                        // The LED drive value comes from the analyte's calibration LEDValues at
                        // the row-major cellNumber. The board position comes from the
                        // analyte-to-board mapping.
                        ControllerEO.SetLEDValue(BA, vb.Row, vb.Column, (long)Calibration.GetCalibrationData(Analyte).LEDValues[cellNumber]);
                        ControllerEO.SetLEDStatus(BA, vb.Row, vb.Column, true);
                    }
                    // All LEDs of the column are switched on before this single 800 ms pause. Each
                    // well is then read and switched off in turn.
                    ewh.Reset();
                    ewh.WaitOne(800);
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);
                        // The gain in effect during this reading; the ratio below is scaled by it.
                        int initialGain = ControllerEO.GetReferenceGain(BA, chan);
                        int cellNumber = i * ControllerEO.NumColumnsPerAnalyte + j;
                        long emData = ControllerEO.GetReferencePINDiodeData(BA, chan);
                        // The LED is turned off right after its own reading, so the column is dark
                        // before the next column is lit.
                        ControllerEO.SetLEDStatus(BA, vb.Row, vb.Column, false);
                        // Example: emData 34768 and initialGain 1 give ratioToIdealOffset 2000,
                        // and gainDifference 22232 / 2000 ≈ 11.1, which falls in the 8–16 band and
                        // selects gain 8. If initialGain is 0 the double division yields an
                        // infinity or NaN, not an exception. If emData equals 32768 the ratio is 0
                        // and gainDifference becomes +Infinity.
                        double ratioToIdealOffset = (double)(emData - 32768L) / (double)initialGain;
                        double gainDifference = 22232.0 / ratioToIdealOffset;

                        // The bands pick the power of two at the bottom of the range holding
                        // gainDifference, capped at 64. Any value below 2 falls to the else branch
                        // and gets gain 1. That covers negative values, where emData is under
                        // 32768, and NaN, since every comparison with NaN is false.
                        if (gainDifference >= 2.0 && gainDifference < 4.0)
                        {
                            goodGain.Add(2);
                            badGain.Add(4);
                        }
                        else if (gainDifference >= 4.0 && gainDifference < 8.0)
                        {
                            goodGain.Add(4);
                            badGain.Add(8);
                        }
                        else if (gainDifference >= 8.0 && gainDifference < 16.0)
                        {
                            goodGain.Add(8);
                            badGain.Add(16);
                        }
                        else if (gainDifference >= 16.0 && gainDifference < 32.0)
                        {
                            goodGain.Add(16);
                            badGain.Add(32);
                        }
                        else if (gainDifference >= 32.0 && gainDifference < 64.0)
                        {
                            goodGain.Add(32);
                            badGain.Add(64);
                        }
                        else if (gainDifference >= 64.0)
                        {
                            goodGain.Add(64);
                            badGain.Add(64);
                        }
                        else
                        {
                            goodGain.Add(1);
                            badGain.Add(2);
                        }
                        // Reported with Success false, so this first-pass event carries quality
                        // SignalLow and the initial gain. The Channel argument receives
                        // cellNumber, not the hardware channel.
                        doCalibrationReferenceGainSearch(Analyte, cellNumber, initialGain, (int)emData, false);
                    }
                }
                // The dark readings taken at the initial gain are discarded. The next pass refills
                // the list in the same order, so InitialReferenceDeltas uses offsets measured at
                // the chosen gains.
                zeroData.Clear();

                ControllerEO.AllLEDOff(Analyte);
                for (int j = 0; j < ControllerEO.NumColumnsPerAnalyte; j++)
                {
                    ctl.SetActionProgress(Analyte);
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);
                        int cellNumber = i * ControllerEO.NumColumnsPerAnalyte + j;
                        // The chosen gain is applied and followed by a 400 ms pause per well
                        // before the dark reading. This pass therefore takes NumRowsPerAnalyte *
                        // NumColumnsPerAnalyte * 400 ms per analyte.
                        ControllerEO.SetReferenceGain(BA, chan, goodGain[j * ControllerEO.NumRowsPerAnalyte + i]);
                        ewh.Reset();
                        ewh.WaitOne(400);
                        zeroData.Add(ControllerEO.GetReferencePINDiodeData(BA, chan));
                    }
                }
                for (int j = 0; j < ControllerEO.NumColumnsPerAnalyte; j++)
                {
                    ctl.SetActionProgress(Analyte);
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);
                        int cellNumber = i * ControllerEO.NumColumnsPerAnalyte + j;
                        // The chosen gain is applied again before lighting the column, so this
                        // reading uses the same gain as the matching entry in zeroData.
                        ControllerEO.SetReferenceGain(BA, chan, goodGain[j * ControllerEO.NumRowsPerAnalyte + i]);
                        ControllerEO.SetLEDValue(BA, vb.Row, vb.Column, (long)Calibration.GetCalibrationData(Analyte).LEDValues[cellNumber]);
                        ControllerEO.SetLEDStatus(BA, vb.Row, vb.Column, true);
                    }
                    ewh.Reset();
                    ewh.WaitOne(800);
                    for (int i = 0; i < ControllerEO.NumRowsPerAnalyte; i++)
                    {
                        IXfePoint2D vb = ControllerEO.MapAnalyteOnBoard(Analyte, i, j);
                        int chan = ControllerEO.MapChannelOnBoard(Analyte, i, j);
                        int cellNumber = i * ControllerEO.NumColumnsPerAnalyte + j;
                        long emData = ControllerEO.GetReferencePINDiodeData(BA, chan);
                        ControllerEO.SetLEDStatus(BA, vb.Row, vb.Column, false);
                        // Example with 3 rows and 2 columns: well i=1, j=0 has cellNumber 1*2+0 =
                        // 2, but listIndex 0*3+1 = 1, because goodGain and zeroData were filled
                        // column by column.
                        int listIndex = j * ControllerEO.NumRowsPerAnalyte + i;
                        // This second report carries Success true, so the event reports quality
                        // Pass with the chosen gain and the lit reading.
                        doCalibrationReferenceGainSearch(Analyte, cellNumber, goodGain[listIndex], (int)emData, true);
                        // The stored delta is the lit reading minus the dark reading, both taken
                        // at the chosen gain. Example: lit 40000 and dark 33000 store 7000.
                        Calibration.GetCalibrationData(Analyte).InitialReferenceDeltas[cellNumber] = (int)(emData - zeroData[listIndex]);
                        // Calibration arrays are written at the row-major cellNumber, while the
                        // lists are read at listIndex.
                        Calibration.GetCalibrationData(Analyte).GainValues[cellNumber] = goodGain[listIndex];
                        if (CreateCalibrationDebugFile)
                        {
                            TraceHelper.WriteInfo("ExecuteReferenceGainAdjust; " + Analyte + " gain for well : " + cellNumber.ToString() + " is : " + goodGain[listIndex].ToString());
                        }
                    }
                }
                // Set LEDs off
                ControllerEO.AllLEDOff(Analyte);
                // EndAction(true) sits inside the foreach, so it is called once for each analyte
                // in the list.
                EndAction(true);
            }
        }


        /// <summary>
        /// Logs the parameters and publishes one CalibrationEvent_BG for the SearchReferenceGain
        /// step. The caller decides what Channel, Gain and Emission hold, and here it passes a cell
        /// number, a gain and a raw reading.
        /// </summary>
        public void doCalibrationReferenceGainSearch(string Analyte, int Channel, int Gain, int Emission, bool Success)
        {
            TraceHelper.WriteDebug("doCalibrationReferenceGainSearch; Reference seartch {0} {1} {2} {3} {4}", Analyte, Channel.ToString(), Gain.ToString(), Emission.ToString(), Success.ToString());

            // Success maps to quality Pass, and anything else maps to SignalLow. The gain goes out
            // as SetValue and the reading as OutputValue.
            EventAggregator.GetEvent<CalibrationEvent_BG>().Publish(new CalibrationEventData()
            {
                Step = CalibrationStep.SearchReferenceGain,
                Analyte = Analyte,
                Channel = Channel,
                Quality = Success == true ? CalibrationQuality.Pass : CalibrationQuality.SignalLow,
                SetValue = Gain,
                OutputValue = Emission
            });
        }


        /// <summary>
        /// Moves X and then Z to their Measure positions, checking the instrument after each move.
        /// It then hands off to Measure or Measure2. Any exception, including a failed cast of the
        /// argument, is published, ends the action with code 5, is reported twice, switches off all
        /// LEDs and is rethrown.
        /// </summary>
        public virtual void ExecuteMeasure(Object MeasureDataObject)
        {
            try
            {
                StartAction("Measure");
                // The argument arrives as object, so anything other than a MeasureInfo throws an
                // InvalidCastException here, which the catch below handles.
                MeasureInfo measureData = (MeasureInfo)MeasureDataObject;

                ControllerMotor.XMotorPosition = MotorPosition.Measure;

                // A true result from MonitorInstrument is treated as a failure. Codes 66 and 67
                // tell which of the two moves it followed.
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.Measure; MonitorInstrument returned true.");
                    EndAction(false, 66);
                    return;
                }

                ControllerMotor.ZMotorPosition = MotorPosition.Measure;

                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.Measure; MonitorInstrument returned true.");
                    EndAction(false, 67);
                    return;
                }

                // Measure2 runs only when both UseNewCalibration and Calibration are true; every
                // other combination uses Measure. A true return means the helper has already ended
                // the action as failed, so it must not be ended again as successful.
                if(measureData.UseNewCalibration  && measureData.Calibration)
                {
                  if (Measure2(measureData)) return;
                }
                else
                {
                  if (Measure(measureData)) return;
                }

                // Reached only when the chosen helper returned false.
                EndAction(true);
            }
            catch (Exception e)
            {
                // In this order the catch publishes the error, ends the action with code 5 and
                // reports the exception. It then calls AllLEDOff with an empty analyte name and
                // logs a MeasureFailure before rethrowing.
                ControllerCommunication.PublishError("ControllerBase.Measure; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, 5);
                ReportInstrumentControlerAndApplicationExceptions(e);
                ControllerEO.AllLEDOff("");
                ReportLocalApplicationException("Measure failure (Measure)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MeasureFailure);
                throw (e);
            }
        }

        /// <summary>
        /// Moves X to Measure and Z to Detect, checking the instrument after each move. It returns
        /// true after ending the action with code 80 or 81 on failure, and false when both moves
        /// pass. This leaves ExecuteMeasure to end the action on success.
        /// </summary>
        public virtual bool Measure(MeasureInfo MeasureData)
        {
            _controllerMotor.XMotorPosition = MotorPosition.Measure;
            if (MonitorInstrument(false))
            {
                ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                EndAction(false, 80);
                return true;
            }

            _controllerMotor.ZMotorPosition = MotorPosition.Detect;
            if (MonitorInstrument(false))
            {
                ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                EndAction(false, 81);
                return true;
            }


            return false;
        }
        /// <summary>
        /// Same sequence, error codes and return meaning as Measure, exposed as a separate virtual
        /// method for the new-calibration path.
        /// </summary>
        public virtual bool Measure2(MeasureInfo MeasureData)
        {
            _controllerMotor.XMotorPosition = MotorPosition.Measure;
            if (MonitorInstrument(false))
            {
                ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                EndAction(false, 80);
                return true;
            }
            _controllerMotor.ZMotorPosition = MotorPosition.Detect;
            if (MonitorInstrument(false))
            {
                ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                EndAction(false, 81);
                return true;
            }
            return false;
        }


        ///------- IN RACK -----

        public XFEMoveResultType CheckTrayContent(bool CheckPlate = false)
        {
            // Checks the tray at most once per request. xe_NoCartridgeNoPlate is the result for
            // "nothing blocking", returned when no check is needed, when no barcode reader is
            // connected, or when every check passes. Any other value names the reason the tray
            // cannot be used.
            try
            {
                if (!ControllerMotor.NeedToCheckTray)
                    return XFEMoveResultType.xe_NoCartridgeNoPlate;

                // The flag is cleared before any checking, so a failing or throwing check is not
                // repeated until something sets NeedToCheckTray again.
                ControllerMotor.NeedToCheckTray = false;

                if (ControllerBarcode.Connected)
                {
                    // OPEN SELECTOR
                    MoveInfo MInfo = new MoveInfo(MotorAxis.Selector, MotorPosition.ReadCartridge, false, false);
                    // PerformeMove reports success as xe_NoCartridgeNoPlate, so any other value is
                    // passed straight back to the caller.
                    XFEMoveResultType res = PerformeMove(MInfo, false);

                    if (res != XFEMoveResultType.xe_NoCartridgeNoPlate)
                        return res;

                    if (EndCurrentAction)
                        return XFEMoveResultType.xe_UserAbort;

                    // With CheckPlate true, a readable plate barcode must name a known and
                    // compatible plate type. Otherwise the plate offsets are set for that type. An
                    // empty barcode resets both offsets to 0.
                    if (CheckPlate)
                    {
                        if (ControllerBarcode.ReadPlateBarcode(false).Length != 0)
                        {
                            string plateType = ControllerBarcode.GetPlateType();
                            if (!ValidPlateType(plateType))
                            {
                                // On a rejected plate, X is sent to its default position and the
                                // action is marked retryable before returning.
                                ControllerMotor.XMotorPosition = MotorPosition.XDefault;
                                ActionCanBeRetried = true;
                                ControllerCommunication.PublishError("ControllerBase(CheckTrayContent) The plate type is not found.");
                                return XFEMoveResultType.xeUseProfile_BarcodeMismatch;
                            }
                            if (!IsPlateCompatible(plateType))
                            {
                                ControllerMotor.XMotorPosition = MotorPosition.XDefault;
                                ActionCanBeRetried = true;
                                ControllerCommunication.PublishError("ControllerBase(CheckTrayContent) The plate type is not Compatible.");
                                return XFEMoveResultType.xe_UserPlateIdMismatch;
                            }

                            ControllerMotor.CurrentPlateHeightOffset = (long)HeightOffsetFromPlate(plateType);
                            ControllerMotor.CurrentBottomMixOffset = (long)BottomMixOffsetFromPlate(plateType);
                            // Applies plate-type data beyond the two offsets, based on the same
                            // plate type.
                            AKOSPlateInfoFromType(plateType);
                        }
                        else
                        {
                            ControllerMotor.CurrentPlateHeightOffset = 0;
                            ControllerMotor.CurrentBottomMixOffset = 0;
                        }
                    }

                    // A readable cartridge barcode here means a cartridge is already in the tray,
                    // which is reported as a blocking result.
                    if (CartridgeDetected)
                    {
                        string cartridgeBarcode = ControllerBarcode.ReadCartridgeBarcode(true, true);

                        // In simulation the barcode is forced empty, so the already-loaded branch
                        // is never taken.
                        if (SimulationMode ) cartridgeBarcode = ""; // force  simulation.

                        if (cartridgeBarcode.Length > 0)
                        {
                            // SELECTOR OUT
                            MInfo = new MoveInfo(MotorAxis.Selector, MotorPosition.Inject, false, false);
                            res = PerformeMove(MInfo, false);

                            // If the selector cannot return to Inject, or the action was aborted,
                            // the result is xeSelector_NOINIT whatever the move returned.
                            if (EndCurrentAction || res != XFEMoveResultType.xe_NoCartridgeNoPlate)
                            {
                                ControllerCommunication.PublishError("ControllerBase(CheckTrayContent) Movement error.");
                                return XFEMoveResultType.xeSelector_NOINIT;
                            }
                            // The tray monitor is told a cartridge is present before the method
                            // returns xe_CartridgeNotCompatible with retry allowed.
                            XFETrayMonitor.SetStatus(DeviceStatusChangeEventType.CartridgeDetected, true, true, "Cartridge Already Loaded");
                            ActionCanBeRetried = true;
                            ControllerCommunication.PublishError("ControllerBase(CheckTrayContent) A Cartridge is already loaded.");
                            return XFEMoveResultType.xe_CartridgeNotCompatible;
                        }

                    }
                }

            }
            catch (Exception e)
            {
                // On an exception the selector status is checked first, then the X motor. The
                // first NOINIT or FAILED found picks the result.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in CheckTrayContent. Ending Assay  {0} {1}", e.Message, e.InnerException);
                MotorStatus MStatus = ControllerMotor.GetMotorStatus(MotorAxis.Selector);
                MotorStatus MStatus2 = ControllerMotor.GetMotorStatus(MotorAxis.X);

                if (MStatus == MotorStatus.NOINIT)
                    return XFEMoveResultType.xeSelector_NOINIT;
                if (MStatus == MotorStatus.FAILED)
                    return XFEMoveResultType.xeSelector_FAILED;
                if (MStatus2 == MotorStatus.NOINIT)
                    return XFEMoveResultType.xeX_NOINIT;
                if (MStatus2 == MotorStatus.FAILED)
                    return XFEMoveResultType.xeX_FAILED;

                return XFEMoveResultType.xe_P2onP3_; // This one is used since it cant exist!
            }

            return XFEMoveResultType.xe_NoCartridgeNoPlate;
        }




        /// <summary>
        /// Used to determine if assay in a state we are currently loading a plate
        /// Will see about moving into a state or moving it to a different class
        /// </summary>
        public bool LoadingPlate
        {
            get { return _LoadingPlate; }
            set { _LoadingPlate = value; }
        }

        /// <summary>
        /// Used to determine if assay in a state that we are currently loading a cartridge
        /// Will see about moving into a state or moving it to a different class
        /// </summary>
        public bool LoadingCartridge
        {
            get { return _LoadingCartridge; }
            set { _LoadingCartridge = value; }
        }
        /// <summary>
        /// Takes the cartridge barcode from a user entry if one is pending, otherwise from the
        /// scanner. It then runs, in order, checks for usage count, known type, instrument
        /// compatibility, expiry and protocol compatibility, and the first failure ends the action
        /// and returns. On success it sets the cartridge height offset and optionally the sensor
        /// targets and gain equations. It records the barcode only after every check has passed.
        /// </summary>
        public XFELoadCartridgeResultType ReadCartridgeBarcode(bool ReadCalibrationTargets = true, List<InstructionBase> ProtocolList = null)
        {
            
            string newCBarcode;
            bool userBarcode = false;

            TraceHelper.WriteInfo("ReadCartridgeBarcode; Read Cartridge Barcode was called");

            // Without communication the method returns before moving anything or starting or
            // ending an action.
            if (!ControllerCommunication.Connected) return XFELoadCartridgeResultType.xeCartridge_NoComm;

            ControllerMotor.XMotorPosition = MotorPosition.ReadCartridge;
            if (MonitorInstrument(false))
            {
                EndAction(false, 40);
                return XFELoadCartridgeResultType.xeCartridge_BadXMotorPosition;
            }

            // A barcode entered by the user takes precedence over the scanner. It is used once and
            // cleared so that the next call scans again.
            newCBarcode = _barcodeFromUser;
            if (_barcodeFromUser.Length > 0)
                userBarcode = true;

            if (_barcodeFromUser.Length == 0)
            {
                // AskForBarcode is set on each scanner failure, so the caller can ask the user to
                // type the barcode for the next attempt.
                if (!ControllerBarcode.Connected)
                {
                    ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; No Barcode reader found.");
                    EndAction(false, 141);
                    AskForBarcode = true;
                    return XFELoadCartridgeResultType.xeCartridge_NoBarcodeReader;
                }
                newCBarcode = ControllerBarcode.ReadCartridgeBarcode(false, false);
                if (newCBarcode.Length == 0)
                {
                    ActionCanBeRetried = true;
                    AskForBarcode = true;
                    ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; No Cartridge decoded.");
                    EndAction(false, 42);
                    return XFELoadCartridgeResultType.xeCartridge_InvalidBarcode;
                }
                // Empty and malformed reads both end the action with code 42 but return different
                // result values.
                if (!BarcodeDecoder.IsValidCartridgeBarcode(newCBarcode))
                {
                    ActionCanBeRetried = true;
                    AskForBarcode = true;
                    ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Invalid Cartridge decoded.");
                    EndAction(false, 42);
                    return XFELoadCartridgeResultType.xeCartridge_BadBarCodeFormat;
                }
            }
            else
            {
                // A typed barcode is stored as ControllerBarcode's current barcode, so the type,
                // serial and lot lookups below decode it just as they would a scanned one.
                ControllerBarcode.CurrentCartridgeBarcode = _barcodeFromUser;
                _barcodeFromUser = "";
            }

            if (!ControllerCommunication.SimulationMode && !ControllerBarcode.SimulationMode)
            {
                // The usage check is skipped when either the communication or the barcode reader
                // is in simulation. A count of 10 or more rejects the cartridge.
                if (CartridgeBarcodeService.GetCartridgeUsgaeCount(ControllerBarcode.GetCartridgeSerial(), ControllerBarcode.GetCartridgeLot()) >= 10)
                {
                    ActionCanBeRetried = true;
                    ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Cartridge as been used 10 times.");
                    EndAction(false, 43);
                    return XFELoadCartridgeResultType.xeCartridge_UsedMoreThan10;
                }
            }

            if (!CartridgeExist(ControllerBarcode.GetCartridgeType()))
            {
                ActionCanBeRetried = true;
                ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Cartridge type not available. Type is {0}", ControllerBarcode.GetCartridgeType().ToString());
                EndAction(false, 43);
                return XFELoadCartridgeResultType.xeCartridge_TypeNotAvailableOnInstrument;
            }

            if (!IsCartridgeCompatible(ControllerBarcode.GetCartridgeType()))
            {
                ActionCanBeRetried = true;
                ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Cartridge not compatible with the instrument configuration. type is {0}", ControllerBarcode.GetCartridgeType().ToString());
                EndAction(false, 43);
                return XFELoadCartridgeResultType.xe_CartridgeNotCompatible;
            }
            // Unlike the type checks, the expiration date is decoded from newCBarcode directly, so
            // this check also uses the user-entered barcode when one was given.
            if (IsCartridgeTooOld(BarcodeDecoder.GetExpirationDate(newCBarcode, true)))
            {
                ActionCanBeRetried = true;
                ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Cartridge is too old for the instrument. Exp Date is {0}", BarcodeDecoder.GetExpirationDate(newCBarcode, true).ToShortDateString());
                EndAction(false, 123);
                return XFELoadCartridgeResultType.xe_CartridgeTooOld;
            }

            if (!IsCartridgeCompatibleWithAssay(ControllerBarcode.GetCartridgeType(), ProtocolList))
            {
                ActionCanBeRetried = true;
                ControllerCommunication.PublishError("XFeControllerBase.ReadCartridgeBarcode; Cartridge not compatible with the Injections in the protocol.");
                EndAction(false, 44);
                return XFELoadCartridgeResultType.xe_CartridgeNotCompatible_WithAssay;
            }

            // The cartridge height offset for this type is stored on the motor controller,
            // alongside the plate offsets.
            ControllerMotor.CurrentCartridgeOffset = (long)HeightOffsetFromCartridge(ControllerBarcode.GetCartridgeType());

            if (ReadCalibrationTargets)
            {
                BarcodeSensorInfo BSInfo = ControllerBarcode.GetO2SensorInfo();

                // For each of O2, pH and CO2, a non-zero target from the barcode replaces the LED
                // target. The gain equation is always set from the sensor info, even when no
                // target was encoded.
                if (BSInfo.SensorTarget != 0)    // if a target was encoded in the barocode, use it.
                {
                    SetLEDTarget("O2", (long)BSInfo.SensorTarget);
                }

                SetGainEquation("O2", BSInfo);

                BSInfo = ControllerBarcode.GetPHSensorInfo();
                if (BSInfo.SensorTarget != 0)    // if a target was encoded in the barocode, use it.
                {
                    SetLEDTarget("pH", (long)BSInfo.SensorTarget);
                }

                SetGainEquation("pH", BSInfo);

                BSInfo = ControllerBarcode.GetCO2SensorInfo();
                if (BSInfo.SensorTarget != 0)    // if a target was encoded in the barocode, use it.
                {
                    SetLEDTarget("CO2", (long)BSInfo.SensorTarget);
                }

                SetGainEquation("CO2", BSInfo);
            }

            // The barcode is registered only on success, together with whether it was typed by the
            // user.
            CartridgeBarcodeService.AddBarcode(newCBarcode,userBarcode);
            return XFELoadCartridgeResultType.xeCartridge_OK;

        }

        /// <summary>
        /// Moves X to the reading position and takes the plate barcode from a pending user entry or
        /// from the scanner. It then validates the plate type and compatibility and sets the plate
        /// and bottom-mix offsets before registering the barcode. Each stage sits in its own try
        /// block, which logs the stage number and rethrows.
        /// </summary>
        public XFELoadPlateResultType ReadPlateBarcode(bool ReadBarcode = true, bool ThrowError = true)
        {
            string plateBarcode;

            TraceHelper.WriteInfo("ReadPlateBarcode; Read Plate Barcode was called");

            ControllerMotor.XMotorPosition = MotorPosition.ReadCartridge;
            if (MonitorInstrument(false))
            {
                ControllerCommunication.PublishError("ControllerBase.ReadPlateBarcode; MonitorInstrument returned TRUE.");
                EndAction(false, 53);
                return XFELoadPlateResultType.xePlate_BadXMotorPosition;
            }

            // As with cartridges, a user-entered plate barcode wins over the scanner and is
            // cleared after use.
            plateBarcode = _barcodeFromUser;
            if (_barcodeFromUser.Length == 0)
            {
                if (!ControllerBarcode.Connected)
                {
                    ActionCanBeRetried = true;
                    AskForBarcode = true;
                    EndAction(false, 54);
                    ControllerCommunication.PublishError("ControllerBase.ReadPlateBarcode; No Barcode reader detected.");
                    return XFELoadPlateResultType.xePlate_NoBarcodeReader;
                }
                try
                {
                    // Only a read from the scanner needs validating. A typed barcode skips the
                    // format check entirely.
                    plateBarcode = ControllerBarcode.ReadPlateBarcode(false);

                    // The simulated barcode's first character is replaced to suit the descriptor.
                    if (SimulationMode && (CurrentAssay as XfeAssay)?.AssayType == AssayType.ConditionerLoad && plateBarcode.Length > 0)
                    {
                        // Example: a simulated barcode "ABC123" becomes "QBC123" for the 1D
                        // descriptor and "RBC123" for the 2D descriptor. Any other descriptor
                        // leaves it unchanged.
                        if (Descriptor == MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.DESCRIPTOR_WAVEORACLE1D)
                            ControllerBarcode.CurrentPlateBarcode = "Q" + ControllerBarcode.CurrentPlateBarcode.Substring(1, ControllerBarcode.CurrentPlateBarcode.Length - 1);
                        else if (Descriptor == MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.DESCRIPTOR_WAVEORACLE2D)
                            ControllerBarcode.CurrentPlateBarcode = "R" + ControllerBarcode.CurrentPlateBarcode.Substring(1, ControllerBarcode.CurrentPlateBarcode.Length - 1);
                        plateBarcode = ControllerBarcode.CurrentPlateBarcode;
                    }



                    // With ThrowError false an empty read does not return here. ActionCanBeRetried
                    // is still set, and the method goes on to check the plate type that
                    // ControllerBarcode reports.
                    if (plateBarcode.Length == 0)  // No plate barcode detected
                    {
                        ActionCanBeRetried = true;
                        if (ThrowError)
                        {
                            EndAction(false, 55);
                            ControllerCommunication.PublishError("ControllerBase.ReadPlateBarcode; No plate barcode detected.");
                            return XFELoadPlateResultType.xePlate_InvalidBarcode;
                        }
                    }
                    else if (!BarcodeDecoder.IsValidPlateBarcode(plateBarcode))
                    {
                        // A barcode that fails the format check returns at once, without
                        // publishing an error or calling EndAction.
                        return XFELoadPlateResultType.xePlate_BarcodeIsNotValid;
                    }

                }
                catch (Exception e)
                {
                    TraceHelper.WriteError("ReadPlateBarcode; Exception in Bloc 1 :" + e.Message);
                    throw e;
                }
            }
            else
            {
                // The typed barcode is stored as the current plate barcode, so GetPlateType below
                // decodes it.
                ControllerBarcode.CurrentPlateBarcode = _barcodeFromUser;
                _barcodeFromUser = "";
            }


            // Each of the four stages logs its block number before rethrowing, so a trace shows
            // which stage failed.
            try
            {
                if (!ValidPlateType(ControllerBarcode.GetPlateType()))
                {
                    ActionCanBeRetried = true;
                    EndAction(false, 99);
                    ControllerCommunication.PublishError("ControllerBase.ReadPlateBarcode; Invalid Plate Type.");
                    return XFELoadPlateResultType.xePlate_BadPlateType;
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("ReadPlateBarcode; Exception in Bloc 2 :" + e.Message);
                throw e;
            }


            try
            {
                if (!IsPlateCompatible(ControllerBarcode.GetPlateType()))
                {
                    ActionCanBeRetried = true;
                    EndAction(false, 56);
                    ControllerCommunication.PublishError("ControllerBase.ReadPlateBarcode; The plate is not compatible with the instrument.");
                    return XFELoadPlateResultType.xePlate_NotCompatible;
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("ReadPlateBarcode; Exception in Bloc 3 :" + e.Message);
                throw e;
            }

            try
            {
                // Both offsets are derived from the same plate type, and the barcode is added to
                // the service only after they are set.
                ControllerMotor.CurrentPlateHeightOffset = (long)HeightOffsetFromPlate(ControllerBarcode.GetPlateType());
                ControllerMotor.CurrentBottomMixOffset = (long)BottomMixOffsetFromPlate(ControllerBarcode.GetPlateType());
           
                PlateBarcodeService.Add(plateBarcode);
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("ReadPlateBarcode; Exception in Bloc 4 :" + e.Message);
                throw e;
            }

            return XFELoadPlateResultType.xePlateOK;
        }

        #region Inject/Mix

        /// <summary>
        /// This method inject the cartridge->
        /// </summary>
        /// <param name="PortList"></param>
        public virtual void ExecuteInject(Object PortList)
        {
            // Moves X to Measure and Z to Inject, checking the instrument after each move, then
            // injects the listed ports. The experiment start time is passed along, and the action
            // ends as successful. Any exception ends the action with code 7, is reported and is
            // rethrown.
            try
            {

                ActionEngine ctl = new ActionEngine("Inject", ControllerMonitoring, ControllerLCD);

                EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.ManualReset);

                // Without communication the method returns before StartAction, so no action is
                // started or ended.
                if (!ControllerCommunication.Connected)
                {
                    ControllerCommunication.PublishError("ControllerBase.MoveProbes; No Communication.");
                    return;
                }

                // The argument must be a List<int> of ports; any other type throws here and
                // reaches the catch.
                List<int> PL = (List<int>)PortList;

                StartAction("Inject");

                ControllerMotor.XMotorPosition = MotorPosition.Measure;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.Inject; MonitorInstrument returned true.");
                    EndAction(false, 68);
                    return;
                }

                ControllerMotor.ZMotorPosition = MotorPosition.Inject;

                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.Inject; MonitorInstrument returned true.");
                    EndAction(false, 69);
                    return;
                }
                // A progress total of 0 is passed because the injection length is not counted in
                // steps here.
                ctl.StartActionProgressMode("Injecting", 0);

                // The port list and CurrentData's experiment start time go to the injection
                // controller together.
                ControllerInjection.Inject(PL, CurrentData.ExperimentStartTime);

                TraceHelper.WriteInfo("ExecuteInject; Inject Completed");
                EndAction(true);

            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerBase.Inject; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, 7);
                ReportInstrumentControlerAndApplicationExceptions(e);
                ReportLocalApplicationException("Inject failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.InjectFailure);
                throw (e);
            }
        }

        /// <summary>
        /// Repeats MoveProbes until it reports success (xe_NoCartridgeNoPlate) or a user abort. It
        /// also stops when errors are not to be shown, or when EndCurrentAction becomes true after
        /// an error dialog.
        /// </summary>
        public virtual void ExecuteMoveProbes(object Info)
        {
            MoveInfo MInfo = (MoveInfo)Info;
            try
            {
                XFEMoveResultType res;
                do
                {
                    res = MoveProbes(MInfo, true);

                    // Success and user abort both return quietly without calling EndAction here.
                    if (res == XFEMoveResultType.xe_NoCartridgeNoPlate)
                        return;

                    if (res == XFEMoveResultType.xe_UserAbort)
                        return;

                    // When errors are displayed, abort is enabled only while the retry/abort
                    // dialog is requested, and the earlier setting is then restored. Without
                    // DisplayErrors the first failure returns silently.
                    if (MInfo.DisplayErrors)
                    {
                        bool abortWasAvailable = _abortAvailable;
                        _abortAvailable = true;
                        RequestDisplayError("Move Probes Failure", XFEMoveResult.XFEMoveResultDescription(res), ClientAttentionRequest.ConfirmRetryAbort, LEDColor.Red);
                        _abortAvailable = abortWasAvailable;
                    }
                    else return;

                } while (!EndCurrentAction);
                // Reached only when the loop exits because EndCurrentAction became true after a
                // failed move. The action is then ended with code 5.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in MProbes. Ending Assay");
                EndAction(false, 5);
            }
            catch (Exception e)
            {
                // Unlike the other commands in this file, this catch ends the action with code 5
                // but does not rethrow.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in MProbes. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, 5);
            }
        }
        #endregion

        #endregion

    }

}
