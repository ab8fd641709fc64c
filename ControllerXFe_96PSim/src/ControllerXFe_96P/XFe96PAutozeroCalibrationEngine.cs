/*
 * Runs the autozero calibration against the simulated XFe96 controller. DoAutozero times Autozero
 * and stores the elapsed time in Duration. Autozero fills in default channels and analytes and
 * keeps only analytes whose board maps. For each of those it sends fixed parameters to the
 * simulator, starts its autozero and polls board status until done, then copies each channel's
 * offset, PIN diode reading and pass flag into the calibration data. The inherited
 * _AbortCalibration flag is checked before and during each board, so setting it ends the run as
 * aborted.
 */
using System;
using System.Collections.Generic;
using ControllerBase;
using ControllerXFe_96PSim;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;

namespace ControllerXFe_96P
{
	/// <summary>
	/// Overrides the base autozero so that each board runs the simulator's own autozero procedure;
	/// the constructor only forwards its arguments.
	/// </summary>
	public class XFe96PAutozeroCalibrationEngine : AutoZeroCalibrationEngine
    {
        public XFe96PAutozeroCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD, XFECore.IXFE_Calibration Calibration, int Min, int Max, int Default, int Target, Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator)
            : base(EOController, ControllerMonitoring, ControllerLCD, Calibration, Min, Max, Default, Target, eventAggregator)
        {
        }


