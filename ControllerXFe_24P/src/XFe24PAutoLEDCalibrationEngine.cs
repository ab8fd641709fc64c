/*
 * Runs LED calibration for the 24-well controller by handing the search to the board and
 * collecting what it reports. DoAutoLED calls CheckGainForZero, then AutoLED, and stores the
 * elapsed time in CoarseDuration. AutoLED takes the given board ids one at a time. For each it
 * writes the analyte and calibration parameters, starts the board procedure and polls board status
 * until it finishes. It then reads per-channel pass/fail bits, ADC readings and LED DAC values
 * into that analyte's calibration data and reports each well. The shared _AbortCalibration flag is
 * checked before each board and on every poll, and every exit path calls EndCalibration with its
 * own arguments.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using Domain = MIRONO.Client.Domain;
using Interfaces = MIRONO.Infrastructure.Interfaces;

namespace ControllerXFe_24P
{
    /// <summary>
    /// Controls the XFe_24P Fluoroskan Control board - Auto LED for 24 wells
    /// </summary>
    public class XFe24PAutoLEDCalibrationEngine : ControllerBase.AutoLEDCalibrationEngine
    {
        public XFe24PAutoLEDCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD, XFECore.IXFE_Calibration Calibration, bool Multiboard, int NumAcq, MIRONO.Infrastructure.Instrument.Controller.IXFECalibrationConfiguration CalibrationConfig, IEventAggregator eventAggregator)
            : base(EOController, ControllerMonitoring, ControllerLCD, Calibration, Multiboard, NumAcq, CalibrationConfig, eventAggregator)
        {
        }

        /// <summary>
        /// Auto LED calibration for the given boards
        /// </summary>
        /// <param name="Boards">List of boards to calibrate</param>
        /// <param name="ManualCalibration">indicate if this is a Manual calibration</param>
        /// <param name="AcceptSaturation">Indicate Accept Saturation is true or false</param>
        /// <param name="NewCalibration">NewCalibration</param>
        /// <returns></returns>
        public override MIRONO.Client.Domain.CalibrationCompletionCode DoAutoLED(object Boards, bool ManualCalibration = false,
            bool AcceptSaturation = false, bool NewCalibration = false)
        {
            // The timing covers both the gain check and the calibration, so CoarseDuration is also
            // set for runs that end aborted or with a failure code.
            DateTime start = DateTime.Now;
            this.CheckGainForZero(Boards);
            Domain.CalibrationCompletionCode functionStatus = this.AutoLED(Boards, ManualCalibration, AcceptSaturation);
            DateTime finish = DateTime.Now;
            CoarseDuration = finish - start;
            return functionStatus;
        }


        /// <summary>
        /// Auto LED for 24 wells
        /// </summary>
        /// <param name="Boards">Boards to calibrate</param>
        /// <param name="ManualCalibration">indicate if this is a Manual calibration</param>
        /// <param name="AcceptSaturation">Indicate Accept Saturation is true or false</param>
        /// <returns>CalibrationCompletionCode</returns>
        public override Domain.CalibrationCompletionCode AutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false)
        {
            // Clearing the abort flag on entry discards any request made before this call; only
            // requests raised while the run is in progress are seen by the checks below.
            _AbortCalibration = false;
            try
            {
                Int32 numChannels = 15;

                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; AutoLED Started");
                // The first two LEDTargets entries are logged, so the configuration must hold at
                // least two targets; otherwise this line throws and the run ends in the catch as
                // CommunicationFailure.
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; CONFIGURATION validity Percentage {0} Targets {1} {2} Num Points {3}  Final validity percentage {4} Manual {5} Accept Saturation {6}", _calibrationConfig.ValidityPercentage, _calibrationConfig.LEDTargets[0], _calibrationConfig.LEDTargets[1], _calibrationConfig.NumCalibrationPoints, _calibrationConfig.FinalValidityPercentage, ManualCalibration.ToString(), AcceptSaturation.ToString());
                _Calibrating = true;

                // Check for Abort
                if (_AbortCalibration)
                {
                    // This check can only fire if the flag is set again between the reset above
                    // and here; no board procedure has started yet, so no cancel is sent.
                    EndCalibration(false, 100);
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("AutoLED; AutoLED ABORTED");

                    return Domain.CalibrationCompletionCode.CalibrationAborted;
                }
                // Boards must be an IList<string> of analyte ids; any other object throws
                // InvalidCastException here, which the catch turns into CommunicationFailure.
                IList<string> BoardIds = (IList<string>)Boards;
                // Obtain from config the number of emission channels
                int numChannelsPerAnalyte = 0;
                numChannelsPerAnalyte = this._EOController.NumChannelsPerAnalyte;
                int numBoards = BoardIds.Count;
                // The number of wells to calibrate will be: wells_per_analyte x boards_to_calibrate
                StartActionProgressMode("Calib. LED", (_EOController.NumWellsPerAnalyte * numBoards));
                int numWells = numChannelsPerAnalyte;
                int numDetectors = _numAcq;
                // This is the size of the per-board result lists, with one slot for each channel
                // on each detector; for example, 4 channels and 3 detectors give 12 slots.
                int numWellDetectors = numDetectors * numWells; //  How many Wells and Detectors in total
                //The variables used to save the LED values and calibration discrimination
                List<long> emissions = new List<long>();
                List<int> LEDValues = new List<int>();
                List<bool> ValidLEDCalibration = new List<bool>();
                List<double> excitations = new List<double>();
                for (int k = 0; k < numWells; k++)
                {
                    emissions.Add(0);
                    LEDValues.Add(0);
                    ValidLEDCalibration.Add(false);
                    excitations.Add(0);
                }
                // This zero-filled template is copied into each board's lists below, so those
                // lists already have numWellDetectors slots and can be written by index instead of
                // appended to.
                List<long> LED_DAC_values = new List<long>();

                for (int k = 0; k < numWellDetectors; k++)
                {
                    LED_DAC_values.Add(0);

                }
                List<System.Int32> LED_DACs = new List<Int32>(numChannelsPerAnalyte);
                LED_DACs.AddRange(LEDValues);


                // Ids are processed in list order, and one id's board procedure must finish,
                // ending its status poll, before the next id is configured.
                foreach (String analyte in BoardIds)
                {
                    // Get board address
                    Domain.BoardAddress boardAddress = this._EOController.MapBoard(analyte);
                    // Check for Abort
                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("AutoLED; AutoLED ABORTED");

                        return Domain.CalibrationCompletionCode.CalibrationAborted;
                    }

                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Analyte : " + analyte);

                    // Convert Target from ppt to ADC using the calibration configuration parameters
                    long LED_Target = GetLEDTarget(analyte);

                    // We define maximum validity percentage as twice the config validity percentage
                    int maxValidPercentage = (int)_calibrationConfig.ValidityPercentage * 2;

                    // Define the saturation threshold to reject when gainZero = 0
                    Int32 SaturationThreshold = 0;
                    // Analyte names are compared case-insensitively through ToUpper: O2 gets
                    // threshold 50, PH gets 250, and any other analyte keeps 0. Above,
                    // ValidityPercentage is cast to int before doubling, so a value of 10 gives a
                    // maxValidPercentage of 20.
                    if (string.Equals(analyte.ToUpper(), "O2"))
                    {
                        SaturationThreshold = 50;
                    }
                    else if (string.Equals(analyte.ToUpper(), "PH"))
                    {
                        SaturationThreshold = 250;
                    }

                    // Some calibration parameters
                    long PMTDelay = 50000;
                    // This uses the same O2/PH selection as the threshold: 2300 for O2, 6100 for
                    // PH, and 0 for any other analyte.
                    long ReaderModeEmissionDelay = 0;
                    if (string.Equals(analyte.ToUpper(), "O2"))
                    {
                        ReaderModeEmissionDelay = 2300;
                    }
                    else if (string.Equals(analyte.ToUpper(), "PH"))
                    {
                        ReaderModeEmissionDelay = 6100;
                    }
                    long NumPMTRepetitions = 350;
                    // the valid calibration range in LED calibrations
                    Int64 range = (15 * LED_Target) / 100;  //15, expansion from 5 to 15

                    // The range above uses integer division on the target: a target of 2000 gives
                    // 15*2000/100 = 300, and a target of 150 gives 2250/100 = 22.
                    _Calibration.GetCalibrationData(analyte).EmissionTarget = (int)LED_Target;
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Target : " + LED_Target.ToString());

                    List<System.Int64> excitationTimes_well = new List<System.Int64>(numWellDetectors);
                    // Copying the template gives both lists numWellDetectors zero entries; they
                    // receive readings at the channel-major index computed further down.
                    excitationTimes_well.AddRange(LED_DAC_values);

                    List<System.Int64> emissions_well = new List<System.Int64>(numWellDetectors);
                    emissions_well.AddRange(LED_DAC_values);

                    // This list starts empty despite its capacity and is filled by Add, with
                    // exactly four flags per detector, detector by detector.
                    List<System.Boolean> PassFailStatus = new List<bool>(numWellDetectors);


                    // The analyte is selected and the parameters are written before StartAutoLED,
                    // in that order. Each call goes through a cast to ControllerEOXFe_24P, so any
                    // other IControllerEO implementation throws InvalidCastException and ends as
                    // CommunicationFailure.
                    Int64 maximumLEDDAC = _calibrationConfig.MaximumLED;
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Maximum LED : " + maximumLEDDAC.ToString());

                    // Set the parameters for coarse LED calibration
                    ((ControllerEOXFe_24P)_EOController).SetAnalyteToCapture(boardAddress, analyte);
                    ((ControllerEOXFe_24P)_EOController).SetCalibrationParameters(boardAddress, LED_Target, maxValidPercentage, numChannels, (Int32)range, SaturationThreshold, PMTDelay, ReaderModeEmissionDelay, maximumLEDDAC, NumPMTRepetitions);
                    ((ControllerEOXFe_24P)_EOController).StartAutoLED(boardAddress);
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Auto LED Started ");

                    // The board is polled until bit 1 of status byte 2 reads false. There is no
                    // timeout, so the loop is left only through that bit, an abort, or an
                    // exception from the status read.
                    bool LoopDone = false;
                    while (LoopDone == false)
                    {
                        // Check for Abort
                        if (_AbortCalibration)
                        {
                            // Here the board procedure is running, so after EndCalibration it is
                            // also stopped through CancelProcedure(0).
                            EndCalibration(false, 100);
                            ((ControllerEOXFe_24P)_EOController).CancelProcedure(0);
                            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("AutoLED; AutoLED Aborted");
                            return Domain.CalibrationCompletionCode.CalibrationAborted;
                        }

                        // Ejecutar prueba de espera
                        _waitHandle.Reset();
                        // The handle is reset first so that a leftover signal does not skip the
                        // wait. WaitOne then returns after 800 ms, or sooner if the handle is
                        // signalled.
                        _waitHandle.WaitOne(800);

                        // Byte index 2 is read, so the returned status array must hold at least
                        // three bytes.
                        Byte[] BoardStatusArray = _EOController.GetArgusBoardStatus(boardAddress);
                        if (ControllerMonitoring.BitStatus(1, BoardStatusArray[2]) == false)
                        {
                            LoopDone = true;
                        }
                    }
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Coarse cal completed ");

                    for (Int32 DetectIncr = 0; DetectIncr < numDetectors; DetectIncr++)
                    {
                        // Only bytes 0 and 1 of the row result are used; they carry one pass/fail
                        // bit per physical channel.
                        Byte[] LEDResults = ((ControllerEOXFe_24P)_EOController).GetLEDRowResult(boardAddress, DetectIncr);
                       
                        // check the PASS/FAIL for 4 channles
                        for (int i = 0; i < 4; i++)
                        {
                            int fisicWell = _EOController.MapChannelOnBoard(analyte, i);
                            if (_createDebugFile == true)
                                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Row: " + i.ToString() + " Mapped channel: " + fisicWell.ToString());
                            // Physical channels 0 to 3 map to bits of byte 1 in reverse order
                            // (channel 0 is bit 3, channel 3 is bit 0), and channels 4 to 11 map
                            // to byte 0 (channel 4 is bit 7, channel 11 is bit 0). Only logical
                            // channels 0 to 3 are mapped and checked here.
                            if (fisicWell <= 3)
                            {
                                Int32 bitNumber = 3 - fisicWell;
                                PassFailStatus.Add(ControllerMonitoring.BitStatus(bitNumber, LEDResults[1]));
                                if (_createDebugFile == true)
                                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Status: " + ControllerMonitoring.BitStatus(bitNumber, LEDResults[1]).ToString());

                            }
                            else
                            {
                                Int32 bitNumber = 11 - fisicWell;
                                PassFailStatus.Add(ControllerMonitoring.BitStatus(bitNumber, LEDResults[0]));
                                if (_createDebugFile == true)
                                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Status: " + ControllerMonitoring.BitStatus(bitNumber, LEDResults[0]).ToString());

                            }

                        }
                    }
                    //the variables that hold the return value for getting emission an LED.
                    long[] rowEmission = new long[12];
                    // These fixed arrays hold up to 12 channels per detector; a
                    // NumChannelsPerAnalyte above 12 would index past them, and the exception
                    // would end the run as CommunicationFailure.
                    long[] row_LED_DACs = new long[12];
                    for (Int32 DetectIncr = 0; DetectIncr < numDetectors; DetectIncr++)
                    {
                        //get LED_DAC and Emission from board
                        for (Int32 chanelIncr = 0; chanelIncr < numWells; chanelIncr++)
                        {
                            // Each logical channel and detector pair is mapped to a board row and
                            // column before reading, so each value comes from the mapped well and
                            // not from the loop position.
                            Interfaces.IXfePoint2D well = _EOController.MapAnalyteOnBoard(analyte, chanelIncr, DetectIncr);
                            rowEmission[chanelIncr] = ((ControllerEOXFe_24P)_EOController).GetHighGain_ADC(boardAddress, well.Row, well.Column);

                        }
                        for (Int32 chanelIncr = 0; chanelIncr < numWells; chanelIncr++)
                        {
                            Interfaces.IXfePoint2D well = _EOController.MapAnalyteOnBoard(analyte, chanelIncr, DetectIncr);
                            row_LED_DACs[chanelIncr] = ((ControllerEOXFe_24P)_EOController).GetLED_DAC(boardAddress, well.Row, well.Column);

                        }
                        //save the emission and LED to Dimension array with matching well.
                        for (int i = 0; i < numWells; i++)
                        {
                            // Storage is channel-major, e.g. channel 2, detector 1 with 3
                            // detectors gives index 7. PassFailStatus was filled detector-major,
                            // so it is read with its own detector-major index.
                            int wellIndex = i * numDetectors + DetectIncr;
                            // LEDValues receives the value read by GetLED_DAC and Emissions the
                            // value read by GetHighGain_ADC, passed through the two lists and
                            // narrowed to int when stored.
                            emissions_well[wellIndex] = row_LED_DACs[i];
                            excitationTimes_well[wellIndex] = rowEmission[i];
                            _Calibration.GetCalibrationData(analyte).LEDValues[wellIndex] = (Int32)emissions_well[wellIndex];
                            _Calibration.GetCalibrationData(analyte).Emissions[wellIndex] = (Int32)excitationTimes_well[wellIndex];
                            if (_createDebugFile == true)
                                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; Well: " + wellIndex.ToString() + " led: " + emissions_well[wellIndex].ToString() + " emission: " + excitationTimes_well[wellIndex].ToString());

                            // A passing flag marks the well Verified and a failing one Failed;
                            // either way doCalibrationFoundLED reports the stored values with a
                            // PASSED or FAILED note naming the row and detector.
                            if (PassFailStatus[DetectIncr * 4 + i])
                            {
                                _Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wellIndex] = Domain.CalibrationQuality.Verified;
                                doCalibrationFoundLED(analyte, (Int32)wellIndex, _Calibration.GetCalibrationData(analyte).LEDValues[wellIndex], _Calibration.GetCalibrationData(analyte).Emissions[wellIndex], _Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wellIndex], "LED Row: " + i.ToString() + " Col: " + DetectIncr.ToString() + " PASSED");
                            }
                            else
                            {
                                _Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wellIndex] = Domain.CalibrationQuality.Failed;
                                doCalibrationFoundLED(analyte, (Int32)wellIndex, _Calibration.GetCalibrationData(analyte).LEDValues[wellIndex], _Calibration.GetCalibrationData(analyte).Emissions[wellIndex], _Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[wellIndex], "LED Row: " + i.ToString() + " Col: " + DetectIncr.ToString() + " FAILED");
                            }
                            // Increment Progress bar
                            SetActionProgress(analyte);



                        }
                    }
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; AUTOLED Analyte : " + analyte + " COMPLETED");
                }
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoLED; COMPLETED");
                // Success is returned whenever all boards finish, even if some wells were marked
                // Failed; per-well outcomes are kept only in LEDCalibrationQuality.
                EndCalibration(true, -1);

                return Domain.CalibrationCompletionCode.CalibrationSuccessful;
            }
            // Handling Communication Failure
            catch (Exception ex)
            {
                // Every exception type, not only communication errors, is published, closed with
                // EndCalibration(false, 40) and mapped to CommunicationFailure.
                this.ControllerMonitoring.XFECommunication.PublishError("XFe24PAutoLEDCalibrationEngine.AUTOLED; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.GetType().ToString());
                EndCalibration(false, 40);
                return Domain.CalibrationCompletionCode.CommunicationFailure;
            }
        }
    }
}
