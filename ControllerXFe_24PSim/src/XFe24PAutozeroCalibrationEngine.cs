/*
 * Runs a dark-offset (autozero) calibration for each analyte that maps to a board, and records
 * offsets, dark readings and per-channel validity in the calibration data. DoAutozero times a call
 * to Autozero. Autozero fills in default channels and analytes, keeps only the analytes that have
 * a board, and then for each board sends fixed parameters and starts the procedure. It then polls
 * the board status until it reports completion, and reads back offsets and readings for each
 * requested channel. The _AbortCalibration flag is checked before the loop, before each analyte
 * and on each poll, and every exit path calls EndCalibration.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;
using ControllerBase;
using XFECore;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Autozero engine that drives each board through the concrete ControllerEOXFe_24PSim calls,
    /// casting _EOController to that type wherever it needs them.
    /// </summary>
    public class XFe24PAutozeroCalibrationEngine : AutoZeroCalibrationEngine
    {
        /// <summary>
        /// Adds nothing of its own: every argument goes unchanged to the base engine.
        /// </summary>
        public XFe24PAutozeroCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD, IXFE_Calibration Calibration, int Min, int Max, int Default, int Target, Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator) :
            base(EOController, ControllerMonitoring, ControllerLCD, Calibration, Min, Max, Default, Target, eventAggregator)
        {

        }

        /// <summary>
        /// Measures wall-clock time around Autozero and stores it in Duration for whatever code
        /// Autozero returns, abort and internal-exception codes included.
        /// </summary>
        public override CalibrationCompletionCode DoAutozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null, bool NewCalibration = false)
        {
            DateTime start = DateTime.Now;
            CalibrationCompletionCode result;
            result = Autozero(CurrentTemperature, AnalytesToCalibrate, ManualAutozero, ChannelsToCalibrate);
            DateTime end = DateTime.Now;
            this.Duration = end - start;

            return result;
        }

        public override CalibrationCompletionCode Autozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null)
        {
            TraceHelper.WriteInfo("Autozero; Autozero Started");
            // Clearing the abort flag here stops a request left over from an earlier run from
            // ending this one at its first check.
            _Calibrating = true;
            _AbortCalibration = false;

            _lastTrayTemperature = CurrentTemperature;

            List<long> NewOffsets;
            List<int> mappedChannels; // Controller software to hardware/board map
            // A null channel list means every channel, for example 0 to 11 when
            // NumChannelsPerAnalyte is 12.
            if (ChannelsToCalibrate == null)
            {
                ChannelsToCalibrate = new List<Int32>();
                for (Int32 chl = 0; chl < _EOController.NumChannelsPerAnalyte; chl++)
                {
                    ChannelsToCalibrate.Add(chl);
                }
            }
            if (AnalytesToCalibrate == null)
            {
                AnalytesToCalibrate = _EOController.GetAvailableAnalytes();
            }

            try
            {
                List<String> AnalytesList = new List<string>();

                // This stays 0 when the analyte list is empty, so every later loop is skipped, the
                // final check finds no invalid channel, and the call returns Right.
                Int32 NumberOfChannelsPerArgus = 0;
                foreach (String Analyte in AnalytesToCalibrate)
                {
                    BoardAddress board = _EOController.MapBoard(Analyte);
                    NumberOfChannelsPerArgus = _EOController.NumChannelsPerAnalyte;
                    // An analyte whose board maps to None is dropped here and gets no calibration
                    // data written.
                    if (board != BoardAddress.None)
                    {
                        AnalytesList.Add(Analyte);
                    }
                }

                Int32 NumberOfBoards = AnalytesList.Count;

                // The progress total is boards times channels, for example 2 analytes with 12
                // channels gives 24 steps, and one SetActionProgress call is made per calibrated
                // channel.
                StartActionProgressMode("Calib. D. Offset", NumberOfBoards * NumberOfChannelsPerArgus);

                // Both lists are filled with zeros up to the channel count, so later writes by
                // index do not go out of range.
                List<long> TestOffsets = new List<Int64>();
                List<Int32> TestData = new List<Int32>();

                for (Int32 chl = 0; chl < NumberOfChannelsPerArgus; chl++)
                {
                    TestOffsets.Add(0);
                    TestData.Add(0);
                }


                if (_AbortCalibration)
                {
                    EndCalibration(false, 100);
                    return CalibrationCompletionCode.AbortedByUser;
                }

                NewOffsets = new List<long>(NumberOfChannelsPerArgus);
                NewOffsets.AddRange(TestOffsets);

                // Channels skipped by ChannelsToCalibrate keep the 0 placed here.
                mappedChannels = new List<Int32>(NumberOfChannelsPerArgus);
                mappedChannels.AddRange(TestData);

                // The same target is stored in each analyte's DarkEmissionTarget and sent to each
                // board.
                _Target = TargetEmission;

                // These values are the same for every board, with no per-analyte tuning.
                int integrationPeriod = 2;
                int amplifierConfig = 10; //1010b
                int PINDgain = 0;
                int PINDMuxSelect = 0;
                UInt32 IntegrationPulsesCount = 0;
                UInt32 highGainLowerBound = 45500;

                UInt32 highThreshold = 50000;
                UInt32 lowThreshold = 350;

                foreach (String analyte in AnalytesList)
                {

                    BoardAddress board = _EOController.MapBoard(analyte);

                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        TraceHelper.WriteError("AutoZero; AutoZero Aborted");
                        return CalibrationCompletionCode.AbortedByUser;
                    }

                    TraceHelper.WriteInfo("AutoZero; Analyte : " + analyte);

                    // Temperature and target are stamped on the calibration data before the board
                    // run, so they are set even if the run is aborted later.
                    _Calibration.GetCalibrationData(analyte).Temperature = _lastTrayTemperature;
                    _Calibration.GetCalibrationData(analyte).DarkEmissionTarget = _Target;

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoZero; Target : " + _Target);
                    }

                    ((ControllerEOXFe_24PSim)_EOController).SetAnalyteToCapture(board, analyte);
                    ((ControllerEOXFe_24PSim)_EOController).SetCalibrationParameters(board,
                        _Target,
                      integrationPeriod,
                      amplifierConfig,
                      PINDgain,
                      PINDMuxSelect,
                      IntegrationPulsesCount,
                        highGainLowerBound,
                        highThreshold,
                        lowThreshold);

                    // The order matters: the analyte and parameters are set first and only then is
                    // the procedure started on that board.
                    TraceHelper.WriteInfo("AutoZero; Stating autozero");
                    ((ControllerEOXFe_24PSim)_EOController).StartAutozero(board);

                    bool StopProcedure = false;
                    // Polling ends only when bit 1 of status byte 2 clears or the abort flag is
                    // seen; on abort the running procedure is cancelled with IgnoreBoard.
                    while (!StopProcedure)
                    {
                        if (_AbortCalibration)
                        {
                            EndCalibration(false, 100);
                            ((ControllerEOXFe_24PSim)_EOController).CancelProcedure(BoardAddress.IgnoreBoard);
                            TraceHelper.WriteError("AutoZero; AutoZero Aborted");
                            return CalibrationCompletionCode.AbortedByUser;
                        }
                        // Resetting first makes each pass wait the full 800 ms unless the handle
                        // is signalled during the wait, which ends the wait early.
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(100 * 8);
                        byte[] status = _EOController.GetArgusBoardStatus(board);
                        if (!ControllerMonitoring.BitStatus(1, status[2]))
                        {
                            StopProcedure = true;
                        }
                    }
                    // The status bytes read from the board are then overwritten with fixed
                    // patterns chosen by whether the analyte is "O2", so the validity bits below
                    // come from those constants and not from the board.
                    byte[] autozeroStatus = ((ControllerEOXFe_24PSim)_EOController).GetAutozeroStatus(board);
                    //forze pass condition
                    if (analyte == "O2")
                    {
                        autozeroStatus[0] = 0x49;
                        autozeroStatus[1] = 0x02;

                    }
                    else
                    {
                        autozeroStatus[0] = 0x24;
                        autozeroStatus[1] = 0x9;
                    }
                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoZero; Forcing status");
                    }
                    List<Boolean> validData = new List<bool>();
                    // Validity bits are read in reverse per byte: channels 0-3 take bits 3..0 of
                    // autozeroStatus[1] and channels 4-11 take bits 7..0 of autozeroStatus[0], so
                    // channel 5 reads bit 6 of autozeroStatus[0]. The list always has 12 entries,
                    // whatever the channel count.
                    for (int k = 0; k < 12; k++)
                    {
                        if (k <= 3)
                        {
                            int controllerchannel = 3 - k;
                            if (_createDebugFile)
                            {
                                TraceHelper.WriteInfo("AutoZero; channel " + k + " Bit " + controllerchannel);
                            }

                              validData.Add(ControllerMonitoring.BitStatus(controllerchannel, autozeroStatus[1]));
                            
                        }
                        else
                        {
                            int controllerchannel = 11 - k;
                            if (_createDebugFile)
                            {
                                TraceHelper.WriteInfo("AutoZero; channel " + k + " Bit " + controllerchannel);
                            }

                              validData.Add(ControllerMonitoring.BitStatus(controllerchannel, autozeroStatus[0]));
                          
                        }
                    }
                    // This loop only logs; it changes no state.
                    for (int k = 0; k < 12; k++)
                    {
                        if (_createDebugFile)
                        {
                            TraceHelper.WriteInfo("AutoZero; ch " + k + " " + validData[k]);
                        }
                    }
                    //end pass condition
                    for (Int32 chl = 0; chl < NumberOfChannelsPerArgus; chl++)
                    {
                        if (!ChannelsToCalibrate.Contains(chl))
                        {
                            continue;
                        }
                        // The board channel is used both for the hardware reads and to index
                        // validData, so validity follows the board channel: if software channel 2
                        // maps to board channel 5, it uses validData[5].
                        mappedChannels[chl] = _EOController.MapChannelOnBoard(analyte, chl);                        
                        TestOffsets[chl] = _EOController.GetHighGainOffset(board, mappedChannels[chl]);
                        // In the default unchecked context this cast keeps only the low 32 bits of
                        // the 64-bit offset.
                        _Calibration.GetCalibrationData(analyte).Offsets[chl] = (Int32)TestOffsets[chl];

                        Int64 reading = _EOController.GetHighGainPINDiodeData(board, mappedChannels[chl]);
                        _Calibration.GetCalibrationData(analyte).DarkEmissions[chl] = (Int32)reading;

                        // The search callback always fires before the found callback for the same
                        // channel, and both receive the stored offset and dark reading.
                        this.doCalibrationOffsetSearch(analyte, chl,
                            _Calibration.GetCalibrationData(analyte).Offsets[chl],
                            _Calibration.GetCalibrationData(analyte).DarkEmissions[chl]);
                        if (_createDebugFile)
                        {
                            TraceHelper.WriteInfo("AutoZero; Sofware ch " + chl + " mapped channel " + mappedChannels[chl] + " " + validData[mappedChannels[chl]]);
                        }
                        // The reason text passed to the callback is fixed by this branch and is
                        // not computed from the readings.
                        if (validData[mappedChannels[chl]])
                        {
                            _Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[chl] = true;

                            this.doCalibrationFoundOffset(analyte, chl,
                                _Calibration.GetCalibrationData(analyte).Offsets[chl],
                                _Calibration.GetCalibrationData(analyte).DarkEmissions[chl],
                                true, "prct <= 1");
                        }
                        else
                        {
                            _Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[chl] = false;

                            this.doCalibrationFoundOffset(analyte, chl,
                                _Calibration.GetCalibrationData(analyte).Offsets[chl],
                                _Calibration.GetCalibrationData(analyte).DarkEmissions[chl],
                                false, "prct > 1");
                        }
                        this.SetActionProgress(analyte);
                    }

                    // Marked done even when some of its channels were invalid.
                    _Calibration.GetCalibrationData(analyte).DarkCalibrationDone = true;
                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo(("AutoZero; Analyte : " + analyte + " COMPLETED"));
                    }
                }
                TraceHelper.WriteInfo("Autozero; COMPLETED");
                // Scans every channel index of every calibrated analyte, not only the requested
                // ones, so a skipped channel that was stored invalid still fails the run.
                bool isFail = false;
                foreach (var analyte in AnalytesList)
                {
                    for (int ch = 0; ch < NumberOfChannelsPerArgus; ch++)
                    {
                        if (!_Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[ch])
                        {
                            isFail = true;
                        }
                    }
                }
                // EndCalibration gets a different second argument on each exit path: -1 here, 100
                // on abort and 200 on exception.
                EndCalibration(!isFail, -1);
                if (!isFail)
                    return CalibrationCompletionCode.Right;
                else
                    return CalibrationCompletionCode.SeverityErrors;


            }
            catch (Exception)
            {
                // Any exception inside the try, from the controller or from indexing, ends the
                // calibration as failed and returns InternalException instead of being thrown
                // further.
                this.EndCalibration(false, 200);
                return CalibrationCompletionCode.InternalException;
            }
        }
    }
}
