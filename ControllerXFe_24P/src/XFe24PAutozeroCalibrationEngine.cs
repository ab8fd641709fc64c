/*
 * Runs dark-offset calibration for the 24-well controller by starting the board's autozero
 * procedure for each analyte and storing what it reports. DoAutozero times Autozero into Duration.
 * Autozero fills in defaults for null analyte or channel lists and keeps analytes that map to a
 * board. For each one it writes fixed parameters, starts the procedure and polls status. It then
 * reads a two-byte pass/fail status plus each requested channel's offset and dark reading into the
 * calibration data. It returns CalibrationFailed if any stored channel flag is invalid,
 * CalibrationAborted on abort, CalibrationError on an exception inside its try block, and
 * CalibrationSuccessful otherwise.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using Domain = MIRONO.Client.Domain;

namespace ControllerXFe_24P
{
    /// <summary>
    /// Controls the XFe_24P Fluoroskan Control board - Autozero
    /// </summary>
    public class XFe24PAutozeroCalibrationEngine : ControllerBase.AutoZeroCalibrationEngine
    {
        public XFe24PAutozeroCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD, XFECore.IXFE_Calibration Calibration, int Min, int Max, int Default, int Target, IEventAggregator eventAggregator)
            : base(EOController, ControllerMonitoring, ControllerLCD, Calibration, Min, Max, Default, Target, eventAggregator)
        {
        }



        /// <summary>
        /// Autozero for each analyte
        /// </summary>
        /// <param name="CurrentTemperature">Current exchanger temperature</param>
        /// <param name="AnalytesToCalibrate">Analytes that need to be calibrated (if null, it means all analytes)</param>
        /// <param name="ManualAutozero">Indicates if the call is for a manual autozero (true) or automatic autozero (false)</param>
        /// <returns></returns>
        public override MIRONO.Client.Domain.CalibrationCompletionCode DoAutozero(double CurrentTemperature,
            IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null, bool NewCalibration = false)
        {
            // Duration covers only the Autozero call, whatever completion code it returns.
            DateTime start = DateTime.Now;
            Domain.CalibrationCompletionCode functionStatus = this.Autozero(CurrentTemperature, AnalytesToCalibrate, ManualAutozero, ChannelsToCalibrate);
            DateTime finish = DateTime.Now;
            Duration = finish - start;
            return functionStatus;
        }


        /// <summary>
        /// Autozero for each analyte
        /// </summary>
        /// <param name="CurrentTemperature">Current exchanger temperature</param>
        /// <param name="AnalytesToCalibrate">Analytes that need to be calibrated (if null, it means all analytes)</param>
        /// <param name="ManualAutozero">Indicates if the call is for a manual autozero (true) or automatic autozero (false)</param>
        /// <returns></returns>
        public override Domain.CalibrationCompletionCode Autozero(double CurrentTemperature,
            IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null)
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("Autozero; Autozero Started");
            _Calibrating = true;
            _AbortCalibration = false;
            // The temperature is kept so the same value can be written into each processed
            // analyte's calibration data below.
            _lastTrayTemperature = CurrentTemperature;
            // A null channel list is replaced with every channel 0..NumChannelsPerAnalyte-1; the
            // channels not in the list keep their stored offsets.
            if (ChannelsToCalibrate == null)
            {
                ChannelsToCalibrate = new List<Int32>();
                for (int i = 0; i < _EOController.NumChannelsPerAnalyte; i++)
                {
                    ChannelsToCalibrate.Add(i);
                }
            }
            // These defaults are filled in before the try, so an exception from
            // GetAvailableAnalytes or NumChannelsPerAnalyte at this point propagates out of the
            // method instead of becoming CalibrationError.
            if (AnalytesToCalibrate == null)
            {
                // Obtain the list of available analytes (that have a valid LED calibration)
                AnalytesToCalibrate = _EOController.GetAvailableAnalytes();
            }
            try
            {
                // Obtain all analytes for which calibration is available
                IList<String> AnalyteIds = new List<String>();
                Int32 NumChannels = 0;
                // Analytes whose board maps to Nobd are dropped. NumChannels is set inside this
                // loop, so with an empty analyte list it stays 0: no progress steps, no channels
                // read, and the run ends as CalibrationSuccessful.
                foreach (String analyte in AnalytesToCalibrate)
                {
                    // Get board address
                    Domain.BoardAddress boardAddress = this._EOController.MapBoard(analyte);
                    NumChannels = this._EOController.NumChannelsPerAnalyte;

                    if (boardAddress != Domain.BoardAddress.Nobd)
                        AnalyteIds.Add(analyte);
                }
                // The progress total is analytes times channels; for example, 2 analytes with 12
                // channels give 24 steps. Channels left out of ChannelsToCalibrate never advance
                // it.
                Int32 NumAnalytes = AnalyteIds.Count;
                // The number of raw darks to obtain will be: analytes x channels_per_analyte
                StartActionProgressMode("Calib. D. Offset", (NumAnalytes * NumChannels));
                List<long> offsets = new List<long>();
                List<int> map_IDs = new List<int>();
                // These zero-filled templates are copied into written_offsets and channel_mappings
                // so those lists can be assigned by channel index.
                for (int i = 0; i < NumChannels; i++)
                {
                    offsets.Add(0);
                    map_IDs.Add(0);
                }
                // Check for Abort
                if (_AbortCalibration)
                {
                    // This is reached only if the flag is set again after the reset at the start
                    // of the method; no board procedure is running yet, so nothing is cancelled.
                    EndCalibration(false, 100);
                    return Domain.CalibrationCompletionCode.CalibrationAborted;
                }
                // Variables used on Autozero for coarse calibration
                List<System.Int64> written_offsets = new List<System.Int64>(NumChannels);
                written_offsets.AddRange(offsets);

                List<System.Int32> channel_mappings = new List<Int32>(NumChannels);
                channel_mappings.AddRange(map_IDs);

                // Set target for analytes
                this._Target = 1000;

                // Some Autozero parameters
                Int32 num_channels_parameter = 2;
                // These fixed values, and the target of 1000 assigned above (replacing whatever
                // _Target held), are passed by position to SetCalibrationParameters, so their
                // order must match that method's parameters.
                Int32 saturation_threshold = 10;
                Int32 range = 0;
                Int32 SaturationPercentage = 0; //26/02/2009 CaptureChecks...
                long PMTSettlingTime = 0;
                long ReaderModeEmissionDelay = 45500;
                long MaximumLEDDAC = 50000;
                //26/02/2009 Capture Checks
                long MaximumCaptureTime = 350;

                // Start autozero for each analyte
                foreach (String analyte in AnalyteIds)
                {
                    // Get board address
                    Domain.BoardAddress boardAddress = this._EOController.MapBoard(analyte);
                    // Check for Abort
                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("AutoZero; AutoZero Aborted");
                        return MIRONO.Client.Domain.CalibrationCompletionCode.CalibrationAborted;
                    }

                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoZero; Analyte : " + analyte);

                    // Each analyte records the given tray temperature and the target of 1000
                    // before its board procedure starts.
                    _Calibration.GetCalibrationData(analyte).Temperature = _lastTrayTemperature;

                    // Set target for analytes
                    _Calibration.GetCalibrationData(analyte).DarkEmissionTarget = _Target;
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoZero; Target : " + _Target.ToString());

                    // Set the parameters for coarse autozero
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoZero; Setting analyte : " + analyte);
                    ((ControllerEOXFe_24P)_EOController).SetAnalyteToCapture(boardAddress, analyte);
                    ((ControllerEOXFe_24P)_EOController).SetCalibrationParameters(boardAddress, _Target, num_channels_parameter, saturation_threshold, range, SaturationPercentage, PMTSettlingTime, ReaderModeEmissionDelay, MaximumLEDDAC, MaximumCaptureTime);
                    ((ControllerEOXFe_24P)_EOController).StartAutozero(boardAddress);

                    // This is the same polling as in the LED calibration: the loop ends when bit 1
                    // of status byte 2 reads false, waits up to 800 ms between reads, and has no
                    // timeout.
                    bool LoopDone = false;
                    while (LoopDone == false)
                    {
                        // Check for Abort
                        if (_AbortCalibration)
                        {
                            // The board procedure is running here, so it is cancelled after
                            // EndCalibration.
                            EndCalibration(false, 100);
                            ((ControllerEOXFe_24P)_EOController).CancelProcedure(0);
                            MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteError("AutoZero; AutoZero Aborted");
                            return MIRONO.Client.Domain.CalibrationCompletionCode.CalibrationAborted;
                        }

                        // Ejecutar prueba de espera
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(800);

                        Byte[] BoardStatusArray = _EOController.GetArgusBoardStatus(boardAddress);
                        if (ControllerMonitoring.BitStatus(1, BoardStatusArray[2]) == false)
                        {
                            LoopDone = true;
                        }
                    }
                    MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoZero; completed ");

                    //26/02/2009 Capture Checks
                    Byte[] AutozeroStatusArray = ((ControllerEOXFe_24P)_EOController).GetAutozeroStatus(boardAddress);
                    String statusArray = "";
                    for (int j = 0; j < 2; j++)
                    {
                        statusArray = statusArray + AutozeroStatusArray[j].ToString() + " ";
                    }

                    //26/02/2009 Capture Checks
                    List<Boolean> PassFailStatus = new List<bool>();
                    // This builds flags indexed by physical channel 0 to 11. Channels 0 to 3 use
                    // byte 1, with channel 0 on bit 3, and channels 4 to 11 use byte 0, with
                    // channel 4 on bit 7. For example, channel 5 reads bit 6 of byte 0.
                    for (int i = 0; i < 12; i++)
                    {
                        if (i <= 3)
                        {
                            Int32 bitNumber = 3 - i;
                            PassFailStatus.Add(ControllerMonitoring.BitStatus(bitNumber, AutozeroStatusArray[1]));
                        }
                        else
                        {
                            Int32 bitNumber = 11 - i;
                            PassFailStatus.Add(ControllerMonitoring.BitStatus(bitNumber, AutozeroStatusArray[0]));
                        }
                    }

                    // Obtain the offsets and raw darks once the autozero is complete
                    for (Int32 chanelIncr = 0; chanelIncr < NumChannels; chanelIncr++)
                    {
                        // Channels that were not requested keep their previous offset, dark
                        // emission and validity flag, and they do not advance progress.
                        if (!ChannelsToCalibrate.Contains(chanelIncr))
                            continue;
                        // The logical channel is mapped to a physical one. The offset and dark
                        // reading come from the physical channel but are stored under the logical
                        // index, while the pass flag is looked up by physical channel.
                        channel_mappings[chanelIncr] = _EOController.MapChannelOnBoard(analyte, chanelIncr);
                        written_offsets[chanelIncr] = _EOController.GetHighGainOffset(boardAddress, channel_mappings[chanelIncr]);

                        _Calibration.GetCalibrationData(analyte).Offsets[chanelIncr] = (int)written_offsets[chanelIncr];
                        long dark_emission = ((ControllerEOXFe_24P)_EOController).GetHighGainDark_ADC(boardAddress, channel_mappings[chanelIncr]);
                        _Calibration.GetCalibrationData(analyte).DarkEmissions[chanelIncr] = (int)dark_emission;
                        // The search result is reported before the pass/fail decision, so
                        // listeners get each channel's values once from the search report and
                        // again with the verdict.
                        doCalibrationOffsetSearch(analyte, chanelIncr, _Calibration.GetCalibrationData(analyte).Offsets[chanelIncr], _Calibration.GetCalibrationData(analyte).DarkEmissions[chanelIncr]);

                        //26/02/2009 Capture Checks
                        if (PassFailStatus[channel_mappings[chanelIncr]])
                        {

                            _Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[chanelIncr] = true;
                            doCalibrationFoundOffset(analyte, chanelIncr, _Calibration.GetCalibrationData(analyte).Offsets[chanelIncr], _Calibration.GetCalibrationData(analyte).DarkEmissions[chanelIncr], true, "prct <= 1");
                        }
                        else
                        {
                            _Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[chanelIncr] = false;
                            doCalibrationFoundOffset(analyte, chanelIncr, _Calibration.GetCalibrationData(analyte).Offsets[chanelIncr], _Calibration.GetCalibrationData(analyte).DarkEmissions[chanelIncr], false, "prct > 1");
                        }
                        // Increment Progress bar
                        SetActionProgress(analyte);

                    }
                    // The analyte is marked done even when some of its channels failed; validity
                    // is kept per channel in ValidOffsetCalibrations.
                    _Calibration.GetCalibrationData(analyte).DarkCalibrationDone = true;
                    if (_createDebugFile == true)
                        MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("AutoZero; Analyte : " + analyte + " COMPLETED");



                }
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo("Autozero; COMPLETED");


                // Check if any of the offsets is invalid
                bool someInvalid = false;
                // The check covers every channel of every processed analyte, including channels
                // skipped in this run, so a false flag stored by an earlier run still yields
                // CalibrationFailed.
                foreach (String analyte in AnalyteIds)
                {
                    for (Int32 chanelIncr = 0; chanelIncr < NumChannels; chanelIncr++)
                    {
                        if (_Calibration.GetCalibrationData(analyte).ValidOffsetCalibrations[chanelIncr] == false)
                            someInvalid = true;
                    }
                }
                EndCalibration(!someInvalid, -1);
                // If there is an invalid offset, then
                if (someInvalid)
                    return Domain.CalibrationCompletionCode.CalibrationFailed;
                // Return
                return Domain.CalibrationCompletionCode.CalibrationSuccessful;

            }
            catch (Exception)
            {
                // Any exception inside the try ends the calibration with code 200 and returns
                // CalibrationError; unlike the LED engine, nothing is published about the
                // exception.
                EndCalibration(false, 200);
                return Domain.CalibrationCompletionCode.CalibrationError;
            }
        }

    }
}
