using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Instrument.Controller;
using XFECore;

namespace ControllerBase
{
    /// <summary>
    /// Implements an action engine to do optics LED calibration
    /// </summary>
    public class AutoLEDCalibrationEngine : ActionEngine, IAutoLEDCalibrationEngine, IDisposable
    {
        /// <summary>
        /// XFE Optics Controller
        /// </summary>
        protected IControllerEO _EOController;

        /// <summary>
        /// True from the moment a search starts until EndCalibration runs. AbortCalibration checks
        /// it, so an abort request arriving while no search is running is dropped instead of being
        /// kept for the next run.
        /// </summary>
        protected bool _Calibrating;
        /// <summary>
        /// Abort request flag. Each search clears it on entry and then polls it before and after
        /// hardware waits; when it is set, the search calls EndCalibration with error number 100
        /// and returns USER_ABORT.
        /// </summary>
        protected bool _AbortCalibration;
        /// <summary>
        /// Source of the per-analyte calibration data. Both searches read the stored LED values
        /// from it as starting points and write back LEDValues, Emissions, LEDCalibrationQuality,
        /// EmissionTarget and, in AutoLED2, Slopes and SlopeOffsets.
        /// </summary>
        protected IXFE_Calibration _Calibration;

        /// <summary>
        /// Manual-reset handle used only for pauses: every use resets it and then waits with a
        /// timeout. Nothing in this class signals it, so each wait runs for its whole timeout
        /// before the code goes on.
        /// </summary>
        protected EventWaitHandle _waitHandle;
        /// <summary>
        /// Decides how an acquisition line index and a channel position become a row and a column.
        /// When true the acquisition index is the row and the channel position the column; when
        /// false the two are swapped.
        /// </summary>
        private bool _Multiboard;

        protected int _numAcq;

        /// <summary>
        /// Calibration Configuration
        /// </summary>
        protected IXFECalibrationConfiguration _calibrationConfig;

        /// <summary>
        /// Starting LED values for AutoLED2, one for the analyte named "O2" and one shared by every
        /// other analyte. They stay 0 until set through the properties or until an AutoLED2 run
        /// finds at least one GOOD well on that board.
        /// </summary>
        private int _O2StartDefault;
        private int _pHStartDefault;

        /// <summary>
        /// Gates the detailed per-well trace lines; the start, completion, abort and exception
        /// traces are written regardless. Set through the write-only CreateDebugFile property.
        /// </summary>
        protected bool _createDebugFile;

        /// <summary>
        /// Time durations
        /// </summary>
        public TimeSpan CoarseDuration;
        /// <summary>
        /// Time durations
        /// </summary>
        public TimeSpan FineDuration;

        /// <summary>
        /// Event Aggregator
        /// </summary>
        public IEventAggregator EventAggregator { get; private set; }

        #region Public Methods

        /// <summary>
        /// Passes the action name "Calib. LED" with the monitoring and LCD controllers to
        /// ActionEngine, and keeps the other collaborators for the searches. A new engine is idle,
        /// with no abort pending and debug tracing off.
        /// </summary>
        public AutoLEDCalibrationEngine(IControllerEO EOController, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD,
            IXFE_Calibration Calibration, bool Multiboard, int NumAcq,
            IXFECalibrationConfiguration CalibrationConfig,
            IEventAggregator eventAggregator)
            : base("Calib. LED", ControllerMonitoring, ControllerLCD)
        {
            EventAggregator = eventAggregator;

            _EOController = EOController;
            _Calibrating = false;
            _AbortCalibration = false;

            _Calibration = Calibration;
            _Multiboard = Multiboard;
            _numAcq = NumAcq;
            _calibrationConfig = CalibrationConfig;

            _createDebugFile = false;

            // Created non-signalled; since nothing sets it, the Reset calls before each wait keep
            // it that way.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        /// Releases the wait handle. Any later search or gain check that waits on it throws
        /// ObjectDisposedException, so the engine cannot be used after this call.
        /// </summary>
        public void Dispose()
        {
            _waitHandle.Dispose();
        }

        /// <summary>
        /// Write-only switch for the detailed trace output; it can be changed between runs and is
        /// read on each trace point during a run.
        /// </summary>
        public bool CreateDebugFile
        {
            set
            {
                _createDebugFile = value;
            }
        }

        /// <summary>
        /// Runs one calibration pass and records its wall-clock time in CoarseDuration. Zero
        /// reference gains are raised first so that both search variants start from a usable gain.
        /// NewCalibration selects the fit-based AutoLED2 instead of the iterative AutoLED.
        /// </summary>
        public virtual CalibrationCompletionCode DoAutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false, bool NewCalibration = false)
        {
            CalibrationCompletionCode ret;

            // The start time is taken before CheckGainForZero, so the 800 ms pauses after any gain
            // writes are included in the measured duration.
            DateTime tstart = DateTime.Now;

            // This runs outside any try block, so a Boards value that is not an IList<string>, or
            // a hardware call failure here, propagates to the caller instead of becoming
            // INTERNAL_ERROR.
            CheckGainForZero(Boards);

            if (NewCalibration)
            {
                ret = AutoLED2(Boards, ManualCalibration, AcceptSaturation);
            }
            else
            {
                ret = AutoLED(Boards, ManualCalibration, AcceptSaturation);
            }
            DateTime tEnd = DateTime.Now;

            // Overwritten on every call, whatever the result code, including USER_ABORT and
            // INTERNAL_ERROR. FineDuration is not touched by this method.
            CoarseDuration = tEnd - tstart;

            return ret;
        }

