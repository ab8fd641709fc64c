/*
 * Checks the LED and reference photodiode circuit of each analyte board by reading every well's
 * reference signal with its LED off and then on, and grading the readings against limits.
 * InitializeTest chooses the limits from the instrument family and from whether the run comes from
 * the utility, and registers them as positional TestParameters. DoTest waits out a five-minute
 * warm-up, picks a row or column channel layout, turns all LEDs off and calls TestLEDs for each
 * analyte. TestLEDs fills the per-analyte dictionaries with per-well readings, per-channel means
 * and pass flags preset to true. AnalyzeTestResults then clears failing flags and builds the
 * failure text, and DoReport writes the verdict, parameters and per-well tables into a spreadsheet
 * template. ResetTest must run before each pass, because TestLEDs adds dictionary keys that would
 * otherwise already exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using System.Threading;
using MIRONO.Infrastructure.Interfaces.Services;
using Test.TestBase;

namespace LEDReferenceTest
{
    /// <summary>
    /// Exported through MEF as ITestInterface so a composition container can discover the test.
    /// Once its imports are set, the container calls OnImportsSatisfied, which fills in the
    /// identity and allocates the result dictionaries.
    /// </summary>
    [Export(typeof(ITestInterface))]
    public class LEDReferenceTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        #region Fields

        #region Test Identification fields

        // The following fields are specific to the test module. They represent information that will
        // be provided by the resource dictionary.
        private static readonly string ASSAY_TEMPLATE_FILE = "LEDReferenceTestTemplateRedux.xlsx";

        #endregion

        #region Test execution and parameter fields
        // The following fields are specific to the test module. They represent internal data recorded by
        // the module during the test's execution or hard-coded parameters used to execute the test.

        private int _O2LEDPower;                    // LED power used to record references when O2 LEDs are on.
        private int _pHLEDPower;                    // LED power used to record references when pH LEDs are on.
        private int _lowOnReferenceLimit;           // Accepted lower limit for recorded references when LED is on.
        private int _highOnReferenceLimit;          // Accepted higher limit for recorded references when LED is on.
        private int _lowOffReferenceLimit;          // Accepted lower limit for recorded references when LED is off.
        private int _highOffReferenceLimit;         // Accepted higher limit for recorded references when LED is off.
        private int _dwellTime;                     // Time to wait after turning the LED on before taking a reference reading.
        private int _position;                      // Used to update progress bar.               
        private int _range;                         // Used to update progress bar.               
        private int _minDelta;                      // Minimum acceptable difference between ON and OFF reference.
        private int _maxDelta;                      // Maximum acceptable difference between ON and OFF reference.
        private double _minAverageDelta;            // Minimum acceptable difference from the calculated average.
        private double _maxAverageDelta;            // Maximum acceptable difference from the calculated average.
        /// <summary>
        /// Computed in InitializeTest as 16 ms per well per analyte, e.g. 96 wells and 2 analytes
        /// give 3072 ms.
        /// </summary>
        private TimeSpan _allLEDOFFTime;            // Amount of time to wait after turning all LED OFF so they turn off.
        /// <summary>
        /// Set in DoTest to false when the instrument reports 24 wells and to true otherwise. When
        /// true, per-channel sums and the average check use the well's column; when false, its row.
        /// </summary>
        private Boolean VerticalChannel;            // This variable tells us if the vertical channel or the horizontal
                                                    // channel contains the union of the rows or column wells.
        // All the dictionaries below contain a value corresponding to one of the analytes in our system. The key is a string
        // containing the name of the analyte.  
        private Dictionary<string, List<int>> _Gains;            // Stores comparator gain used for each well.
        /// <summary>
        /// Like _Gains, the three average dictionaries hold one entry per channel
        /// (NumChannelsPerAnalyte), not per well. TestLEDs sums readings into them and then
        /// divides, so each value is an integer mean truncated toward zero.
        /// </summary>
        private Dictionary<string, List<int>> _OffAverage;       // Stores reference average when LED is OFF.
        private Dictionary<string, List<int>> _OnAverage;        // Stores reference average when LED is ON.
        private Dictionary<string, List<int>> _DeltaAverage;     // Stores difference in reference average when LED is ON and OFF.
        /// <summary>
        /// Per-well lists in row-major order, pos = row * columns + column. This is the order in
        /// which TestLEDs reads the wells and in which AnalyzeTestResults and DoReport walk them.
        /// </summary>
        private Dictionary<string, List<int>> _OffReferences;    // Stores values of recorded references when LED is OFF.
        private Dictionary<string, List<int>> _ONReferences;     // Stores values of recorded references when LED is ON.
        /// <summary>
        /// Each flag starts true when TestLEDs records the well. Only AnalyzeTestResults sets it to
        /// false, and DoReport uses it to choose the error or the good cell style.
        /// </summary>
        private Dictionary<string, List<Boolean>> _OffReferencesPass; // True if the reference was inside the valid range
        private Dictionary<string, List<Boolean>> _ONReferencesPass;  // True if the reference was inside the valid range
        private Dictionary<string, List<Boolean>> _DeltaReferencesPass; // True if the reference was inside the valid range
        private Dictionary<string, List<Boolean>> _AverageReferencesPass; // True if the reference was inside the valid range

        #endregion
 
        #endregion

        #region XFETestInterface Methods

        #region Accessors

        //  The following methods define the interface language of the ITestInterface.
        string ITestInterface.TestName => TestName;
        /// <summary>
        /// These explicit ITestInterface members forward to the base-class properties and methods
        /// of the same name, so callers holding the interface see the state that XFETestBase keeps.
        /// </summary>
        Guid ITestInterface.TestId => TestId;
        string ITestInterface.TestDescription => TestDescription;
        List<string> ITestInterface.FullTestDescription => FullTestDescription;
        List<string> ITestInterface.WhatYouNeed => WhatYouNeed;
        string ITestInterface.TestType => TestType;
        string ITestInterface.TestResultDescription => TestResultDescription;
        TestResult ITestInterface.CurrentTestResult => CurrentTestResult;
        TestStatus ITestInterface.CurrentTestStatus => CurrentTestStatus;
        double ITestInterface.TestPriority => TestPriority;
        bool ITestInterface.TestNeedUser => TestNeedUser;
        double ITestInterface.TestVersion => TestVersion;
        bool ITestInterface.AvailableInUtility => AvailableInUtility;
        /// <summary>
        /// The two settable members write straight through to the base properties.
        /// </summary>
        string ITestInterface.TestOutputFileName { get => TestOutputFileName; set => TestOutputFileName = value; }
        bool ITestInterface.TestUseDefaultResultFileName { get => TestUseDefaultResultFileName; set => TestUseDefaultResultFileName = value; }
        bool ITestInterface.TestIsReleased => TestIsReleased;
        List<TestParameter> ITestInterface.TestParameters => TestParameters;
        bool ITestInterface.TestMandatorySuccess => TestMandatorySuccess;
        string ITestInterface.TestInfo => TestInfo;
        TimeSpan ITestInterface.TestDuration => TestDuration;
        TimeSpan ITestInterface.TestMinimumConnectionTime => TestMinimumConnectionTime;
        List<Guid> ITestInterface.MandatoryTests => MandatoryTests;
        bool ITestInterface.RunningFromUtility => RunningFromUtility;
        string ITestInterface.Notes { get => Notes; set => Notes = value; }
        bool ITestInterface.CanStartNextTest() => CanStartNextTest();
        bool ITestInterface.CanStartTest() => CanStartTest();
        /// <summary>
        /// All four arguments pass unchanged to the base StartTest.
        /// </summary>
        bool ITestInterface.StartTest(bool FromUtility, bool NewLoop = false, int LoopIndex = 0, int NumLoops = 0) =>
            StartTest(FromUtility, NewLoop, LoopIndex, NumLoops);
        bool ITestInterface.ModifyParameter(string Name, object NewValue) => ModifyParameter(Name, NewValue);
        bool ITestInterface.CreateReport() => CreateReport();
        bool ITestInterface.IsTestCompatible() => IsTestCompatible();
        TestParameter ITestInterface.GetParameter(string name) => GetParameter(name);
        void ITestInterface.ResendPreviousRequest() => ResendPreviousRequest();
        
        #endregion

        /// <summary>
        /// Called by MEF after composition. It sets identity and metadata and the supported
        /// instrument descriptors, then allocates the result dictionaries that ResetTest later
        /// clears and TestLEDs fills.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Guid has to always be the same. The hardcoded Guid below guaranties that in case of multiple files.
            // you sohuld not change this value, since a GuId identifies a test not the file name.
            Id = new Guid("{47929F86-B420-4F11-AF21-09DBD59E61D1}");    //This has to be hardcoded. If we allow randomization (new Guid())
                                                                        // a Guid will be assigned for each test parameter. We don't want to duplicate
                                                                        // our test parameters. Another not perfect solution is to assign it in the 
                                                                        // constructor.
            Version = 1.1;
            Name = "LED Reference Test";
            Description = "This test will check the LED/Reference circuit";
            MandatorySuccess = false;
            Priority = 7;
            Type = "LED";
            // Eight instrument descriptors are registered. InitializeTest, DoTest and TestLEDs
            // also treat SpecialPurpose2, SpecialPurpose3 and Vermillion as one family, which gets
            // different limits and gain setup.
            InstrumentList.Add(InstrumentDescriptor.Falco);
            InstrumentList.Add(InstrumentDescriptor.Talon);
            InstrumentList.Add(InstrumentDescriptor.SpecialPurpose2);
            InstrumentList.Add(InstrumentDescriptor.SpecialPurpose3);
            InstrumentList.Add(InstrumentDescriptor.Vermillion);
            InstrumentList.Add(InstrumentDescriptor.Falco_Lite);
            InstrumentList.Add(InstrumentDescriptor.Talon_Lite);
            InstrumentList.Add(InstrumentDescriptor.Vermillion_Lite);
            NeedUser = false;               // This test should not require user input
            Released = false;

            // Allocated only here; every other method only clears these dictionaries or adds to
            // them, so OnImportsSatisfied must have run before ResetTest or TestLEDs.
            _Gains        = new Dictionary<string, List<int>>();
            _OffAverage   = new Dictionary<string, List<int>>();
            _OnAverage    = new Dictionary<string, List<int>>();
            _DeltaAverage = new Dictionary<string, List<int>>();
   
            _OffReferences = new Dictionary<string, List<int>>();
            _ONReferences = new Dictionary<string, List<int>>();

            _OffReferencesPass = new Dictionary<string, List<Boolean>>();
            _ONReferencesPass = new Dictionary<string, List<Boolean>>();
            _DeltaReferencesPass = new Dictionary<string, List<Boolean>>();
            _AverageReferencesPass = new Dictionary<string, List<Boolean>>();

            // 330 seconds is five and a half minutes, reported as the expected duration. The
            // warm-up wait in DoTest alone can take up to five minutes of that.
            Duration = TimeSpan.FromSeconds(330);
            FullTestDescription.Add("This test will check if the references are recording a signal when the LED is ON.");
            FullTestDescription.Add("If the power has not been ON for 5 minutes, wait 5 minutes.");
            FullTestDescription.Add("For Each LED");
            FullTestDescription.Add("- Record reference when OFF.");
            FullTestDescription.Add("- Turn ON LED and wait 800 ms.");
            FullTestDescription.Add("- Record Reference.");
            FullTestDescription.Add("- Turn OFF LED.");
            FullTestDescription.Add("- Check if the recorded references are in the appropriate range.");
        }

        /// <summary>
        /// Runs base.LoadStyles first so the base style entries exist, then adds three named styles
        /// from the base style map. DoReport uses GRID_CENTER_TITLE for column headers and
        /// DOUBLE_NUMBER for gain and average cells.
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();                  // call the base class LoadStyles first

            // Load the cell styles that for this test module from the base style map
            string[] styleNames = new string[]
            {
                "GRID_CENTER_TITLE", "SLOPEDATA", "DOUBLE_NUMBER"
            };
            foreach (string styleName in styleNames)
                StyleMap.Add(styleName, GetStyleRef(styleName));
        }

        /// <summary>
        /// Returns the template file name prefixed with this namespace, i.e.
        /// "LEDReferenceTest.LEDReferenceTestTemplateRedux.xlsx".
        /// </summary>
        public override string GetExportTemplate()
        {
            return $"LEDReferenceTest.{ASSAY_TEMPLATE_FILE}";
        }

        /// <summary>
        /// Runs once per instance, guarded by Initialized. It chooses the LED powers and pass
        /// limits, then registers them as TestParameters; the limits depend on the instrument
        /// family and on FromUtility, as traced below.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                // LED powers are 2000 for O2 and 12000 for pH. They become parameters 0 and 1 and
                // are applied to each well in TestLEDs.
                _O2LEDPower = 2000;
                _pHLEDPower = 12000;
                _lowOnReferenceLimit = 33500;

                // The family SpecialPurpose2, SpecialPurpose3 and Vermillion gets a wider maximum
                // ON minus OFF delta, 13000 against 8000. The ON ceiling is 45500 in both
                // branches.
                if (Controller.Descriptor == InstrumentDescriptor.SpecialPurpose2 ||       // Vermillion
                     Controller.Descriptor == InstrumentDescriptor.SpecialPurpose3 || 
                     Controller.Descriptor == InstrumentDescriptor.Vermillion)
                {
                    _highOnReferenceLimit = 45500;
                    _maxDelta = 13000;
                }
                else
                {
                    _highOnReferenceLimit = 45500;
                    _maxDelta = 8000;
                }
                // Utility-run limits are an OFF reference of 32468..33068, a minimum delta of
                // 2000, and an average band of 50% to 200% of the channel mean delta.
                _lowOffReferenceLimit = 32468;
                _highOffReferenceLimit = 33068;
                _minDelta = 2000;
                _minAverageDelta = 50;
                _maxAverageDelta = 200;

                // Outside the utility the limits widen whatever the family. Because the second
                // assignment to _highOnReferenceLimit runs last, the final values are ON
                // 33500..52767, OFF 30768..34768 and delta 1000..20000.
                if (!FromUtility)
                {
                    _highOnReferenceLimit = 40500;
                    _lowOffReferenceLimit = 30768;
                    _highOffReferenceLimit = 34768;

                    _highOnReferenceLimit = 52767;
                    _minDelta = 1000;
                    _maxDelta = 20000;
                }
                // TestLEDs waits this dwell twice per well, once after switching the LED on and
                // once after switching it off. With 800 ms, each well therefore costs at least 1.6
                // s.
                _dwellTime = 800;

                // These parameters would normally be added to the test setup utility.
                TestParameter O2Power = new TestParameter("O2LEDPower", _O2LEDPower, 2000, 1000, 5000, "", false);
                // The Add order fixes each position that TestLEDs, AnalyzeTestResults and DoReport
                // read: 0 O2LEDPower, 1 pHLEDPower, 2 LowOff, 3 HighOff, 4 LowOn, 5 HighOn, 6
                // WaitTime, 7 and 8 the delta bounds, 9 and 10 the deviation percentages.
                // Inserting or reordering an Add shifts every reader.
                TestParameters.Add(O2Power);
                TestParameter pHPower = new TestParameter("pHLEDPower", _pHLEDPower, 12000, 1000, 10000, "", false);
                TestParameters.Add(pHPower);
                TestParameter lowOffReferenceLimit = new TestParameter("LowOffReferenceLimit", _lowOffReferenceLimit, _lowOffReferenceLimit, 0, 1000, "");
                TestParameters.Add(lowOffReferenceLimit);
                TestParameter hightOffReferenceLimit = new TestParameter("HighOffReferenceLimit", _highOffReferenceLimit, _highOffReferenceLimit, 1000, 5000, "");
                TestParameters.Add(hightOffReferenceLimit);
                TestParameter lowOnReferenceLimit = new TestParameter("LowOnReferenceLimit", _lowOnReferenceLimit, 33500, 1000, 5000, "");
                TestParameters.Add(lowOnReferenceLimit);
                TestParameter hightOnReferenceLimit = new TestParameter("HighOnReferenceLimit", _highOnReferenceLimit, 39500, 1000, 5000, "");
                TestParameters.Add(hightOnReferenceLimit);
                TestParameter dwellTime = new TestParameter("WaitTime", _dwellTime, 800, 500, 1000, "ms");
                TestParameters.Add(dwellTime);
                TestParameter minimumReferenceDelta = new TestParameter("MinimumReferenceDelta", _minDelta, _minDelta, 500, 50000, "");
                TestParameters.Add(minimumReferenceDelta);
                TestParameter maximumReferenceDelta = new TestParameter("MaximumReferenceDelta", _maxDelta, _maxDelta, 500, 50000, "");
                TestParameters.Add(maximumReferenceDelta);
                // The two deviation parameters hold the double fields and are read back with
                // (double) casts; all the others are read with (int).
                TestParameter minimumDeviationFromAverage = new TestParameter("MinimumDeviationFromAverage", _minAverageDelta, 50, 10, 500, "%");
                TestParameters.Add(minimumDeviationFromAverage);
                TestParameter maximumDeviationFromAverage = new TestParameter("MaximumDeviationFromAverage", _maxAverageDelta, 200, 10, 500, "%");
                TestParameters.Add(maximumDeviationFromAverage);

                // Time to wait after all the LED are turned off to make sure they have the time to turn off.
                _allLEDOFFTime = TimeSpan.FromMilliseconds((16 * Controller.ControllerEO.NumWellsPerAnalyte * Controller.ControllerEO.GetAvailableAnalytes().Count));

                // Board, well and channel counts are read from the controller; the well and
                // analyte counts also feed _allLEDOFFTime above.
                int numBoards = Controller.ControllerEO.GetAvailableAnalytes().Count;
                int numWells = Controller.ControllerEO.NumWellsPerAnalyte;
                int numChannels = Controller.ControllerEO.NumChannelsPerAnalyte;

                // Only a SpecialPurpose3 instrument keeps the test available in the utility; every
                // other descriptor clears AvailableInUtility.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.SpecialPurpose3)
                { AvailableInUtility = false; }
            }
        }

        /// <summary>
        /// Runs one pass: reset, start, family-specific gain setup, warm-up wait, channel layout,
        /// all LEDs off, then TestLEDs for each analyte. Early returns after BeginTest, WaitFor or
        /// an aborted TestLEDs leave without calling CompleteTest. Only an AllLEDOff exception
        /// completes the test itself, as FAILED.
        /// </summary>
        public override void DoTest(Object Data)
        {
            // ResetTest clears the per-analyte dictionaries first. TestLEDs uses Dictionary.Add,
            // which throws on a key already present, so a repeated run without this reset would
            // fail on its first analyte.
            ResetTest();
            if (BeginTest(true)) return;

            // Vermillion and Vermillion Lite
            if (Controller.Descriptor == InstrumentDescriptor.SpecialPurpose2 || 
                 Controller.Descriptor == InstrumentDescriptor.SpecialPurpose3 || 
                 Controller.Descriptor == InstrumentDescriptor.Vermillion)
            {
                // On this family the reference gains are set here through special properties, pH
                // to 4 and O2 to 8, and TestLEDs skips SetReferenceGain. Other instruments get the
                // same values per channel in TestLEDs.
                Controller.ControllerEO.SetSpecialProperty(BoardAddress.Bad, "pHReferenceGain", 4);
                Controller.ControllerEO.SetSpecialProperty(BoardAddress.Bad, "O2ReferenceGain", 8);
            }


            // If the power has not been on for 5 minutes, wait until 5 minutes.
            TimeSpan ConnectionTime = Controller.ControllerCommunication.TimeSinceConnection();
            // Waits for the rest of five minutes since connection. For example, a connection of 3
            // min 20 s gives a wait of 1 min 40 s; a true return from WaitFor ends the test here.
            if (ConnectionTime.TotalMinutes < 5)
            {
                TimeSpan remaining = TimeSpan.FromMinutes(5);
                remaining = remaining.Subtract(ConnectionTime);
                if (WaitFor(remaining, 1000)) return;
            }

            // Check if the column wells are in the same channel
            if (Controller.ControllerCommunication.NumberOfWells == 24)
            {
                // A 24-well instrument sums and checks by row (VerticalChannel false), and any
                // other well count by column. The flag must be set before TestLEDs, which reads it
                // for every well.
                VerticalChannel = false;
            }
            else
            {
                VerticalChannel = true;
            }

            try
            {
                // All LEDs start off, so each OFF reading is taken with no LED switched on by this
                // test. Any exception here ends the test as FAILED with a fixed message.
                Controller.ControllerEO.AllLEDOff();
            }
            catch (Exception) { CompleteTest(TestResult.FAILED, "Exception was thrown during test preparation"); return; }

            foreach (String Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // A true return means TestLEDs saw an abort. The loop stops and the remaining
                // analytes are not measured.
                if (TestLEDs(Analyte)) return;
            }

            // Reached only when every analyte was measured, so every per-analyte dictionary holds
            // all of its wells.
            CompleteTest();
        }

        /// <summary>
        /// Returns the test to an empty state: base reset, every dictionary cleared, progress at
        /// zero. _range is one step per well per analyte, e.g. 96 wells and 2 analytes give 192,
        /// and TestLEDs counts _position up by one per measured well.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _Gains.Clear();

            _OffReferences.Clear();
            _ONReferences.Clear();
            _OffReferencesPass.Clear();
            _ONReferencesPass .Clear();
            _DeltaReferencesPass.Clear();
            _AverageReferencesPass.Clear();

            _OffAverage.Clear();
            _OnAverage.Clear(); 
            _DeltaAverage.Clear();

            _position = 0;
            _range = Controller.ControllerCommunication.NumberOfWells * Controller.ControllerEO.GetAvailableAnalytes().Count;

            if (TestParameters.Count > 0)
            {
                int numBoards = Controller.ControllerEO.GetAvailableAnalytes().Count;
                int numWells = Controller.ControllerEO.NumWellsPerAnalyte;
                int numChannels = Controller.ControllerEO.NumChannelsPerAnalyte;
            }
        }

        /// <summary>
        /// Sets fixed text for unknown, success and aborted results. For any other result, such as
        /// FAILED, it returns the ResultDescription already built by AnalyzeTestResults unchanged.
        /// </summary>
        public override string GetResultDescription()
        {
            if (Result == TestResult.UNKNOWN_RESULT)
            {
                ResultDescription = "Result is unknown";
                return ResultDescription;
            }

            if (Result == TestResult.SUCCESS)
            {
                ResultDescription = "Test is completed. No failure.";
                return ResultDescription;
            }

            else if (Result == TestResult.ABORTED)
            {
                ResultDescription = "Test Aborted";
                return ResultDescription;
            }
            return ResultDescription;
        }

        /// <summary>
        /// Grades every well of every analyte with four checks and returns FAILED if any check
        /// fails, otherwise SUCCESS. Each failure clears that well's pass flag and sets a
        /// per-analyte flag; afterwards one sentence per failed check type is appended to
        /// ResultDescription, which starts empty.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            TestResult auxResult = TestResult.SUCCESS;

            ResultDescription = "";

            foreach (String Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                int rows = Controller.ControllerEO.NumRowsPerAnalyte;
                int columns = Controller.ControllerEO.NumColumnsPerAnalyte;
                BoardAddress Board = Controller.ControllerEO.MapBoard(Analyte);

                int pos = 0;
                Boolean offRefErrors, onRefErrors, deltaRefErrors, averageDeltaErrors;
                offRefErrors = onRefErrors = deltaRefErrors = averageDeltaErrors = false;
                // Walks the wells in the same row-major order in which TestLEDs recorded them, so
                // pos lines up with the stored lists.
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        // The OFF check uses parameters 2 and 3 as inclusive bounds, so a reading
                        // equal to a bound passes.
                        if (_OffReferences[Analyte][pos] < (int)TestParameters[2].Value
                             || _OffReferences[Analyte][pos] > (int)TestParameters[3].Value)
                        {
                            _OffReferencesPass[Analyte][pos] = false;
                            auxResult = TestResult.FAILED;
                            offRefErrors = true;
                        }

                        // The ON check uses parameters 4 and 5 the same way.
                        if (_ONReferences[Analyte][pos] < (int)TestParameters[4].Value
                             || _ONReferences[Analyte][pos] > (int)TestParameters[5].Value)
                        {
                            _ONReferencesPass[Analyte][pos] = false;
                            auxResult = TestResult.FAILED;
                            onRefErrors = true;
                        }

                        // The delta is ON minus OFF, checked against parameters 7 and 8. For
                        // example, ON 40000 and OFF 33000 give 7000, which passes the utility
                        // limits of 2000..8000 on an instrument outside the Vermillion family.
                        int delta = _ONReferences[Analyte][pos] - _OffReferences[Analyte][pos];
                        if (delta < (int)TestParameters[7].Value
                             || delta > (int)TestParameters[8].Value)
                        {
                            _DeltaReferencesPass[Analyte][pos] = false;
                            auxResult = TestResult.FAILED;
                            deltaRefErrors = true;
                        }

                        // The allowed band is the channel's mean delta scaled by the two
                        // percentages. With a mean of 6000, 50% and 200% give 3000..12000, so a
                        // well delta of 2500 fails.
                        Double lowAverageDelta, highAverageDelta;
                        // The channel index follows the layout, column when VerticalChannel and
                        // row otherwise, matching how TestLEDs summed the averages.
                        if (VerticalChannel)
                        {
                            lowAverageDelta = (_DeltaAverage[Analyte][column] * (double)TestParameters[9].Value) / 100;
                            highAverageDelta = (_DeltaAverage[Analyte][column] * (double)TestParameters[10].Value) / 100;
                        }
                        else
                        {
                            lowAverageDelta = (_DeltaAverage[Analyte][row] * (double)TestParameters[9].Value) / 100;
                            highAverageDelta = (_DeltaAverage[Analyte][row] * (double)TestParameters[10].Value) / 100;
                        }

                        if ((double)delta < lowAverageDelta || (double)delta > highAverageDelta)
                        {
                            _AverageReferencesPass[Analyte][pos] = false;
                            auxResult = TestResult.FAILED;
                            averageDeltaErrors = true;
                        }

                        pos++;
                    }
                }

                // Messages are appended per analyte, so failures on two analytes produce sentences
                // for each, in analyte order.
                if (offRefErrors)
                {
                    String auxString = "Some " + Analyte + " wells have a OFF reference outside the valid range. ";
                    ResultDescription += auxString;
                }

                if (onRefErrors)
                {
                    String auxString = "Some " + Analyte + " wells have a ON reference outside the valid range. ";
                    ResultDescription += auxString;
                }

                if (deltaRefErrors)
                {
                    String auxString = "Some " + Analyte + " wells have a reference delta outside the valid range. ";
                    ResultDescription += auxString;
                }

                if (averageDeltaErrors)
                {
                    String auxString = "Some " + Analyte + " wells have a reference delta average outside the valid range. ";
                    ResultDescription += auxString;
                }
            }
            return auxResult;
        }

        /// <summary>
        /// Writes the result workbook: the verdict and description on the FINAL_RESULT row, the
        /// eleven parameters into PARAM1..PARAM11, and, unless aborted or not started, three
        /// per-well tables per analyte from OUTPUTPLACE down. Style keys other than the three added
        /// by LoadStyles come from the base style map.
        /// </summary>
        public override void DoReport()
        {
            DefinedNameVal FINALRESULT = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            // Each verdict gets its own text and style, with TERM_ERROR shown as NOT STARTED. Any
            // other result writes no verdict cell.
            if (Result == TestResult.SUCCESS) Xlsxwrapper.SetValue(FINALRESULT.SheetName, FINALRESULT.StartColumn, uint.Parse(FINALRESULT.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            else if (Result == TestResult.FAILED) Xlsxwrapper.SetValue(FINALRESULT.SheetName, FINALRESULT.StartColumn, uint.Parse(FINALRESULT.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            else if (Result == TestResult.ABORTED) Xlsxwrapper.SetValue(FINALRESULT.SheetName, FINALRESULT.StartColumn, uint.Parse(FINALRESULT.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            else if (Result == TestResult.TERM_ERROR) Xlsxwrapper.SetValue(FINALRESULT.SheetName, FINALRESULT.StartColumn, uint.Parse(FINALRESULT.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);

            // The description goes into spreadsheet column 4 of the same row as the verdict.
            Xlsxwrapper.SetValue(FINALRESULT.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(FINALRESULT.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // PARAM1..PARAM9 are the integer parameters and PARAM10..PARAM11 the two percentage
            // doubles, in TestParameters order.
            Xlsxwrapper.SetValueForNamedRange("PARAM1", (int)TestParameters[0].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM2", (int)TestParameters[1].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM3", (int)TestParameters[2].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM4", (int)TestParameters[3].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM5", (int)TestParameters[4].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM6", (int)TestParameters[5].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM7", (int)TestParameters[6].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM8", (int)TestParameters[7].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM9", (int)TestParameters[8].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM10", (Double)TestParameters[9].Value, null);
            Xlsxwrapper.SetValueForNamedRange("PARAM11", (Double)TestParameters[10].Value, null);

            // Aborted or not-started runs stop after the header and parameters, so none of the
            // per-well dictionaries are read for them.
            if (Result == TestResult.ABORTED || Result == TestResult.TERM_ERROR) return;

            // rowIndex is the running output row. Every table advances it, so the analyte blocks
            // are laid out one below another.
            DefinedNameVal OUTPUTPLACE = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            string sheet    = OUTPUTPLACE.SheetName;
            // The OUTPUTPLACE start row is parsed as an unsigned row number, and its start column
            // holds titles and row letters.
            UInt32 rowIndex = UInt32.Parse(OUTPUTPLACE.StartRow);

            
            foreach (String Analyte in Controller.ControllerEO.GetAvailableAnalytes())
            {
                // Each analyte block has a label row, then the OFF, ON and delta tables. Each
                // table has a title, a header of column numbers and one line per well row.
                Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Analyte:", StyleMap["BOLD_STYLE"]);
                Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(2), rowIndex, Analyte, StyleMap["CENTER_GRID_STYLE"]);

                rowIndex += 2;

                // OffReference Output
                Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "OFF Reference", StyleMap["BOLD_STYLE"]);
                rowIndex += 2;
                // Column numbers 1..N go in spreadsheet columns 2..N+1, leaving column 1 for the
                // row letters.
                int columnIndex = 2;
                for (int i = 0; i < Controller.ControllerEO.NumColumnsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, i + 1, StyleMap["GRID_CENTER_TITLE"]);
                    columnIndex++;
                }

                // With 24 wells per analyte, gain and average are written per row as two extra
                // columns on the right. Otherwise they are written per column as two rows under
                // the table.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Gain", StyleMap["CENTER_BOLD_STYLE"]);
                    columnIndex++;
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Average", StyleMap["CENTER_BOLD_STYLE"]);
                }
          
                rowIndex++;
                // 65 is the ASCII code for 'A', so rows are labeled A, B, C and so on.
                int asciiPosition = 65;
                for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                {
                    string r = ((Char)(asciiPosition + row)).ToString();
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, r, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                    columnIndex = 2;
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        // Uses the same row-major formula as the recording, so each cell shows the
                        // reading for that row and column.
                        int pos = (row * Controller.ControllerEO.NumColumnsPerAnalyte) + column;
                        if (!_OffReferencesPass[Analyte][pos])
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _OffReferences[Analyte][pos], StyleMap["GRID_ERROR_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _OffReferences[Analyte][pos], StyleMap["GRID_GOOD_STYLE"]);
                        }
                        columnIndex++;
                    }
                    if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                    {
                        // In this layout the gain and average lists are indexed by row.
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _Gains[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                        columnIndex++;
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _OffAverage[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;
                }

                if (Controller.ControllerEO.NumWellsPerAnalyte != 24)
                {
                    // Writing column gains and average
                    columnIndex = 2;
                    // Non-24 layout: a Gain row and an Average row beneath the table, each value
                    // under its column number.
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Gain", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _Gains[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;

                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Average", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _OffAverage[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                }

                // After the Average row, rowIndex still points at that row, so adding 2 leaves one
                // blank row before the next title. In the 24-well layout it already points past
                // the table, which leaves two.
                rowIndex+=2;

                // ON Reference
                Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "ON Reference", StyleMap["BOLD_STYLE"]);
                rowIndex += 2;
                columnIndex = 2;
                for (int i = 0; i < Controller.ControllerEO.NumColumnsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, i + 1, StyleMap["GRID_CENTER_TITLE"]);
                    columnIndex++;
                }
                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Gain", StyleMap["CENTER_BOLD_STYLE"]);
                    columnIndex++;
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Average", StyleMap["CENTER_BOLD_STYLE"]);
                }

                rowIndex++;
                asciiPosition = 65;
                for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                {
                    string r = ((Char)(asciiPosition + row)).ToString();
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, r, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                    columnIndex = 2;
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        int pos = (row * Controller.ControllerEO.NumColumnsPerAnalyte) + column;
                        // ON cells are styled from the ON pass flag only.
                        if (!_ONReferencesPass[Analyte][pos])
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _ONReferences[Analyte][pos], StyleMap["GRID_ERROR_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _ONReferences[Analyte][pos], StyleMap["GRID_GOOD_STYLE"]);
                        }
                        columnIndex++;
                    }
                    if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _Gains[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                        columnIndex++;
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _OnAverage[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;
                }

                if (Controller.ControllerEO.NumWellsPerAnalyte != 24)
                {
                    // Writing column gains and average
                    columnIndex = 2;
                    // Same Gain and Average rows as under the OFF table, here with the ON means.
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Gain", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _Gains[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;

                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Average", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _OnAverage[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                }
                rowIndex+=2;

                // The Reference Delta table has the same layout, with the mean delta in place of
                // the OFF or ON mean.
                Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Reference Delta", StyleMap["BOLD_STYLE"]);
                rowIndex += 2;

                columnIndex = 2;
                for (int i = 0; i < Controller.ControllerEO.NumColumnsPerAnalyte; i++)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, i + 1, StyleMap["GRID_CENTER_TITLE"]);
                    columnIndex++;
                }

                if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                {
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Gain", StyleMap["CENTER_BOLD_STYLE"]);
                    columnIndex++;
                    Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, "Average", StyleMap["CENTER_BOLD_STYLE"]);
                }

                rowIndex++;
                asciiPosition = 65;
                for (int row = 0; row < Controller.ControllerEO.NumRowsPerAnalyte; row++)
                {
                    string r = ((Char)(asciiPosition + row)).ToString();
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, r, StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

                    columnIndex = 2;
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        int pos = (row * Controller.ControllerEO.NumColumnsPerAnalyte) + column;
                        // A delta cell is marked as an error when either the range check or the
                        // deviation-from-average check failed. The value is recomputed as ON minus
                        // OFF.
                        if (!_DeltaReferencesPass[Analyte][pos] || !_AverageReferencesPass[Analyte][pos])
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _ONReferences[Analyte][pos] - _OffReferences[Analyte][pos], StyleMap["GRID_ERROR_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _ONReferences[Analyte][pos] - _OffReferences[Analyte][pos], StyleMap["GRID_GOOD_STYLE"]);
                        }
                        columnIndex++;
                    }

                    if (Controller.ControllerEO.NumWellsPerAnalyte == 24)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _Gains[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                        columnIndex++;
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex), rowIndex, _DeltaAverage[Analyte][row], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;
                }

                if (Controller.ControllerEO.NumWellsPerAnalyte != 24)
                {
                    // Writing column gains and average
                    columnIndex = 2;
                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Gain", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _Gains[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                    rowIndex++;

                    Xlsxwrapper.SetValue(sheet, OUTPUTPLACE.StartColumn, rowIndex, "Average", StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
                    for (int column = 0; column < Controller.ControllerEO.NumColumnsPerAnalyte; column++)
                    {
                        Xlsxwrapper.SetValue(sheet, OpenXMLUtil.ColumnNumberToLabel(columnIndex + column), rowIndex, _DeltaAverage[Analyte][column], StyleMap["DOUBLE_NUMBER"]);
                    }
                }
                // Two rows of space before the next analyte's block.
                rowIndex += 2;
            }
        }

        /// <summary>
        /// Measures one analyte. It sets up per-channel gains and zeroed sums, then for each well
        /// reads the reference off, lights the LED, reads it on, switches it off and restores its
        /// power. Sums then become integer means and the per-well lists are stored. Returns true
        /// when an abort is seen, false after the last well.
        /// </summary>
        private Boolean TestLEDs(String Analyte)
        {
            int rows            = Controller.ControllerEO.NumRowsPerAnalyte;
            int columns         = Controller.ControllerEO.NumColumnsPerAnalyte;
            BoardAddress Board  = Controller.ControllerEO.MapBoard(Analyte);

            List<int> gains                 = new List<int>();
            List<int> _offReferences        = new List<int>();
            List<int> _onReferences         = new List<int>();
            List<Boolean> _offReferencesReg = new List<Boolean>();
            List<Boolean> _onReferencesReg  = new List<Boolean>();
            List<Boolean> deltaReferencesReg= new List<Boolean>();
            List<Boolean> averageReferencesReg = new List<Boolean>();

            List<int> onAverage     = new List<int>();
            List<int> offAverage    = new List<int>();
            List<int> deltaAverage  = new List<int>();

            // One entry per channel: gain 8 for O2 and 4 for any other analyte, plus zeroed
            // accumulators for the three means.
            for (int column = 0; column < Controller.ControllerEO.NumChannelsPerAnalyte; column++)
            {
                if (Analyte == "O2") { gains.Add(8); }
                else { gains.Add(4); }

                offAverage.Add(0);
                onAverage.Add(0);
                deltaAverage.Add(0);

                // Instruments outside the family get the gain per channel here; the family had it
                // set once in DoTest.
                if (!(Controller.Descriptor == InstrumentDescriptor.SpecialPurpose2 ||       // Vermillion
                     Controller.Descriptor == InstrumentDescriptor.SpecialPurpose3 ||     // Vermillion
                     Controller.Descriptor == InstrumentDescriptor.Vermillion))  // Vermillion Lite
                {
                    Controller.ControllerEO.SetReferenceGain(Board, column, gains[column], false);
                }
            }

            // The same list objects are stored before measuring, so the += updates below write
            // straight into these dictionary entries. These keys are added before the loop and the
            // reference lists only after it, so an abort leaves this analyte with gains and
            // partial sums but no reference entries.
            _Gains.Add(Analyte, gains);
            _OnAverage.Add(Analyte, onAverage);
            _OffAverage.Add(Analyte, offAverage);
            _DeltaAverage.Add(Analyte, deltaAverage);

            int pos = 0; 
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // The analyte's logical row and column are mapped to a board position. The LED
                    // is addressed by row and column, while the reference diode is read by the
                    // board column only.
                    IXfePoint2D wellPos = Controller.ControllerEO.MapAnalyteOnBoard(Analyte, row, column);

                    // Keeps the LED's current power so it can be put back after the ON reading.
                    long originalLEDPowerValue = Controller.ControllerEO.GetLEDValue(Board, wellPos.Row, wellPos.Column);
                    Int32 offReference = (Int32)Controller.ControllerEO.GetReferencePINDiodeData(Board, wellPos.Column);
                    _offReferences.Add(offReference);
                    _offReferencesReg.Add(true);

                    // Only O2 and pH get a test power, from parameters 0 and 1; any other analyte
                    // keeps its existing LED power.
                    if (string.Equals("O2", Analyte))
                    {
                        Controller.ControllerEO.SetLEDValue(Board, wellPos.Row, wellPos.Column, (Int32)TestParameters[0].Value);
                    }
                    else if (string.Equals("pH", Analyte))
                    {
                        Controller.ControllerEO.SetLEDValue(Board, wellPos.Row, wellPos.Column, (Int32)TestParameters[1].Value);
                    }

                    Controller.ControllerEO.SetLEDStatus(Board, wellPos.Row, wellPos.Column, true);
                    // Waits the WaitTime parameter, 800 ms by default, after switching the LED on
                    // and before taking the ON reading.
                    Thread.Sleep((int)TestParameters[6].Value);
                    Int32 onReference = (Int32)Controller.ControllerEO.GetReferencePINDiodeData(Board, wellPos.Column);
                    _onReferences.Add(onReference);
                    _onReferencesReg.Add(true);
                    deltaReferencesReg.Add(true);
                    averageReferencesReg.Add(true);

                    // The LED is switched off and its original power restored before the next
                    // well, so the next OFF reading is taken with this LED off.
                    Controller.ControllerEO.SetLEDStatus(Board, wellPos.Row, wellPos.Column, false);
                    Controller.ControllerEO.SetLEDValue(Board, wellPos.Row, wellPos.Column, originalLEDPowerValue);

                    // Sums go into the well's channel: its column when VerticalChannel is true,
                    // its row otherwise.
                    if (VerticalChannel)
                    {
                        _OnAverage[Analyte][column] += onReference;
                        _OffAverage[Analyte][column] += offReference;
                        _DeltaAverage[Analyte][column] += onReference - offReference;
                    }
                    else
                    {
                        _OnAverage[Analyte][row] += onReference;
                        _OffAverage[Analyte][row] += offReference;
                        _DeltaAverage[Analyte][row] += onReference - offReference;
                    }

                    // A second wait of the same length follows switching off, before the next
                    // well's OFF reading. With 800 ms this gives at least 1.6 s per well, e.g.
                    // about 154 s for 96 wells.
                    Thread.Sleep((int)TestParameters[6].Value);
                    _position++;
                    SetTestProgress("Testing " + Analyte, _position, _range);
                    // Abort is checked once per well, after progress is updated. Returning true
                    // makes DoTest stop without completing the test.
                    if (CheckAbort()) return true;
                    pos++;
                }
            }

            // Sums become integer means: divided by the row count for column channels and by the
            // column count for row channels. For example, deltas of 5000, 5001, 5002 and 5003 over
            // four rows sum to 20006 and give 5001.
            for (int column = 0; column < Controller.ControllerEO.NumChannelsPerAnalyte; column++)
            {
                if (VerticalChannel)
                {
                    _OnAverage[Analyte][column] /= Controller.ControllerEO.NumRowsPerAnalyte;
                    _OffAverage[Analyte][column] /= Controller.ControllerEO.NumRowsPerAnalyte;
                    _DeltaAverage[Analyte][column] /= Controller.ControllerEO.NumRowsPerAnalyte;
                }
                else
                {
                    _OnAverage[Analyte][column] /= Controller.ControllerEO.NumColumnsPerAnalyte;
                    _OffAverage[Analyte][column] /= Controller.ControllerEO.NumColumnsPerAnalyte;
                    _DeltaAverage[Analyte][column] /= Controller.ControllerEO.NumColumnsPerAnalyte;
                }
            }

            // The per-well lists are stored only after every well has been read, together with
            // their all-true pass flags.
            _ONReferences.Add  (Analyte, _onReferences);
            _OffReferences.Add (Analyte, _offReferences);
            _ONReferencesPass.Add(Analyte, _onReferencesReg);
            _OffReferencesPass.Add(Analyte, _offReferencesReg);
            _DeltaReferencesPass.Add(Analyte, deltaReferencesReg);
            _AverageReferencesPass.Add(Analyte, averageReferencesReg);

            return false;
        }

        #endregion
    }
}
