/*
 * Runs a calibration of every available analyte and then checks the result. It tests the spread of
 * the calibrated LED powers, emissions and reference deltas, can probe each well for cartridge
 * spots and O2-to-pH fiber crossover, and writes all of it into a spreadsheet report. DoTest
 * drives the hardware sequence. Meanwhile three Prism event handlers collect per-iteration search
 * data from the calibration into analyte-keyed dictionaries, under one shared lock.
 * AnalyzeTestResults turns the assay's calibration arrays into statistics and per-well pass flags,
 * and DoReport lays those out in the template's named ranges. ResetTest must run before each pass,
 * because the result dictionaries are filled with Add.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using Test.TestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using DocumentFormat.OpenXml;

namespace CalibrationTest
{
    /// <summary>
    /// Exported to MEF as ITestInterface so a composition container can discover it. Because the
    /// class also implements IPartImportsSatisfiedNotification, MEF calls OnImportsSatisfied after
    /// composition, and that is where the descriptive metadata and empty result containers are set
    /// up.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("ConsumableTest1")]
    public class CalibrationTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Template file name; GetExportTemplate prefixes it with "CalibrationTest." before handing
        /// it to the report code.
        /// </summary>
        static readonly string ASSAY_TEMPLATE_FILE = "CalibrationTestTemplateRedux.xlsx";

        /// <summary>
        /// Static, so a single lock is shared by every instance of this test. It serializes the
        /// event handlers that append search iterations and the handler that later patches the
        /// newest iteration, so a patch never races an append.
        /// </summary>
        static object lockObject = new object();

        /// <summary>
        /// Progress counter advanced by OnCalibrationData and CheckFibers; each step is reported
        /// through SetTestProgress against _range.
        /// </summary>
        int _position = 0;
        /// <summary>
        /// Progress total rebuilt in ResetTest from analyte, channel and well counts plus terms for
        /// the optional checks; it has to match how often _position is advanced for the bar to end
        /// near full.
        /// </summary>
        int _range = 0;

        /// <summary>
        /// Assay created once in InitializeTest and made the controller's current assay in DoTest.
        /// Its AssayDataSet holds, per analyte, the LED, emission, status and reference-delta grids
        /// that AnalyzeTestResults and DoReport read.
        /// </summary>
        XfeAssay myCurrentAssay;

        /// <summary>
        /// Default LED ratio limits, becoming parameters 0 and 1. A well passes when its LED value
        /// divided by the analyte mean lies strictly between bottom and top.
        /// </summary>
        double _averageTopLimit = 0.0;
        double _averageBottomLmit = 0.0;

        /// <summary>
        /// Default reference-delta ratio limits, becoming parameters 2 and 3; InitializeTest gives
        /// them the same numbers as the LED limits.
        /// </summary>
        double _averageTopLimit2 = 0.0;
        double _averageBottomLmit2 = 0.0;

        /// <summary>
        /// FromUtility value of the latest InitializeTest call. AnalyzeTestResults applies the
        /// delta bottom limit only when it is true.
        /// </summary>
        bool _FromUtility = false;

        /// <summary>
        /// Per-analyte mean and sample standard deviation of the calibrated LED values. Filled by
        /// AnalyzeTestResults and printed by DoReport, which also derives the shown limits from the
        /// mean.
        /// </summary>
        Dictionary<string, double> _AverageLED = new Dictionary<string, double>();
        Dictionary<string, double> _StdDevLED = new Dictionary<string, double>();

        /// <summary>
        /// Per-analyte mean and sample standard deviation of the final calibration emissions.
        /// </summary>
        Dictionary<string, double> _AverageEM = new Dictionary<string, double>();
        Dictionary<string, double> _StdDevEM = new Dictionary<string, double>();

        /// <summary>
        /// Per-analyte mean and sample standard deviation of each well's percent deviation from the
        /// target emission.
        /// </summary>
        Dictionary<string, double> _AveragePrct = new Dictionary<string, double>();
        Dictionary<string, double> _StdDevPrct = new Dictionary<string, double>();

        /// <summary>
        /// Per-analyte mean and sample standard deviation of the initial reference deltas; the
        /// delta ratio check divides each well by this mean.
        /// </summary>
        Dictionary<string, double> _AverageDelta = new Dictionary<string, double>();
        Dictionary<string, double> _StdDevDelta = new Dictionary<string, double>();

        /// <summary>
        /// Per analyte, one entry per channel for the offset search and one per well for the LED
        /// search. Each entry holds parallel lists that grow by one element per search iteration as
        /// the events arrive, so index i in every list describes the same iteration.
        /// </summary>
        Dictionary<string, List<CalibrationOffsetSearchData>> _offsetSearchData = new Dictionary<string, List<CalibrationOffsetSearchData>>();
        Dictionary<string, List<CalibrationLEDSearchData>> _ledSearchData = new Dictionary<string, List<CalibrationLEDSearchData>>();

        /// <summary>
        /// Per analyte and well, how many LED search events of Type 0 (coarse) and Type 1 (fine)
        /// arrived. These lists are created in the same step as the _ledSearchData entry, so both
        /// exist for exactly the same analytes.
        /// </summary>
        Dictionary<string, List<int>> _numStepsCoarseCalib = new Dictionary<string, List<int>>();
        Dictionary<string, List<int>> _numStepsFineCalib = new Dictionary<string, List<int>>();

        /// <summary>
        /// Per analyte, a pass flag for every well in row-major order, for the LED ratio check and
        /// for the delta ratio check. DoReport walks the wells in the same order with ledIndex to
        /// choose the good or error style of each cell.
        /// </summary>
        Dictionary<string, List<bool>> _LedAvgTest = new Dictionary<string, List<bool>>();
        Dictionary<string, List<bool>> _DeltaAvgTest = new Dictionary<string, List<bool>>();

        /// <summary>
        /// _CalibrationDuration is wall-clock time around Controller.DoCalibration. The other three
        /// are copied from the controller after it returns. All four are written to the report in
        /// seconds.
        /// </summary>
        TimeSpan _CalibrationDuration = TimeSpan.Zero;
        TimeSpan _AutozeroDuration = TimeSpan.Zero;
        TimeSpan _FineDuration = TimeSpan.Zero;
        TimeSpan _CoarseDuration = TimeSpan.Zero;

        /// <summary>
        /// Spot-check flags per analyte, one per well in row-major order, true when lighting the
        /// LED raised the PIN diode reading enough. _O2pHSwap holds one flag per well for the
        /// single O2/pH pair, true when O2 light reached the pH reader above the threshold.
        /// </summary>
        Dictionary<string, List<bool>> _cartridgeSpotCheck = new Dictionary<string, List<bool>>();
        List<bool> _O2pHSwap = new List<bool>();

        /// <summary>
        /// Per analyte, one entry per well that collects gain, reference and success for each
        /// FineReferenceSearch event. DoReport writes the gain sheet only when at least one analyte
        /// has entries.
        /// </summary>
        Dictionary<string, List<CalibrationReferenceSearchData>> _refSearchData =
            new Dictionary<string, List<CalibrationReferenceSearchData>>();

        int _previousWell = -1;

        string failureDescription = "";

        /// <summary>
        /// Count the search-step events handled in OnCalibrationData: the first counts Autozero,
        /// AutoLED and FineReferenceSearch events, the second LinearReferenceSearch events.
        /// </summary>
        int _searchStepCount = 0;
        int _fineLedStepCount = 0;

        #region "ITest Members"

        /// <summary>
        /// This and the explicit ITestInterface members that follow forward to the same-named
        /// XFETestBase members, so behaviour and stored state live in the base class. Only the
        /// methods overridden further down add logic of their own.
        /// </summary>
        string ITestInterface.TestName
        {
            get { return base.TestName; }
        }

        Guid ITestInterface.TestId
        {
            get { return base.TestId; }
        }

        string ITestInterface.TestDescription
        {
            get { return base.TestDescription; }
        }

        List<string> ITestInterface.FullTestDescription
        {
            get { return base.FullTestDescription; }
        }

        List<string> ITestInterface.WhatYouNeed
        {
            get { return base.WhatYouNeed; }
        }

        string ITestInterface.TestType
        {
            get { return base.TestType; }
        }

        string ITestInterface.TestResultDescription
        {
            get { return base.TestResultDescription; }
        }

        TestResult ITestInterface.CurrentTestResult
        {
            get { return base.CurrentTestResult; }
        }

        TestStatus ITestInterface.CurrentTestStatus
        {
            get { return base.CurrentTestStatus; }
        }

        double ITestInterface.TestPriority
        {
            get { return base.TestPriority; }
        }

        bool ITestInterface.TestNeedUser
        {
            get { return base.TestNeedUser; }
        }

        double ITestInterface.TestVersion
        {
            get { return base.TestVersion; }
        }

        bool ITestInterface.AvailableInUtility
        {
            get { return base.AvailableInUtility; }
        }

        string ITestInterface.TestOutputFileName
        {
            get { return base.TestOutputFileName; }
            set { base.TestOutputFileName = value; }
        }

        bool ITestInterface.TestUseDefaultResultFileName
        {
            get { return base.TestUseDefaultResultFileName; }
            set { base.TestUseDefaultResultFileName = value; }
        }

        bool ITestInterface.TestIsReleased
        {
            get { return base.TestIsReleased; }
        }

        List<MIRONO.Infrastructure.Diagnostics.TestParameter> ITestInterface.TestParameters
        {
            get { return base.TestParameters; }
        }

        bool ITestInterface.TestMandatorySuccess
        {
            get { return base.TestMandatorySuccess; }
        }

        string ITestInterface.TestInfo
        {
            get { return base.TestInfo; }
        }

        TimeSpan ITestInterface.TestDuration
        {
            get { return base.TestDuration; }
        }

        TimeSpan ITestInterface.TestMinimumConnectionTime
        {
            get { return base.TestMinimumConnectionTime; }
        }

        List<Guid> ITestInterface.MandatoryTests
        {
            get { return base.MandatoryTests; }
        }

        bool ITestInterface.RunningFromUtility
        {
            get { return base.RunningFromUtility; }
        }

        string ITestInterface.Notes
        {
            get { return base.Notes; }
            set { base.Notes = value; }
        }

        bool ITestInterface.CanStartNextTest()
        {
            return base.CanStartNextTest();
        }

        bool ITestInterface.CanStartTest()
        {
            return base.CanStartTest();
        }

        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop, int LoopIndex, int NumLoops)
        {
            return base.StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        }

        bool ITestInterface.ModifyParameter(string Name, object NewValue)
        {
            return base.ModifyParameter(Name, NewValue);
        }

        bool ITestInterface.CreateReport()
        {
            return base.CreateReport();
        }

        bool ITestInterface.IsTestCompatible()
        {
            return base.IsTestCompatible();
        }

        TestParameter ITestInterface.GetParameter(string name)
        {
            return GetParameter(name);
        }

        void ITestInterface.ResendPreviousRequest()
        {
            base.ResendPreviousRequest();
        }
        #endregion

        #region "IDisposable Members"
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion

        #region "IPartImportsSatisfiedNotification Members"
        /// <summary>
        /// Called by MEF once the part's imports are satisfied. It only sets metadata and builds
        /// fresh result containers; nothing here touches the instrument or the parameters, which
        /// InitializeTest creates later.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Fixed identity of this test, exposed through ITestInterface.TestId.
            Id = new Guid("{3E774C0E-B356-483A-8D00-9C67843E2561}");

            Version = 1.22;

            Name = "Calibration Test";

            Description = "This test will verify that all wells can be calibrated. You will need an hydrated cartridge and an utility plate filled with calibrant. This test requires user interaction.";

            // FullTestDescription and WhatYouNeed are appended to, not replaced, so running this
            // method a second time on the same instance would list every line twice.
            FullTestDescription.Add("This Test will do a calibration and it will verify that all wells are calibrating");
            FullTestDescription.Add("correctly. If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("If the ClearCalibrationFirst parameter is True.the calibration currently");
            FullTestDescription.Add("in memory is cleared. If CheckFibers is true, the Fiber test is done.");

            WhatYouNeed.Add("1. Properly Hydrated Cartridge.");
            WhatYouNeed.Add("2. Plate filled with calibrant.");

            MandatorySuccess = false;
            Priority = 15;
            Type = "MEASURE";

            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_MISSOURI);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_TEXAS);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_ARKANSAS);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_INDIANA);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_NEVADA);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_KENTUCKY);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_NEW_YORK);
            InstrumentList.Add(InstrumentDescriptor.INSTRUMENT_CALIFORNIA);

            // Five minutes of connection are declared as the minimum. DoTest calls
            // WaitForConnectionTime before it switches the LEDs off and starts calibrating, in
            // line with the five-minute power-on wait the description mentions.
            MinimumConnectionTime = TimeSpan.FromMinutes(5);

            Released = true;

            NeedUser = true;

            Duration = TimeSpan.FromMinutes(9);

            // The result containers are rebuilt here even though the field initializers already
            // created them, so every collection starts empty after composition.
            _AverageLED = new Dictionary<string, double>();
            _StdDevLED = new Dictionary<string, double>();

            _AverageEM = new Dictionary<string, double>();
            _StdDevEM = new Dictionary<string, double>();

            _AveragePrct = new Dictionary<string, double>();
            _StdDevPrct = new Dictionary<string, double>();

            _AverageDelta = new Dictionary<string, double>();
            _StdDevDelta = new Dictionary<string, double>();

            _LedAvgTest = new Dictionary<string, List<bool>>();
            _DeltaAvgTest = new Dictionary<string, List<bool>>();

            Duration = TimeSpan.FromMinutes(9);

            _offsetSearchData = new Dictionary<string, List<CalibrationOffsetSearchData>>();
            _ledSearchData = new Dictionary<string, List<CalibrationLEDSearchData>>();
            _refSearchData = new Dictionary<string, List<CalibrationReferenceSearchData>>();

            _numStepsCoarseCalib = new Dictionary<string, List<int>>();
            _numStepsFineCalib = new Dictionary<string, List<int>>();

            _cartridgeSpotCheck = new Dictionary<string, List<bool>>();
            _O2pHSwap = new List<bool>();
        }
        #endregion

        #region "Test"
        /// <summary>
        /// Adds the step-colouring and grid styles used by this report to StyleMap, after the base
        /// styles. GetStyleforData and DoReport look these keys up by name, so a name removed from
        /// this list would be missing when they index StyleMap.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();

            List<string> styles = new List<string>{
                "GRID_CENTER_TITLE",
                "DOUBLE_NUMBER",
                "GOOD_STEP0",
                "GOOD_STEP1",
                "GOOD_STEP2",
                "GOOD_STEP3",
                "GOOD_STEP4",
                "GOOD_STEP01",
                "GOOD_STEP02",
                "GOOD_STEP03",
                "GOOD_STEP04",
                "GOOD_STEP05",
                "STEP0",
                "STEP1",
                "STEP2",
                "STEP3",
                "STEP4",
                "STEP01",
                "STEP02",
                "STEP03",
                "STEP04",
                "STEP05"
            };

            foreach (string aStyle in styles)
            {
                StyleMap.Add(aStyle, GetStyleRef(aStyle));
            }
        }

        /// <summary>
        /// Returns the template name with a "CalibrationTest." prefix, giving
        /// "CalibrationTest.CalibrationTestTemplateRedux.xlsx".
        /// </summary>
        public override string GetExportTemplate()
        {
            return "CalibrationTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Prepares a new run: it recomputes the progress total, clears the assay and empties every
        /// per-run collection. DoTest calls it first. AnalyzeTestResults depends on it because it
        /// fills the result dictionaries with Dictionary.Add, which throws when an analyte key is
        /// already present.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();

            _position = 0;

            // Calibration + Spotcheck + Fiber swap
            _range = Controller.ControllerEO.GetAvailableAnalytes().Count * (Controller.ControllerEO.NumChannelsPerAnalyte + Controller.ControllerCommunication.NumberOfWells);
            // Worked example: 2 analytes, 8 channels per analyte and 24 wells give 2*(8+24)=64
            // from the line above, and this adds 2*24*11=528, so _range is 592 before the optional
            // terms below.
            _range += Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerCommunication.NumberOfWells * 11;

            // Guarded because TestParameters is empty until InitializeTest fills it; indexing [6]
            // or [8] on an empty list would throw.
            if (TestParameters.Count() > 0)
            {
                // Parameter 6 is DoCartridgeSpotCheck. CheckFibers advances _position once per
                // well of every analyte during the spot check, and this term accounts for those
                // steps.
                if ((bool)TestParameters[6].Value)
                {
                    _range += Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumWellsPerAnalyte;
                }

                // Parameter 8 is CheckFiberSwap. The swap check walks the wells of one O2/pH pair
                // only, so there is no analyte factor here.
                if ((bool)TestParameters[8].Value)
                {
                    _range += Controller.ControllerEO.NumWellsPerAnalyte;
                }
            }

            // Instruments with 8 wells per analyte get one more step per well of each analyte;
            // with 2 analytes that adds 16 to the total.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
            {
                _range += Controller.ControllerEO.GetAvailableAnalytes().Count * Controller.ControllerEO.NumWellsPerAnalyte;
            }

            // Clears the previous run's calibration data from the assay so the analysis cannot
            // read stale grids. myCurrentAssay stays null until InitializeTest has run, hence the
            // check.
            if (myCurrentAssay != null)
            {
                AssayHelper.ClearAssay(myCurrentAssay, true, true);
            }

            _AverageLED.Clear();
            _StdDevLED.Clear();

            _AverageEM.Clear();
            _StdDevEM.Clear();

            _AveragePrct.Clear();
            _StdDevPrct.Clear();

            _AverageDelta.Clear();
            _StdDevDelta.Clear();

            _LedAvgTest.Clear();
            _DeltaAvgTest.Clear();

            _offsetSearchData.Clear();
            _ledSearchData.Clear();
            _refSearchData.Clear();

            _numStepsCoarseCalib.Clear();
            _numStepsFineCalib.Clear();

            _CalibrationDuration = TimeSpan.Zero;

            _cartridgeSpotCheck.Clear();
            _O2pHSwap.Clear();

            _previousWell = -1;
            failureDescription = "";
        }

        /// <summary>
        /// Setup runs only once per instance, guarded by Initialized, but _FromUtility is refreshed
        /// on every call. A later call can therefore change whether the delta bottom limit is
        /// applied, while the limit defaults and parameters keep the values from the first call.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            _FromUtility = FromUtility;

            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                // The assay is created by the instrument type of this controller. The as-cast
                // leaves myCurrentAssay null if the created assay is not an XfeAssay.
                myCurrentAssay = Controller.InstrumentType.CreateAssay() as XfeAssay;

                // Prism's Subscribe without a thread option delivers events on the publisher's
                // thread. These handlers therefore synchronize on lockObject and drop any event
                // that arrives while Status is not Running.
                EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData);
                EventAggregator.GetEvent<CalibrationOffsetSearchEvent_BG>().Subscribe(OnCalibrationOffsetSearchData);
                EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Subscribe(OnCalibrationLEDSearchData);

                // The parameter list is rebuilt from scratch. The rest of the class reads
                // parameters by position, so the Add order below fixes each index.
                TestParameters.Clear();

                // From the utility the ratio limits are tighter: a well fails at or below 0.66 and
                // at or above 1.5 times the analyte mean, instead of 0.5 and 2.
                if (FromUtility)
                {
                    _averageTopLimit = 1.5;
                    _averageBottomLmit = 0.66;

                    _averageTopLimit2 = 1.5;
                    _averageBottomLmit2 = 0.66;
                }
                else
                {
                    _averageTopLimit = 2;
                    _averageBottomLmit = 0.5;

                    _averageTopLimit2 = 2;
                    _averageBottomLmit2 = 0.5;
                }

                List<object> bools = new List<object>();
                bools.Add(true);
                bools.Add(false);

                bool _UseNewMethod = false;
                bool _ClearMethod = true;
                bool _SpotCheck = true;
                bool _CheckFibers = true;
                bool _PreCalibration = false;
                bool _ReadTargetsFromBarcode = true;
                bool _UserInteraction = true;

                // Spot check and fiber-swap check default to on only for instruments with 8 wells
                // per analyte run from the utility; in every other case they default to off.
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8 || !FromUtility)
                {
                    _SpotCheck = false;
                    _CheckFibers = false;
                }

                // LED power for the spot check. Instruments with 8 wells per analyte default to
                // 2500 instead of 5000.
                int _SpotCheckPower = 5000;

                int _CheckFiberPower = 500;
                // A pH reading above this value while only an O2 LED is lit marks that well as
                // swapped.
                long _FiberSwapThreshold = 50000;

                if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                {
                    _SpotCheckPower = 2500;
                }

                // The UseNewCalibration parameter takes its value and its default from the
                // controller's calibration configuration.
                _UseNewMethod = Controller.CalibrationConfig.UseNewCalibrationMethod;

                bool _UnloadCartridge = true;
                bool _PreloadCartridge = true;

                // Each numeric parameter receives its name, the current value and the default
                // (both the field chosen above), then two numbers. The boolean ones pass the
                // two-element bools list in that place.
                TestParameter parameter1 = new TestParameter("LEDAverageBottomLimit", _averageBottomLmit, _averageBottomLmit, 0.0001, 100.0, "", false);
                TestParameter parameter2 = new TestParameter("LEDAverageTopLimit", _averageTopLimit, _averageTopLimit, 0.001, 100.0, "", false);

                TestParameter parameter3 = new TestParameter("DeltaAverageBottomLimit", _averageBottomLmit2, _averageBottomLmit2, 0.0001, 100.0, "", false);
                TestParameter parameter4 = new TestParameter("DeltaAverageTopLimit", _averageTopLimit2, _averageTopLimit2, 0.001, 100.0, "", false);

                TestParameter parameter5 = new TestParameter("UseNewCalibration", _UseNewMethod, Controller.CalibrationConfig.UseNewCalibrationMethod, bools, false);
                TestParameter parameter6 = new TestParameter("ClearCalibrationFirst", _ClearMethod, true, bools, false);
                TestParameter parameter7 = new TestParameter("DoCartridgeSpotCheck", _SpotCheck, _SpotCheck, bools, false);
                TestParameter parameter8 = new TestParameter("SpotCheckPower", _SpotCheckPower, _SpotCheckPower, 1000, 5000, "", false);

                TestParameter parameter9 = new TestParameter("CheckFiberSwap", _CheckFibers, _CheckFibers, bools, false);
                TestParameter parameter10 = new TestParameter("FiberSwapTestPower", _CheckFiberPower, _CheckFiberPower, 100, 5000, "", false);
                TestParameter parameter11 = new TestParameter("FiberSwapThreshold", _FiberSwapThreshold, _FiberSwapThreshold, 1000L, 100000L, "", false);

                TestParameter parameter12 = new TestParameter("DoPreCalibration", _PreCalibration, _PreCalibration, bools, false);
                TestParameter parameter13 = new TestParameter("ReadTargetsFromBarcode", _ReadTargetsFromBarcode, _ReadTargetsFromBarcode, bools, false);
                TestParameter parameter14 = new TestParameter("UserInteraction", _UserInteraction, _UserInteraction, bools, false);

                TestParameter parameter15 = new TestParameter("UnloadCartridge", _UnloadCartridge, true, bools, false);
                TestParameter parameter16 = new TestParameter("DoPreloadCartridge", _PreloadCartridge, true, bools, false);

                // Index map relied on everywhere below: 0–1 LED limits, 2–3 delta limits, 4
                // UseNewCalibration, 5 ClearCalibrationFirst, 6 DoCartridgeSpotCheck, 7
                // SpotCheckPower, 8 CheckFiberSwap, 9 FiberSwapTestPower, 10 FiberSwapThreshold,
                // 11 DoPreCalibration, 12 ReadTargetsFromBarcode, 13 UserInteraction, 14
                // UnloadCartridge, 15 DoPreloadCartridge.
                TestParameters.Add(parameter1);
                TestParameters.Add(parameter2);
                TestParameters.Add(parameter3);
                TestParameters.Add(parameter4);
                TestParameters.Add(parameter5);
                TestParameters.Add(parameter6);
                TestParameters.Add(parameter7);
                TestParameters.Add(parameter8);
                TestParameters.Add(parameter9);
                TestParameters.Add(parameter10);
                TestParameters.Add(parameter11);
                TestParameters.Add(parameter12);
                TestParameters.Add(parameter13);
                TestParameters.Add(parameter14);
                TestParameters.Add(parameter15);
                TestParameters.Add(parameter16);

                // Only the INDIANA descriptor keeps the base value of AvailableInUtility; every
                // other instrument has it set to false.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.INSTRUMENT_INDIANA)
                {
                    AvailableInUtility = false;
                }

            }
        }

        /// <summary>
        /// After the base abort handling, tries to get the cartridge out. Outside the utility it
        /// unloads through the normal prompt only when parameter 13 (read into the local named
        /// _UnloadCartridge) and parameter 14 are both true and a cartridge is detected. From the
        /// utility it only shows a message that points the user to the Motor Tab.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();
            
            bool _UnloadCartridge = (bool)TestParameters[13].Value;

            if (!RunningFromUtility)
            {
                if (_UnloadCartridge)
                {
                    if ((Controller.CartridgeDetected) && ((bool)TestParameters[14].Value))
                    {
                        UnloadCartridge(_position, _range, "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.RequestCartridge, true, true);
                    }
                }
            }
            else
            {
                AskForUserInput(TestMessageID.DoUnload, "It is possible that a cartridge was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.", TestAnswerType.Message);
            }
        }

        /// <summary>
        /// Fills the report template in order: verdict and description, the parameter values, the
        /// durations, the per-analyte tables at OUTPUTPLACE, then the offset, LED, spot/fiber and
        /// gain search data in their own named ranges. Everything sits inside one try, so any
        /// exception, such as a missing named range or analyte key, stops the remaining output and
        /// is only traced.
        /// </summary>
        public override void DoReport()
        {
            try
            {
                // FINAL_RESULT marks the verdict cell; the result description goes into column 4
                // of the same row.
                DefinedNameVal cell = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

                if (Result == TestResult.PASS)
                {
                    Xlsxwrapper.SetValue(cell.SheetName, cell.StartColumn, uint.Parse(cell.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
                }
                else if (Result == TestResult.FAIL)
                {
                    Xlsxwrapper.SetValue(cell.SheetName, cell.StartColumn, uint.Parse(cell.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
                }
                else if (Result == TestResult.ABORT)
                {
                    Xlsxwrapper.SetValue(cell.SheetName, cell.StartColumn, uint.Parse(cell.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
                }
                else if (Result == TestResult.NOT_STARTED)
                {
                    Xlsxwrapper.SetValue(cell.SheetName, cell.StartColumn, uint.Parse(cell.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
                }

                Xlsxwrapper.SetValue(cell.SheetName, (OpenXMLUtil.ColumnNumberToLabel(4)), uint.Parse(cell.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);



                // Limit parameters are written as numbers; the flags and powers that follow are
                // written as strings.
                Xlsxwrapper.SetValueForNamedRange("BOTOMLIMIT", (double)TestParameters[0].Value, null);
                Xlsxwrapper.SetValueForNamedRange("TOPLIMIT", (double)TestParameters[1].Value, null);

                Xlsxwrapper.SetValueForNamedRange("BOTOMLIMIT2", (double)TestParameters[2].Value, null);
                Xlsxwrapper.SetValueForNamedRange("TOPLIMIT2", (double)TestParameters[3].Value, null);


                Xlsxwrapper.SetValueForNamedRange("CLEARCALIBRATION", ((bool)TestParameters[5].Value).ToString(), null);
                Xlsxwrapper.SetValueForNamedRange("USENEWCALIBRATION", ((bool)TestParameters[4].Value).ToString(), null);

                // CHECKFIBERS receives parameter 6 (DoCartridgeSpotCheck) and CHECKFIBERSPOWER
                // parameter 7 (SpotCheckPower). CHECKFIBERSSWAP, FIBERSWAPPOWER and
                // FIBERSWAPTHRESHOLD receive parameters 8, 9 and 10.
                Xlsxwrapper.SetValueForNamedRange("CHECKFIBERS", ((bool)TestParameters[6].Value).ToString(), null);
                Xlsxwrapper.SetValueForNamedRange("CHECKFIBERSSWAP", ((bool)TestParameters[8].Value).ToString(), null);

                Xlsxwrapper.SetValueForNamedRange("CHECKFIBERSPOWER", ((int)TestParameters[7].Value).ToString(), null);
                Xlsxwrapper.SetValueForNamedRange("FIBERSWAPPOWER", ((int)TestParameters[9].Value).ToString(), null);
                Xlsxwrapper.SetValueForNamedRange("FIBERSWAPTHRESHOLD", ((long)TestParameters[10].Value).ToString(), null);

                // Aborted or unstarted runs stop after the parameters, so the duration cells and
                // every data table stay as the template has them.
                if (Result == TestResult.ABORT || Result == TestResult.NOT_STARTED)
                {
                    return;
                }

                Xlsxwrapper.SetValueForNamedRange("CALIBRATIONDURATION", _CalibrationDuration.TotalSeconds, null);
                Xlsxwrapper.SetValueForNamedRange("AUTOZERODURATION", _AutozeroDuration.TotalSeconds, null);
                Xlsxwrapper.SetValueForNamedRange("COARSEDURATION", _CoarseDuration.TotalSeconds, null);
                Xlsxwrapper.SetValueForNamedRange("FINEDURATION", _FineDuration.TotalSeconds, null);

                ///// MAIN TABLE ////
                DefinedNameVal outputStart = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");

                // OUTPUTPLACE gives the sheet, start column and start row. Each analyte's block is
                // written downwards from there, and currentRow carries on from one section and one
                // analyte to the next.
                string dataSheetname = outputStart.SheetName;

                UInt32 currentRow = UInt32.Parse(outputStart.StartRow);

                // Grid values start in column 2 because column 1 holds the row letters and the
                // section labels.
                int dataStart = 2;

                foreach (string analyte in this.Controller.ControllerEO.GetAvailableAnalytes())
                {
                    var analyteObject = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte];

                    // Row labels are characters counted from ASCII 65, so grid rows 0, 1 and 2
                    // print as A, B and C.
                    int ascii = 65;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, analyte, StyleMap["CENTER_GRID_STYLE"]);
                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Target:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, analyteObject.TargetEmissionValue, StyleMap["CENTER_GRID_STYLE"]);
                    currentRow += 2;


                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "LED Values", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    // Column headers are 1-based: with 6 columns per analyte the header reads 1 to
                    // 6 across columns 2 to 7.
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRow += 1;
                    // ledIndex walks the wells in row-major order, the same order
                    // AnalyzeTestResults used to fill _LedAvgTest, so well (row, col) sits at
                    // index row*columns+col.
                    int ledIndex = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {

                            // LED cells are coloured by the ratio check from AnalyzeTestResults,
                            // not by the calibration status.
                            if (_LedAvgTest[analyte][ledIndex] == true)
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.LedValues[row][col], StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.LedValues[row][col], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            dataStart++;
                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, _AverageLED[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Std Dev:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, _StdDevLED[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(5), currentRow, "% CV", StyleMap["BOLD_STYLE"]);

                    // The % CV cell holds the plain ratio StdDev/Average, so 30/1000 writes 0.03.
                    // A zero average writes 0 instead of dividing.
                    if (_AverageLED[analyte] != 0)
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, _StdDevLED[analyte] / _AverageLED[analyte], StyleMap["DOUBLE_NUMBER"]);
                    else
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, 0, StyleMap["DOUBLE_NUMBER"]);

                    currentRow++;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Lower Limit:", StyleMap["BOLD_STYLE"]);
                    // Limits are shown as absolute values, ratio times mean: with limits 0.5 and 2
                    // and a mean of 1000 the cells read 500 and 2000.
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, ((double)TestParameters[0].Value) * _AverageLED[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Higher Limit:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, ((double)TestParameters[1].Value) * _AverageLED[analyte], StyleMap["DOUBLE_NUMBER"]);

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Emissions", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {

                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }
                    currentRow += 1;
                    ledIndex = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            // Emission cells are coloured by the assay's per-well calibration
                            // status: GOOD gets the good style, anything else the error style.
                            if (analyteObject.LedStatusValues[row][col] == CalibrationQuality.GOOD)
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.CalibrationEmissionValues[row][col], StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.CalibrationEmissionValues[row][col], StyleMap["GRID_ERROR_STYLE"]);
                            }

                            dataStart++;
                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, _AverageEM[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Std Dev:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, _StdDevEM[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(5), currentRow, "% CV", StyleMap["BOLD_STYLE"]);

                    if (_AverageEM[analyte] != 0)
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, _StdDevEM[analyte] / _AverageEM[analyte], StyleMap["DOUBLE_NUMBER"]);
                    else
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, 0, StyleMap["DOUBLE_NUMBER"]);

                    currentRow += 2;


                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Final % from Target", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRow += 1;
                    ledIndex = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            // Percent from target is (emission − target) / target × 100; an
                            // emission of 10500 against a target of 10000 gives +5.
                            double percent = (((double)analyteObject.CalibrationEmissionValues[row][col] - (double)analyteObject.TargetEmissionValue) / (double)analyteObject.TargetEmissionValue) * 100;

                            if (analyteObject.LedStatusValues[row][col] == CalibrationQuality.GOOD)
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, percent, StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, percent, StyleMap["GRID_ERROR_STYLE"]);
                            }

                            dataStart++;
                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, _AveragePrct[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Std Dev:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, _StdDevPrct[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(5), currentRow, "% CV", StyleMap["BOLD_STYLE"]);

                    double tempVal = 0;
                    if (_AveragePrct[analyte] != 0)
                    {
                        tempVal = ((double)_StdDevPrct[analyte] / (double)_AveragePrct[analyte]);
                    }
                    
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, tempVal, StyleMap["DOUBLE_NUMBER"]);
                    
                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Reference Delta", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRow += 1;
                    ledIndex = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {

                            // Delta cells use the delta ratio flags, which outside the utility
                            // reflect only the top limit.
                            if (_DeltaAvgTest[analyte][ledIndex] == true)
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.IntialReferenceDeltaValues[row][col], StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, analyteObject.IntialReferenceDeltaValues[row][col], StyleMap["GRID_ERROR_STYLE"]);
                            }
                            dataStart++;
                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, _AverageDelta[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Std Dev:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, _StdDevDelta[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(5), currentRow, "% CV", StyleMap["BOLD_STYLE"]);

                    if (_AverageDelta[analyte] != 0)
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, _StdDevDelta[analyte] / _AverageDelta[analyte], StyleMap["DOUBLE_NUMBER"]);
                    else
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(6), currentRow, 0, StyleMap["DOUBLE_NUMBER"]);

                    currentRow ++;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Lower Limit:", StyleMap["BOLD_STYLE"]);
                    // Delta limits are shown as ratio times the delta mean, in the same way as the
                    // LED limits.
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, ((double)TestParameters[2].Value) * _AverageDelta[analyte], StyleMap["DOUBLE_NUMBER"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(3), currentRow, "Higher Limit:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(4), currentRow, ((double)TestParameters[3].Value) * _AverageDelta[analyte], StyleMap["DOUBLE_NUMBER"]);

                    currentRow += 2;

                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Num Steps for Coarse Calibration", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRow += 1;
                    ledIndex = 0;
                    double avgSteps = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            // Coarse step counts exist only for analytes that produced LED search
                            // events, since OnCalibrationLEDSearchData creates these lists. A
                            // missing analyte throws, and the catch ends the report there.
                            Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, _numStepsCoarseCalib[analyte][ledIndex], StyleMap["CENTER_GRID_STYLE"]);
                            dataStart++;

                            avgSteps += _numStepsCoarseCalib[analyte][ledIndex];

                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    // The mean divides by NumWellsPerAnalyte: 24 wells with 48 coarse steps in
                    // total give 2.0.
                    avgSteps = avgSteps / this.Controller.ControllerEO.NumWellsPerAnalyte;
                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, avgSteps, StyleMap["DOUBLE_NUMBER"]);

                    currentRow += 2;


                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Num Steps for Fine Calibration", StyleMap["BOLD_STYLE"]);
                    currentRow += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRow += 1;
                    ledIndex = 0;
                    avgSteps = 0;

                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRow, _numStepsFineCalib[analyte][ledIndex], StyleMap["CENTER_GRID_STYLE"]);
                            dataStart++;

                            avgSteps += _numStepsFineCalib[analyte][ledIndex];

                            ledIndex++;
                        }
                        currentRow++;
                    }

                    currentRow += 2;

                    avgSteps = avgSteps / this.Controller.ControllerEO.NumWellsPerAnalyte;
                    Xlsxwrapper.SetValue(dataSheetname, outputStart.StartColumn, currentRow, "Average:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(dataSheetname, OpenXMLUtil.ColumnNumberToLabel(2), currentRow, avgSteps, StyleMap["DOUBLE_NUMBER"]);

                    currentRow += 2;


                }


                /////// OFFSET SEARCH DATA /////

                DefinedNameVal offSetDataStart = Xlsxwrapper.GetDefinedNameByKey("OFFSETSEARCHDATA");

                // Offset search sheet: one block per analyte. Each channel gets three columns, and
                // its iterations run downward from a shared start row.
                string offsetDataSheetName = offSetDataStart.SheetName;

                UInt32 offSetCurrentRow = UInt32.Parse(offSetDataStart.StartRow);
                // maxOffSetRow tracks the row just below the deepest one used so far. Each analyte
                // header is written one row below it, so analyte blocks never overlap.
                UInt32 maxOffSetRow = offSetCurrentRow - 1;
                UInt32 tempOffSetRow = 0;

                foreach (string analyte in this.Controller.ControllerEO.GetAvailableAnalytes())
                {
                    offSetCurrentRow = maxOffSetRow + 1;

                    Xlsxwrapper.SetValue(offsetDataSheetName, offSetDataStart.StartColumn, offSetCurrentRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(2), offSetCurrentRow, analyte, StyleMap["NORMAL_STYLE"]);
                    offSetCurrentRow += 1;

                    Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(1), offSetCurrentRow, "Itteration", StyleMap["GRID_CENTER_TITLE"]);
                    int dataStartOffSet = 2;
                    // Headers come in triples per channel (OFFSET n, EMISSION n, MESSAGE n), so
                    // channel c occupies columns 2+3c to 4+3c.
                    for (int row = 0; row < this.Controller.ControllerEO.NumChannelsPerAnalyte; row++)
                    {
                        Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet), offSetCurrentRow, "OFFSET " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartOffSet++;

                        Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet), offSetCurrentRow, "EMISSION " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]); 
                        dataStartOffSet++;

                        Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet), offSetCurrentRow, "MESSAGE " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartOffSet++;
                    }

                    offSetCurrentRow ++;

                    // Every channel's iterations start at this same row, side by side.
                    tempOffSetRow = offSetCurrentRow;

                    dataStartOffSet = 2;
                    for (int channel = 0; channel < this.Controller.ControllerEO.NumChannelsPerAnalyte; channel++)
                    {
                        // Channels can have different iteration counts, so the block is as deep as
                        // its longest channel. Channels with 5 and 7 iterations starting at row 10
                        // fill rows 10–16, maxOffSetRow becomes 17, and the next analyte header
                        // lands on row 18.
                        int max = _offsetSearchData[analyte][channel].Emissions.Count;
                        offSetCurrentRow = tempOffSetRow;

                        for (int itteration = 0; itteration < max; itteration++)
                        {
                            // Iteration rows default to the error style and turn good only when
                            // OnCalibrationData recorded a GOOD quality for that iteration; an
                            // iteration never patched keeps UNKNOWN.
                            UInt32 style = (UInt32)StyleMap["GRID_ERROR_STYLE"];

                            if (_offsetSearchData[analyte][channel].Qualities[itteration] == CalibrationQuality.GOOD)
                            {
                                style = (UInt32)StyleMap["GRID_GOOD_STYLE"];
                            }

                            Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(1), offSetCurrentRow, itteration + 1, style);
                            Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet), offSetCurrentRow, _offsetSearchData[analyte][channel].Offsets[itteration], style);
                            Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet + 1), offSetCurrentRow, (long)_offsetSearchData[analyte][channel].Emissions[itteration], style);
                            Xlsxwrapper.SetValue(offsetDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartOffSet + 2), offSetCurrentRow, _offsetSearchData[analyte][channel].Messages[itteration], style);
                            
                            offSetCurrentRow++;
                        }

                        if (offSetCurrentRow > maxOffSetRow)
                            maxOffSetRow = offSetCurrentRow;

                        dataStartOffSet += 3;
                    }
                }

                /////// LED SEARCH DATA /////

                DefinedNameVal ledDataStart = Xlsxwrapper.GetDefinedNameByKey("LEDSEARCHDATA");

                // LED search sheet, laid out like the offset data but with six columns per well.
                // The start row is read from the OFFSETSEARCHDATA range; sheet name and first
                // column come from LEDSEARCHDATA.
                string ledDataSheetName = ledDataStart.SheetName;

                UInt32 ledCurrentRow = UInt32.Parse(offSetDataStart.StartRow);
                UInt32 maxLedRow = ledCurrentRow - 1;
                UInt32 tempLedRow = 0;

                foreach (string analyte in this.Controller.ControllerEO.GetAvailableAnalytes())
                {
                    var analyteObject = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte];

                    ledCurrentRow = maxLedRow + 1;

                    Xlsxwrapper.SetValue(ledDataSheetName, ledDataStart.StartColumn, ledCurrentRow, "Analyte:", StyleMap["BOLD_STYLE"]);
                    Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(2), ledCurrentRow, analyte, StyleMap["NORMAL_STYLE"]);
                    ledCurrentRow += 1;

                    Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(1), ledCurrentRow, "Itteration", StyleMap["GRID_CENTER_TITLE"]);
                    int dataStartLed = 2;
                    // Six header columns per well (STEP, POWER, EMISSION, % Target, REFERENCE,
                    // MESSAGE), so well w occupies columns 2+6w to 7+6w.
                    for (int row = 0; row < this.Controller.ControllerEO.NumWellsPerAnalyte; row++)
                    {
                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "STEP " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;

                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "POWER " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;

                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "EMISSION " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;

                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "% Target " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;

                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "REFERENCE " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;

                        Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, "MESSAGE " + (row + 1).ToString(), StyleMap["GRID_CENTER_TITLE"]);
                        dataStartLed++;
                        
                    }

                    ledCurrentRow++;

                    tempLedRow = ledCurrentRow;

                    dataStartLed = 2;
                    for (int channel = 0; channel < this.Controller.ControllerEO.NumWellsPerAnalyte; channel++)
                    {
                        int max = _ledSearchData[analyte][channel].Emissions.Count;
                        ledCurrentRow = tempLedRow;

                        for (int itteration = 0; itteration < max; itteration++)
                        {
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(1), ledCurrentRow, itteration + 1, StyleMap["CENTER_GRID_STYLE"]);

                            double percent = (((double)_ledSearchData[analyte][channel].Emissions[itteration] - (double)analyteObject.TargetEmissionValue) / (double)analyteObject.TargetEmissionValue) * 100;
                            // All six cells of an iteration share one style, chosen by
                            // GetStyleforData from the search position and the percent from
                            // target.
                            UInt32 UseStyle = GetStyleforData(_ledSearchData[analyte][channel].Positions[itteration], percent);

                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed), ledCurrentRow, _ledSearchData[analyte][channel].Positions[itteration], UseStyle);
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed + 1), ledCurrentRow, _ledSearchData[analyte][channel].Powers[itteration], UseStyle);
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed + 2), ledCurrentRow, _ledSearchData[analyte][channel].Emissions[itteration], UseStyle);
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed + 3), ledCurrentRow, percent, UseStyle);
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed + 4), ledCurrentRow, _ledSearchData[analyte][channel].References[itteration], UseStyle);
                            Xlsxwrapper.SetValue(ledDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStartLed + 5), ledCurrentRow, (string)_ledSearchData[analyte][channel].Messages[itteration], UseStyle);

                            ledCurrentRow++;
                        }

                        if (ledCurrentRow > maxLedRow)
                            maxLedRow = ledCurrentRow;

                        dataStartLed += 6;
                    }

                }



                // The spot/fiber sheet is written when either check was enabled; the grid of a
                // disabled check shows "---" in every cell.
                if (((bool)TestParameters[6].Value == true || (bool)TestParameters[8].Value == true))
                {
                    DefinedNameVal cartDataStart = Xlsxwrapper.GetDefinedNameByKey("FIBERCHECKDATA");

                    string cartDataSheetName = cartDataStart.SheetName;

                    UInt32 currentRowCart = UInt32.Parse(offSetDataStart.StartRow);

                    int ascii = 65;

                    int itter2 = 0;

                    foreach (string analyte in this.Controller.ControllerEO.GetAvailableAnalytes())
                    {

                        Xlsxwrapper.SetValue(cartDataSheetName, cartDataStart.StartColumn, currentRowCart, "Analyte:", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(2), currentRowCart, analyte, StyleMap["CENTER_GRID_STYLE"]);
                        currentRowCart += 2;

                        Xlsxwrapper.SetValue(cartDataSheetName, cartDataStart.StartColumn, currentRowCart, "Spot Detection", StyleMap["BOLD_STYLE"]);
                        currentRowCart += 2;

                        dataStart = 2;
                        for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                        {
                            Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                            dataStart++;
                        }

                        currentRowCart += 1;
                        itter2 = 0;
                        for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            string letter = ((char)(ascii + row)).ToString();

                            Xlsxwrapper.SetValue(cartDataSheetName, cartDataStart.StartColumn, currentRowCart, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                            dataStart = 2;
                            for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                            {
                                if ((bool)TestParameters[6].Value == true)
                                {
                                    // itter2 restarts at 0 for each analyte and indexes
                                    // _cartridgeSpotCheck in the same row-major order CheckFibers
                                    // filled it.
                                    if (_cartridgeSpotCheck[analyte][itter2] == true)
                                    {
                                        Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "GOOD", StyleMap["GRID_GOOD_STYLE"]);
                                    }
                                    else
                                    {
                                        Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "BAD", StyleMap["GRID_ERROR_STYLE"]);
                                    }
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "---", StyleMap["GRID_GOOD_STYLE"]);
                                }
                                dataStart++;
                                itter2++;
                            }
                            currentRowCart++;
                        }

                        currentRowCart += 2;
                    }

                    // Fiber swap is a single grid for all analytes, written once after the
                    // per-analyte spot grids.
                    Xlsxwrapper.SetValue(cartDataSheetName, cartDataStart.StartColumn, currentRowCart, "Fiber Swap", StyleMap["BOLD_STYLE"]);
                    currentRowCart += 2;

                    dataStart = 2;
                    for (int j = 0; j < this.Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, j + 1, StyleMap["GRID_CENTER_TITLE"]);
                        dataStart++;
                    }

                    currentRowCart += 1;
                    itter2 = 0;
                    for (int row = 0; row < this.Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        string letter = ((char)(ascii + row)).ToString();

                        Xlsxwrapper.SetValue(cartDataSheetName, cartDataStart.StartColumn, currentRowCart, letter, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                        dataStart = 2;
                        for (int col = 0; col < this.Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            if ((bool)TestParameters[8].Value == true)
                            {
                                // A false swap flag is the good case: the pH reader stayed at or
                                // below the threshold while the O2 LED was lit.
                                if (_O2pHSwap[itter2] == false)
                                {
                                    Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "GOOD", StyleMap["GRID_GOOD_STYLE"]);
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "BAD", StyleMap["GRID_ERROR_STYLE"]);
                                }
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(cartDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowCart, "---", StyleMap["GRID_GOOD_STYLE"]);
                            }

                            dataStart++;
                            itter2++;
                        }
                        currentRowCart++;
                    }
                }

                // The gain sheet is written only when FineReferenceSearch events were recorded.
                if (_refSearchData.Count > 0)
                {
                    DefinedNameVal gainDataStart = Xlsxwrapper.GetDefinedNameByKey("GAINSEARCHDATA");

                    string gainDataSheetName = gainDataStart.SheetName;

                    UInt32 currentRowGain = UInt32.Parse(offSetDataStart.StartRow);

                    int itter1 = 0;

                    UInt32 MaxCurrentRowGain = currentRowGain;

                    foreach (string analyte in this.Controller.ControllerEO.GetAvailableAnalytes())
                    {

                        Xlsxwrapper.SetValue(gainDataSheetName, gainDataStart.StartColumn, currentRowGain, "Analyte:", StyleMap["BOLD_STYLE"]);
                        Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(2), currentRowGain, analyte, StyleMap["CENTER_GRID_STYLE"]);
                        currentRowGain += 2;

                        Xlsxwrapper.SetValue(gainDataSheetName, gainDataStart.StartColumn, currentRowGain, "Gain Search", StyleMap["BOLD_STYLE"]);
                        currentRowGain += 2;

                        // Gain data starts in column 1 with two columns per well, labelled with
                        // the zero-based well index: "Gain 0"/"Well 0" sit in columns 1 and 2,
                        // "Gain 1"/"Well 1" in 3 and 4.
                        dataStart = 1;
                        for (int wellAdd = 0; wellAdd < this.Controller.ControllerEO.NumWellsPerAnalyte; wellAdd++)
                        {
                            Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowGain, "Gain " + wellAdd.ToString(), StyleMap["GRID_CENTER_TITLE"]);
                            Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart + 1), currentRowGain, "Well " + wellAdd.ToString(), StyleMap["GRID_CENTER_TITLE"]);
                            dataStart += 2;
                        }

                        currentRowGain += 1;
                        dataStart = 1;
                        UInt32 tempRowGain = currentRowGain;
                        
                        for (itter1 = 0; itter1 < this.Controller.ControllerEO.NumWellsPerAnalyte; itter1++)
                        {
                            // Each well's gain iterations start at the same row. MaxCurrentRowGain
                            // keeps the deepest row reached, and the next analyte starts two rows
                            // below it.
                            currentRowGain = tempRowGain;
                            for (int itter2 = 0; itter2 < _refSearchData[analyte][itter1].Gain.Count; itter2++)
                            {
                                if (_refSearchData[analyte][itter1].Success[itter2] == true)
                                {
                                    Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowGain, _refSearchData[analyte][itter1].Gain[itter2], StyleMap["GRID_GOOD_STYLE"]);
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart), currentRowGain, _refSearchData[analyte][itter1].Gain[itter2], StyleMap["GRID_ERROR_STYLE"]);
                                }

                                if (_refSearchData[analyte][itter1].Success[itter2] == true)
                                {
                                    Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart + 1), currentRowGain, _refSearchData[analyte][itter1].References[itter2], StyleMap["GRID_GOOD_STYLE"]);
                                }
                                else
                                {
                                    Xlsxwrapper.SetValue(gainDataSheetName, OpenXMLUtil.ColumnNumberToLabel(dataStart + 1), currentRowGain, _refSearchData[analyte][itter1].References[itter2], StyleMap["GRID_ERROR_STYLE"]);
                                }

                                currentRowGain++;
                            }
                            dataStart += 2;

                            if (currentRowGain > MaxCurrentRowGain)
                                MaxCurrentRowGain = currentRowGain;

                        }

                        currentRowGain = MaxCurrentRowGain + 2;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure while writing is only traced; cells written before it stay in the
                // report.
                TraceHelper.WriteInfo("DoReport; Exception : " + ex.Message);
            }

        }

        #region "HelpingFunctions"

        /// <summary>
        /// Chooses a cell style from a search position and a percent from target. Positions 0 and
        /// up are judged against ValidityPercentage, and −1 against FinalValidityPercentage. Other
        /// negative positions never enter the first branch, so they always get a GOOD_ style.
        /// Example: position 2 at 7% with a 5% limit gives STEP2; position −3 always gives
        /// GOOD_STEP03; positions outside −5..4 fall back to CENTER_GRID_STYLE.
        /// </summary>
        UInt32 GetStyleforData(Int32 position, double prct)
        {
            // Math.Abs makes the check symmetric, so −7% and +7% are treated alike.
            if ((position >= 0 && Math.Abs(prct) > Controller.CalibrationConfig.ValidityPercentage) ||
                (position == -1 && Math.Abs(prct) > Controller.CalibrationConfig.FinalValidityPercentage))
            {
                switch (position)
                {
                    case 0: return StyleMap["STEP0"];
                    case 1: return StyleMap["STEP1"];
                    case 2: return StyleMap["STEP2"];
                    case 3: return StyleMap["STEP3"];
                    case 4: return StyleMap["STEP4"];
                    case -1: return StyleMap["STEP01"];
                    case -2: return StyleMap["STEP02"];
                    case -3: return StyleMap["STEP03"];
                    case -4: return StyleMap["STEP04"];
                    case -5: return StyleMap["STEP05"];
                    default: return StyleMap["CENTER_GRID_STYLE"];
                }
            }
            else
            {
                switch (position)
                {
                    case 0: return StyleMap["GOOD_STEP0"];
                    case 1: return StyleMap["GOOD_STEP1"];
                    case 2: return StyleMap["GOOD_STEP2"];
                    case 3: return StyleMap["GOOD_STEP3"];
                    case 4: return StyleMap["GOOD_STEP4"];
                    case -1: return StyleMap["GOOD_STEP01"];
                    case -2: return StyleMap["GOOD_STEP02"];
                    case -3: return StyleMap["GOOD_STEP03"];
                    case -4: return StyleMap["GOOD_STEP04"];
                    case -5: return StyleMap["GOOD_STEP05"];
                    default: return StyleMap["CENTER_GRID_STYLE"];
                }
            }
        }

        #endregion
        /// <summary>
        /// Runs one calibration pass: reset, cartridge handling, connection wait, motor moves,
        /// Controller.DoCalibration, the optional fiber checks and the final unload. Every helper
        /// used as a condition here (BeginTest, LoadCartridge, UnloadCartridge,
        /// WaitForConnectionTime, GoTo, CheckFibers, CheckAbort) is followed by a return when it
        /// yields true, so true means the run must stop here.
        /// </summary>
        public override void DoTest(object Data)
        {
            // Reset comes first, so the progress total and the result collections match the
            // current parameters before any calibration event is recorded.
            ResetTest();

            if (BeginTest(false))
            {
                return;
            }

            // Makes this test's assay the controller's current one; the analysis later reads its
            // AssayDataSet.
            Controller.CurrentAssay = myCurrentAssay as XfeAssay;

            // Parameter 5 (ClearCalibrationFirst) drops the calibration held by the controller
            // before a new one is made.
            if ((bool)TestParameters[5].Value)
            {
                Controller.ClearCalibration();
            }

            // Parameter 13 is UserInteraction, kept in a local named _UnloadCartridge. When it is
            // false and no cartridge is detected, the run aborts at once instead of prompting for
            // one.
            bool _UnloadCartridge = (bool)TestParameters[13].Value;

            try
            {
                if (Controller.CartridgeDetected == false)
                {
                    if ((_UnloadCartridge == false))
                    {
                        CompleteTest(TestResult.ABORT, "No Cartridge Loaded");
                        return;
                    }
                }
                else
                {
                    // When a cartridge is already loaded, parameter 15 and interaction decide
                    // whether to ask. A No answer unloads the present cartridge first, so the
                    // loading step below runs with a fresh one.
                    if ((bool)TestParameters[15].Value)
                    {
                        if (_UnloadCartridge)
                        {
                            // Cancel aborts the run. Yes keeps the loaded cartridge, so
                            // CartridgeDetected stays true and the loading step below is skipped.
                            TestAnswer temp = AskForUserInput(TestMessageID.DoSubstitute, "A cartridge is already loaded. Do you want to use this cartridge?", TestAnswerType.YesNo);

                            if (temp == TestAnswer.CANCEL)
                            {
                                AbortTest();
                                CompleteTest();
                                return;
                            }
                            else if (temp == TestAnswer.No)
                            {
                                if (UnloadCartridge(_position, _range, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.RequestCartridge, true, true))
                                {
                                    return;
                                }
                            }
                        }
                    }
                }


                // A cartridge is loaded only when none is detected. Parameter 12
                // (ReadTargetsFromBarcode) is passed to LoadCartridge, and parameter 14 decides
                // which of two attention requests it raises.
                if (Controller.CartridgeDetected == false)
                {
                    if ((bool)TestParameters[14].Value)
                    {
                        if (LoadCartridge((bool)TestParameters[12].Value, true, _position, _range, false, "", ClientAttentionRequest.LiquidPlateNotDetectedYesNo, true, true, true, "", true))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (LoadCartridge((bool)TestParameters[12].Value, true, _position, _range, false, "", ClientAttentionRequest.LoadCartridgeNotDetectedYesNo, true, true, true, "", true))
                        {
                            return;
                        }
                    }
                } 

            }
            catch (Exception)
            {
                // Any exception during cartridge preparation ends the run as FAIL before the
                // instrument is moved.
                CompleteTest(TestResult.FAIL, "Exception during Test preparation");
                return;
            }


            // A true return from the wait for the minimum connection time ends the run here.
            if(WaitForConnectionTime())
            {
                return;
            }
            
            // Every LED is switched off before the flap and tray move and the calibration starts.
            Controller.ControllerEO.AllLEDOff();

            // Flap first, then thermal tray; a true return from either GoTo ends the run with the
            // motors wherever they stopped.
            if (GoTo(MotorAxis.FLAP, MotorPosition.OPEN, _position, _range))
                return;

            if (GoTo(MotorAxis.THERMAL_TRAY, MotorPosition.OPEN, _position, _range))
                return;

            // Offset data is cleared again right before calibration, so only this run's offset
            // events are recorded; the handler rebuilds each analyte's entry from its first event.
            _offsetSearchData.Clear();


            try
            {
                // Timing brackets only the DoCalibration call, so _CalibrationDuration excludes
                // cartridge handling and motor moves.
                DateTime startTime = DateTime.Now;

                // The flags after the analyte list are passed by position; the last two are
                // parameters 4 (UseNewCalibration) and 11 (DoPreCalibration). A true return is
                // treated as a failed calibration.
                if (Controller.DoCalibration(
                    Controller.ControllerEO.GetAvailableAnalytes(),
                    true,
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    (bool)TestParameters[4].Value,
                    (bool)TestParameters[11].Value))
                {
                    // On failure the cartridge is unloaded with the CartridgeFailure request, and
                    // only then is the run marked ABORT.
                    UnloadCartridge(_position, _range, "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.CartridgeFailure, false, true);

                    CompleteTest(TestResult.ABORT, "The calibration was not successful.");

                    return;
                }

                DateTime endTime = DateTime.Now;

                _CalibrationDuration = endTime - startTime;

                // Per-phase durations are read from the controller after a successful calibration
                // only; on the failure paths they keep their earlier values.
                _AutozeroDuration = Controller.AutozeroCalibrationDuration;
                _FineDuration = Controller.FineCalibrationDuration; 
                _CoarseDuration = Controller.CoarseCalibrationDuration;
            }
            catch (Exception)
            {
                // An exception from the calibration takes the same unload-then-abort path as a
                // failed calibration.
                UnloadCartridge(_position, _range, "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.CartridgeFailure, false, true);

                CompleteTest(TestResult.ABORT, "Exception was thrown during calibration");
                return;
            }

            // Spot check and fiber swap need the cartridge still in place, so they run before the
            // unload. CheckFibers returns true when it has aborted or failed the run.
            if (CheckFibers())
                return;

            if (CheckAbort())
                return;

            // done with the cartridge    
            if (_UnloadCartridge)
            {
                // Parameter 14 (UnloadCartridge) must also be true for the final unload prompt.
                if ((bool)TestParameters[14].Value)
                {
                    if (UnloadCartridge(_position, _range, "Please remove the cartridge and the calibrant plate from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.RequestCartridge, true, true))
                    {
                        return;
                    }
                }
            }

            CompleteTest();
        }

        /// <summary>
        /// Turns each analyte's calibration grids into statistics and pass flags. A well fails the
        /// test if its status is not GOOD, if its LED ratio to the analyte mean breaks the LED
        /// limits, or if its delta ratio breaks the delta limits; each failure appends a short code
        /// to failureDescription. Spot-check and fiber-swap results count only when all else
        /// passed. A second call without ResetTest throws, because Add meets analytes already
        /// present.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            TestResult result = TestResult.PASS;

            foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                var analyteObject = myCurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte];

                // Running sums and sums of squares: unsuffixed for LED values, 1 for emissions, 2
                // for initial reference deltas, 3 for percent from target.
                double sum = 0;
                double sumSQ = 0;

                double sum1 = 0;
                double sumSQ1 = 0;

                double sum2 = 0;
                double sumSQ2 = 0;

                double sum3 = 0;
                double sumSQ3 = 0;

                double total = 0;

                double result2 = 0;
                double avg = 0;

                double temp = 0;

                for (int i = 0; i < Controller.ControllerEO.NumRowsPerAnalyte; i++)
                {
                    for (int j = 0; j < Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        sum += analyteObject.LedValues[i][j];
                        sumSQ = sumSQ + (analyteObject.LedValues[i][j] * analyteObject.LedValues[i][j]);

                        sum1 += analyteObject.CalibrationEmissionValues[i][j];
                        sumSQ1 = sumSQ1 + (analyteObject.CalibrationEmissionValues[i][j] * analyteObject.CalibrationEmissionValues[i][j]);

                        sum2 += analyteObject.IntialReferenceDeltaValues[i][j];
                        sumSQ2 = sumSQ2 + (analyteObject.IntialReferenceDeltaValues[i][j] * analyteObject.IntialReferenceDeltaValues[i][j]);


                        double prctTemp = (((double)analyteObject.CalibrationEmissionValues[i][j] - (double)analyteObject.TargetEmissionValue) / (double)analyteObject.TargetEmissionValue) * 100;
                        sum3 += prctTemp;
                        sumSQ3 = sumSQ3 + (prctTemp * prctTemp);

                        if (analyteObject.LedStatusValues[i][j] != CalibrationQuality.GOOD)
                        {
                            // Each non-GOOD well appends a code such as " pHR1C3BAD" for row 1,
                            // column 3 of analyte pH.
                            failureDescription += " " + analyte + "R" + i.ToString() + "C" + j.ToString() + "BAD";
                            result = TestResult.FAIL;
                        }

                        total++;
                    }
                }

                if (total > 1)
                {
                    // Sample variance from the sums: (n·Σx² − (Σx)²) / (n(n−1)). For LED values 2
                    // and 4, n=2, Σx=6 and Σx²=20, giving (40−36)/2=2, a standard deviation of
                    // about 1.414 and a mean of 3. With one well or none, variance and mean stay
                    // 0.
                    result2 = (total * sumSQ - (sum * sum)) / (total * (total - 1));
                    avg = sum / total;
                }

                // A variance that is not positive gives a standard deviation of 0, so Math.Sqrt is
                // only called on positive numbers.
                if (result2 > 0)
                {
                    temp = Math.Sqrt(result2);
                }
                else
                {
                    temp = 0;
                }

                _AverageLED.Add(analyte, avg);
                _StdDevLED.Add(analyte, temp);

                List<bool> passValues = new List<bool>();

                for (int i = 0; i < Controller.ControllerEO.NumRowsPerAnalyte; i++)
                {
                    for (int j = 0; j < Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        // Each LED value is judged by its ratio to the mean. With mean 1000 and
                        // limits 0.5 and 2, a value of 2100 gives 2.1 and fails as "DUFFAVG A",
                        // and 400 gives 0.4 and fails as "DUFFAVG B". A ratio exactly on a limit
                        // also fails, because the comparisons use >= and <=.
                        double test = Math.Abs(analyteObject.LedValues[i][j] / avg);

                        if (test >= (double)TestParameters[1].Value || test <= (double)TestParameters[0].Value)
                        {
                            if (test >= (double)TestParameters[1].Value)
                            {
                                failureDescription += " LED" + analyte + "R" + i.ToString() + "C" + j.ToString() + "DUFFAVG A  " + test.ToString();
                            }

                            if (test <= (double)TestParameters[0].Value)
                            {
                                failureDescription += " LED" + analyte + "R" + i.ToString() + "C" + j.ToString() + "DUFFAVG B  " + test.ToString();
                            }

                            passValues.Add(false);
                            result = TestResult.FAIL;
                        }
                        else
                        {
                            passValues.Add(true);
                        }
                    }
                }

                // One flag per well in row-major order, the same order DoReport uses to colour the
                // LED grid.
                _LedAvgTest.Add(analyte, passValues);


                // Reset before each statistic, so when total is 1 or less the previous statistic's
                // values do not carry over.
                result2 = 0;
                avg = 0;

                if (total > 1)
                {
                    result2 = (total * sumSQ1 - (sum1 * sum1)) / (total * (total - 1));
                    avg = sum1 / total;
                }

                if (result2 > 0)
                {
                    temp = Math.Sqrt(result2);
                }
                else
                {
                    temp = 0;
                }

                _AverageEM.Add(analyte, avg);
                _StdDevEM.Add(analyte, temp);


                result2 = 0;
                avg = 0;

                if (total > 1)
                {
                    result2 = (total * sumSQ2 - (sum2 * sum2)) / (total * (total - 1));
                    avg = sum2 / total;
                }

                if (result2 > 0)
                {
                    temp = Math.Sqrt(result2);
                }
                else
                {
                    temp = 0;
                }

                _AverageDelta.Add(analyte, avg);
                _StdDevDelta.Add(analyte, temp);

                passValues = new List<bool>();

                for (int i = 0; i < Controller.ControllerEO.NumRowsPerAnalyte; i++)
                {
                    for (int j = 0; j < Controller.ControllerEO.NumColumnsPerAnalyte; j++)
                    {
                        // The delta top limit always applies. The bottom limit applies only when
                        // the latest InitializeTest call came from the utility, so outside the
                        // utility a very small delta ratio still passes.
                        double test = Math.Abs(analyteObject.IntialReferenceDeltaValues[i][j] / avg);

                        if (test >= (double)TestParameters[3].Value)
                        {
                            failureDescription += " DELTA" + analyte + "R" + i.ToString() + "C" + j.ToString() + "DUFFAVG A  " + test.ToString();

                            passValues.Add(false);
                            result = TestResult.FAIL;
                        }
                        else if (test <= (double)TestParameters[2].Value && _FromUtility)
                        {
                            failureDescription += " DELTA" + analyte + "R" + i.ToString() + "C" + j.ToString() + "DUFFAVG B  " + test.ToString();

                            passValues.Add(false);
                            result = TestResult.FAIL;
                        }
                        else
                        {
                            passValues.Add(true);
                        }
                    }
                }

                _DeltaAvgTest.Add(analyte, passValues);

                result2 = 0;
                avg = 0;

                // Statistics of percent from target feed only the report; they do not affect the
                // result.
                if (total > 1)
                {
                    result2 = (total * sumSQ3 - (sum3 * sum3)) / (total * (total - 1));
                    avg = sum3 / total;
                }

                if (result2 > 0)
                {
                    temp = Math.Sqrt(result2);
                }
                else
                {
                    temp = 0;
                }

                _AveragePrct.Add(analyte, avg);
                _StdDevPrct.Add(analyte, temp);
            }

            // Spot and fiber results are weighed only when the statistical checks above left the
            // result at PASS.
            if ((bool)TestParameters[6].Value == true || (bool)TestParameters[8].Value == true)
            {
                if (result == TestResult.PASS)
                {
                    int itter2 = 0;

                    if ((bool)TestParameters[6].Value == true)
                    {
                        foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
                        {
                            int cartbad = 0;
                            itter2 = 0;

                            if (result == TestResult.FAIL)
                                break;

                            for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                            {
                                if (result == TestResult.FAIL)
                                    break;

                                for (int col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                                {
                                    if (_cartridgeSpotCheck[analyte][itter2] == false)
                                    {
                                        cartbad++;
                                    }

                                    itter2++;
                                }
                            }

                            // An analyte fails the spot check only if every one of its wells was
                            // bad: with 24 wells, 23 bad wells still pass.
                            if (cartbad == Controller.ControllerEO.NumWellsPerAnalyte)
                            {
                                failureDescription += " SPOT" + analyte;
                                result = TestResult.FAIL;
                            }
                        }
                    }

                    itter2 = 0;
                    int finalcount = 0;

                    if ((bool)TestParameters[8].Value == true)
                    {
                        for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            if (result == TestResult.FAIL)
                                break;

                            for (int col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                            {
                                if (_O2pHSwap[itter2] == true)
                                {
                                    finalcount++;
                                }

                                itter2++;

                            }
                        }

                        // In the same way, the fiber-swap check fails only when the pH reading
                        // crossed the threshold for every well.
                        if (finalcount == Controller.ControllerEO.NumWellsPerAnalyte)
                        {
                            failureDescription += " Fiber Swap" ;
                            result = TestResult.FAIL;
                        }
                    }
                }
            }

            // The accumulated codes become the result description that DoReport writes next to the
            // verdict.
            ResultDescription = failureDescription;
            return result;
        }

        /// <summary>
        /// Handles calibration progress events. For Autozero and AutoLED it adds no iterations; it
        /// completes the newest iteration already appended by the offset or LED search handler,
        /// copying its message and, for Autozero, its quality. So the search event must come first:
        /// if no iteration exists yet, the event only advances progress. FineReferenceSearch events
        /// create per-well entries on first sight and append gain, reference and success.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData obj)
        {
            lock (lockObject)
            {
                // Events that arrive while the test is not running are ignored and do not move
                // progress.
                if (Status != TestStatus.Running)
                {
                    return;
                }

                if ((obj.Step == CalibrationStep.Autozero) ||
                    (obj.Step == CalibrationStep.AutoLED) ||
                    (obj.Step == CalibrationStep.FineReferenceSearch))
                {
                    if (Status == TestStatus.Running)
                    {
                        _position++;
                        _searchStepCount++;

                        if (obj.Step == CalibrationStep.Autozero)
                        {
                            if (!_offsetSearchData.ContainsKey(obj.Analyte))
                                return;

                            SetTestProgress("Autozero " + obj.Analyte, _position, _range);

                            // row is the number of iterations recorded so far for this channel;
                            // row−1 is the newest one, which this event completes.
                            int row = _offsetSearchData[obj.Analyte][obj.Channel].Messages.Count;
                            if (row <= 0)
                                return;

                            _offsetSearchData[obj.Analyte][obj.Channel].Messages[row - 1] = obj.Message;
                            _offsetSearchData[obj.Analyte][obj.Channel].Qualities[row - 1] = obj.Quality;
                        }
                        else if (obj.Step == CalibrationStep.AutoLED)
                        {
                            if (!_ledSearchData.ContainsKey(obj.Analyte))
                                return;

                            SetTestProgress("AutoLED " + obj.Analyte, _position, _range);

                            int row = _ledSearchData[obj.Analyte][obj.Channel].Messages.Count;
                            if (row <= 0)
                                return;

                            _ledSearchData[obj.Analyte][obj.Channel].Messages[row - 1] = obj.Message;
                        }
                        else if (obj.Step == CalibrationStep.FineReferenceSearch)
                        {
                            // The inner lock on the same object is re-entrant on this thread and
                            // adds no further exclusion.
                            lock (lockObject)
                            {
                                if (!_refSearchData.ContainsKey(obj.Analyte))
                                {
                                    List<CalibrationReferenceSearchData> temp = new List<CalibrationReferenceSearchData>();
                                    // One entry is created per well, so obj.Channel can index the
                                    // list by well number directly.
                                    for (int row = 0; row < Controller.ControllerEO.NumWellsPerAnalyte; row++)
                                    {
                                        temp.Add(new CalibrationReferenceSearchData(row));
                                    }
                                    _refSearchData.Add(obj.Analyte, temp);
                                }

                                _refSearchData[obj.Analyte][obj.Channel].References.Add(obj.OutputValue);

                                _refSearchData[obj.Analyte][obj.Channel].Gain.Add(obj.SetValue);

                                if (obj.Quality == CalibrationQuality.GOOD)
                                {
                                    _refSearchData[obj.Analyte][obj.Channel].Success.Add(true);
                                }
                                else
                                {
                                    _refSearchData[obj.Analyte][obj.Channel].Success.Add(false);
                                }
                            }
                        }
                    }
                }
                else if (obj.Step == CalibrationStep.LinearReferenceSearch)
                {
                    // LinearReferenceSearch events always advance progress, and their message
                    // completes the newest LED search iteration of that well.
                    _fineLedStepCount++;
                    _position++;

                    SetTestProgress("FINE LED " + obj.Analyte, _position, _range);

                    if (!_ledSearchData.ContainsKey(obj.Analyte))
                        return;

                    int row = _ledSearchData[obj.Analyte][obj.Channel].Messages.Count;
                    if (row <= 0)
                        return;

                    _ledSearchData[obj.Analyte][obj.Channel].Messages[row - 1] = obj.Message;
                }
            }
        }

        /// <summary>
        /// Appends one offset-search iteration for the analyte's channel: emission and offset cast
        /// to long, plus an empty message and UNKNOWN quality that OnCalibrationData fills in
        /// later. The per-analyte list is created on the first event, one entry per channel, so
        /// obj.Channel indexes it directly. The Running check happens before the lock is taken.
        /// </summary>
        private void OnCalibrationOffsetSearchData(CalibrationOffsetSearchEventData obj)
        {
            if (Status != TestStatus.Running)
            {
                return;
            }
            
            lock (lockObject)
            {
                if (!_offsetSearchData.ContainsKey(obj.Analyte))
                {
                    List<CalibrationOffsetSearchData> temp = new List<CalibrationOffsetSearchData>();

                    for (int i = 0; i < Controller.ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        temp.Add(new CalibrationOffsetSearchData(i));
                    }

                    _offsetSearchData.Add(obj.Analyte, temp);
                }

                _offsetSearchData[obj.Analyte][obj.Channel].Emissions.Add((long)obj.Emission);
                _offsetSearchData[obj.Analyte][obj.Channel].Offsets.Add((long)obj.Offset);
                _offsetSearchData[obj.Analyte][obj.Channel].Messages.Add("");
                _offsetSearchData[obj.Analyte][obj.Channel].Qualities.Add(CalibrationQuality.UNKNOWN);
            }
        }

        /// <summary>
        /// Appends one LED search iteration to the well given by obj.LEDIndex, with an empty
        /// message to be completed by OnCalibrationData. The first event for an analyte creates its
        /// per-well lists together with the coarse and fine step counters, all zeroed.
        /// </summary>
        private void OnCalibrationLEDSearchData(CalibrationLEDSearchEventData obj)
        {
            if (Status != TestStatus.Running)
            {
                return;
            }

            lock (lockObject)
            {
                if (!_ledSearchData.ContainsKey(obj.Analyte))
                {
                    List<CalibrationLEDSearchData> temp = new List<CalibrationLEDSearchData>();
                    List<int> temp1 = new List<int>();
                    List<int> temp2 = new List<int>();
                    for (int i = 0; i < Controller.ControllerEO.NumWellsPerAnalyte; i++)
                    {
                        temp.Add(new CalibrationLEDSearchData(i));
                        temp1.Add(0);
                        temp2.Add(0);
                    }

                    _ledSearchData.Add(obj.Analyte, temp);
                    _numStepsCoarseCalib.Add(obj.Analyte, temp1);
                    _numStepsFineCalib.Add(obj.Analyte, temp2);
                }

                _ledSearchData[obj.Analyte][obj.LEDIndex].Emissions.Add(obj.Emission);
                _ledSearchData[obj.Analyte][obj.LEDIndex].Powers.Add(obj.Power);
                _ledSearchData[obj.Analyte][obj.LEDIndex].References.Add(obj.Reference);
                _ledSearchData[obj.Analyte][obj.LEDIndex].Positions.Add(obj.SearchPosition);
                _ledSearchData[obj.Analyte][obj.LEDIndex].Types.Add(obj.Type);
                _ledSearchData[obj.Analyte][obj.LEDIndex].Messages.Add("");

                // Type 0 iterations count as coarse steps and Type 1 as fine steps; any other type
                // is recorded but counted in neither.
                if (obj.Type == 0)
                {
                    _numStepsCoarseCalib[obj.Analyte][obj.LEDIndex] = _numStepsCoarseCalib[obj.Analyte][obj.LEDIndex] + 1;
                }
                else if (obj.Type == 1)
                {
                    _numStepsFineCalib[obj.Analyte][obj.LEDIndex] = _numStepsFineCalib[obj.Analyte][obj.LEDIndex] + 1;
                }
            }
        }

        /// <summary>
        /// Runs the optional hardware checks after calibration, with the cartridge still loaded. It
        /// returns true when the run has ended, either through a user abort between wells or
        /// through an exception, which completes the test as FAIL; false lets DoTest continue.
        /// Before lighting a well's LED at the test power it saves the LED value, and afterwards
        /// restores it, so the calibrated setting is left as found.
        /// </summary>
        private bool CheckFibers()
        {
            if (((bool)TestParameters[6].Value == false) && ((bool)TestParameters[8].Value == false))
            {
                return false;
            }

            try
            {
                // Spot check: for each well of each analyte, compare the reader's PIN diode value
                // before and while the well's LED is lit at parameter 7 (SpotCheckPower).
                if ((bool)TestParameters[6].Value == true)
                {
                    foreach (string analyte in Controller.ControllerEO.GetAvailableAnalytes())
                    {
                        List<bool> spotCheckResults = new List<bool>();

                        for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                        {
                            for (int col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                            {
                                IXfePoint2D led = Controller.ControllerEO.MapAnalyteOnBoard(analyte, row, col);
                                int r1 = led.Row;
                                int c1 = led.Column;
                                int reader = Controller.ControllerEO.MapChannelOnBoard(analyte, col);
                                BoardAddress bd = Controller.ControllerEO.MapBoard(analyte);

                                // The handle is never signalled, so each WaitOne(800) is simply an
                                // 800 ms pause before the next reading.
                                EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                                waitHandle.Reset();
                                waitHandle.WaitOne(800);

                                // Baseline: the reader's high-gain PIN diode value before the
                                // well's LED is lit.
                                long ped = Controller.ControllerEO.GetHighGainPINDiodeData(bd, reader);

                                long val1 = Controller.ControllerEO.GetLEDValue(bd, r1, c1);

                                Controller.ControllerEO.SetLEDValue(bd, r1, c1, (int)TestParameters[7].Value);

                                Controller.ControllerEO.SetLEDStatus(bd, r1, c1, true);

                                waitHandle.Reset();
                                waitHandle.WaitOne(800);

                                long ped1 = Controller.ControllerEO.GetHighGainPINDiodeData(bd, reader);

                                Controller.ControllerEO.SetLEDStatus(bd, r1, c1, false);

                                Controller.ControllerEO.SetLEDValue(bd, r1, c1, val1);

                                // A pass needs a rise of at least 120 % over the baseline. With a
                                // baseline of 1000, a reading of 2100 is a 110 % rise and fails;
                                // 2300 is 130 % and passes.
                                if (((double)(ped1 - ped) / (double)ped) * 100 < 120)
                                {
                                    spotCheckResults.Add(false);
                                }
                                else
                                {
                                    spotCheckResults.Add(true);
                                }

                                // The abort check comes after the LED has been switched off and
                                // restored, so an abort never leaves it at test power.
                                if (CheckAbort())
                                    return true;

                                _position++;
                                SetTestProgress("Spot Check " + analyte, _position, _range);
                            }
                        }

                        // One flag per well in row-major order; AnalyzeTestResults and DoReport
                        // read them back in the same order.
                        _cartridgeSpotCheck.Add(analyte, spotCheckResults);
                    }
                }

                // Fiber swap: each O2 LED is lit at parameter 9 (FiberSwapTestPower) while the pH
                // board's reader for the same column is read. The analyte names "O2" and "pH" are
                // fixed here.
                if ((bool)TestParameters[8].Value == true)
                {
                    for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                    {
                        for (int col = 0; col < Controller.ControllerEO.NumColumnsPerAnalyte; col++)
                        {
                            IXfePoint2D led = Controller.ControllerEO.MapAnalyteOnBoard("O2", row, col);
                            int r1 = led.Row;
                            int c1 = led.Column;
                            int reader = Controller.ControllerEO.MapChannelOnBoard("pH", col);
                            BoardAddress bd1 = Controller.ControllerEO.MapBoard("O2");
                            BoardAddress bd2 = Controller.ControllerEO.MapBoard("pH");

                            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                            waitHandle.Reset();
                            waitHandle.WaitOne(800);

                            long val1 = Controller.ControllerEO.GetLEDValue(bd1, r1, c1);

                            Controller.ControllerEO.SetLEDValue(bd1, r1, c1, (int)TestParameters[9].Value);

                            Controller.ControllerEO.SetLEDStatus(bd1, r1, c1, true);

                            waitHandle.Reset();
                            waitHandle.WaitOne(800);

                            long val2 = Controller.ControllerEO.GetHighGainPINDiodeData(bd2, reader);

                            Controller.ControllerEO.SetLEDStatus(bd1, r1, c1, false);

                            Controller.ControllerEO.SetLEDValue(bd1, r1, c1, val1);

                            // A reading above parameter 10 (FiberSwapThreshold, default 50000)
                            // flags the well as swapped, so 60000 is flagged and 40000 is not.
                            if (val2 > (long)TestParameters[10].Value)
                            {
                                _O2pHSwap.Add(true);
                            }
                            else
                            {
                                _O2pHSwap.Add(false);
                            }

                            if (CheckAbort())
                                return true;

                            _position++;
                            SetTestProgress("Fiber Swap Check ", _position, _range);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during either check ends the run as FAIL, and true tells DoTest to
                // stop.
                CompleteTest(TestResult.FAIL, "Exception was thrown during calibration");
                return true;
            }

            return false;
        }

        #endregion
    }
}