        /// <summary>
        /// Sets every reference gain of 0 on each mapped analyte to 1. Boards must be an
        /// IList&lt;string&gt;, or the cast throws. Names that MapBoard maps to -1 are skipped.
        /// </summary>
        protected void CheckGainForZero(object Boards)
        {
            // The same object is cast again inside the selected search, so only lists of analyte
            // names are accepted throughout.
            IList<string> analytes = (IList<string>)Boards;
            // Built first so that every name is mapped once before any gain is read or written.
            var realChannels = new List<string>();
            foreach (string AnalyteName in analytes)
            {
                // MapBoard returns -1 for an analyte with no board, so unmapped names are filtered
                // out before any hardware call.
                if ((int)_EOController.MapBoard(AnalyteName) != -1)
                {
                    realChannels.Add(AnalyteName);
                }
            }
            foreach (string AnalyteName in realChannels)
            {
                // Board address used for every gain read and write of this analyte.
                BoardAddress BA = _EOController.MapBoard(AnalyteName);

                // Walks every row and column of the analyte, so every well channel on the board is
                // checked.
                for (int i = 0; i < _EOController.NumRowsPerAnalyte; i++)
                {
                    for (int j = 0; j < _EOController.NumColumnsPerAnalyte; j++)
                    {
                        // The return value is discarded here; only the channel offset below is
                        // used to address the gain.
                        _EOController.MapAnalyteOnBoard(AnalyteName, i, j);
                        // Channel offset on the board for this row and column; the reference gain
                        // is addressed by board and offset.
                        int ChannelOffset = _EOController.MapChannelOnBoard(AnalyteName, i, j);
                        // Only a gain of exactly 0 is raised; any non-zero gain, however small, is
                        // left as it is.
                        if (_EOController.GetReferenceGain(BA, ChannelOffset) == 0)
                        {
                            // A gain of 0 is replaced by 1, the smallest non-zero value, before
                            // the search reads any reference diode.
                            _EOController.SetReferenceGain(BA, ChannelOffset, 1);
                            // Reset before WaitOne makes this a plain 800 ms pause after each gain
                            // write, because nothing else sets the handle.
                            _waitHandle.Reset();
                            _waitHandle.WaitOne(800);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Iterative LED search. For each board, each acquisition line of wells is lit, read and
        /// adjusted in three phases: a first reading at the stored or default LED, a bracketing
        /// search for one LED value below and one above the target, then repeated linear
        /// interpolation between the bracket ends until the emission is within ValidityPercentage.
        /// Every well ends GOOD or BAD and is reported through doCalibrationFoundLED. An abort
        /// returns USER_ABORT; any exception returns INTERNAL_ERROR with error number 40.
        /// </summary>
        public virtual CalibrationCompletionCode AutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false)
        {
            // Cleared at entry, so an AbortCalibration call made before this point has no effect
            // on this run.
            _AbortCalibration = false;

            try
            {
                // Used only for the simulated too-bright wells below; a new instance per run,
                // seeded from the clock.
                Random rnd = new Random();
                TraceHelper.WriteInfo("AutoLED; Auto LED Started");

                // Reading LEDTargets[0] and LEDTargets[1] here means a configuration with fewer
                // than two targets throws, which the catch turns into INTERNAL_ERROR before any
                // LED is touched.
                TraceHelper.WriteInfo("AutoLED; CONFIGURATION validity Percentage {0} Targets {1} {2} Num Points {3}  Final validity percentage {4} Manual {5} Accept Saturation {6}",
                    _calibrationConfig.ValidityPercentage,
                    _calibrationConfig.LEDTargets[0],
                    _calibrationConfig.LEDTargets[1],
                    _calibrationConfig.NumCalibrationPoints,
                    _calibrationConfig.FinalValidityPercentage,
                    ManualCalibration.ToString(),
                    AcceptSaturation.ToString()
                );

                // From here on AbortCalibration takes effect, and EndCalibration clears the flag
                // on every exit path below.
                _Calibrating = true;

                // This check can only fire if another thread calls AbortCalibration between the
                // reset above and here.
                if (_AbortCalibration)
                {
                    EndCalibration(false, 100);
                    TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                    return CalibrationCompletionCode.USER_ABORT;
                }

                // A Boards value that is not an IList<string> throws here, inside the try, so it
                // ends as INTERNAL_ERROR with error number 40.
                IList<string> booo = (IList<string>)Boards;
                var realBoards = new List<string>();
                // Keyed by analyte name; a name listed twice in Boards makes Add throw, which ends
                // the run as INTERNAL_ERROR.
                var randomW = new Dictionary<string, int>();
                // Values for valid boards
                int numWells = 0;
                // numWells is taken from NumChannelsPerAnalyte only when at least one name maps to
                // a board; with no mapped board it stays 0 and the run goes straight to SUCCESS.
                foreach (string AnalyteName in booo)
                {
                    if ((int)_EOController.MapBoard(AnalyteName) != -1)
                    {
                        numWells = _EOController.NumChannelsPerAnalyte;
                        realBoards.Add(AnalyteName);
                        // The integer division gives 1 to 4 (100..498 / 100). In simulation mode
                        // this is the number of wells per board that are randomly marked too
                        // bright.
                        int ramd = rnd.Next(100, 499) / 100;
                        randomW.Add(AnalyteName, ramd);
                    }
                }
                // Number of mapped boards, used only for the progress total.
                int numBoards = realBoards.Count;
                // The progress total counts every well on every mapped board. Each well calls
                // SetActionProgress once when it is finalised.
                StartActionProgressMode("Calib. LED", _EOController.NumWellsPerAnalyte * numBoards);
                // The zero-filled template lists are copied with AddRange so that each working
                // list starts with exactly numWells entries and can be indexed directly.
                List<long> zeroLongs = new List<long>();
                for (int i = 0; i < numWells; i++)
                {
                    zeroLongs.Add(0);
                }

                List<int> zeroInts = new List<int>();
                for (int i = 0; i < numWells; i++)
                {
                    zeroInts.Add(0);
                }

                List<bool> zeroBools = new List<bool>();
                for (int i = 0; i < numWells; i++)
                {
                    zeroBools.Add(false);
                }

                // Dark and Index are created once and overwritten for each board, so their values
                // belong to the board currently being processed.
                List<long> Dark = new List<long>(numWells);
                Dark.AddRange(zeroLongs);
                List<int> Index = new List<int>(numWells);
                Index.AddRange(zeroInts);

                // Boards are calibrated one after another; an abort stops the run before the next
                // board, leaving later boards untouched.
                foreach (string AnalyteName in realBoards)
                {
                    // Each hardware settle wait below is skipped in simulation mode, so simulated
                    // runs do not pause.
                    if (!ControllerMonitoring.XFECommunication.SimulationMode)
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(800);
                    }
                    // Board address used for every LED and photodiode call on this analyte.
                    BoardAddress BA = _EOController.MapBoard(AnalyteName);

                    // Checked after the settle pause, so an abort requested during the pause takes
                    // effect before any LED is switched.
                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                        return CalibrationCompletionCode.USER_ABORT;
                    }

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED; Auto LED on Analyte : " + AnalyteName);
                    }

                    // All LEDs are switched off before the dark readings, so that Dark holds only
                    // the background signal subtracted from every later emission.
                    _EOController.AllLEDOff(AnalyteName);

                    if (!ControllerMonitoring.XFECommunication.SimulationMode)
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(100);
                    }

                    // A name missing from Descriptors gives a target of 0; the long division in
                    // the percentage below then throws DivideByZeroException, which ends the run
                    // as INTERNAL_ERROR.
                    long Target = GetLEDTarget(AnalyteName);

                    // for the next calibration we need this information
                    _Calibration.GetCalibrationData(AnalyteName).EmissionTarget = (int)Target;

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED; Target is " + Target.ToString());
                    }

                    // ii is declared outside the loop but not used after it.
                    int ii = 0;
                    for (; ii < numWells; ii++)
                    {
                        // Dark and Index are indexed by channel position ii, the same index i used
                        // for emissions later in the loop.
                        Index[ii] = _EOController.MapChannelOnBoard(AnalyteName, ii);
                        Dark[ii] = _EOController.GetHighGainPINDiodeData(BA, Index[ii]);
                        if (_createDebugFile)
                        {
                            TraceHelper.WriteInfo("AutoLED; Dark Emission : " + Dark[ii].ToString() + " Channel : " + ii.ToString());
                        }
                    }

                    // Every well starts BAD, so a well that is never finalised, for example after
                    // an abort, keeps BAD quality.
                    for (int i = 0; i < _EOController.NumRowsPerAnalyte; i++)
                    {
                        for (int j = 0; j < _EOController.NumColumnsPerAnalyte; j++)
                        {
                            // Flat well index row * NumColumnsPerAnalyte + column, the same layout
                            // used for the valid index in the acquisition loop.
                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[i * _EOController.NumColumnsPerAnalyte + j] =
                                CalibrationQuality.BAD;
                        }
                    }

                    // Upper bound for every LED value set during bracketing and the limit that
                    // ends a well as BAD when reached.
                    long Maximum_LEDValue = _calibrationConfig.MaximumLED;

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED; Maximum LED is " + Maximum_LEDValue.ToString());
                    }

                    // Flat well indices picked for forced BAD quality in simulation mode; a well
                    // can be picked more than once, so fewer distinct wells than the count may be
                    // affected.
                    var saturdWell = new List<int>();
                    if (ControllerMonitoring.XFECommunication.SimulationMode)
                    {
                        // Count of random picks for this board, drawn once per run when the board
                        // was mapped.
                        int day = randomW[AnalyteName];
                        for (int n = 0; n < day; n++)
                        {
                            // Random wells to force BAD in simulation. The upper bound of Next is
                            // exclusive, so the last well index is never picked.
                            saturdWell.Add(rnd.Next(0, _EOController.NumWellsPerAnalyte - 1));
                        }
                    }

                    // One acquisition line is fully finished, every well GOOD or BAD, before the
                    // next line starts.
                    int ch;
                    // Each pass ch handles one acquisition line: a row across boards when
                    // _Multiboard, otherwise a column.
                    for (ch = 0; ch < _numAcq; ch++)
                    {
                        // All working lists are rebuilt from the zero templates for each
                        // acquisition line, so no search state carries over between lines or
                        // boards.
                        var emissions = new List<long>(numWells);
                        emissions.AddRange(zeroLongs);
                        var led1Emission = new List<long>(numWells);
                        led1Emission.AddRange(zeroLongs);
                        var led2Emission = new List<long>(numWells);
                        led2Emission.AddRange(zeroLongs);
                        var ledval = new List<long>(numWells);
                        ledval.AddRange(zeroLongs);
                        var valid = new List<int>(numWells);
                        valid.AddRange(zeroInts);
                        var e1 = new List<long>(numWells);
                        e1.AddRange(zeroLongs);
                        var led1 = new List<long>(numWells);
                        led1.AddRange(zeroLongs);
                        var led2 = new List<long>(numWells);
                        led2.AddRange(zeroLongs);
                        var foundValidLED = new List<bool>(numWells);
                        foundValidLED.AddRange(zeroBools);
                        var foundTooBright = new List<bool>(numWells);
                        foundTooBright.AddRange(zeroBools);
                        var foundMinNotGood = new List<bool>(numWells);
                        foundMinNotGood.AddRange(zeroBools);
                        var foundMaxNotGood = new List<bool>(numWells);
                        foundMaxNotGood.AddRange(zeroBools);
                        var hasSaturated = new List<bool>(numWells);
                        hasSaturated.AddRange(zeroBools);
                        var row = new List<int>(numWells);
                        row.AddRange(zeroInts);
                        var column = new List<int>(numWells);
                        column.AddRange(zeroInts);
                        var reference = new List<long>(numWells);
                        reference.AddRange(zeroLongs);

                        // Finished-well counters for this line only. Both start at 0 and must
                        // reach numWells for the two search phases to end.
                        long MSNoSaturations = 0;
                        long MSSaturations = 0;

                        // valid is the flat well index, row * NumColumnsPerAnalyte + column. For
                        // example, with 4 columns, row 1 column 2 gives 6. It is computed before
                        // MapAnalyteOnBoard, so it indexes the calibration arrays, while row and
                        // column are then replaced by the physical board position used for
                        // hardware calls.
                        for (int i = 0; i < numWells; ++i)
                        {
                            row[i] = ch;
                            column[i] = i;
                            valid[i] = row[i] * _EOController.NumColumnsPerAnalyte + column[i];
                            // Without _Multiboard the channel position becomes the row and the
                            // acquisition line the column, and valid is recomputed with the
                            // swapped values.
                            if (!_Multiboard)
                            {
                                row[i] = i;
                                column[i] = ch;
                                valid[i] = row[i] * _EOController.NumColumnsPerAnalyte + column[i];
                            }

                            // Converts the logical row and column into the physical board
                            // position; valid keeps the logical flat index.
                            IXfePoint2D point = _EOController.MapAnalyteOnBoard(AnalyteName, row[i], column[i]);
                            row[i] = point.Row;
                            column[i] = point.Column;

                            led1[i] = 0;
                            led2[i] = 0;
                            foundValidLED[i] = false;
                            foundTooBright[i] = false;
                            foundMinNotGood[i] = false;
                            foundMaxNotGood[i] = false;
                            hasSaturated[i] = false;
                            // Starting point is the LED value stored for this well by an earlier
                            // calibration.
                            e1[i] = _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]];
                            long ledValue = e1[i];

                            // A stored LED below 10000 or at or above the maximum is replaced by a
                            // start value of 10000, capped at MaximumLED. In manual calibration
                            // the stored value is kept as is.
                            if ((ledValue < 10000) || (ledValue >= Maximum_LEDValue))
                            {
                                if (!ManualCalibration)
                                {
                                    ledValue = Math.Min(10000, Maximum_LEDValue);
                                }
                            }
                            e1[i] = ledValue;

                            // The value is written before the LED is switched on, so the first
                            // light uses the start value.
                            _EOController.SetLEDValue(BA, row[i], column[i], e1[i]);
                            _EOController.SetLEDStatus(BA, row[i], column[i], true);
                            string printLEDSet = "Setting LED (" + row[i].ToString() + ";" + column[i].ToString() + ") " + e1[i].ToString();

                            if (_createDebugFile)
                            {
                                TraceHelper.WriteInfo("AutoLED; " + printLEDSet);
                            }
                        }

                        // Lets the LEDs and photodiodes settle for 800 ms before they are read.
                        if (!ControllerMonitoring.XFECommunication.SimulationMode)
                        {
                            _waitHandle.Reset();
                            _waitHandle.WaitOne(800);
                        }

                        // Checked after the LEDs are lit; on abort the LEDs of this line are left
                        // on, as EndCalibration does not switch them off.
                        if (_AbortCalibration)
                        {
                            EndCalibration(false, 100);
                            TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                            return CalibrationCompletionCode.USER_ABORT;
                        }