		/// <summary>
		/// Wraps Autozero with wall-clock timing and returns its completion code unchanged.
		/// </summary>
		public override CalibrationCompletionCode DoAutozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null, bool NewCalibration = false)
		{
			DateTime dtstart = System.DateTime.Now;
            CalibrationCompletionCode ret = Autozero(CurrentTemperature, AnalytesToCalibrate, ManualAutozero, ChannelsToCalibrate);
            DateTime dtend = System.DateTime.Now;
            Duration = dtend - dtstart;
            return ret;
		}

        public override CalibrationCompletionCode Autozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null)
        {

            TraceHelper.WriteInfo( "Autozero; Autozero Started" );

            // Marks the run as active and clears any earlier abort request, so an abort left over
            // from a previous run does not stop this one.
            _Calibrating = true;
            _AbortCalibration = false;

            _lastTrayTemperature = CurrentTemperature;

            List<long> newOffset;
            List<int> newoffsetSource;

            // A null channel list means every channel, 0 to NumChannelsPerAnalyte - 1; for
            // example, 12 channels per analyte gives 0 through 11.
            if ( ChannelsToCalibrate == null ) {
                ChannelsToCalibrate = new List<int>();
                for ( int j = 0; j < _EOController.NumChannelsPerAnalyte; j++ ) {
                    ChannelsToCalibrate.Add( j );
                }
            }

            if ( AnalytesToCalibrate == null ) {
                AnalytesToCalibrate = _EOController.GetAvailableAnalytes();
            }

            try {
                List<string> AnalytesInJig = new List<string>();
                int numChannels = 0;
                // numChannels is read again on each pass, so it stays 0 only when the analyte list
                // is empty; then no board is visited and the run returns CalibrationOK with zero
                // progress steps.
                foreach ( string analyte in AnalytesToCalibrate ) {
                    BoardAddress myBoard = _EOController.MapBoard( analyte );
                    numChannels = _EOController.NumChannelsPerAnalyte;
                    if ( myBoard != BoardAddress.BoardNotFound ) {
                        AnalytesInJig.Add( analyte );
                    }
                }
                int numAnalytes = AnalytesInJig.Count;
                // The progress total is one step per channel per mapped analyte, for example 3
                // analytes × 12 channels = 36, matching the SetActionProgress call made once per
                // channel below.
                StartActionProgressMode( "Calib. D. Offset", numAnalytes * numChannels );

                List<long> defaultOffset = new List<long>();
                List<int> defaultOffsetSource = new List<int>();
                for ( int k = 0; k < numChannels; k++ ) defaultOffset.Add( 0 );
                for ( int k = 0; k < numChannels; k++ ) defaultOffsetSource.Add( 0 );

                if ( _AbortCalibration ) {
                    EndCalibration( false, 100 );
                    return CalibrationCompletionCode.CalibrationAborted;
                }

                // These lists are reused for every analyte and hold numChannels zeros, so indexing
                // them by channel below stays in range.
                newOffset = new List<long>( numChannels );
                newOffset.AddRange( defaultOffset );
                newoffsetSource = new List<int>( numChannels );
                newoffsetSource.AddRange( defaultOffsetSource );

                _Target = TargetEmission;

                // Fixed acquisition and offset parameters, sent unchanged to every board through
                // SetCalibrationParameters.
                int dac = 2;
                int acqTime = 10;
                int opAmpGain = 0;
                int tiaGain = 0;
                long adc1_vRef = 0;
                long adc1_Data = (long)45500;
                long pinDiodeData = (long)50000;
                long offsetValue = 350;

                foreach ( string analyte in AnalytesInJig ) {

                    BoardAddress boardAddress = _EOController.MapBoard( analyte );

                    if ( _AbortCalibration ) {
                        EndCalibration( false, 100 );
                        TraceHelper.WriteError( "AutoZero; AutoZero Aborted" );
                        return CalibrationCompletionCode.CalibrationAborted;
                    }

                    if ( _createDebugFile ) {
                        TraceHelper.WriteInfo( "AutoZero; Analyte : " + analyte );
                    }

                    // Stamps each analyte's calibration data with the tray temperature and the
                    // target before its board is run.
                    _Calibration.GetCalibrationData( analyte ).Temperature = _lastTrayTemperature;
                    _Calibration.GetCalibrationData( analyte ).DarkEmissionTarget = _Target;

                    if ( _createDebugFile ) {
                        TraceHelper.WriteInfo( "AutoZero; Target : " + _Target.ToString() );
                    }

                    ( (ControllerEOXFe_96PSim)_EOController ).SetCalibrationParameters( boardAddress, _Target, dac, acqTime, opAmpGain, tiaGain, adc1_vRef, adc1_Data, pinDiodeData, offsetValue );

                    ( (ControllerEOXFe_96PSim)_EOController ).StartAutozero( boardAddress );
                    // Polls until BitStatus(1, data[2]) on the board status returns false; an
                    // abort seen here also cancels the running procedure on the controller before
                    // returning.
                    bool stop = false;
                    while ( stop == false ) {
                        if ( _AbortCalibration ) {
                            EndCalibration( false, 100 );
                            ( (ControllerEOXFe_96PSim)_EOController ).CancelProcedure( 0 );
                            TraceHelper.WriteError( "AutoZero; AutoZero Aborted" );
                            return CalibrationCompletionCode.CalibrationAborted;
                        }
                        _waitHandle.Reset();
                        // Reset followed by WaitOne(800) waits up to 800 ms, or less if the handle
                        // is signalled, before the next status read.
                        _waitHandle.WaitOne( 800 );
                        byte[] data = _EOController.GetArgusBoardStatus( boardAddress );
                        if ( !ControllerMonitoring.BitStatus( 1, data [2] ) ) {
                            stop = true;
                        }
                    }

                    // Per-channel pass flags come from two bytes. Channels 0–7 use bits 0–7 of
                    // byte 0, and channels 8–11 use bits 0–3 of byte 1. For example, channel 9
                    // reads bit 1 of byte 1, because power counts up from 0 starting at channel 8.
                    byte[] offsetStatus = ( (ControllerEOXFe_96PSim)_EOController ).GetAutozeroStatus( boardAddress );
                    List<bool> offsetStateList = new List<bool>();
                    int power = 0;
                    for ( int channel = 0; channel < 12; channel++ ) {
                        if ( channel <= 7 ) {
                            offsetStateList.Add( ControllerMonitoring.BitStatus( channel, offsetStatus [0] ) );
                        } else {
                            offsetStateList.Add( ControllerMonitoring.BitStatus( power, offsetStatus [1] ) );
                            power++;
                        }
                    }

                    for ( int channel = 0; channel < numChannels; channel++ ) {
                        // The logical channel is mapped to its position on the board, and that
                        // position, not the channel index, is used to read the offset and PIN
                        // diode data.
                        newoffsetSource [channel] = _EOController.MapChannelOnBoard( analyte, channel );
                        newOffset [channel] = _EOController.GetHighGainOffset( boardAddress, newoffsetSource [channel] );

                        // Offsets and DarkEmissions hold int, so the long readings are cast down.
                        _Calibration.GetCalibrationData( analyte ).Offsets [channel] = (int)newOffset [channel];

                        long pinDiodeValue = _EOController.GetHighGainPINDiodeData( boardAddress, newoffsetSource [channel] );
                        _Calibration.GetCalibrationData( analyte ).DarkEmissions [channel] = (int)pinDiodeValue;
                        doCalibrationOffsetSearch( analyte, channel, _Calibration.GetCalibrationData( analyte ).Offsets [channel], _Calibration.GetCalibrationData( analyte ).DarkEmissions [channel] );

                        // A channel passes only when its status flag is true; the flag is stored
                        // in ValidOffsetCalibrations and decides the result below.
                        if ( offsetStateList [channel] ) { 
                            _Calibration.GetCalibrationData( analyte ).ValidOffsetCalibrations [channel] = true;
                            doCalibrationFoundOffset( analyte, channel, _Calibration.GetCalibrationData( analyte ).Offsets [channel], _Calibration.GetCalibrationData( analyte ).DarkEmissions [channel], true, "prct <= 1" );
                        } else {
                            _Calibration.GetCalibrationData( analyte ).ValidOffsetCalibrations [channel] = false;
                            doCalibrationFoundOffset( analyte, channel, _Calibration.GetCalibrationData( analyte ).Offsets [channel], _Calibration.GetCalibrationData( analyte ).DarkEmissions [channel], false, "prct > 1" );
                        }
                        SetActionProgress( analyte );
                    }
                    // Set once all channels are stored, including channels that failed.
                    _Calibration.GetCalibrationData( analyte ).DarkCalibrationDone = true;

                    if ( _createDebugFile ) {
                        TraceHelper.WriteInfo( "AutoZero; Analyte : " + analyte + " COMPLETED" );
                    }
                }

                TraceHelper.WriteInfo( "Autozero; COMPLETED" );
                // Any invalid channel in any mapped analyte makes the run pass false to
                // EndCalibration and return CalibrationWithNAs; only a fully valid run passes true
                // and returns CalibrationOK.
                bool restoreCalibration = false;
                foreach ( string analyte in AnalytesInJig ) {
                    for ( int i = 0; i < numChannels; i++ ) {
                        if ( !_Calibration.GetCalibrationData( analyte ).ValidOffsetCalibrations [i] ) {
                            restoreCalibration = true;
                        }
                    }
                }
                EndCalibration( !restoreCalibration, -1 );
                if ( !restoreCalibration ) {
                    return CalibrationCompletionCode.CalibrationOK;
                } else {
                    return CalibrationCompletionCode.CalibrationWithNAs;
                }

            } catch ( Exception ) {
                EndCalibration( false, 200 );
                return CalibrationCompletionCode.XFe_Controller_Error;
            }
        }
	}
}
