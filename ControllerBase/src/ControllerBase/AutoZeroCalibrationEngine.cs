/*
 * Searches, for each analyte and each selected channel, for a high-gain offset that brings the
 * dark reading within 1 % of a target, and stores offsets, readings and validity flags in the
 * per-analyte calibration data. DoAutozero times Autozero, a stepped search. Autozero2 instead
 * fits a line through offset and reading samples. Both write offsets and read the diode through
 * the controller object, wait for settling after each write, and publish events as they go.
 * AbortCalibration sets a flag that both searches poll, and EndCalibration closes every run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MIRONO.Infrastructure.Events;
using XFECore;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure.Instrument.Controller;


namespace ControllerBase
{
    /// <summary>
    /// Per-run state lives in the fields below, so one instance drives one calibration at a time.
    /// The base class supplies the progress calls and the monitoring object used for error
    /// publishing.
    /// </summary>
    public class AutoZeroCalibrationEngine : ActionEngine, IAutoZeroCalibrationEngine, IDisposable
    {
        /// <summary>
        /// Every hardware step goes through this object: mapping analytes to boards and channels,
        /// reading and writing high-gain offsets, and reading diode values. The LED-off calls are
        /// made on it too.
        /// </summary>
        protected IControllerEO _EOController;

        /// <summary>
        /// Set true at the start of Autozero and Autozero2 and cleared only in EndCalibration.
        /// Every exit path of both searches, including the catch blocks, goes through
        /// EndCalibration, so the flag drops when a run returns.
        /// </summary>
        protected bool _Calibrating;

        /// <summary>
        /// Cleared at the start of each run and set only by AbortCalibration. The searches poll it
        /// between analytes, between passes and before channel reads. Each poll that finds it set
        /// ends the run with error number 100.
        /// </summary>
        protected bool _AbortCalibration;

        /// <summary>
        /// Holds one calibration record per analyte key. The searches write Temperature,
        /// DarkEmissionTarget, Offsets, DarkEmissions, ValidOffsetCalibrations and
        /// DarkCalibrationDone into it as they go. A run that stops early leaves whatever it wrote
        /// last.
        /// </summary>
        protected IXFE_Calibration _Calibration;

        /// <summary>
        /// Copied from the CurrentTemperature argument at the start of each run and stored into
        /// every analyte record the run touches.
        /// </summary>
        protected double _lastTrayTemperature;

        //  to wait N milliseconds
        protected EventWaitHandle _waitHandle;

        /// <summary>
        /// Used for three publishes: a search event for each reading, a result event for each
        /// finished channel, and a system error in EndCalibration. It has a private setter, so the
        /// constructor argument is the only way to set it.
        /// </summary>
        public IEventAggregator EventAggregator { get; private set; }

        /// <summary>
        /// No argument is checked. Target later divides every percentage, so a zero target makes
        /// those percentages infinite or not a number. Min, Max and Default bound and replace
        /// starting offsets, and Autozero2 also clamps each new offset to Min and Max.
        /// </summary>
        public AutoZeroCalibrationEngine(IControllerEO      EOController, 
                                         IControllerMonitoring ControllerMonitoring,
                                         IControllerLCD     ControllerLCD,
                                         IXFE_Calibration    Calibration,
                                         int                Min, 
                                         int                Max, 
                                         int                Default, 
                                         int                Target,
                                         IEventAggregator eventAggregator) : base("Calib. D. Offset", ControllerMonitoring, ControllerLCD)
        {
            _EOController = EOController;
            _Calibrating = false;
            _AbortCalibration = false;
            _Calibration = Calibration;
            _min = Min;
            _max = Max;
            _default = Default;
            _Target = Target;
            EventAggregator = eventAggregator;

            // This is a manual-reset handle that is never signalled, so WaitOne always waits the
            // full timeout. Reset before each wait keeps it unsignalled.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        /// Only the wait handle is released. A run started afterwards reaches a Reset call inside
        /// its try block, and the exception that follows is caught there, so the run returns
        /// failed.
        /// </summary>
        public void Dispose()
        {
            _waitHandle.Dispose();
        }

        //******************************************************
        //  Properties
        //******************************************************
        public int DefaultOffset { get => _default; set => _default = value; }

        /// <summary>
        /// The dark-reading goal of both searches. It is read afresh at every comparison, so a
        /// change through TargetEmission during a run takes effect on the next reading.
        /// </summary>
        protected int _Target;
        /// <summary>
        /// This also becomes DarkEmissionTarget in each analyte record when that analyte starts.
        /// </summary>
        public int TargetEmission { get => _Target; set => _Target = value; }
        
        

        /// <summary>
        /// True only while a run is in progress, between its start and its EndCalibration call.
        /// </summary>
        public bool Calibrating => _Calibrating;

        /// <summary>
        /// Zero until DoAutozero first completes, and then the wall-clock length of the last run
        /// that DoAutozero timed.
        /// </summary>
        protected TimeSpan Duration;
        /// <summary>
        /// Autozero and Autozero2 called directly do not update this value.
        /// </summary>
        public TimeSpan CalibDuration
        {
            get => Duration;
        }


        /// <summary>
        /// Turning this on enables the extra TraceHelper.WriteInfo lines guarded by
        /// _createDebugFile. Nothing in this class opens a file. The error traces and the start and
        /// completion traces are written either way.
        /// </summary>
        public bool CreateDebugFile { set => _createDebugFile = value; }
        //******************************************************
        public void AbortCalibration()
        {
            // An abort request made when no run is active is ignored. The flag is read only
            // between steps, so a run stops at its next check, not at once.
            if (_Calibrating == false)
                return;

            _AbortCalibration = true;
        }

        //******************************************************
        //******************************************************
        protected bool _createDebugFile = false;
        /// <summary>
        /// Autozero treats offsets from _min up to but not including _max as valid starting points.
        /// Autozero2 includes _max and also clamps every later offset into [_min, _max].
        /// </summary>
        private int _min;
        private int _max;
        /// <summary>
        /// The fallback starting offset. Autozero2 also uses it as the point to jump back to after
        /// a saturated reading. DefaultOffset reads and writes it.
        /// </summary>
        private int _default;

        /// <summary>
        /// This times the whole run. It always runs the stepping search, never Autozero2, and it
        /// ignores NewCalibration.
        /// </summary>
        public virtual CalibrationCompletionCode DoAutozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null, bool NewCalibration = false)
        {
            // DateTime.Now is wall-clock time, so a clock change during the run skews Duration.
            // Autozero catches every exception and returns a code, so Duration is set on success,
            // failure and abort alike.
            DateTime startTime = DateTime.Now;

            CalibrationCompletionCode result = Autozero(CurrentTemperature, AnalytesToCalibrate, ManualAutozero, ChannelsToCalibrate);
            DateTime EndTime = DateTime.Now;
            Duration = EndTime - startTime;
            return result;
        }        

        //******************************************************
        //******************************************************
        public virtual CalibrationCompletionCode Autozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null)
        {
            
            // The search runs in stages for each mapped analyte. Selected channels get a starting
            // offset and one reading. Channels within 1 % are accepted at once. The first phase
            // then raises offsets while readings stay above target. The second phase steps each
            // remaining channel back and forth with shrinking steps. After all analytes, the
            // validity flags decide the result. Any exception ends the run as failed.
            TraceHelper.WriteInfo("AutoZero; OLD AutoZero Started");

            // Both flags are set before the try block. Any abort request made before this point is
            // wiped out.
            _Calibrating        = true;
            _AbortCalibration   = false;

            _lastTrayTemperature = CurrentTemperature;

            // A null list becomes every channel index from 0 to NumChannelsPerAnalyte - 1. The
            // list is built here once and shared by all analytes.
            if (ChannelsToCalibrate == null)
            {
                ChannelsToCalibrate = new List<int>();

                for (int i = 0; i < _EOController.NumChannelsPerAnalyte; i++)
                {
                    ChannelsToCalibrate.Add(i);
                }
            }

            // With a null list, the controller's available analytes are used. Analytes that map to
            // BoardAddress.NONE are dropped below.
            if (AnalytesToCalibrate == null)
            {
                AnalytesToCalibrate = _EOController.GetAvailableAnalytes();
            }

            try
            { 
                #region CHOOSE ANALYTES           

                // Only analytes whose board address is not NONE are kept. The searches and the
                // final validity check run over this list alone.
                List<string> analytesOnBoard = new List<string>();
                // numLEDsPerWell is set only inside the loop. If no analytes are given it stays 0,
                // no channel lists are built, and the run reports success.
                int numLEDsPerWell = 0;
                foreach (var key in AnalytesToCalibrate)
                {
                    BoardAddress boardAddress = _EOController.MapBoard(key);
                    // The channel count is read inside the loop and has the same value on every
                    // pass. Its only effect is that an empty analyte list leaves it at 0.
                    numLEDsPerWell = _EOController.NumChannelsPerAnalyte;
                    if (boardAddress != BoardAddress.NONE)
                        analytesOnBoard.Add(key);
                }

                // The progress total counts every channel of every mapped analyte, even channels
                // excluded by ChannelsToCalibrate, so progress may not reach the total.
                int numAnalytesOnBoard = analytesOnBoard.Count;
                //  Approximate number of ticks to completion
                //  this is an estimate in case serial communication
                //  is taking to long or the calibration is not
                //  salvagesble and most be aborted.
                StartActionProgressMode("Calib. D. Offset",  numAnalytesOnBoard * numLEDsPerWell);
                #endregion

                #region INITIALIZE VARIABLES
                // newOffsets, channelDone, mappedChannels and endTimes are indexed by channel
                // number, not by board channel. They are reused for each analyte and reset per
                // channel when that analyte starts.
                List<long> newOffsets = new  List<long>();
                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    newOffsets.Add(0);
                }

                // A channel counts as done when it is accepted, given up or not selected. Skipped
                // channels are set done so the done count can reach numLEDsPerWell.
                List<bool> channelDone = new  List<bool>();
                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    channelDone.Add(false);
                }

                // Holds each channel's board-side channel number for the current analyte. It is
                // filled before any offset is written.
                List<int> mappedChannels = new  List<int>();
                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    mappedChannels.Add(0);
                }
                // The time of each channel's last offset write. The busy-waits measure the settle
                // time from it.
                List<DateTime> endTimes = new List<DateTime>();
                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    endTimes.Add(new DateTime());
                }
                #endregion

                // This check runs before any hardware call, so an abort here touches no offsets.
                if (_AbortCalibration)
                {
                    EndCalibration(false, 100);
                    return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                }

                #region Setup Values
                // These lists are created from the zeroed offsets and false flags, so every
                // per-channel list has numLEDsPerWell entries.
                List<long> floDirections = new List<long>(numLEDsPerWell);
                floDirections.AddRange(newOffsets);

                // Starts true for every channel. It becomes false once a channel has been stepped
                // while above target. In the second phase, a below-target reading takes the
                // narrowing branch only when this is false.
                List<bool> blnMovingUp = new  List<bool>(numLEDsPerWell);
                blnMovingUp.AddRange(channelDone);

                List<long> floIncrements = new List<long>(numLEDsPerWell);
                floIncrements.AddRange(newOffsets);

                // Holds the step used on the previous pass. Together with the current step it
                // detects two steps of 1 in a row.
                List<long> floIncrementsOld = new List<long>(numLEDsPerWell);
                floIncrementsOld.AddRange(newOffsets);

                // Set true only when the first phase stepped the channel. The second phase reads
                // it once, when choosing the channel's starting step.
                List<bool> blnValueChanged = new List<bool>(numLEDsPerWell);
                blnValueChanged.AddRange(channelDone);

                // In the second phase this is true after a below-target pass, or at phase start,
                // and false after an at-or-above-target pass. That pattern decides when the
                // direction flips.
                List<bool> blnDirectionChanged = new List<bool>(numLEDsPerWell);
                blnDirectionChanged.AddRange(channelDone);

                // Marks a zero reading. The next at-or-above-target pass then caps its step by the
                // percent deviation.
                List<bool> blnZeroEmissions = new List<bool>(numLEDsPerWell);
                blnZeroEmissions.AddRange(channelDone);
                #endregion

                // number of channel controlled by this controller
                int numChannelsDone = numLEDsPerWell;

                // To be certain that all leds are off.
                _EOController.AllLEDOff("", true);

                // The count of finished channels for the current analyte. Skipped channels are
                // included, and it is compared against numLEDsPerWell.
                int numChannelAutoZeroDone;

                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    // This starting value of 10000 only seeds floIncrementsOld. It is replaced
                    // with the computed step before it is first used.
                    floIncrements[i] = 10000;
                }

                //  ************************
                foreach (string key in analytesOnBoard)
                {
                    // Each analyte is mapped again here. The mapping from the selection loop is
                    // not kept.
                    BoardAddress boardAddress = _EOController.MapBoard(key);

                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        TraceHelper.WriteError("AutoZero; OLD AutoZero Aborted");
                        return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                    }

                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero; Analyte : " + key);

                    // The count restarts for each analyte. The flags in channelDone are
                    // overwritten channel by channel in the loop below.
                    numChannelAutoZeroDone = 0;

                    // Temperature and target are stored before any channel is touched, so an
                    // aborted run can leave these fields updated with partial offsets.
                    _Calibration.GetCalibrationData(key).Temperature = _lastTrayTemperature;
                    _Calibration.GetCalibrationData(key).DarkEmissionTarget = _Target;

                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero; Target : " + _Target.ToString());

                    for (int i = 0; i < numLEDsPerWell; i++)
                    {
                        // The index is checked against the caller's list by value, so any indices
                        // outside 0..numLEDsPerWell-1 in that list are simply never matched.
                        if (ChannelsToCalibrate.Contains(i) == false)
                        {
                            channelDone[i] = true;
                            numChannelAutoZeroDone++;
                        }
                        else
                        {
                            // The board channel is looked up per analyte, so the same channel
                            // index can map to different board channels on different analytes.
                            mappedChannels[i] = _EOController.MapChannelOnBoard(key, i);
                            //  this is for testing purpose or for the case we 
                            //  would like to force the starting offsets
                            newOffsets[i] = (long)_EOController.GetHighGainOffset(boardAddress, mappedChannels[i]);

                            if (ManualAutozero)
                                newOffsets[i] = _Calibration.GetCalibrationData(key).Offsets[i];

                            // Out-of-range starting offsets fall back to the default, except in
                            // manual mode, where the stored offset is kept as given. The upper
                            // bound is exclusive here but inclusive in Autozero2.
                            if (newOffsets[i] < _min || newOffsets[i] >= _max)
                            {
                                if (!ManualAutozero)
                                {
                                    newOffsets[i] = _default;
                                }
                            }

                            // The starting offset goes into the record before it is written to the
                            // hardware. After a failed write, the record holds the offset that
                            // failed.
                            _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];

                            // A true return from SetHighGainOffset is treated as failure, and the
                            // whole calibration stops.
                            if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                            {
                                ControllerMonitoring.XFECommunication.PublishError("AutoZeroCalibrationEngine.Autozero; SetHighGainOffset Failed");
                                EndCalibration(false, 27);
                                return CalibrationCompletionCode.DARKCALIBRATION_SETOFFSET_FAILED;
                            }

                            // Each channel's settle clock starts at its own write. Channels
                            // written earlier in this loop have waited longer by the time they are
                            // read.
                            endTimes[i] = DateTime.Now;
                            channelDone[i] = false;

                            if (_createDebugFile)
                                TraceHelper.WriteInfo("AutoZero; ch : {0} autozero {1}", i, newOffsets[i]);
                        }
                    }

                    // The shared wait covers settling for all channels. The busy-wait per channel
                    // below still guarantees 800 ms since that channel's own write.
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(800);

                    // This is the only reading taken before any step. It decides whether a channel
                    // is accepted at once, closed in manual mode, or left for the search phases.
                    for (int i = 0; i < numLEDsPerWell; i++)
                    {
                        if (ChannelsToCalibrate.Contains(i) == true)
                        {
                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoZero; OLD AutoZero Aborted");
                                return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                            }

                            TimeSpan delta = DateTime.Now - endTimes[i];

                            // This spins on the clock rather than sleeping, so it uses the CPU
                            // until 800 ms have passed since the channel was last written.
                            while (delta.TotalMilliseconds < 800)
                            {
                                delta = DateTime.Now - endTimes[i];
                            }

                            // The raw reading is cast to int for the record. The long value is
                            // kept for the percent and step arithmetic.
                            long emission = _EOController.GetHighGainPINDiodeData(boardAddress, mappedChannels[i]);
                            _Calibration.GetCalibrationData(key).DarkEmissions[i] = (int)emission;

                            // One search event is published for every reading in both searches. It
                            // carries the offset and reading just stored, whether or not the
                            // channel then finishes.
                            doCalibrationOffsetSearch(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i]);

                            // The percentage deviation sets the first step: a quarter of the
                            // percent, clamped to 1..500, or 100 when the reading is zero.
                            // Example: target 1000, reading 3000 gives 200 % and a step of 50.
                            double percent = Math.Abs(emission - _Target) * 100.0 / _Target;
                            // The first phase adds the step without using this direction. The
                            // second phase sets every selected channel's direction to -1 before
                            // its first step.
                            floDirections[i] = 1;
                            double increment = percent / 4.0;

                            floIncrementsOld[i] = floIncrements[i];
                            floIncrements[i] = (long)increment;
                            // A deviation under 4 % truncates to a step of 0, which becomes 1.
                            // Example: target 1000, reading 1020 gives 2 % and a step of 1.
                            if (floIncrements[i] == 0)
                            {
                                floIncrements[i] = 1;
                            }
                            if (floIncrements[i] > 500)
                                floIncrements[i] = 500;

                            // A zero reading overrides the clamped step. Example: target 1000,
                            // reading 0 gives 100 %, a step of 25, and then a step of 100.
                            if (emission == 0)
                                floIncrements[i] = 100;

                            blnValueChanged[i] = false;
                            blnMovingUp[i] = true;

                            if (_createDebugFile)
                                TraceHelper.WriteInfo("AutoZero; Initial prct : " + percent.ToString() + " Initial increment: " + floIncrements[i].ToString() );

                            // The test allows exactly 1 % too. Example: target 1000 accepts
                            // readings from 990 to 1010.
                            if (percent <= 1)
                            {
                                if (_createDebugFile)
                                    TraceHelper.WriteInfo("AutoZero; AUTO ZERO FOUND : {0} ", i);

                                channelDone[i] = true;
                                numChannelAutoZeroDone++;
                                _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = true;

                                if (_createDebugFile)
                                    TraceHelper.WriteInfo("AutoZero; OFFSET FOUND Channel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                        " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], true, "Prct < 1");
                                SetActionProgress(key);
                            }
                            else if (ManualAutozero)
                            {
                                // In manual mode, a channel not already within 1 % is closed at
                                // once as unsatisfactory. It is never stepped, and its stored
                                // starting offset is left in place.
                                channelDone[i] = true;
                                numChannelAutoZeroDone++;
                                _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = false;

                                if (_createDebugFile)
                                    TraceHelper.WriteInfo("AutoZero; OFFSET FOUNDChannel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                        " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], false, "manual autozero");
                                SetActionProgress(key);
                            }
                        }
                    }

                    #region First Search
                    // First phase: while a channel reads above target, its offset is raised by the
                    // initial step. A higher offset lowers the dark reading here. The loop stops
                    // once no channel is still above target.
                    if (numChannelAutoZeroDone != numChannelsDone)
                    {
                        // numTimesInLoop counts passes for this analyte only. Each analyte gets
                        // its own 40 passes in this phase and another 40 in the next.
                        bool inLoop = true;

                        int numTimesInLoop = 0;
                        while (inLoop)
                        {
                            numTimesInLoop++;
                            // The cap of 40 passes keeps a channel that never drops below target
                            // from looping forever. The whole calibration then fails.
                            if (numTimesInLoop > 40)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoZero; maximum num tries reached");
                                return CalibrationCompletionCode.DARKCALIBRATION_FAILED;
                            }

                            inLoop = false;

                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoZero; OLD AutoZero Aborted");
                                return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                            }

                            // Only channels still above target and not done are stepped in a pass.
                            // A channel that drops to or below target waits until the second
                            // phase.
                            for (int i = 0; i < numLEDsPerWell; i++)
                            {
                                if (ChannelsToCalibrate.Contains(i) == true)
                                {
                                    if (_Calibration.GetCalibrationData(key).DarkEmissions[i] > _Target && !channelDone[i])
                                    {
                                        //  In order to adjust the dark value to the right number , we will 
                                        //  increase the INVERSE PWM value ,in this loop we have decreased
                                        //  the inverse PWM Value
                                        blnMovingUp[i] = false;
                                        // The step stays fixed through this phase. Example: step
                                        // 50 from offset 30000 gives 30050, 30100 and so on until
                                        // the reading falls to or below target.
                                        newOffsets[i] += floIncrements[i];

                                        if (_createDebugFile)
                                            TraceHelper.WriteInfo("AutoZero; channel {0} New offset {1} Increment was {2} ", i, newOffsets[i], floIncrements[i]);

                                        _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];

                                        // A failed write ends the whole run. Offsets already
                                        // written on other channels stay on the hardware and in
                                        // the record.
                                        if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                                        {
                                            ControllerMonitoring.XFECommunication.PublishError("AutoZeroCalibrationEngine.Autozero; SetHighGainOffset failed.");
                                            EndCalibration(false, 30);
                                            return CalibrationCompletionCode.DARKCALIBRATION_SETOFFSET_FAILED;
                                        }

                                        // The settle clock restarts at the new write. The wait and
                                        // busy-wait below then give this channel 800 ms before its
                                        // next reading.
                                        endTimes[i] = DateTime.Now;
                                        inLoop = true;
                                    }
                                }
                            }

                            /////////////
                            if (inLoop)
                            {
                                //  Wait the led to be steady for the Filter Bandwith to be 
                                //  Reached, 3Tau+sensor settling
                                _waitHandle.Reset();
                                // The shared wait and the readings run only when some channel was
                                // stepped. Otherwise the loop ends on this pass.
                                _waitHandle.WaitOne(800);

                                for (int i = 0; i < numLEDsPerWell; i++)
                                {
                                    if (ChannelsToCalibrate.Contains(i) == true)
                                    {
                                        if (!channelDone[i])
                                        {
                                            TimeSpan delta = DateTime.Now - endTimes[i];
                                            while (delta.TotalMilliseconds < 800)
                                            {
                                                delta = DateTime.Now - endTimes[i];
                                            }

                                            // Each stepped channel is read after its own 800 ms
                                            // settle. The next pass then checks the reading stored
                                            // in DarkEmissions.
                                            long emission = _EOController.GetHighGainPINDiodeData(boardAddress, mappedChannels[i]);

                                            if (_createDebugFile)
                                                TraceHelper.WriteInfo("AutoZero; DoStep 1B  CH: {0} Dark {1} AutoZero {2}", i, emission, newOffsets[i]);

                                            // The offset is stored again alongside its reading, so
                                            // each record pair matches the values that produced
                                            // the search event.
                                            _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];
                                            _Calibration.GetCalibrationData(key).DarkEmissions[i] = (int)emission;

                                            blnValueChanged[i] = true;

                                            doCalibrationOffsetSearch(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i]);

                                            // At an offset of 60000 or more with the reading still
                                            // above target, the channel is given up as
                                            // unsatisfactory, so it is not stepped further.
                                            if (newOffsets[i] >= 60000 && emission > _Target)
                                            {
                                                channelDone[i] = true;
                                                numChannelAutoZeroDone++;
                                                _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = false;

                                                if (_createDebugFile)
                                                    TraceHelper.WriteInfo("AutoZero; OFFSET FOUNDChannel : " + i.ToString() + " NOT FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                        " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                                doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], false, "autozero >= 60000 && DarkEmission > _Target");
                                                SetActionProgress(key);

                                                // The offset written here is unchanged from the last
                                                // step. It is a second write of the same value, and
                                                // it is still checked for failure.
                                                if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                                                {
                                                    ControllerMonitoring.XFECommunication.PublishError("AutoZeroCalibrationEngine.Autozero; SetHighGainOffset failed.");
                                                    EndCalibration(false, 31);
                                                    return CalibrationCompletionCode.DARKCALIBRATION_SETOFFSET_FAILED;
                                                }

                                                endTimes[i] = DateTime.Now;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    #region Binary Search
                    // Second phase: the step is halved, or halved only if the first phase moved
                    // the channel. The direction is then reversed each time the reading crosses
                    // the target, so the search narrows around it.
                    if (numChannelAutoZeroDone != numChannelsDone)
                    {
                        // Channels finished in earlier stages get their step and direction reset
                        // here too. The loop below skips them because channelDone is true.
                        for (int i = 0; i < numLEDsPerWell; i++)
                        {
                            if (ChannelsToCalibrate.Contains(i) == true)
                            {
                                floIncrementsOld[i] = floIncrements[i];
                                floDirections[i] = -1;

                                if (blnValueChanged[i])
                                    floIncrements[i] = floIncrements[i] / 2;

                                if (floIncrements[i] == 0)
                                    floIncrements[i] = 1;

                                blnDirectionChanged[i] = true;
                                blnZeroEmissions[i] = false;

                                // A zero reading at the end of the first phase sets the flag. The
                                // step cap then applies on the first at-or-above-target reading.
                                if ((long)_Calibration.GetCalibrationData(key).DarkEmissions[i] == 0)
                                    blnZeroEmissions[i] = true;
                            }
                        }

                        int numTries = 0;
                        // The loop runs until every channel is done. numTries caps it at 40
                        // passes, after which the analyte and the whole run fail.
                        while (numChannelAutoZeroDone != numChannelsDone)
                        {
                            numTries++;
                            if (numTries > 40)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoZero; maximum num tries reached");
                                return CalibrationCompletionCode.DARKCALIBRATION_FAILED;
                            }
                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                            }

                            for (int i = 0; i < numLEDsPerWell; i++)
                            {
                                if (ChannelsToCalibrate.Contains(i) == true)
                                {
                                    if (!channelDone[i])
                                    {
                                        // Direction -1 lowers the offset, which raises the
                                        // reading, and +1 raises the offset. Example: offset
                                        // 30100, step 25, direction -1 gives 30075.
                                        newOffsets[i] = newOffsets[i] + floIncrements[i] * floDirections[i];

                                        if (_createDebugFile)
                                            TraceHelper.WriteInfo("AutoZero; channel {0} New offset {1} Increment was {2} direction was {3}", i, newOffsets[i], floIncrements[i], floDirections[i]);

                                        _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];

                                        // A failed write here returns AUTOZERO_FAILED with error
                                        // 33 and publishes no communication error, unlike the
                                        // other write failures.
                                        if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                                        {
                                            if (_createDebugFile)
                                                TraceHelper.WriteInfo("AutoZero; AUTOZERO ERROR 7 " + mappedChannels[i].ToString() + " " + newOffsets[i].ToString());

                                            EndCalibration(false, 33);
                                            return CalibrationCompletionCode.DARKCALIBRATION_AUTOZERO_FAILED;
                                        }

                                        endTimes[i] = DateTime.Now;
                                    }
                                }
                            }

                            //  Let the led reach stable
                            _waitHandle.Reset();
                            _waitHandle.WaitOne(800);

                            // Reading and decision are done per channel, after all of the pass's
                            // writes and the shared 800 ms wait.
                            for (int i = 0; i < numLEDsPerWell; i++)
                            {
                                if (ChannelsToCalibrate.Contains(i) == true)
                                {
                                    // It stays 0 unless one of the two branches that can close the
                                    // channel computes the deviation. The accept-or-reject choice
                                    // below reads the value from this pass.
                                    double curPrct = 0;

                                    if (!channelDone[i])
                                    {
                                        TimeSpan delta = DateTime.Now - endTimes[i];
                                        while (delta.TotalMilliseconds < 800)
                                        {
                                            delta = DateTime.Now - endTimes[i];
                                        }

                                        //  get here the darkemission for the given channel and analyte
                                        long curEmiss = _EOController.GetHighGainPINDiodeData(boardAddress, mappedChannels[i]);
                                        _Calibration.GetCalibrationData(key).DarkEmissions[i] = (int)curEmiss;

                                        doCalibrationOffsetSearch(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i]);

                                        // The old step is saved before this pass changes it. Two
                                        // closing steps of 1 therefore mean the step was 1 both
                                        // last pass and this pass.
                                        floIncrementsOld[i] = floIncrements[i];

                                        // min4 is half the current step, at least 1. A step of 12
                                        // or more is always halved. Smaller steps are halved only
                                        // when the direction flips.
                                        long min4 = (long)(floIncrements[i] / 2.0);

                                        if (min4 == 0)
                                            min4 = 1;

                                        // Example, target 1000, step 25 after phase start: reading
                                        // 1040 flips direction to +1, and min4 of 12 makes the
                                        // step 12. Reading 980 then flips to -1 with step 6.
                                        // Reading 1005 flips to +1 with step 3 and is accepted at
                                        // 0.5 %.
                                        if (curEmiss < _Target && !blnMovingUp[i])
                                        {
                                            if (min4 >= 12)
                                            {
                                                floIncrements[i] = Math.Max(min4, 1);
                                            }

                                            if (!blnDirectionChanged[i])
                                            {
                                                floDirections[i] = floDirections[i] * -1;
                                                if (min4 < 12)
                                                {
                                                    floIncrements[i] = Math.Max(min4, 1);
                                                }
                                            }
                                            blnDirectionChanged[i] = true;

                                            // The flag set here caps the step the next time the
                                            // reading is at or above target.
                                            if (curEmiss == 0)
                                            {
                                                blnZeroEmissions[i] = true;
                                            }

                                            var prct = Math.Abs(curEmiss - _Target) * 100.0 / _Target;
                                            curPrct = prct;
                                            if (prct <= 1)
                                            {
                                                channelDone[i] = true;
                                            }

                                        }
                                        else if (curEmiss >= _Target)
                                        {
                                            // Any reading at or above target clears blnMovingUp.
                                            // From then on, below-target readings in this channel
                                            // take the narrowing branch.
                                            blnMovingUp[i] = false;
                                            if (blnDirectionChanged[i])
                                            {
                                                floDirections[i] = floDirections[i] * -1;
                                                // Two steps of 1 in a row with the reading at or
                                                // above target mean the search cannot get closer.
                                                // The channel is then closed even if it is outside 1
                                                // %.
                                                if (floIncrements[i] == 1 && floIncrementsOld[i] == 1)
                                                {
                                                    channelDone[i] = true;
                                                }
                                                if (min4 < 12)
                                                {
                                                    floIncrements[i] = Math.Max(min4, 1);
                                                }
                                            }

                                            if (min4 >= 12)
                                            {
                                                floIncrements[i] = Math.Max(min4, 1);
                                            }

                                            var prct = Math.Abs(curEmiss - _Target) * 100.0 / _Target;
                                            curPrct = prct;
                                            // After a zero reading the next step is capped by the
                                            // percent deviation. This stops a large step from
                                            // jumping past a target that lies just beyond the zero
                                            // floor.
                                            if (blnZeroEmissions[i] == true)
                                            {
                                                double tmp = prct / 1.0;

                                                if (tmp > 1)
                                                    floIncrements[i] = (long)tmp;
                                                else
                                                    floIncrements[i] = 1;

                                                if (floIncrements[i] > Math.Max(min4, 1))
                                                    floIncrements[i] = Math.Max(min4, 1);

                                                blnZeroEmissions[i] = false;
                                            }

                                            if (prct <= 1)
                                            {
                                                channelDone[i] = true;
                                            }
                                            // Cleared so that the next below-target reading flips
                                            // the direction and narrows the step.
                                            blnDirectionChanged[i] = false;
                                        }
                                        else
                                        {
                                            // keep the increment from dropping too low so the
                                            // search does not stall close to the target
                                            if (floIncrements[i] <= 1)
                                            {
                                                floIncrements[i] = 4;
                                            }
                                        }

                                        // A channel closed this pass is counted, flagged valid or
                                        // invalid by its deviation, reported once through the
                                        // result event, and its offset is stored and written
                                        // again.
                                        if (channelDone[i])
                                        {
                                            numChannelAutoZeroDone++;

                                            if (curPrct <= 1)
                                            {
                                                if (_createDebugFile)
                                                    TraceHelper.WriteInfo("AutoZero; OFFSET FOUND Channel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                        " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                                _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = true;
                                                doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], true, "prct <= 1");
                                            }
                                            else
                                            {
                                                if (_createDebugFile)
                                                    TraceHelper.WriteInfo("AutoZero; OFFSET NOT FOUND Channel : " + i.ToString() + " NOT FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                        " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                                _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = false;
                                                doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], false, "prct > 1");
                                            }

                                            SetActionProgress(key);

                                            // On finishing, the last offset is written again. The
                                            // return value is not checked here, unlike the other
                                            // writes.
                                            _Calibration.GetCalibrationData(key).Offsets[i]= (int)newOffsets[i];

                                            _EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]);

                                            endTimes[i] = DateTime.Now;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    // The flag is set even when some channels ended unsatisfactory. It marks only
                    // that the search finished for this analyte.
                    _Calibration.GetCalibrationData(key).DarkCalibrationDone = true;
                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero; Analyte : " + key + " COMPLETED");

                }  // analytes on board

                TraceHelper.WriteInfo("Autozero; COMPLETED");

                // Every channel index is checked, including skipped ones. So a channel that was
                // never calibrated, and whose flag was left false, makes the result
                // unsatisfactory.
                bool blnFound = false;
                // All channel indices of every mapped analyte are checked. Any false flag, from
                // this run or left in the record from before, makes the result unsatisfactory.
                foreach (var key in analytesOnBoard)
                {
                    for (int i = 0; i < numLEDsPerWell; i++)
                    {
                        if (_Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] == false)
                        {
                            blnFound = true;
                        }
                    }
                }

                // Manual mode always reports success, even when offsets are flagged invalid.
                if (ManualAutozero)
                {
                    EndCalibration(true);
                    return CalibrationCompletionCode.DARKCALIBRATION_SUCCESS;
                }

                // An unsatisfactory result calls EndCalibration with Success false and no error
                // number. That publishes a system error with the text "-1".
                EndCalibration(!blnFound);
                if (!blnFound)
                {
                    return CalibrationCompletionCode.DARKCALIBRATION_SUCCESS;
                }
                else
                {
                    return CalibrationCompletionCode.DARKCALIBRATION_UNSATISFACTORY;
                }
            }
            catch(Exception)
            {
                // Any exception in the search ends up here with error 200. The hardware is left at
                // whatever offsets were last written.
                EndCalibration(false, 200);
                return CalibrationCompletionCode.DARKCALIBRATION_FAILED;
            }
            
            
        }




        //******************************************************
        //******************************************************
        //******************************************************

        public CalibrationCompletionCode Autozero2(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null)
        {
            // Fits a line per channel through the offset and reading pairs taken so far, and sets
            // the offset where the line meets the target. Before two usable pairs exist, a default
            // slope is used. Saturated readings at 0 or 65535 jump the offset instead of feeding
            // the fit. Channels run in one loop per analyte until each is accepted, rejected after
            // too many reads, or closed in manual mode. DoAutozero never calls this method.
            TraceHelper.WriteInfo("AutoZero2; NEW Autozero Started");
            // This sets the per-channel read limit through totalTries * 2 + 5, which is 15.
            int totalTries = 5;

            _Calibrating = true;
            _AbortCalibration = false;

            _lastTrayTemperature = CurrentTemperature;

            if (ChannelsToCalibrate == null)
            {
                ChannelsToCalibrate = new List<int>();

                for (int i = 0; i < _EOController.NumChannelsPerAnalyte; i++)
                {
                    ChannelsToCalibrate.Add(i);
                }
            }

            if (AnalytesToCalibrate == null)
            {
                AnalytesToCalibrate = _EOController.GetAvailableAnalytes();
            }

            try
            {
                #region CHOOSE ANALYTES
                //  reset the offsets to the lower default
                _EOController.InitOffsets();
                // Unlike Autozero, the channel count is read once here, so it is set even when the
                // analyte list is empty.
                int numLEDsPerWell = _EOController.NumChannelsPerAnalyte;
                // Unlike Autozero, the progress total counts every requested analyte, mapped or
                // not.
                int numAnalytesOnBoard = AnalytesToCalibrate.Count;
                //  Aproximately number of ticks to completion
                //  this is an estimate in case serial communication
                //  is taking to long or the calibration is not
                //  salvagesble and most be aborted.
                StartActionProgressMode("Calib. D. Offset", numAnalytesOnBoard * numLEDsPerWell);
                #endregion

                #region INITIALIZE VARIABLES
                // Per-channel lists indexed by channel number and reused for each analyte. Entries
                // are reset for selected channels when each analyte starts.
                List<long> newOffsets = new List<long>();
                List<bool> channelDone = new List<bool>();
                List<int> mappedChannels = new List<int>();
                for (int i=0; i<numLEDsPerWell; i++)
                {
                    newOffsets.Add(0);
                    channelDone.Add(false);
                    mappedChannels.Add(0);
                }

                if (_AbortCalibration)
                {
                    EndCalibration(false, 100);
                    TraceHelper.WriteError("AutoZero2; NEW AutoZero Aborted");
                    return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                }

                #endregion
                // The step applied on each pass. After a failed fit, the previous value is reused
                // unchanged.
                List<long> newOffsetIncrements = new List<long>(numLEDsPerWell);
                newOffsetIncrements.AddRange(newOffsets);

                // These hold the current line per channel. They are cleared and rebuilt with one
                // entry per channel for each analyte.
                List<double> chSlopes = new List<double>();
                List<double> chIntercepts = new List<double>();

                // The sample history per channel, holding only non-saturated readings. It is
                // cleared per analyte, so fits never mix analytes.
                List<List<long>> chOffsets = new List<List<long>>();
                List<List<long>> chEmissions = new List<List<long>>();

                // Reads per channel for the current analyte. They include saturated and near-limit
                // reads, and are reset to 0 when each analyte starts.
                List<int> numTries = new List<int>(numLEDsPerWell);
                numTries.AddRange(mappedChannels);

                // True after a saturation jump. It picks the longer 1000 ms settle, and is cleared
                // when the next regular sample is taken.
                List<bool> channelSignsHaveChanged = new List<bool>(numLEDsPerWell);
                channelSignsHaveChanged.AddRange(channelDone);

                int numChannelsDone = numLEDsPerWell;

                // The fallback step when the fitted offset equals the current one. Its sign is set
                // by whether the reading is above or below target.
                long defaultOffsetIncrement = 5;

                // To be certain that all leds are off.
                _EOController.AllLEDOff("", false);

                int numChannelAutoZeroDone ;

                List<DateTime> endTimes = new List<DateTime>();

                for (int i = 0; i < numLEDsPerWell; i++)
                {
                    endTimes.Add(new DateTime());
                }

                // Every requested analyte is processed, including any that map to
                // BoardAddress.NONE. That address is then passed to the controller as is.
                foreach (string key in AnalytesToCalibrate)
                {
                    chIntercepts.Clear();
                    chEmissions.Clear();
                    chOffsets.Clear();
                    chSlopes.Clear();

                    BoardAddress boardAddress = _EOController.MapBoard(key);

                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        TraceHelper.WriteError("AutoZero2; NEW AutoZero Aborted");
                        return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                    }

                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero2; Autozero Analyte : " + key );

                    numChannelAutoZeroDone = 0;

                    _Calibration.GetCalibrationData(key).Temperature = _lastTrayTemperature;
                    _Calibration.GetCalibrationData(key).DarkEmissionTarget = _Target;

                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero2; Target : " + _Target.ToString());


                    for (int i = 0; i < numLEDsPerWell; i++)
                    {
                        if (ChannelsToCalibrate.Contains(i) == false)
                        {
                            channelDone[i] = true;
                            numChannelAutoZeroDone++;

                            chOffsets.Add(new List<long>());
                            chEmissions.Add(new List<long>());
                        }

                        // Slope and intercept entries are added for every channel, skipped or not,
                        // so both lists stay indexed by channel number.
                        chIntercepts.Add(0);
                        // The starting slope depends on wells per analyte, -5 for 8 wells and -2.5
                        // otherwise. It is replaced once two usable samples allow a fit.
                        if (_EOController.NumWellsPerAnalyte == 8)
                        {
                            chSlopes.Add(-5);
                        }
                        else
                        {
                            chSlopes.Add(-2.5);
                        }

                        // The count is reset for every channel, so a channel's read limit applies
                        // per analyte.
                        numTries[i] = 0;

                        if (ChannelsToCalibrate.Contains(i) == true)
                        {
                            mappedChannels[i] = _EOController.MapChannelOnBoard(key, i);
                            //  this is for testing purpose or for the case we 
                            //  would like to force the starting offsets
                            newOffsets[i] = (long)_EOController.GetHighGainOffset(boardAddress, mappedChannels[i]);

                            if (ManualAutozero)
                            {
                                newOffsets[i] = _Calibration.GetCalibrationData(key).Offsets[i];
                            }

                            // Offsets equal to _max are kept here, unlike Autozero. In manual
                            // mode, an out-of-range stored offset is kept and written as given.
                            if (newOffsets[i] < _min || newOffsets[i] > _max)
                            {
                                if (!ManualAutozero)
                                {
                                    newOffsets[i] = _default;
                                }
                            }

                            _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];

                            //  ***********************
                            if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                            {
                                ControllerMonitoring.XFECommunication.PublishError("AutoZeroCalibrationEngine.Autozero2; SetHighGainOffset failed");
                                EndCalibration(false, 27);
                                return CalibrationCompletionCode.DARKCALIBRATION_SETOFFSET_FAILED;
                            }

                            endTimes[i] = DateTime.Now;

                            channelDone[i] = false;
                            channelSignsHaveChanged[i] = false;

                            //  let the led reach stable
                            _waitHandle.Reset();
                            // This pauses 100 ms after each channel's write, on top of the shared
                            // 800 ms wait below.
                            _waitHandle.WaitOne(100);

                            if (_createDebugFile)
                                TraceHelper.WriteInfo("AutoZero2; ch : {0} autozero {1}", i, newOffsets[i]);

                            // Each selected channel starts this analyte with an empty history, so
                            // its first regular reading takes the default-slope path.
                            List<long> offsets = new List<long>();
                            List<long> emissions = new List<long>();

                            // chOffsets and chEmissions get one entry per channel, empty for
                            // skipped channels, so later code can index them by channel number.
                            chOffsets.Add(offsets);
                            chEmissions.Add(emissions);
                        }
                    }

                    //  Wait the led to be steady for the Filter Bandwith to be 
                    //  Reachec, atleast 3Tau+sensor settling
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(800);

                    // Each pass reads all channels at once with ReadHighGains, then steps every
                    // unfinished channel. The loop ends only when every channel is accepted,
                    // rejected or skipped.
                    while (numChannelAutoZeroDone != numChannelsDone)
                    {
                        // One list of readings per read. Each inner list is indexed by channel
                        // number.
                        List<List<long>> curEmiss = new List<List<long>>();

                        // With numGets at 1 the average is a single sample. Raising it averages
                        // several reads taken 500 ms apart.
                        int numGets = 1;
                        for (int j = 0; j < numGets; j++)
                        {
                            // This computes delt and discards it, so no per-channel settle time is
                            // enforced before ReadHighGains. Settling relies on the waits after
                            // each write.
                            for (int i = 0; i < numLEDsPerWell; i++)
                            {
                                TimeSpan delt;
                                delt = DateTime.Now - endTimes[i];
                            }

                            // A single call returns readings for all channels of the analyte. The
                            // list must hold at least numLEDsPerWell values, because each index up
                            // to that count is read below.
                            curEmiss.Add(_EOController.ReadHighGains(key));

                            //  sleep in between data captures
                            if (j < numGets-1)
                            {
                                _waitHandle.Reset();
                                _waitHandle.WaitOne(500);
                            }
                        }

                        for (int i = 0; i < numLEDsPerWell; i++)
                        {
                            // Readings are averaged with integer division, which rounds toward
                            // zero. With numGets at 1 the average is the reading itself.
                            long sum = 0;
                            for (int j = 0; j < numGets; j++)
                            {
                                sum += curEmiss[j][i];
                            }
                            sum = sum / numGets;

                            // Skipped channels are averaged but not used, and finished channels
                            // are passed over.
                            if (ChannelsToCalibrate.Contains(i) == true)
                            {
                                if (!channelDone[i])
                                {
                                    if (_AbortCalibration)
                                    {
                                        EndCalibration(false, 100);
                                        TraceHelper.WriteError("AutoZero2; NEW AutoZero Aborted");
                                        return CalibrationCompletionCode.DARKCALIBRATION_Aborted;
                                    }

                                    // A channel still reading zero beyond the upper limit, or
                                    // above target below the lower limit, cannot converge. Its try
                                    // count is set to the limit so the increment below ends it
                                    // this pass.
                                    if (sum == 0 && newOffsets[i] > _max)
                                    {
                                        numTries[i] = totalTries*2+5;
                                    }
                                    // After clamping, an offset can lie outside [_min, _max] only
                                    // when it is a manual-mode starting value.
                                    if (sum > _Target && newOffsets[i] < _min)
                                    {
                                        //  once the control says the emission is saturated
                                        //  put numtrys to high so it drops out
                                        numTries[i] = totalTries * 2 + 5;
                                    }

                                    // The count rises on every read, including the read that is
                                    // accepted. A channel can therefore take up to 15 reads in an
                                    // analyte.
                                    numTries[i]++;
                                    // With totalTries of 5 the limit is 15 reads per channel,
                                    // which matches the "numTries > 15" message.
                                    if (numTries[i] > totalTries*2+5)
                                    {
                                        if (_createDebugFile)
                                            TraceHelper.WriteInfo("AutoZero2; AUTO ZERO NOT FOUND : {0} numtries to big", i);

                                        channelDone[i] = true;
                                        numChannelAutoZeroDone++;
                                        _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = false;
                                        if (_createDebugFile)
                                            TraceHelper.WriteInfo("AutoZero2; OFFSET NOT FOUND Channel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                        doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], false, "numTries > 15");
                                        SetActionProgress(key);
                                    }
                                    else
                                    {
                                        // Only the average is stored. The record keeps the last
                                        // reading even when the channel is later stepped away from
                                        // it.
                                        _Calibration.GetCalibrationData(key).DarkEmissions[i] = (int)sum;

                                        doCalibrationOffsetSearch(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i]);

                                        // The channel is accepted when the reading is within 1 %
                                        // of the target. Example: target 1000 accepts readings
                                        // from 990 to 1010.
                                        if ((Math.Abs(sum - _Target) * 100.0 / _Target) <= 1)
                                        {
                                            if (_createDebugFile)
                                                TraceHelper.WriteInfo("AutoZero2; AUTO ZERO FOUND : {0} ", i);

                                            channelDone[i] = true;
                                            numChannelAutoZeroDone++;
                                            _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = true;

                                            if (_createDebugFile)
                                                TraceHelper.WriteInfo("AutoZero2; OFFSET FOUND Channel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                    " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                            doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], true, "Prct < 1");
                                            SetActionProgress(key);
                                        }
                                        else if (ManualAutozero)
                                        {
                                            channelDone[i] = true;
                                            numChannelAutoZeroDone++;
                                            _Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] = false;

                                            if (_createDebugFile)
                                                TraceHelper.WriteInfo("AutoZero2; OFFSET FOUNDChannel : " + i.ToString() + " FOUND Offset = " + _Calibration.GetCalibrationData(key).Offsets[i].ToString() +
                                                    " Emission = " + _Calibration.GetCalibrationData(key).DarkEmissions[i].ToString());

                                            doCalibrationFoundOffset(key, i, _Calibration.GetCalibrationData(key).Offsets[i], _Calibration.GetCalibrationData(key).DarkEmissions[i], false, "ManualAutozero");
                                            SetActionProgress(key);
                                        }
                                        else
                                        {
                                            // A zero reading is saturation at the low end, so the
                                            // fit cannot use it. The step goes back toward the
                                            // default offset, or down by 1000 if the offset is
                                            // already at or below the default.
                                            if (sum == 0)
                                            {
                                                // Example with default 30000: an offset of 32000
                                                // that reads 0 steps by -2000, back to 30000. An
                                                // offset of 29000 steps by -1000, to 28000, which
                                                // raises the reading.
                                                if (newOffsets[i] <= _default)
                                                {
                                                    newOffsetIncrements[i] = -1000;
                                                }
                                                else
                                                {
                                                    newOffsetIncrements[i] = _default - newOffsets[i];
                                                }
                                                channelSignsHaveChanged[i] = true;
                                                if (_createDebugFile)
                                                    TraceHelper.WriteInfo("AutoZero2; Saturation 0 on channel {0} new increment = {1}", i, newOffsetIncrements[i].ToString());
                                            }
                                            else if (sum == 65535)
                                            {
                                                // A reading of 65535 is handled as saturation at the
                                                // high end. Example with default 30000: an offset of
                                                // 30000 or more steps up by 1000, and an offset of
                                                // 28000 steps by +2000, back to 30000.
                                                if (newOffsets[i] >= _default)
                                                {
                                                    newOffsetIncrements[i] = 1000;
                                                }
                                                else
                                                {
                                                    newOffsetIncrements[i] = _default - newOffsets[i];
                                                }
                                                channelSignsHaveChanged[i] = true;
                                                if (_createDebugFile)
                                                    TraceHelper.WriteInfo("AutoZero2; Saturation 65535 on channel {0} new increment = {1}", i, newOffsetIncrements[i].ToString());
                                            }
                                            else
                                            {
                                                // Only regular readings become fit samples, so the
                                                // line is never pulled by saturated values.
                                                chOffsets[i].Add(newOffsets[i]);
                                                chEmissions[i].Add(sum);
                                                channelSignsHaveChanged[i] = false;

                                                if (chOffsets[i].Count == 1)
                                                {
                                                    // With one sample the fit uses the default slope
                                                    // through the measured point. Example: slope -5, sum
                                                    // 1200, offset 30000, target 1000 gives intercept
                                                    // 151200, newVal 30040, increment +40.
                                                    chIntercepts[i] = sum - chSlopes[i] * newOffsets[i];
                                                    var newVal = (_Target - chIntercepts[i]) / chSlopes[i];
                                                    newOffsetIncrements[i] = (long)(newVal - newOffsets[i]);
                                                    if (_createDebugFile)
                                                        TraceHelper.WriteInfo("AutoZero2; Using Default slope on ch = {0} new increment = {1}", i, newOffsetIncrements[i].ToString());
                                                }
                                                else
                                                {
                                                    // Every stored sample of this analyte is fitted with
                                                    // equal weight, not just the latest ones.
                                                    double tmpSlope = 0, tmpIntercept = 0;

                                                    // The fit needs at least two samples with distinct
                                                    // offsets; if it returns false, the previous
                                                    // increment is reused unchanged.
                                                    if (DoLinearFit(chOffsets[i], chEmissions[i], ref tmpSlope, ref tmpIntercept, 1000))
                                                    {
                                                        chSlopes[i] = tmpSlope;
                                                        chIntercepts[i] = tmpIntercept;
                                                        var newVal = (_Target - chIntercepts[i]) / chSlopes[i];
                                                        newOffsetIncrements[i] = (long)(newVal - newOffsets[i]);

                                                        // When the fitted point already equals the current
                                                        // offset, the increment would be zero and the search
                                                        // would stall, so a fixed step of 5 is taken toward
                                                        // the target instead.
                                                        if (newVal == newOffsets[i])
                                                        {
                                                            if (sum > _Target)
                                                            {
                                                                newOffsetIncrements[i] = defaultOffsetIncrement;
                                                            }
                                                            else
                                                            {
                                                                newOffsetIncrements[i] = -defaultOffsetIncrement;
                                                            }
                                                        }
                                                    }
                                                    if (_createDebugFile)
                                                        TraceHelper.WriteInfo("AutoZero2; Using Linear Reg on ch = {0} new increment = {1}", i, newOffsetIncrements[i].ToString());
                                                }
                                            }

                                            // The new offset is the current one plus the step,
                                            // from the fit, the default slope or a saturation
                                            // jump. It is then clamped before the write.
                                            newOffsets[i] += newOffsetIncrements[i];

                                            // Offsets are clamped to [_min, _max] before they are
                                            // written, so the tests at 998 and 1002 only see
                                            // values at the bounds.
                                            if (newOffsets[i] < _min)
                                                newOffsets[i] = _min;
                                            if (newOffsets[i] > _max)
                                                newOffsets[i] = _max;

                                            // A failed write ends the run with error 27, the same
                                            // number used for a failed starting write.
                                            if (_EOController.SetHighGainOffset(boardAddress, mappedChannels[i], newOffsets[i]))
                                            {
                                                ControllerMonitoring.XFECommunication.PublishError("Autozero2; SetHighGainOffset failed");
                                                EndCalibration(false, 27);
                                                return CalibrationCompletionCode.DARKCALIBRATION_SETOFFSET_FAILED;
                                            }

                                            endTimes[i] = DateTime.Now;

                                            // The record keeps the clamped offset that was
                                            // written. Its DarkEmissions entry still holds the
                                            // reading taken at the previous offset until the next
                                            // pass.
                                            _Calibration.GetCalibrationData(key).Offsets[i] = (int)newOffsets[i];

                                            // Each channel's settle wait runs inside the channel
                                            // loop. A pass therefore takes about 800 ms for each
                                            // unfinished channel.
                                            _waitHandle.Reset();
                                            // After a saturation jump the step is large, so the
                                            // settle time is 1000 ms instead of 800.
                                            if (channelSignsHaveChanged[i])
                                            {
                                                _waitHandle.WaitOne(1000);
                                            }
                                            else
                                            {
                                                _waitHandle.WaitOne(800);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Set for every analyte that completes its loop, whatever its channels' flags.
                    _Calibration.GetCalibrationData(key).DarkCalibrationDone = true;
                    if (_createDebugFile)
                        TraceHelper.WriteInfo("AutoZero2; Analyte : " + key + " COMPLETED");
                }  // analytes on board

                TraceHelper.WriteInfo("Autozero2; COMPLETED");
                bool blnFound = false;
                // Every requested analyte is checked, including unmapped ones. All channel indices
                // count, so a false flag left from an earlier run also makes the result
                // unsatisfactory.
                foreach (var key in AnalytesToCalibrate)
                {
                    for (int i = 0; i < numLEDsPerWell; i++)
                    {
                        if (_Calibration.GetCalibrationData(key).ValidOffsetCalibrations[i] == false)
                        {
                            blnFound = true;
                        }
                    }
                }

                // Manual mode ends as success even when every channel was flagged invalid.
                if (ManualAutozero)
                {
                    EndCalibration(true);
                    return CalibrationCompletionCode.DARKCALIBRATION_SUCCESS;
                }
                
                EndCalibration(!blnFound);
                if (!blnFound)
                {
                    return CalibrationCompletionCode.DARKCALIBRATION_SUCCESS;
                }
                else
                {
                    return CalibrationCompletionCode.DARKCALIBRATION_UNSATISFACTORY;
                }
            }
            catch (Exception)
            {
                // Any exception ends the run here with error 200. Offsets already written stay on
                // the hardware.
                EndCalibration(false, 200);
                return CalibrationCompletionCode.DARKCALIBRATION_FAILED;
            }
        }


        /// <summary>
        /// Target is not used by the fit. Slope and Offset are zeroed first, so on a false return
        /// the caller gets 0 in both.
        /// </summary>
        public static bool DoLinearFit(List<long> LEDValues, List<long> Emissions, ref double Slope, ref double Offset, double Target)
        {
            // Both outputs are cleared first, so a false return hands the caller 0 for slope and
            // intercept.
            Slope = 0;
            Offset = 0;
            double sumXY = 0;
            double sumX = 0;
            double sumY = 0;
            double sumXsquared = 0;
            double numPts = 0;
            double sumX2 = 0;
            double sumY2 = 0;
            double xi, yi;

            // At least two points are needed, and the two lists must be the same length.
            numPts = LEDValues.Count;

            if (LEDValues.Count != Emissions.Count)
                return false;
            if (numPts < 2)
                return false;

            int start = 0;

            // start is always 0, so this branch never runs and every sample is used.
            if (numPts > 2 && start < 0)
            {
                start = 0;
            }

            // The count is rebuilt in the loop. Since start is 0, it ends equal to
            // LEDValues.Count.
            numPts = 0;
            for (int i = start; i < LEDValues.Count; i++)
            {
                sumXY += LEDValues[i] * Emissions[i];
                sumX += LEDValues[i];
                sumY += Emissions[i];
                sumXsquared += (LEDValues[i] * LEDValues[i]);
                numPts++;
            }

            // This is an ordinary least-squares fit of emission against offset. The products are
            // taken in long before conversion to double, so large offsets and emissions can
            // overflow.
            xi = (numPts * sumXY) - (sumX * sumY);
            // This is n times the sum of x squared, minus the square of the sum of x. It is zero
            // exactly when every offset is the same.
            yi = (numPts * sumXsquared) - (sumX * sumX);

            // A zero denominator means all offsets are equal, and the slope would be undefined.
            if (yi == 0)
                return false;

            // Example: offsets 30000 and 30040 with readings 1200 and 1100 give xi of -4000 and yi
            // of 1600, so the slope is -2.5.
            Slope = xi / yi;

            sumX2 = sumX / numPts;
            sumY2 = sumY / numPts;

            // The intercept passes the line through the mean point. In the example above, 1150 -
            // (-2.5 * 30020) gives 76200.
            Offset = sumY2 - Slope * sumX2;

            return true;
        }


        //******************************************************************
        // EndCalibration - quit a calibration
        //******************************************************************
        protected void EndCalibration(bool Success, int errorNumber = -1)
        {
            // Every exit of both searches calls this once. It writes a trace line with the success
            // flag and error number even when debug tracing is off.
            TraceHelper.WriteInfo("EndCalibration; EndAction was called {0} {1}", Success, errorNumber);
            _Calibrating = false;

            // The error number is handed to the base class along with the success flag. The
            // default of -1 is used for ordinary success and for unsatisfactory results.
            EndActionProgressMode(Success, errorNumber, true);

            if (!Success)
            {
                 // Every unsuccessful end publishes a SystemError status, with the error number as
                 // its text. That includes aborts (100) and unsatisfactory results (-1).
                 EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.SystemError, errorNumber.ToString(),""));
            }
        }


        /// <summary>
        /// Called once for each calibrated channel that finishes, accepted or not. Success maps to
        /// Satisfactory or Unsatisfactory, and message gives the reason the channel was closed.
        /// </summary>
        public void doCalibrationFoundOffset(string Analyte, int Channel, int Offset, int DarkEmission, bool Success, string message)
        {
            if (_createDebugFile)
                TraceHelper.WriteInfo("doCalibrationFoundOffset; CalibrationOffsetFoundNotification {0} {1} {2} {3} {4} {5}", Analyte, Channel.ToString(), Offset.ToString(), DarkEmission.ToString(), Success.ToString(), message);

            EventAggregator.GetEvent<CalibrationEvent_BG>().Publish(new CalibrationEventData
            {
                Step = CalibrationStep.DarkCalibration,
                Analyte = Analyte,
                Channel = Channel,
                Quality = (Success ? CalibrationQuality.Satisfactory : CalibrationQuality.Unsatisfactory),
                SetValue = Offset,
                OutputValue = DarkEmission,
                Message = message
            });
        }


        /// <summary>
        /// Called after every stored reading during a search, so listeners can follow each
        /// channel's offset and reading as the search moves.
        /// </summary>
        public void doCalibrationOffsetSearch(string Analyte, int Channel, int Offset, int DarkEmission)
        {
            EventAggregator.GetEvent<CalibrationOffsetSearchEvent_BG>().Publish(new CalibrationOffsetSearchEventData
            {
                Analyte = Analyte,
                Channel = Channel,
                Offset = Offset,
                Emission = DarkEmission
            });
        }



    }
}