                        for (int i = 0; i < numWells; ++i)
                        {
                            // Readings are addressed by column[i], the mapped physical column, not
                            // by the Index channel table filled earlier.
                            emissions[i] = _EOController.GetHighGainPINDiodeData(BA, column[i]);
                            // The reference diode is read only to decide saturation and for the
                            // published reading.
                            reference[i] = _EOController.GetReferencePINDiodeData(BA, column[i]);

                            // With AcceptSaturation set, no reading of this line counts as
                            // saturated, so the saturated branches below cannot be taken.
                            if (AcceptSaturation)
                            {
                                hasSaturated[i] = false;
                            }
                            else
                            {
                                // A reference reading above 65000 counts as saturated unless
                                // AcceptSaturation is set.
                                if (reference[i] > 65000)
                                {
                                    hasSaturated[i] = true;
                                }
                                else
                                {
                                    hasSaturated[i] = false;
                                }
                            }

                            // Emission is always dark-corrected, so the target is compared against
                            // signal above background.
                            long temporalEmission = emissions[i] - Dark[i];

                            // Publish event for a real-time chart
                            doCalibrationLEDSearch(AnalyteName, valid[i], e1[i], temporalEmission, reference[i], 0, 0);

                            // This is computed in long arithmetic before conversion to double, so
                            // the fraction is truncated toward zero. For example, with a target of
                            // 10000, an emission of 10500 gives 5, and 10050 gives 0.
                            double percentDif = ((temporalEmission - Target) * 100) / Target;
                            // Built for every well even when tracing is off; it is written out
                            // only with the debug flag.
                            string printIndividualLED = "Reading (" + row[i].ToString() + ";" + column[i].ToString() + ") " + temporalEmission.ToString() + " prct " + percentDif.ToString();

                            if (_createDebugFile)
                            {
                                TraceHelper.WriteInfo("AutoLED; " + printIndividualLED);
                            }

                            // In-tolerance on the first reading: the well is finished.
                            // MSSaturations and MSNoSaturations each count finished wells for the
                            // bracketing phase and the interpolation phase respectively, and both
                            // loops below end when their count reaches numWells.
                            if (Math.Abs(percentDif) <= _calibrationConfig.ValidityPercentage)
                            {
                                // A finished well's LED is switched off so it does not add light
                                // to the readings of the wells still searching.
                                _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                foundValidLED[i] = true;
                                foundMinNotGood[i] = true;
                                foundMaxNotGood[i] = true;
                                MSSaturations++;
                                MSNoSaturations++;

                                // Stored as int; the emission is a long, so a value beyond the int
                                // range would be cut down by the cast.
                                _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)e1[i];

                                // Even within tolerance, a saturated reference, or a randomly
                                // chosen simulated well, stores BAD.
                                if (hasSaturated[i] || (ControllerMonitoring.XFECommunication.SimulationMode && saturdWell.Contains(valid[i])))
                                {
                                    foundTooBright[i] = true;
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                }
                                else
                                {
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.GOOD;
                                }

                                if (_createDebugFile)
                                {
                                    TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = "
                                        + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                        + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                        + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + "(Math.Abs(prct) <= _calibrationConfig.ValidityPercentage");
                                }
                                // Published once for each finished well; the Value argument is the
                                // stored LED value and the next argument the stored emission.
                                doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "Prct < ValidityPercentage");
                                // One progress step per finished well, matching the progress total
                                // set for the board.
                                SetActionProgress(AnalyteName);
                            }
                            else if (ManualCalibration)
                            {
                                // In manual calibration a reading outside tolerance finishes the
                                // well at once as BAD. The stored LEDValues entry, which in manual
                                // mode is the value just used, is kept, and Emissions is not
                                // updated.
                                _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                foundValidLED[i] = true;
                                foundMinNotGood[i] = true;
                                foundMaxNotGood[i] = true;
                                MSSaturations++;
                                MSNoSaturations++;
                                _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;

                                if (_createDebugFile)
                                {
                                    TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = "
                                        + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]]
                                        + " Emission = " + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                        + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ManualCalibration");
                                }
                                doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "Manual calibration");
                                SetActionProgress(AnalyteName);
                            }
                            else if (!foundTooBright[i])
                            {
                                // Above the target and not saturated: this LED value becomes the
                                // upper bracket end (led2, with its emission).
                                if (temporalEmission > Target && !hasSaturated[i])
                                {
                                    // Upper bracket end found on the first reading; the emission
                                    // is kept for the line fit after bracketing.
                                    led2[i] = e1[i];
                                    led2Emission[i] = temporalEmission;
                                    foundMaxNotGood[i] = true;
                                }
                                else if (temporalEmission < Target && hasSaturated[i])
                                {
                                    // A saturated reference while the emission is still below the
                                    // target finishes the well at once as BAD, storing this
                                    // reading and the LED value that gave it.
                                    foundTooBright[i] = true;
                                    foundValidLED[i] = true;
                                    MSNoSaturations++;
                                    foundMinNotGood[i] = true;
                                    foundMaxNotGood[i] = true;
                                    MSSaturations++;
                                    _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                    _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)e1[i];

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = "
                                            + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]]
                                            + " Emission = " + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]]
                                            + " ERROR: emission < Target && Saturating[ch]");
                                    }
                                    doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "emission < Target && Saturating");
                                    SetActionProgress(AnalyteName);
                                }
                                else if (temporalEmission < Target && !hasSaturated[i] && temporalEmission > Dark[i] + 1000)
                                {
                                    // Lower bracket end found on the first reading: dim enough to
                                    // be below the target but above Dark + 1000, so it is a usable
                                    // point for the fit.
                                    led1[i] = e1[i];
                                    led1Emission[i] = temporalEmission;
                                    foundMinNotGood[i] = true;
                                }
                            }
                        }

                        // Fresh per line. minLED and maxLED bound the bisection used when neither
                        // bracket end is known, previousLED holds the last value stepped from, and
                        // numTries counts bracketing rounds per well.
                        var minLED = new List<long>(numWells);
                        minLED.AddRange(zeroLongs);
                        var maxLED = new List<long>(numWells);
                        maxLED.AddRange(zeroLongs);
                        var previousLED = new List<long>(numWells);
                        previousLED.AddRange(zeroLongs);
                        var posMaxMin = new List<int>(numWells);
                        posMaxMin.AddRange(zeroInts);
                        var numTries = new List<long>(numWells);
                        numTries.AddRange(zeroLongs);

                        if (_AbortCalibration)
                        {
                            EndCalibration(false, 100);
                            TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                            return CalibrationCompletionCode.USER_ABORT;
                        }

                        // Sets the search start for wells with one or no bracket end. posMaxMin
                        // records which case applied: 0 means neither end is known, 1 means only
                        // the upper end is known, 2 means only the lower end is known.
                        for (int i = 0; i < numWells; ++i)
                        {
                            // Defaults for every well; wells with a known bracket end keep these
                            // but do not use them.
                            minLED[i] = 0;
                            maxLED[i] = e1[i];
                            if (!foundMinNotGood[i] && !foundMaxNotGood[i])
                            {
                                // Neither end is known. If saturated, search downward with the
                                // current value as the maximum; otherwise step up by 1000 with the
                                // current value as the minimum and no maximum (0).
                                if (hasSaturated[i])
                                {
                                    // The saturated start value itself becomes the first lower-end
                                    // candidate, with the bisection range running from 0 up to
                                    // that value.
                                    led1[i] = e1[i];
                                    minLED[i] = 0;
                                    maxLED[i] = e1[i];
                                }
                                else
                                {
                                    led1[i] = e1[i] + 1000;
                                    minLED[i] = e1[i];
                                    maxLED[i] = 0;
                                }
                                posMaxMin[i] = 0;
                            }
                            else if (!foundMinNotGood[i])
                            {
                                // Only the upper end is known. Try half of it as the lower end, or
                                // step up by 1000 if led2 was never set.
                                if (led2[i] == 0)
                                {
                                    // Without a usable upper LED value, the lower-end search
                                    // starts 1000 above the start value.
                                    led1[i] = e1[i] + 1000;
                                }
                                else
                                {
                                    // Example: an upper end at LED 20000 gives a first lower-end
                                    // try at 10000, with 20000 remembered as the previous value.
                                    led1[i] = led2[i] / 2;
                                }
                                previousLED[i] = led2[i];
                                posMaxMin[i] = 1;
                            }
                            else if (!foundMaxNotGood[i])
                            {
                                // Only the lower end is known. Try 10000 above it as the upper
                                // end.
                                led2[i] = led1[i] + 10000;
                                previousLED[i] = led1[i];
                                posMaxMin[i] = 2;
                            }

                            // Every well starts the bracketing phase with no rounds used.
                            numTries[i] = 0;
                        }

                        // Bracketing phase. It runs until every well either has both bracket ends
                        // or has been finished.
                        while (MSSaturations != numWells)
                        {
                            // Checked at the start of each bracketing round, before any LED value
                            // is changed.
                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                                return CalibrationCompletionCode.USER_ABORT;
                            }

                            // Pass one of each round: set the next LED value for every well still
                            // bracketing.
                            for (int i = 0; i < numWells; ++i)
                            {
                                if (!foundMinNotGood[i] || !foundMaxNotGood[i])
                                {
                                    // After 50 bracketing rounds without both ends, the well is
                                    // finished as BAD with emission 0. continue skips setting its
                                    // LED this round.
                                    if (numTries[i] >= 50)
                                    {
                                        foundTooBright[i] = true;
                                        foundValidLED[i] = true;
                                        MSNoSaturations++;
                                        foundMinNotGood[i] = true;
                                        foundMaxNotGood[i] = true;
                                        MSSaturations++;
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = 0;
                                        _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                        SetActionProgress(AnalyteName);

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " +
                                                valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] +
                                                " Emission = " + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = " +
                                                _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ERROR: NumTries[ch] >= 50");
                                        }

                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "NumTries > 50");

                                        continue;
                                    }
                                    // Counted only for wells still missing a bracket end, so
                                    // finished wells do not use up rounds.
                                    numTries[i]++;
                                }

                                // Wells with both ends known, or finished, are skipped; their LEDs
                                // stay off while the others are lit.
                                if (!foundMinNotGood[i] || !foundMaxNotGood[i])
                                {
                                    // Only one end is searched at a time: the lower end first,
                                    // then the upper end.
                                    if (!foundMinNotGood[i])
                                    {
                                        // The requested value is stored before clamping, so
                                        // LEDValues can hold a value above MaximumLED while the
                                        // LED itself is set to the clamped value.
                                        _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)led1[i];
                                        if (led1[i] > Maximum_LEDValue)
                                        {
                                            led1[i] = Maximum_LEDValue;
                                        }
                                        // The clamped value is what the LED receives, so the
                                        // reading below belongs to the clamped value.
                                        _EOController.SetLEDValue(BA, row[i], column[i], led1[i]);
                                        _EOController.SetLEDStatus(BA, row[i], column[i], true);
                                        string printLEDSet = "Setting LED from led1(" + row[i].ToString()
                                            + ";" + column[i].ToString() + ") " + led1[i].ToString();

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; " + printLEDSet);
                                        }
                                    }
                                    else if (!foundMaxNotGood[i])
                                    {
                                        // Unlike the lower-end path, the upper end is clamped
                                        // before it is stored, so the stored and the set value
                                        // agree.
                                        if (led2[i] > Maximum_LEDValue)
                                        {
                                            led2[i] = Maximum_LEDValue;
                                        }
                                        _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)led2[i];
                                        _EOController.SetLEDValue(BA, row[i], column[i], led2[i]);
                                        _EOController.SetLEDStatus(BA, row[i], column[i], true);
                                        string printLEDSet = "Setting LED from led2(" + row[i].ToString()
                                            + ";" + column[i].ToString() + ") " + led2[i].ToString();

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; " + printLEDSet);
                                        }
                                    }
                                }
                            }
                            // One shared 800 ms pause for all wells lit in this round, before any
                            // of them is read.
                            if (!ControllerMonitoring.XFECommunication.SimulationMode)
                            {
                                _waitHandle.Reset();
                                _waitHandle.WaitOne(800);
                            }

                            // Only wells still bracketing are read. Finished wells keep their LEDs
                            // off.
                            for (int i = 0; i < numWells; ++i)
                            {
                                // Pass two of the round: read only the wells lit in pass one.
                                if (!foundMinNotGood[i] || !foundMaxNotGood[i])
                                {
                                    emissions[i] = _EOController.GetHighGainPINDiodeData(BA, column[i]);
                                    reference[i] = _EOController.GetReferencePINDiodeData(BA, column[i]);
                                    // Same saturation rule as on the first reading: a reference
                                    // above 65000 unless AcceptSaturation is set.
                                    bool saturation = !AcceptSaturation && reference[i] > 65000;

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED; Emission : " + emissions[i].ToString() + " Dark = " + Dark[i].ToString());
                                    }

                                    // Dark-corrected with this well's dark reading from the start
                                    // of the board.
                                    long temporalEmission = emissions[i] - Dark[i];

                                    // Publish event for a real-time chart
                                    if (!foundMinNotGood[i] && !foundMaxNotGood[i])
                                    {
                                        // Position 1 marks a reading made while neither bracket
                                        // end is known; 2 a lower-end search with the upper end
                                        // known; 3 an upper-end search with the lower end known.
                                        // The first reading uses 0 and the interpolation phase
                                        // uses 4.
                                        doCalibrationLEDSearch(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]], temporalEmission, reference[i], 1, 0);
                                    }
                                    else if (!foundMinNotGood[i] && foundMaxNotGood[i])
                                    {
                                        doCalibrationLEDSearch(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]], temporalEmission, reference[i], 2, 0);
                                    }
                                    else if (foundMinNotGood[i] && !foundMaxNotGood[i])
                                    {
                                        doCalibrationLEDSearch(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]], temporalEmission, reference[i], 3, 0);
                                    }

                                    // The latest reading is kept as the emission of the end
                                    // currently being searched, for use in the interpolation
                                    // below.
                                    if (!foundMinNotGood[i]) led1Emission[i] = temporalEmission;
                                    else led2Emission[i] = temporalEmission;
                                    // Long arithmetic again, so the percentage is truncated toward
                                    // zero before the tolerance test.
                                    double percentDif = ((temporalEmission - Target) * 100) / Target;
                                    string printIndividualLED = "Reading (" + row[i].ToString() + ";" + column[i].ToString()
                                        + ") " + temporalEmission.ToString() + " prct " + percentDif.ToString();

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED; " + printIndividualLED);
                                    }

                                    // Hitting the tolerance during bracketing finishes the well as
                                    // GOOD with the LED value that was just tried.
                                    if (Math.Abs(percentDif) <= _calibrationConfig.ValidityPercentage)
                                    {
                                        // The LED value just tried is stored: led1 while the lower
                                        // end was being searched, led2 while the upper end was.
                                        _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                        if (!foundMinNotGood[i])
                                        {
                                            _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)led1[i];
                                        }
                                        else
                                        {
                                            _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)led2[i];
                                        }
                                        MSNoSaturations++;
                                        MSSaturations++;
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.GOOD;
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                        foundMinNotGood[i] = true;
                                        foundMaxNotGood[i] = true;
                                        foundValidLED[i] = true;

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]]
                                                + " Math.Abs(prct) <= _calibrationConfig.ValidityPercentage");
                                        }
                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "Prct < ValidityPercentage");
                                        SetActionProgress(AnalyteName);
                                    }
                                    else
                                    {
                                        if (!foundMinNotGood[i] && !foundMaxNotGood[i])
                                        {
                                            // First lower end found: start the upper-end search
                                            // 1000 above it.
                                            if (temporalEmission > Dark[i] + 1000 && temporalEmission < Target)
                                            {
                                                // The lower end is known but the upper end is not,
                                                // so MSSaturations is not counted yet; it is counted
                                                // once the upper end is found.
                                                foundMinNotGood[i] = true;
                                                led2[i] = led1[i] + 1000;
                                            }
                                            else if (temporalEmission < 0 || (temporalEmission < Target & saturation) || (temporalEmission < (Dark[i] + 1000) & saturation) || maxLED[i] == minLED[i] || (maxLED[i] - minLED[i]) == 1)
                                            {
                                                if (_createDebugFile)
                                                {
                                                    TraceHelper.WriteInfo("AutoLED; DD Emission : " + temporalEmission + " Target = " +
                                                        Target + " Saturation = " + saturation + " max = " +
                                                        maxLED[i] + "min = " + minLED[i] + " ERROR: (emission < 0) || (emission < Target && saturation) || (emission < (Dark[ch] + 1000) && saturation) || maxNotGood[ch] == minNotGood[ch] || (maxNotGood[ch] - minNotGood[ch]) == 1");

                                                    TraceHelper.WriteInfo("AutoLED; conditions: " + (temporalEmission < 0) + (temporalEmission < Target & saturation) + (temporalEmission < (Dark[i] + 1000) & saturation) + (maxLED[i] == minLED[i]) + ((maxLED[i] - minLED[i]) == 1));
                                                }
                                                // Reached when the reading is negative, too low
                                                // while saturated, or when the bisection range
                                                // minLED..maxLED has shrunk to one value or two
                                                // adjacent values. The well finishes BAD with its
                                                // start value e1 restored.
                                                foundTooBright[i] = true;
                                                foundValidLED[i] = true;
                                                MSNoSaturations++;
                                                foundMinNotGood[i] = true;
                                                foundMaxNotGood[i] = true;
                                                MSSaturations++;
                                                _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                                _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                                _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                                _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)e1[i];
                                                SetActionProgress(AnalyteName);
                                                doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "(emission < 0) || (emission < Target && saturation) || (emission < (Dark + 1000) && saturation) || maxNotGood == minNotGood || (maxNotGood - minNotGood) == 1");
                                            }
                                            else if (temporalEmission > Target || saturation)
                                            {
                                                // Too bright or saturated: the value just tried
                                                // becomes the upper bound and the next try is the
                                                // midpoint. Example: minLED 10000 and led1 11000 too
                                                // bright give maxLED 11000 and a next try of 10500.
                                                maxLED[i] = led1[i];
                                                led1[i] = (minLED[i] + maxLED[i]) / 2;
                                            }
                                            else if (temporalEmission < Dark[i] + 1000)
                                            {
                                                // Too dim: the value just tried becomes the lower
                                                // bound of the bisection range.
                                                minLED[i] = led1[i];
                                                // With no maximum known yet (0), step up by 1000
                                                // instead of bisecting.
                                                if (maxLED[i] == 0)
                                                {
                                                    // Example: with no maximum known, 11000 too dim
                                                    // gives a next try of 12000.
                                                    led1[i] = led1[i] + 1000;
                                                }
                                                else
                                                {
                                                    led1[i] = (minLED[i] + maxLED[i]) / 2;
                                                }
                                                // Stepping up to MaximumLED without a usable
                                                // emission finishes the well as BAD, storing the
                                                // last minimum tried.
                                                if (led1[i] >= Maximum_LEDValue)
                                                {
                                                    // Reached only through the upward steps or bisection
                                                    // of a too-dim well, so the stored LED is the last
                                                    // minimum, not the value that would have been tried.
                                                    foundTooBright[i] = true;
                                                    foundValidLED[i] = true;
                                                    MSNoSaturations++;
                                                    foundMinNotGood[i] = true;
                                                    foundMaxNotGood[i] = true;
                                                    MSSaturations++;
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                                    _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)minLED[i];

                                                    if (_createDebugFile)
                                                    {
                                                        TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                            + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                            + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]]
                                                            + " ERROR: led1[ch] >= MaximumLEDValue");
                                                    }

                                                    doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "led1 >= MaximumLEDValue");
                                                    SetActionProgress(AnalyteName);
                                                }
                                            }
                                        }
                                        else if (!foundMinNotGood[i])
                                        {
                                            // The lower end is found once the emission is between
                                            // dark+1000 and the target.
                                            if ((temporalEmission > (Dark[i] + 1000) && temporalEmission < Target))
                                            {
                                                // The upper end was already known, so finding the
                                                // lower end completes the bracket and counts the
                                                // well for the bracketing phase.
                                                foundMinNotGood[i] = true;
                                                MSSaturations++;
                                            }
                                            else if (temporalEmission > Target)
                                            {
                                                // Too bright: remember this value and halve. Too
                                                // dim: move halfway back toward the remembered
                                                // value.
                                                previousLED[i] = led1[i];
                                                // Example: 20000 too bright gives a next try of
                                                // 10000 and remembers 20000; if 10000 is then too
                                                // dim, the next try is (10000 + 20000) / 2 = 15000.
                                                led1[i] = led1[i] / 2;
                                            }
                                            else if (temporalEmission < Dark[i] + 1000)
                                            {
                                                // Averaging with the remembered brighter value moves
                                                // the try back up halfway.
                                                led1[i] = (led1[i] + previousLED[i]) / 2;
                                            }
                                        }
                                        else if (!foundMaxNotGood[i])
                                        {
                                            // If the upper end still reads below the target at
                                            // MaximumLED, no value can reach the target, so the
                                            // well is finished as BAD.
                                            if ((saturation && temporalEmission < Target) || (led2[i] >= Maximum_LEDValue && temporalEmission < Target))
                                            {
                                                // The stored LED value is the clamped upper-end
                                                // value, and the emission is the reading just taken.
                                                foundTooBright[i] = true;
                                                foundValidLED[i] = true;
                                                MSNoSaturations++;
                                                foundMinNotGood[i] = true;
                                                foundMaxNotGood[i] = true;
                                                MSSaturations++;
                                                _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                                _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                                _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                                _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)led2[i];

                                                if (_createDebugFile)
                                                {
                                                    TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                        + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                        + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                        + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ERROR: "
                                                        + "(saturation && emission < Target) || (led2[ch] >= MaximumLEDValue && emission < Target)");
                                                }

                                                doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "(saturation && emission < Target) || (led2 >= MaximumLEDValue && emission < Target)");
                                                SetActionProgress(AnalyteName);
                                            }
                                            else if (temporalEmission < Target)
                                            {
                                                // Still below the target: step the upper end up by
                                                // 1000, remembering the previous value.
                                                previousLED[i] = led2[i];
                                                // Example: an upper end of 21000 reading below the
                                                // target gives a next try of 22000, with 21000
                                                // remembered.
                                                led2[i] = led2[i] + 1000;
                                            }
                                            else if (saturation && temporalEmission > Target)
                                            {
                                                // Saturated but above the target: the next try is
                                                // halfway between the remembered value and this one,
                                                // to get below saturation while staying above the
                                                // target.
                                                led2[i] = (previousLED[i] + led2[i]) / 2;
                                            }
                                            else if (temporalEmission > Target)
                                            {
                                                // The upper end is found once the emission is above
                                                // the target.
                                                foundMaxNotGood[i] = true;
                                                MSSaturations++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Interpolation state: numTriesReal counts refits, finalEmissions holds
                        // the latest raw readings, and ledNext the LED value of the previous
                        // refit, used to detect when the refit stops moving.
                        var numTriesReal = new List<long>(numWells);
                        numTriesReal.AddRange(zeroLongs);
                        var finalEmissions = new List<long>(numWells);
                        finalEmissions.AddRange(zeroLongs);
                        var ledNext = new List<long>(numWells);
                        ledNext.AddRange(zeroLongs);

                        // numTries is reused and reset here, so the interpolation phase has its
                        // own limit of 50 rounds.
                        for (int i = 0; i < numWells; ++i)
                        {
                            numTriesReal[i] = 0;
                            ledNext[i] = 0;
                            numTries[i] = 0;
                        }

                        // First estimate from the straight line through the two bracket ends. For
                        // example, led1=10000 giving 8000 and led2=20000 giving 16000 give a slope
                        // of 0.8 and an intercept of 0, so a target of 12000 needs 15000. Equal
                        // led1 and led2 would divide by zero, giving a non-finite estimate.
                        for (int i = 0; i < numWells; ++i)
                        {
                            if (!foundValidLED[i])
                            {
                                // Wells still searching have both bracket ends: led1 below the
                                // target, led2 above it, with their dark-corrected emissions.
                                double s = ((double)led1Emission[i] - (double)led2Emission[i]) / (led1[i] - led2[i]);
                                double inc = led1Emission[i] - s * led1[i];
                                // The cast to long truncates the estimate; for example, 15000.7
                                // becomes an LED value of 15000.
                                ledval[i] = (long)((Target - inc) / s);
                            }
                        }

                        // Interpolation phase. It runs until every well is finished.
                        while (MSNoSaturations != numWells)
                        {
                            // Checked at the start of each interpolation round, before any LED is
                            // set.
                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                                return CalibrationCompletionCode.USER_ABORT;
                            }

                            for (int i = 0; i < numWells; ++i)
                            {
                                // Finished wells are skipped, so only searching wells use up
                                // interpolation rounds.
                                if (!foundValidLED[i])
                                {
                                    // Interpolation is limited to 50 rounds per well. After that
                                    // the well is finished as BAD with emission 0.
                                    if (numTries[i] >= 50)
                                    {
                                        foundTooBright[i] = true;
                                        foundValidLED[i] = true;
                                        MSNoSaturations++;
                                        foundMinNotGood[i] = true;
                                        foundMaxNotGood[i] = true;
                                        MSSaturations++;
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = 0;
                                        _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "NumTries >= 50");
                                        SetActionProgress(AnalyteName);

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; FFF LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ERROR: NumTries[ch] >= 50");
                                        }
                                        continue;
                                    }
                                    // Counted before the estimate is set and read, so the 50th
                                    // round is still read and the well finishes at the start of
                                    // the next round.
                                    numTries[i]++;
                                }

                                if (!foundValidLED[i])
                                {
                                    // An estimate outside 0..MaximumLED cannot be set. The well is
                                    // finished as BAD with its starting LED value restored.
                                    if (ledval[i] >= Maximum_LEDValue || ledval[i] < 0)
                                    {
                                        // Only MSNoSaturations is counted here; the bracketing
                                        // phase has already ended, so MSSaturations is no longer
                                        // needed.
                                        foundValidLED[i] = true;
                                        MSNoSaturations++;
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = 0;
                                        _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                        _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)e1[i];
                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]]
                                                + " ERROR: ledval[ch] >= MaximumLEDValue || ledval[ch] < 0");
                                        }
                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "ledval >= MaximumLEDValue || ledval < 0");
                                        SetActionProgress(AnalyteName);
                                    }
                                    else
                                    {
                                        // Stored before the reading, so a well that later stops at
                                        // the round limit keeps the last estimate as its LED
                                        // value.
                                        _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)ledval[i];
                                        _EOController.SetLEDValue(BA, row[i], column[i], ledval[i]);
                                        _EOController.SetLEDStatus(BA, row[i], column[i], true);
                                        string printLEDSet = "Setting LED from ledval(" + row[i].ToString()
                                            + ";" + column[i].ToString() + ") " + ledval[i].ToString();

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + printLEDSet);
                                        }
                                    }
                                }
                            }

                            // One shared 800 ms pause for all wells lit in this round.
                            if (!ControllerMonitoring.XFECommunication.SimulationMode)
                            {
                                _waitHandle.Reset();
                                _waitHandle.WaitOne(800);
                            }

                            for (int i = 0; i < numWells; ++i)
                            {
                                if (!foundValidLED[i])
                                {
                                    // Read at the physical column, like the bracketing readings.
                                    finalEmissions[i] = _EOController.GetHighGainPINDiodeData(BA, column[i]);
                                    long temporalEmission = finalEmissions[i] - Dark[i];
                                    // Truncated long percentage, the same tolerance test as in the
                                    // earlier phases.
                                    double percentDif = ((temporalEmission - Target) * 100) / Target;
                                    reference[i] = _EOController.GetReferencePINDiodeData(BA, column[i]);

                                    // Position 4 marks interpolation readings; the LED value
                                    // published is the estimate just set.
                                    doCalibrationLEDSearch(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]], temporalEmission, reference[i], 4, 0);

                                    string printIndividualLED = "Reading (" + row[i].ToString() + ";" + column[i].ToString()
                                        + ") " + temporalEmission.ToString() + " prct " + percentDif.ToString();

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + printIndividualLED);
                                    }

                                    // The well ends when it is within tolerance, when the new
                                    // estimate equals the previous one (no further progress), or
                                    // after 50 retries. Only the tolerance case stores GOOD.
                                    if (Math.Abs(percentDif) <= _calibrationConfig.ValidityPercentage ||
                                        ledNext[i] == ledval[i] || numTriesReal[i] == 50)
                                    {
                                        foundValidLED[i] = true;
                                        MSNoSaturations++;
                                        // The estimate just read is stored even when the well ends
                                        // BAD because the refit stopped moving.
                                        _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)ledval[i];

                                        if (!ControllerMonitoring.XFECommunication.SimulationMode)
                                        {
                                            // A 50 ms pause before the LED is switched off.
                                            _waitHandle.Reset();
                                            _waitHandle.WaitOne(50);
                                        }

                                        _EOController.SetLEDStatus(BA, row[i], column[i], false);
                                        if (Math.Abs(percentDif) <= _calibrationConfig.ValidityPercentage)
                                        {
                                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.GOOD;
                                        }
                                        else
                                        {
                                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                        }
                                        // The last dark-corrected reading is kept with the final
                                        // LED value, whatever the quality.
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED; LED FOUND Channel : " + AnalyteName + " LED = " + valid[i] + " LED= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]]
                                                + " Math.Abs(prct) <= _calibrationConfig.ValidityPercentage || firstLedVal[ch] == ledval[ch] || numTries[ch] == 50");
                                        }

                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "prct <= ValidityPercentage || firstLedVal == ledval || numTries == 50");
                                        SetActionProgress(AnalyteName);
                                    }
                                    else
                                    {
                                        // Counted only for readings that do not finish the well.
                                        numTriesReal[i]++;
                                        // Remembers the value just tried; if the next refit gives
                                        // the same LED value, the well stops at the next reading.
                                        ledNext[i] = ledval[i];
                                        double s, inc;
                                        // The reading replaces whichever bracket end lies on the
                                        // same side of the target, then the line is refitted.
                                        // Below the target, the line runs through this point and
                                        // the upper end; otherwise through the lower end and this
                                        // point.
                                        if (temporalEmission < Target)
                                        {
                                            // Example: led2 20000 with emission 16000 and a
                                            // reading of 10000 at LED 12500 give a slope of 0.8
                                            // and an intercept of 0, so a target of 12000 gives a
                                            // next try of 15000.
                                            s = ((double)temporalEmission - (double)led2Emission[i]) / (ledval[i] - led2[i]);
                                            inc = temporalEmission - s * ledval[i];
                                        }
                                        else
                                        {
                                            // led1, led2 and their emissions are not overwritten,
                                            // so each refit pairs the newest reading with the
                                            // original bracket end on the other side of the
                                            // target.
                                            s = ((double)led1Emission[i] - (double)temporalEmission) / (led1[i] - ledval[i]);
                                            inc = led1Emission[i] - s * led1[i];
                                        }
                                        ledval[i] = (long)((Target - inc) / s);
                                    }
                                }
                            }

                            // Checked again after the readings, so an abort is acted on before the
                            // next round sets new LED values.
                            if (_AbortCalibration)
                            {
                                EndCalibration(false, 100);
                                TraceHelper.WriteError("AutoLED; OLD AutoLED ABORTED");
                                return CalibrationCompletionCode.USER_ABORT;
                            }
                        }
                    } // ch
                    // Reached once every acquisition line of this board is finished.
                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED; AUTOLED Analyte : " + AnalyteName + " COMPLETED");
                    }
                }

                TraceHelper.WriteInfo("AutoLED; AUTOLED COMPLETED");
                // Success closes the progress without publishing CALIBRATION_ERROR.
                EndCalibration(true);
                return CalibrationCompletionCode.SUCCESS;
            }
            catch (Exception e)
            {
                // Any exception ends the run with error number 40 and INTERNAL_ERROR. The LEDs are
                // left in whatever state they had reached.
                ControllerMonitoring.XFECommunication.PublishError("AutoLEDCalibrationEngine.AUTOLED; Exception Caught. Ending Assay {0} {1}",
                    e.Message, e.GetType().ToString());
                // The exception message and type are published before EndCalibration publishes
                // CALIBRATION_ERROR with 40.
                EndCalibration(false, 40);
                return CalibrationCompletionCode.INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Fit-based LED search. Each well is lit, read, and moved toward the target by
        /// extrapolation from a line through the LED values and emissions seen so far. A well
        /// finishes GOOD within ValidityPercentage, or BAD after more than maxTries attempts. The
        /// mean GOOD LED value of a board becomes the start value for the next run of that analyte.
        /// </summary>
        public CalibrationCompletionCode AutoLED2(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false)
        {
            // Cleared at entry, like AutoLED, so an abort requested before the run does not carry
            // into it.
            _AbortCalibration = false;

            try
            {
                // Tries per well. Failure branches below set numberTried to this value so that the
                // next round's increment pushes it past the limit and finishes the well as BAD.
                int maxTries = 15;
                // maxTries counts rounds per well, including the first try; a well can be lit up
                // to 15 times before it ends as BAD.
                TraceHelper.WriteInfo("AutoLED2; NEW AutoLED Started");

                // As in AutoLED, fewer than two LEDTargets entries throw here and end as
                // INTERNAL_ERROR.
                TraceHelper.WriteInfo("AutoLED2; CONFIGURATION validity Percentage {0} Targets {1} {2} Num Points {3}  Final validity percentage {4} Manual {5} Accept Saturation {6}",
                    _calibrationConfig.ValidityPercentage,
                    _calibrationConfig.LEDTargets[0],
                    _calibrationConfig.LEDTargets[1],
                    _calibrationConfig.NumCalibrationPoints,
                    _calibrationConfig.FinalValidityPercentage,
                    ManualCalibration.ToString(),
                    AcceptSaturation.ToString()
                );

                // Allows AbortCalibration to take effect from here until EndCalibration.
                _Calibrating = true;

                if (_AbortCalibration)
                {
                    EndCalibration(false, 100);
                    TraceHelper.WriteError("AutoLED2; NEW AutoLED ABORTED");
                    return CalibrationCompletionCode.USER_ABORT;
                }

                // A Boards value that is not an IList<string> throws inside the try and ends as
                // INTERNAL_ERROR.
                IList<string> booo = (IList<string>)Boards;
                var realBoards = new List<string>();
                foreach (string AnalyteName in booo)
                {
                    if ((int)_EOController.MapBoard(AnalyteName) != -1)
                    {
                        realBoards.Add(AnalyteName);
                    }
                }

                int numWells = 0;
                // Unlike AutoLED, numWells is set even when no name maps to a board; with no
                // mapped board the board loop does not run and the run still ends as SUCCESS.
                numWells = _EOController.NumChannelsPerAnalyte;
                // As in AutoLED, boards are filtered through MapBoard, so the progress total
                // counts only mapped names.
                int numBoards = realBoards.Count;
                // Progress total is every well of every mapped board; each well advances it once
                // when it finishes GOOD or BAD.
                StartActionProgressMode("Calib. LED", _EOController.NumWellsPerAnalyte * numBoards);
                // Zero templates copied into each working list so the lists can be indexed by
                // channel position from the start.
                var zeroLongs = new List<long>();
                var zeroInts = new List<int>();
                var zeroBools = new List<bool>();
                var zeroDoubles = new List<double>();
                for (int i = 0; i < numWells; ++i)
                {
                    zeroLongs.Add(0);
                    zeroInts.Add(0);
                    zeroBools.Add(false);
                    zeroDoubles.Add(0);
                }

                var Index = new List<int>(numWells);
                Index.AddRange(zeroInts);

                foreach (string AnalyteName in realBoards)
                {
                    if (!ControllerMonitoring.XFECommunication.SimulationMode)
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(800);
                    }
                    // Board address for all LED writes on this analyte.
                    BoardAddress BA = _EOController.MapBoard(AnalyteName);

                    // This abort point ends the run without the abort trace the other abort points
                    // write.
                    if (_AbortCalibration)
                    {
                        EndCalibration(false, 100);
                        return CalibrationCompletionCode.USER_ABORT;
                    }

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED2; Analyte : " + AnalyteName);
                    }

                    // LEDs are switched off before the dark reading, so Dark holds only
                    // background.
                    _EOController.AllLEDOff(AnalyteName);

                    if (!ControllerMonitoring.XFECommunication.SimulationMode)
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(100);
                    }

                    // A name missing from Descriptors gives a target of 0; the percentage below
                    // then divides a double by zero instead of throwing.
                    long Target = GetLEDTarget(AnalyteName);
                    // Target_min is 15% of the target, and Target_max is 2% below that. For
                    // example, a target of 40000 gives 6000 and 5880. Emissions below Target_max
                    // count as too low for the fit, and Target_min is the aim of the too-low
                    // extrapolation.
                    long Target_min = (15 * Target) / 100;
                    long Target_max = Target_min - (2 * Target_min / 100);

                    // for the next calibration we need this information
                    _Calibration.GetCalibrationData(AnalyteName).EmissionTarget = (int)Target;

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED2; Target : " + Target.ToString());
                    }

                    // Dark is read for the whole analyte in one call and indexed by channel
                    // position i, like tempHighs below.
                    List<long> Dark = _EOController.ReadHighGains(AnalyteName);
                    // Current acquisition line of each channel position; each position moves to
                    // its next line on its own as soon as its well finishes.
                    var acqIndex = new List<int>();
                    // Per channel position, the LED values and dark-corrected emissions that feed
                    // DoLinearFit; both are cleared when the position starts a new well.
                    var emissionHistory = new List<List<long>>();
                    var ledHistory = new List<List<long>>();
                    var startLED = new List<long>();
                    // Per channel position, the history indices DoLinearFit has excluded as
                    // outliers; the list is passed in and grows across calls.
                    var outliers = new List<List<int>>();

                    int ii;

                    for (ii = 0; ii < numWells; ++ii)
                    {
                        emissionHistory.Add(new List<long>());
                        ledHistory.Add(new List<long>());
                        Index[ii] = _EOController.MapChannelOnBoard(AnalyteName, ii);
                        acqIndex.Add(0);
                        if (_createDebugFile)
                        {
                            TraceHelper.WriteInfo("AutoLED2; Dark Emission : " + Dark[ii].ToString() + " Channel : " + ii.ToString());
                        }
                        // The start LED is the per-analyte default: the O2 default for "O2" and
                        // the pH default for every other name.
                        if (string.Equals(AnalyteName, "O2"))
                        {
                            // Both default properties are read here per channel, so a change to
                            // them during the run affects only boards not yet started.
                            startLED.Add(O2StartDefault);
                        }
                        else
                        {
                            startLED.Add(pHStartDefault);
                        }

                        outliers.Add(new List<int>());
                    }

                    // Upper bound for LED values; extrapolations outside 350..MaximumLED are
                    // replaced by this value.
                    long Maximum_LEDValue = _calibrationConfig.MaximumLED;

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED2; Maximum LED : " + Maximum_LEDValue.ToString());
                    }

                    var calibComplete = new List<bool>();
                    var startCalib = new List<bool>();
                    var numberTried = new List<int>();
                    // These flags are indexed by the flat well index valid[i], while the working
                    // lists below are indexed by channel position i.
                    for (int ch = 0; ch < _EOController.NumWellsPerAnalyte; ch++)
                    {
                        calibComplete.Add(false);
                        startCalib.Add(true);
                        numberTried.Add(0);
                    }

                    // Counts finished wells of this board; each well is counted once, because a
                    // finished well is skipped by both the setup and the read loops.
                    long completedCalibs = 0;
                    long totalCalibs = _EOController.NumWellsPerAnalyte;

                    // Working lists indexed by channel position, reused for every well the
                    // position handles on this board.
                    var row1 = new List<int>(numWells);
                    row1.AddRange(zeroInts);
                    var column = new List<int>(numWells);
                    column.AddRange(zeroInts);
                    var valid = new List<int>(numWells);
                    valid.AddRange(zeroInts);
                    // The LED value being tried at each channel position; it holds the next value
                    // to set once the read loop has planned it.
                    var LEDValues = new List<long>(numWells);
                    LEDValues.AddRange(zeroLongs);
                    // Lower anchor for saturation halving; it starts at 350 and is raised to LED
                    // values that read too dim.
                    var lowLED = new List<long>(numWells);
                    lowLED.AddRange(zeroLongs);
                    // upperLimit is the lowest LED value seen to saturate and lowerLimit the
                    // highest seen to read too low; reaching either ends the well as BAD on the
                    // next round.
                    var upperLimit = new List<long>(numWells);
                    upperLimit.AddRange(zeroLongs);
                    var lowerLimit = new List<long>(numWells);
                    lowerLimit.AddRange(zeroLongs);
                    var hasSaturated = new List<bool>(numWells);
                    hasSaturated.AddRange(zeroBools);
                    // Current line fit of each well, emission = slope * LED + offset; an offset of
                    // exactly 0 marks a well with no usable reading yet.
                    var slopes = new List<double>(numWells);
                    slopes.AddRange(zeroDoubles);
                    var offsets = new List<double>(numWells);
                    offsets.AddRange(zeroDoubles);
                    // Too-low readings per well, limited to 20 before the well ends as BAD.
                    var tooLowCount = new List<int>(numWells);
                    tooLowCount.AddRange(zeroInts);
                    // Published as the search position: 0 first try, 1 too low, 2 first
                    // extrapolation, 3 regression step, 4 saturation. It is set when the next
                    // value is planned, so each reading reports the step that chose its LED value.
                    var searchPosition = new List<int>(numWells);
                    searchPosition.AddRange(zeroInts);

                    // Each round lights one well per channel position, reads them all, then plans
                    // the next LED value. The loop ends once every well on the analyte is
                    // complete.
                    while (completedCalibs != totalCalibs)
                    {
                        //Index config
                        for (int i = 0; i < numWells; ++i)
                        {
                            // Position i starts from its current acquisition line; row, column and
                            // valid are recomputed each round.
                            int acq = acqIndex[i];
                            row1[i] = acq;
                            column[i] = i;
                            valid[i] = row1[i] * _EOController.NumColumnsPerAnalyte + column[i];
                            if (!_Multiboard)
                            {
                                row1[i] = i;
                                column[i] = acq;
                                valid[i] = row1[i] * _EOController.NumColumnsPerAnalyte + column[i];
                            }

                            // A channel whose current well is complete moves on to the next
                            // acquisition line. On the last line, continue leaves the channel idle
                            // and its old row1, column and valid values are reused in the read
                            // loop.
                            if (calibComplete[valid[i]])
                            {
                                if (acqIndex[i] >= _numAcq - 1)
                                {
                                    continue;
                                }
                                // Moves to the next line when the current well is complete; the
                                // new well starts with startCalib set, so it is initialised below.
                                acqIndex[i]++;
                                acq = acqIndex[i];
                                if (!_Multiboard)
                                {
                                    column[i] = acq;
                                    valid[i] = row1[i] * _EOController.NumColumnsPerAnalyte + column[i];
                                }
                                else
                                {
                                    row1[i] = acq;
                                    valid[i] = row1[i] * _EOController.NumColumnsPerAnalyte + column[i];
                                }
                            }

                            // Physical board position used for the LED writes; valid keeps the
                            // logical index.
                            IXfePoint2D compTwoIndex = _EOController.MapAnalyteOnBoard(AnalyteName, row1[i], column[i]);
                            row1[i] = compTwoIndex.Row;
                            column[i] = compTwoIndex.Column;
                            // Every round counts as a try. The too-low branch decrements it again,
                            // so that extrapolating upward does not use up tries.
                            numberTried[valid[i]]++;

                            // More than maxTries finishes the well as BAD, keeping the last LED
                            // value and emission written for it.
                            if (numberTried[valid[i]] > maxTries)
                            {
                                // The LED is not lit this round, and the quality, LED value and
                                // emission stored from the last reading stay as they are.
                                calibComplete[valid[i]] = true;
                                // Counted once; the read loop then skips this well, because
                                // calibComplete is now set.
                                completedCalibs++;
                                _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;

                                if (_createDebugFile)
                                {
                                    TraceHelper.WriteInfo("AutoLED2; LED FOUND Channel : " + AnalyteName + " LED = "
                                        + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                        + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                        + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " NumTries[led[ch]] > MaxTries");
                                }

                                // The published LED value and emission are the ones stored on the
                                // last reading of this well.
                                doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "NumTries > MaxTries");
                                SetActionProgress(AnalyteName);
                            }
                            else
                            {
                                // First attempt on this well: load the stored LED value, or the
                                // start default when it lies outside startLED..MaximumLED (unless
                                // manual), and reset the fit state. The limits are set just
                                // outside the usable range (350 to MaximumLED+10) so that the
                                // first values tried do not hit them.
                                if (startCalib[valid[i]])
                                {
                                    // 350 is the LED value this search treats as giving zero
                                    // emission, and the lowest value it will try.
                                    lowLED[i] = 350;
                                    // Starts from the value stored by an earlier calibration of
                                    // this well.
                                    LEDValues[i] = _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]];
                                    // The start value replaces stored values below startLED or at
                                    // or above MaximumLED; in manual calibration the stored value
                                    // is used as is.
                                    if (LEDValues[i] < startLED[i] || LEDValues[i] >= Maximum_LEDValue)
                                    {
                                        if (!ManualCalibration)
                                        {
                                            LEDValues[i] = startLED[i];
                                        }
                                    }
                                    // Zero slope and offset mark the well as having no fit yet, so
                                    // its first usable reading takes the first-extrapolation
                                    // branch.
                                    slopes[i] = 0.0;
                                    offsets[i] = 0.0;
                                    startCalib[valid[i]] = false;
                                    emissionHistory[i].Clear();
                                    ledHistory[i].Clear();
                                    tooLowCount[i] = 0;
                                    searchPosition[i] = 0;
                                    // Stays BAD unless a reading within tolerance sets GOOD.
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                    // upperLimit starts above MaximumLED and lowerLimit at 350, so
                                    // neither limit blocks the first values tried.
                                    upperLimit[i] = Maximum_LEDValue + 10;
                                    lowerLimit[i] = 350;
                                }

                                // The value is written before the LED is switched on, and an idle
                                // position is set again with its last value.
                                _EOController.SetLEDValue(BA, row1[i], column[i], LEDValues[i]);
                                _EOController.SetLEDStatus(BA, row1[i], column[i], true);
                                string printLEDSet = "Setting LED (" + row1[i].ToString() + ";" + column[i].ToString()
                                    + ") " + LEDValues[i].ToString();

                                if (_createDebugFile)
                                {
                                    TraceHelper.WriteInfo("AutoLED2; " + printLEDSet);
                                }
                            }
                        }

                        // One shared 800 ms settle pause before all positions are read.
                        if (!ControllerMonitoring.XFECommunication.SimulationMode)
                        {
                            _waitHandle.Reset();
                            _waitHandle.WaitOne(800);
                        }

                        // On abort the LEDs lit this round are left on; EndCalibration does not
                        // switch them off.
                        if (_AbortCalibration)
                        {
                            EndCalibration(false, 100);
                            TraceHelper.WriteError("AutoLED2; NEW AutoLED ABORTED");
                            return CalibrationCompletionCode.USER_ABORT;
                        }

                        // High-gain readings for the whole analyte, indexed by channel position
                        // like Dark.
                        var tempHighs = _EOController.ReadHighGains(AnalyteName);
                        // Low-gain readings, used only as the reference value in the published
                        // readings and in the trace messages.
                        var tempLows = _EOController.ReadLowGains(AnalyteName);
                        for (int i = 0; i < numWells; ++i)
                        {
                            // Every LED is switched off right after the read, so each round lights
                            // wells only during the settle wait.
                            _EOController.SetLEDStatus(BA, row1[i], column[i], false);
                            // Only incomplete wells are evaluated; complete and idle positions are
                            // only switched off.
                            if (!calibComplete[valid[i]])
                            {
                                // Dark-corrected emission for this channel position.
                                long temporalEmission = tempHighs[i] - Dark[i];

                                // Saturation here is judged on the dark-corrected high-gain
                                // emission above 64000, not on a reference reading, and
                                // AcceptSaturation is not consulted.
                                if (temporalEmission > 64000)
                                {
                                    // A saturated reading takes the saturation branch below,
                                    // whatever its distance from the target.
                                    hasSaturated[i] = true;
                                }
                                else
                                {
                                    hasSaturated[i] = false;
                                }

                                // The low-gain reading goes in the reference slot of the published
                                // reading.
                                doCalibrationLEDSearch(AnalyteName, valid[i], LEDValues[i], temporalEmission, tempLows[i], searchPosition[i], 0);

                                // Emission and LED value are stored every round, so a well that
                                // later finishes BAD keeps its last reading.
                                _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] = (int)temporalEmission;
                                _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] = (int)LEDValues[i];

                                // Computed in double arithmetic, unlike AutoLED; example: a target
                                // of 10000 and an emission of 10050 give 0.5.
                                double percentDif = ((double)temporalEmission - (double)Target) * 100.0 / Target;
                                string printIndividualLED = "Reading (" + row1[i].ToString() + ";" + column[i].ToString()
                                    + ") " + temporalEmission.ToString() + " prct " + percentDif.ToString();

                                if (_createDebugFile)
                                {
                                    TraceHelper.WriteInfo("AutoLED2; " + printIndividualLED);
                                }
                                // Simulated BAD wells are finished before the tolerance test, so
                                // they are never stored GOOD.
                                if (ControllerMonitoring.XFECommunication.SimulationMode)
                                {
                                    // In simulation mode, wells 0, 2 and 4 are always finished as
                                    // BAD.
                                    if (valid[i] == 0 || valid[i] == 2 || valid[i] == 4)
                                    {
                                        // The stored emission and LED value are the ones from this
                                        // reading.
                                        calibComplete[valid[i]] = true;
                                        completedCalibs++;
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED2; LED FOUND Channel : " + AnalyteName + " LED = "
                                                + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ControllerMonitoring.XFECommunication.SimulationMode && (led[ch] == 0 || led[ch] == 2 || led[ch] == 4)");
                                        }

                                        doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                            _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "SimulationMode && (led == 0 || led == 2 || led == 4");
                                        SetActionProgress(AnalyteName);
                                        continue;
                                    }
                                }

                                // Tolerance test on the untruncated percentage.
                                if (Math.Abs(percentDif) <= _calibrationConfig.ValidityPercentage)
                                {
                                    calibComplete[valid[i]] = true;
                                    // A GOOD value updates the start LED for this channel: taken
                                    // as is on the first line, then averaged with the previous
                                    // start on later lines.
                                    if (acqIndex[i] == 0)
                                    {
                                        startLED[i] = LEDValues[i];
                                    }
                                    else
                                    {
                                        startLED[i] = (startLED[i] + LEDValues[i]) / 2;
                                    }
                                    completedCalibs++;
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.GOOD;
                                    // The fit that produced the GOOD value is stored with it; a
                                    // well found GOOD on its first try stores 0 for both.
                                    _Calibration.GetCalibrationData(AnalyteName).Slopes[valid[i]] = slopes[i];
                                    _Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[valid[i]] = offsets[i];

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED2; LED FOUND Channel : " + AnalyteName + " LED = "
                                            + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " Math.Abs(prct) <= _calibrationConfig.ValidityPercentage");
                                    }

                                    doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "prct <= ValidityPercentage");
                                    SetActionProgress(AnalyteName);
                                }
                                else if (ManualCalibration)
                                {
                                    // In manual calibration any reading outside tolerance ends the
                                    // well as BAD, storing the current fit.
                                    calibComplete[valid[i]] = true;

                                    completedCalibs++;
                                    _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] = CalibrationQuality.BAD;
                                    _Calibration.GetCalibrationData(AnalyteName).Slopes[valid[i]] = slopes[i];
                                    _Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[valid[i]] = offsets[i];

                                    if (_createDebugFile)
                                    {
                                        TraceHelper.WriteInfo("AutoLED2; LED FOUND Channel : " + AnalyteName + " LED = "
                                            + valid[i] + " LED= " + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Q = "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]] + " ManualCalibration");
                                    }

                                    doCalibrationFoundLED(AnalyteName, valid[i], _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]],
                                        _Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[valid[i]], "ManualCalibration");
                                    SetActionProgress(AnalyteName);
                                }
                                else
                                {
                                    // Saturation is handled first, before the too-low and the fit
                                    // tests.
                                    if (hasSaturated[i])
                                    {
                                        // Saturation caps the upper limit, then halves the
                                        // distance to lowLED. For example, lowLED 350 and LED 2350
                                        // give 1350.
                                        if (LEDValues[i] < upperLimit[i])
                                        {
                                            // Keeps upperLimit at the lowest LED value seen to
                                            // saturate.
                                            upperLimit[i] = LEDValues[i];
                                        }

                                        string message;
                                        // If the LED is already within 100 of lowLED, no lower
                                        // value is worth trying, so the well is marked to finish
                                        // as BAD.
                                        if (LEDValues[i] - lowLED[i] < 100)
                                        {
                                            // The well ends as BAD at the start of the next round;
                                            // the halved value planned below is not tried.
                                            numberTried[valid[i]] = maxTries;
                                            message = "Maximum num invalid: " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Reference = "
                                                + tempLows[i];
                                            if (_createDebugFile)
                                            {
                                                TraceHelper.WriteInfo("AutoLED2; " + message);
                                            }
                                        }

                                        // Position 4 marks a saturation step in the published
                                        // reading.
                                        searchPosition[i] = 4;
                                        // Halves the distance to lowLED; the result can fall to
                                        // lowerLimit or below, which ends the well as BAD through
                                        // the limit check at the end.
                                        LEDValues[i] = lowLED[i] + (LEDValues[i] - lowLED[i]) / 2;
                                        message = "SATURATION: " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Reference = "
                                            + tempLows[i];

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED2; " + message);
                                        }
                                    }
                                    else if (temporalEmission < Target_max)
                                    {
                                        // Too dim even for the coarse threshold. This raises the
                                        // lower limit and extrapolates a line through (350, 0)
                                        // toward Target_min.
                                        tooLowCount[i]++;
                                        // Keeps lowerLimit at the highest LED value seen to read
                                        // too low.
                                        if (LEDValues[i] > lowerLimit[i])
                                        {
                                            lowerLimit[i] = LEDValues[i];
                                        }
                                        // Position 1 marks a too-low step in the published
                                        // reading.
                                        searchPosition[i] = 1;
                                        string message;
                                        // After more than 20 too-low readings, or once at
                                        // MaximumLED, the well is marked to finish as BAD.
                                        if ((tooLowCount[i] > 20) || (LEDValues[i] == Maximum_LEDValue))
                                        {
                                            // The well ends as BAD at the start of the next round,
                                            // keeping this reading.
                                            numberTried[valid[i]] = maxTries;
                                            message = "Maximum num invalid: " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Reference = "
                                                + tempLows[i];
                                            if (_createDebugFile)
                                            {
                                                TraceHelper.WriteInfo("AutoLED2; " + message);
                                            }
                                        }
                                        else
                                        {
                                            // The too-dim value becomes the lower anchor for any
                                            // later saturation halving.
                                            lowLED[i] = LEDValues[i];
                                            // The slope assumes zero emission at LED 350. For
                                            // example, an emission of 1000 at LED 1350 gives a
                                            // slope of 1.0 and an offset of -350, so a Target_min
                                            // of 6000 needs 6350.
                                            double valori = temporalEmission / (LEDValues[i] - 350.0);
                                            double offset = temporalEmission - valori * LEDValues[i];
                                            double x = (Target_min - offset) / valori;
                                            // The cast truncates the extrapolated value toward
                                            // zero.
                                            LEDValues[i] = (int)x;

                                            message = "Emission too low: " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                                + LEDValues[i];
                                            // Cancels this round's increment, so too-low rounds
                                            // are limited by tooLowCount instead of maxTries.
                                            numberTried[valid[i]]--;

                                            if (_createDebugFile)
                                            {
                                                TraceHelper.WriteInfo("AutoLED2; " + message);
                                            }
                                        }
                                    }
                                    else if (LEDValues[i] == Maximum_LEDValue && temporalEmission < Target)
                                    {
                                        // At MaximumLED and still below the target, though above
                                        // Target_max: no brighter value can be tried.
                                        string message = "Maximum LED value reached: " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " Reference = "
                                            + tempLows[i];
                                        // The well ends as BAD at the start of the next round.
                                        numberTried[valid[i]] = maxTries;
                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED2; " + message);
                                        }
                                    }
                                    else
                                    {
                                        string message;
                                        // offsets is 0 until the first usable reading, so this
                                        // branch makes the first extrapolation through (350, 0)
                                        // and starts the fit history.
                                        if (offsets[i] == 0)
                                        {
                                            // The first usable reading becomes the lower anchor
                                            // and the new start value for this channel position.
                                            lowLED[i] = LEDValues[i];
                                            startLED[i] = LEDValues[i];
                                            searchPosition[i] = 2;
                                            // Slope through (350, 0) and this reading; example:
                                            // emission 5000 at LED 5350 gives a slope of 1.0 and
                                            // an offset of -350, so a target of 20000 gives a next
                                            // try of 20350.
                                            slopes[i] = temporalEmission / (LEDValues[i] - 350.0);
                                            offsets[i] = temporalEmission - slopes[i] * LEDValues[i];
                                            double x1 = (Target - offsets[i]) / slopes[i];
                                            // The first history point; DoLinearFit needs at least
                                            // two points, so the first regression happens on the
                                            // next usable reading.
                                            ledHistory[i].Add(LEDValues[i]);
                                            emissionHistory[i].Add(temporalEmission);
                                            // The cast truncates the extrapolated value toward
                                            // zero.
                                            LEDValues[i] = (int)x1;
                                            message = "First Extrapolation " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                                + LEDValues[i] + " Slope = " + slopes[i] + " Offset = "
                                                + offsets[i];

                                            if (_createDebugFile)
                                            {
                                                TraceHelper.WriteInfo("AutoLED2; " + message);
                                            }
                                        }
                                        else
                                        {
                                            // Every usable reading after the first joins the
                                            // history that is fitted.
                                            emissionHistory[i].Add(temporalEmission);
                                            ledHistory[i].Add(LEDValues[i]);

                                            double slope1 = 0.0;
                                            double offset1 = 0.0;

                                            searchPosition[i] = 3;

                                            // Later readings are fitted by least squares over the
                                            // history. When the fit fails, the LED moves 50 toward
                                            // the target instead.
                                            if (DoLinearFit(ledHistory[i], emissionHistory[i], outliers[i], ref slope1, ref offset1, Target, false))
                                            {
                                                slopes[i] = slope1;
                                                offsets[i] = offset1;
                                                // The next try is where the fitted line meets the
                                                // target; the cast below truncates it.
                                                double x1 = (Target - offsets[i]) / slopes[i];
                                                LEDValues[i] = (int)x1;

                                                // A non-positive slope means more light does not
                                                // raise the emission, so the well is marked to
                                                // finish as BAD.
                                                if (slope1 <= 0)
                                                {
                                                    // The extrapolated value is still kept as the
                                                    // planned value, but the well ends as BAD at the
                                                    // start of the next round.
                                                    numberTried[valid[i]] = maxTries;

                                                    message = "Invalid Slop Linear regression " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                        + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                        + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                                        + LEDValues[i] + " Slope = " + slopes[i] + " Offset = " + offsets[i];

                                                    if (_createDebugFile)
                                                    {
                                                        TraceHelper.WriteInfo("AutoLED2; " + message);
                                                    }
                                                }
                                                else
                                                {
                                                    message = "Linear regression " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                        + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                        + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                                        + LEDValues[i] + " Slope = " + slopes[i] + " Offset = " + offsets[i];

                                                    if (_createDebugFile)
                                                    {
                                                        TraceHelper.WriteInfo("AutoLED2; " + message);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Example: a reading above the target at LED 12000
                                                // gives a next try of 11950; below the target it
                                                // gives 12050.
                                                if (temporalEmission > Target)
                                                {
                                                    LEDValues[i] = LEDValues[i] - 50;
                                                }
                                                else
                                                {
                                                    LEDValues[i] = LEDValues[i] + 50;
                                                }
                                                message = "Linear regression failure" + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                                    + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                                    + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                                    + LEDValues[i] + " Slope = " + slopes[i] + " Offset = " + offsets[i];
                                                if (_createDebugFile)
                                                {
                                                    TraceHelper.WriteInfo("AutoLED2; " + message);
                                                }
                                            }
                                        }
                                    }

                                    // An extrapolation outside 350..MaximumLED is replaced by
                                    // MaximumLED for the next try.
                                    if (LEDValues[i] >= Maximum_LEDValue || LEDValues[i] < 350)
                                    {
                                        // An out-of-range extrapolation is replaced by MaximumLED,
                                        // which then ends the well through the limit check below
                                        // when MaximumLED is at or above upperLimit.
                                        LEDValues[i] = Maximum_LEDValue;
                                        string message = "Trying max led " + AnalyteName + " LED = " + valid[i] + " LED Value= "
                                            + _Calibration.GetCalibrationData(AnalyteName).LEDValues[valid[i]] + " Emission = "
                                            + _Calibration.GetCalibrationData(AnalyteName).Emissions[valid[i]] + " New Led Value = "
                                            + LEDValues[i] + " Slope = " + slopes[i] + " Offset = " + offsets[i];

                                        if (_createDebugFile)
                                        {
                                            TraceHelper.WriteInfo("AutoLED2; " + message);
                                        }
                                    }

                                    // Reaching a limit already seen (a saturating value or a
                                    // too-low value) marks the well to finish as BAD on the next
                                    // round.
                                    if (LEDValues[i] >= upperLimit[i] || LEDValues[i] <= lowerLimit[i])
                                    {
                                        // Ends the well as BAD at the start of the next round,
                                        // before the planned value is tried.
                                        numberTried[valid[i]] = maxTries;
                                    }
                                }
                            }
                        }
                    }

                    if (_createDebugFile)
                    {
                        TraceHelper.WriteInfo("AutoLED2; AUTOLED Analyte : " + AnalyteName + " COMPLETED");
                    }

                    //Getting mean LED value for a board
                    long sum = 0;
                    // Number of GOOD wells on this board, the divisor of the mean.
                    long goodWellCount = 0;
                    // The mean over GOOD wells only becomes the start default for the next run of
                    // this analyte. With no GOOD well, the default is left unchanged.
                    for (int i = 0; i < _EOController.NumWellsPerAnalyte; ++i)
                    {
                        // Reads back the qualities stored for every well of the analyte, over all
                        // acquisition lines.
                        if (_Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[i] == CalibrationQuality.GOOD)
                        {
                            sum += _Calibration.GetCalibrationData(AnalyteName).LEDValues[i];
                            goodWellCount++;
                        }
                    }
                    if (goodWellCount > 0)
                    {
                        // Integer division; example: GOOD LED values 12000, 13000 and 14001 give a
                        // mean of 13000.
                        sum /= goodWellCount;
                        if (string.Equals(AnalyteName, "O2"))
                        {
                            // Only "O2" updates the O2 default; every other analyte name updates
                            // the shared pH default.
                            O2StartDefault = (int)sum;
                        }
                        else
                        {
                            pHStartDefault = (int)sum;
                        }
                    }

                } // b

                // Reached once every mapped board has all its wells finished.
                TraceHelper.WriteInfo("AutoLED2; COMPLETED");

                // Success closes the progress without publishing CALIBRATION_ERROR.
                EndCalibration(true);
                return CalibrationCompletionCode.SUCCESS;
            }
            catch (Exception e)
            {
                // The exception message and type are published before EndCalibration publishes
                // CALIBRATION_ERROR with 40.
                ControllerMonitoring.XFECommunication.PublishError("AutoLEDCalibrationEngine.AUTOLED2; Exception Caught. Ending Assay  {0} {1}",
                    e.Message, e.GetType().ToString());
                EndCalibration(false, 40);
                return CalibrationCompletionCode.INTERNAL_ERROR;
            }
        }

        /// <summary>
        /// Least-squares line emission = Slope * LED + Offset. Returns false when the list lengths
        /// differ, when there are fewer than 2 points, or when all included LED values are equal.
        /// Each call may add one index to outlierIndex. The list is kept by the caller, so outliers
        /// stay excluded on later calls.
        /// </summary>
        public static bool DoLinearFit(List<long> LEDValues, List<long> Emissions, List<int> outlierIndex, ref double Slope,
            ref double Offset, double Target, bool UseLast = false)
        {
            // Reset first, so every false return leaves Slope and Offset at 0.
            Slope = 0.0;
            Offset = 0.0;
            var sum_xy = 0.0;
            var sum_x = 0.0;
            var sum_y = 0.0;
            var sum_xx = 0.0;
            var mean = 0.0;
            var slope1 = 0.0;
            double count = 0;
            // count is the total number of points until it is reset to the number of included
            // points before summing.
            count = LEDValues.Count;
            // Histories of different lengths cannot be paired point by point.
            if (LEDValues.Count != Emissions.Count)
            {
                return false;
            }
            // A single point defines no line.
            if (count < 2)
            {
                return false;
            }

            //Locating possible outliers
            int rIndexLED = -1;
            // Largest distance from the target among the candidates so far; a candidate must beat
            // it to replace the current choice.
            long maxD = 0;
            // With UseLast false, the outlier search and the sums both start at the first point.
            int startCheck = 0;
            // Outlier search. Among the points except the last, the point farthest from the target
            // is excluded, provided it is more than 50% off. The newest point is never excluded.
            if (count > 2)
            {
                // With UseLast, only the last four points are checked and summed; example: 10
                // points give a start of 6.
                if (UseLast)
                {
                    //This is for calibration. They data in the end should be good
                    startCheck = (int)count - 4;
                }

                // Fewer than four points with UseLast would give a negative start, so it is raised
                // to 0.
                if (startCheck < 0)
                {
                    startCheck = 0;
                }
                // Stops before the newest point, so the newest reading is never a candidate.
                for (int i = startCheck; i < count - 1; ++i)
                {
                    if (!outlierIndex.Contains(i))
                    {
                        // Distance of the emission from the target, as a whole number.
                        long difTarg = (long)Math.Abs(Emissions[i] - (long)Target);
                        // Example: a target of 10000 and an emission of 16000 give 60, more than
                        // 50, so that point is a candidate.
                        double percentDif = (double)difTarg / Target * 100;
                        // Only the point farthest from the target among those more than 50% off is
                        // chosen, at most one per call.
                        if (difTarg > maxD && percentDif > 50)
                        {
                            rIndexLED = i;
                            maxD = difTarg;
                        }
                    }
                }

            }
            if (rIndexLED >= 0)
            {
                // Added to the caller's list, so it stays excluded on this call and on every later
                // call that passes the same list.
                outlierIndex.Add(rIndexLED);
            }

            //Calculating sums excluding the outliers
            count = 0;
            // Summing starts at startCheck, so with UseLast the points before it are ignored even
            // if they are not outliers.
            for (int i = startCheck; i < LEDValues.Count; ++i)
            {
                if (!outlierIndex.Contains(i))
                {
                    // Standard least-squares sums over the included points.
                    sum_xy = sum_xy + LEDValues[i] * Emissions[i];
                    sum_x = sum_x + LEDValues[i];
                    sum_y = sum_y + Emissions[i];
                    sum_xx = sum_xx + LEDValues[i] * LEDValues[i];
                    count++;
                }
            }

            // Numerator and denominator of the least-squares slope; example: points (1000, 800)
            // and (2000, 1600) give 800000 and 1000000, so a slope of 0.8.
            double numval = count * sum_xy - sum_x * sum_y;
            double denval = count * sum_xx - sum_x * sum_x;
            // A zero denominator means the included LED values are all equal, or no point is
            // included, so no slope exists.
            if (denval == 0)
            {
                return false;
            }
            // With the example points, Slope is 0.8.
            Slope = numval / denval;
            mean = sum_x / count;
            slope1 = sum_y / count;
            // The line passes through the mean point; with the example points the means are 1500
            // and 1200, so the offset is 1200 - 0.8 * 1500 = 0.
            Offset = slope1 - Slope * mean;

            return true;
        }

        /// <summary>
        /// Only sets a flag; the running search checks it between hardware steps and then returns
        /// USER_ABORT. The call is ignored when no calibration is running.
        /// </summary>
        public void AbortCalibration()
        {
            // No effect unless a search is running; the flag is read by the running search at its
            // next check.
            if (!_Calibrating) return;
            _AbortCalibration = true;
        }

        /// <summary>
        /// Clears the running state and closes progress. A failure also publishes CALIBRATION_ERROR
        /// with the error number: 100 for an abort, 40 for an exception.
        /// </summary>
        protected void EndCalibration(bool Success, int errorNumber = -1)
        {
            // Written on every end, success or failure, with -1 as the error number on success.
            TraceHelper.WriteInfo("EndCalibration; End was called {0} {1}", Success, errorNumber);

            // Cleared before progress is closed, so an abort request arriving from here on is
            // ignored.
            _Calibrating = false;
            // The same success flag and error number are passed to ActionEngine to close the
            // progress begun by StartActionProgressMode.
            EndActionProgressMode(Success, errorNumber);
            if (!Success)
            {
                // Published only on failure; the error number travels as a string.
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.CALIBRATION_ERROR,
                    errorNumber.ToString(), ""));
            }
        }

        #endregion

        /// <summary>
        /// Start LED for the "O2" analyte in AutoLED2; written back by AutoLED2 with the mean GOOD
        /// LED value of the O2 board.
        /// </summary>
        public int O2StartDefault
        {
            get
            {
                return _O2StartDefault;
            }
            set
            {
                _O2StartDefault = value;
            }
        }

        /// <summary>
        /// Start LED for every analyte other than "O2" in AutoLED2, so all such analytes share it
        /// and overwrite it in turn.
        /// </summary>
        public int pHStartDefault
        {
            get
            {
                return _pHStartDefault;
            }
            set
            {
                _pHStartDefault = value;
            }
        }

        /// <summary>
        /// Exposes the public CoarseDuration field, which DoAutoLED sets to the duration of each
        /// run.
        /// </summary>
        public TimeSpan CalibCoarseDuration
        {
            get
            {
                return CoarseDuration;
            }
            set
            {
                CoarseDuration = value;
            }
        }

        /// <summary>
        /// Exposes the public FineDuration field; nothing in this class sets it.
        /// </summary>
        public TimeSpan CalibFineDuration
        {
            get
            {
                return FineDuration;
            }
            set
            {
                FineDuration = value;
            }
        }

        /// <summary>
        /// Returns the entry of LEDTargets at the position of AnalyteName in Descriptors, or 0 when
        /// the name is not listed. With a target of 0, the percentage calculations above divide by
        /// zero.
        /// </summary>
        public long GetLEDTarget(string AnalyteName)
        {
            // m is the position of the current descriptor, used as the index into LEDTargets.
            int m;
            m = 0;
            // Descriptors and LEDTargets are parallel: the target of the n-th descriptor is the
            // n-th LEDTargets entry.
            foreach (string AN in _calibrationConfig.Descriptors)
            {
                // Case-sensitive ordinal comparison; the first matching descriptor wins.
                if (string.Equals(AN, AnalyteName))
                {
                    // Example: Descriptors "O2", "pH" with targets 20000 and 30000 give 30000 for
                    // "pH".
                    return _calibrationConfig.LEDTargets[m];
                }
                m++;
            }
            return 0;
        }

        /// <summary>
        /// Publishes the final result for one well. The parameter named DarkEmission carries the
        /// stored emission, not the dark value.
        /// </summary>
        public void doCalibrationFoundLED(string Analyte, int Channel, int Value, int DarkEmission, MIRONO.Client.Domain.CalibrationQuality CalibrationQuality, string message)
        {
            // Traced only with the debug flag; the event below is published regardless.
            if (_createDebugFile)
            {
                TraceHelper.WriteInfo("doCalibrationFoundLED; CalibrationFoundLEDNotification: Well {0}, Analyte {1}, Calibration: {2}, Message: {3} ",
                    Channel, Analyte, CalibrationQuality, message);
            }
            // SetValue carries the LED value and OutputValue the stored emission of the finished
            // well.
            EventAggregator.GetEvent<CalibrationEvent_BG>().Publish(new CalibrationEventData
            {
                Step = CalibrationStep.CalibrationFoundLEDNotification,
                Analyte = Analyte,
                Channel = Channel,
                Quality = CalibrationQuality,
                SetValue = Value,
                OutputValue = DarkEmission,
                Message = message
            });
        }

        /// <summary>
        /// Publishes one search reading for live display. Position tells the chart which search
        /// step produced it.
        /// </summary>
        public void doCalibrationLEDSearch(string Analyte, int LED, long Power, long Emission, long Reference,
            int Position, int Type)
        {
            // Published for every reading of both searches; every call in this class passes 0 for
            // Type, and the Reference slot holds the reference diode reading in AutoLED and the
            // low-gain reading in AutoLED2.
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

    }
}
