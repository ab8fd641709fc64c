/*
 * Runs one data QC test against an assay on a worker thread, records per-well and per-group
 * results with confidences, and optionally writes an Excel report built from an embedded template.
 * A client calls InitializeTest first, then StartTest or StartQuickTest. The worker thread runs
 * DoTest, which subclasses override between BeginTest and CompleteTest. BeginTest fixes which
 * analytes to record, publishes a Running status event and opens the report. CompleteTest
 * publishes the outcome and closes the report. Parameters round-trip through XML with
 * SaveConfiguration and LoadConfiguration, and virtual hooks let subclasses supply templates,
 * detail text and report sheets.
 */
using System;
using System.Linq;
using System.IO;
using System.Resources;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Events;
using System.Xml;
using DocumentFormat.OpenXml;

using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Instruments;
using MIRONO.Infrastructure;
using Microsoft.Practices.Prism.Modularity;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Practices.Prism.Regions;

namespace DataQCTestBase
{
    /// <summary>
    /// Base class for the QC tests. It owns the result store, the parameter list, the calculators
    /// that supply rates, and the open report file. It also owns the worker thread, which reads and
    /// writes these same fields while the client polls them.
    /// </summary>
    public abstract class DataQCTestBaseClass : IDataQCTestInterface, IDisposable
    {
        // Static variables
        public static readonly string O2Key = "O2";
        /// <summary>
        /// These are the analyte keys that results are filed under. BeginTest defaults to O2 and
        /// pH. SetTestValue and the WellHas checks treat OCR as belonging to O2 and ECAR as
        /// belonging to pH, so a rate key is gated or counted with its raw analyte.
        /// </summary>
        public static readonly string pHKey = "pH";
        public static readonly string OCRKey = "OCR";
        public static readonly string ECARKey = "ECAR";
        public static readonly string PERKey = "PER";

        /// <summary>
        /// These are fixed messages that subclasses can use when a test cannot run on a given
        /// assay. No method in this class uses them directly.
        /// </summary>
        public static readonly string INVALID_ASSAY_TYPE = "Invalid Assay Type.";
        public static readonly string HYPOXIA_ASSAY = "Hypoxia Assay.";
        public static readonly string INVALID_PRESSURE = "Invalid Atmospheric pressure.";
        public static readonly string INVALID_TEMPERATURE = "Invalid Set Temperature.";
        public static readonly string INVALID_PLATE_TYPE = "Invalid Plate Type.";
        public static readonly string INVALID_NUMBER_OF_WELLS = "Invalid number of wells.";
        public static readonly string INVALID_CALCULATION_TYPE = "Invalid Calculation Method.";
        public static readonly string NO_INJECTION = "No Injections in Assay.";

        // ------------
        // Parameters for test construction:
        bool _quickMode;

        //
        // ------
        // test Info
        string _name;
        string _description;

        //
        // ------
        // These get set after the test is done.  internal to the test are the individual sub tests and whatever, but the client grabs these
        // as the results of the whole test.
        DataQCTestResult _results;


        /// <summary>
        /// Set to true by StartTest and read by CanStartTest and CanStartNextTest to refuse
        /// overlapping runs. It can also be set from outside through the Running property.
        /// </summary>
        bool _running;
        IXfeAssay _Assay;
        /// <summary>
        /// The test's tunable parameters. Names are compared case-insensitively by AddParameter,
        /// GetParameter and ModifyParameter, so each name appears at most once regardless of case.
        /// </summary>
        List<TestParameter> _parameters;  // these are DataQC test parameters.
        /// <summary>
        /// Worker thread created by StartTest and aborted by Dispose if it is still alive.
        /// StartTest waits on it before replacing it.
        /// </summary>
        Thread _RunThreadProtocol;        // this is the thread where the test runs.
        /// <summary>
        /// Abort request flag. AbortTest raises it from the client side, CheckAbort consumes it on
        /// the worker side, and BeginTest clears it at the start of every run.
        /// </summary>
        bool _needToAbort;   // this is set when the client wants to interrupt.

        Guid _id;
        bool _initialized;
        double _version;    // what version of the test we are using.

         /// <summary>
         /// Sub-test names for the client. It always starts with "GlobalResults", which keeps the
         /// export's global worksheet key even for tests with no sub-tests.
         /// </summary>
         List<string> _subTestsNames;  // so the client can ask us the sub tests
        /// <summary>
        /// Sub-test metadata keyed by sub-test name. Every result-name string the results store
        /// uses is derived from it as "key:subTest", plus a "*" suffix for group sub-tests.
        /// </summary>
        Dictionary<string, SubtestInfo> _subTestsInfoList;
        /// <summary>
        /// TestCalculator returns this only while background correction is on.
        /// </summary>
        IDataQCCalculator _calculator;   // this object knows how to extract the OCR, pH and ECAR from a protocol.  Its configured from the caller, as they know
        // what types of protocols we are going to be dealing with.  we use it the whole time.
        IDataQCCalculator _calculatorNorm;
        /// <summary>
        /// Calculator without background correction. When background correction is off,
        /// TestCalculator and NormalizedTestCalculator both return this same object.
        /// </summary>
        IDataQCCalculator _calculatorNoCor;

        double _minimumAssayVersion;
        bool _useBackgroundCorrection;
        bool _useNormalization;

        DateTime _testStartTime;

        double _priority;

        /// <summary>
        /// Style indexes keyed by style name. LoadStyles fills this from the opened template, and
        /// every report writer reads it, so it is only valid after StartReport has opened a
        /// workbook.
        /// </summary>
        IDictionary<string, UInt32Value> _stylemap;
        /// <summary>
        /// Spreadsheet wrapper over _outputstream. It is non-null only between a successful
        /// StartReport and EndReport, and every report writer returns early or is skipped when it
        /// is null.
        /// </summary>
        OpenXMLUtil _xlsxwrapper;
        FileStream _outputstream;
        /// <summary>
        /// Per-group report sheets keyed by sheet name. Each entry carries its next free row. The
        /// dictionary is cleared on ResetTest.
        /// </summary>
        Dictionary<string, ReportSheet> _reportSheets;

        string _initError;

        /// <summary>
        /// Analytes recorded in the current run. BeginTest sets it from the thread argument, and
        /// the quick-mode branch of SetTestValue consults it.
        /// </summary>
        public List<string> AnalytesToTest;

        /// <summary>
        /// Outcome of the last CompleteTest call. It stays at its default until the first run
        /// completes.
        /// </summary>
        public TestResult GlobalTestResult;

        /// <summary>
        /// Set from InitializeTest's doExport argument. When false, CreateTestFileName returns an
        /// empty name and no report is produced.
        /// </summary>
        bool _exportQCTest;

        /// <summary>
        /// Filled by MEF composition. BeginTest and CompleteTest publish through it, so the object
        /// must be composed before a test runs.
        /// </summary>
        [Import]
        /// <summary>
        /// Gets and Sets the Session Event Aggregator
        /// </summary>
        public IEventAggregator EventAggregator { get; private set; }

        [Import]
        /// <summary>
        /// Gets and Sets the IXfeMetricsLogService
        /// </summary>
        public IXfeMetricsLogService MetricsLogService { get; set; }

        /// <summary>
        /// This event is static, so all test instances share it. AbortTest calls Set on it; a
        /// ManualResetEvent stays signalled until something resets it, which releases every waiter
        /// at once.
        /// </summary>
        public static ManualResetEvent requestPauseCompletedManualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Clears parameters, results and not-run errors and marks the test uninitialized. A worker
        /// thread that is still alive is aborted, and the reference is dropped so a later StartTest
        /// starts fresh.
        /// </summary>
        public virtual void Dispose()

        {
            _initialized = false;
            _parameters.Clear();
            _results.Clear();
            if (_RunThreadProtocol != null)
            {
                if (_RunThreadProtocol.IsAlive)
                    _RunThreadProtocol.Abort();
                _RunThreadProtocol = null;
            }

            _notRunErrors.Clear();
        }
        ~DataQCTestBaseClass()
        {
            if (Initialized)
                Dispose();

        }
        /// <summary>
        /// Records why parts of the test could not run. It is exposed through ListOfNotRun and
        /// emptied by ResetTest and Dispose.
        /// </summary>
        List<NotRunError> _notRunErrors = new List<NotRunError>();

        /// <summary>
        /// Sets up empty collections and defaults. Background correction starts on and
        /// normalization off, so the corrected calculators are used unless a caller changes
        /// UseBackgroundCorrection.
        /// </summary>
        public DataQCTestBaseClass()
        {
            _name = "";
            _description = "";

            _parameters = new List<TestParameter>();
            _RunThreadProtocol = null;
            _needToAbort = false;
            _id = Guid.Empty;
            _initialized = false;
            _running = false;
            _results = new DataQCTestResult();
            _subTestsNames = new List<string>();
            _subTestsInfoList = new Dictionary<string, SubtestInfo>();
            _useBackgroundCorrection = true;

            //Always add the key for the global results QCTest Export Worksheet (may not have any subtests)
            _subTestsNames.Add("GlobalResults");

            _useNormalization = false;

            _priority = 0;



            _outputstream = null;
            _xlsxwrapper = null;

            _quickMode = false;

            _reportSheets = new Dictionary<string, ReportSheet>();

            _initError = "";
        }

        public List<NotRunError> ListOfNotRun
        {
            get { return _notRunErrors; }
        }
        public bool QuickMode
        {
            get { return _quickMode; }
            set { _quickMode = value; }
        }
        public Dictionary<string, ReportSheet> reportSheets
        {
            get { return _reportSheets; }
        }
        public double Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        public IDataQCCalculator Calculator
        {
            get
            {
                return _calculator;
            }
            set
            {
                _calculator = value;
            }
        }
        public IDataQCCalculator CalculatorNorm
        {
            get
            {
                return _calculatorNorm;
            }
            set
            {
                _calculatorNorm = value;
            }
        }
        public IDataQCCalculator CalculatorNoCorr
        {
            get
            {
                return _calculatorNoCor;
            }
            set
            {
                _calculatorNoCor = value;
            }
        }


        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        public bool Running
        {
            get
            {
                return _running;
            }
            set
            {
                _running = value;
            }
        }

        public bool NeedToAbort
        {
            get
            {
                return _needToAbort;
            }
        }


        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }


        public bool Initialized
        {
            get
            {
                return _initialized;
            }
        }




        public double Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }


        public IDataQCTestResult Results
        {
            get
            {
                return _results;
            }
        }

        public string InitError
        {
            get
            {
                return _initError;
            }
            set
            {
                _initError = value;
            }
        }

        
        public bool UseNormalization
        {
            get
            {
                return _useNormalization;
            }
            set
            {
                _useNormalization = value;
            }
        }

        public bool UseBackgroundCorrection
        {
            get
            {
                return _useBackgroundCorrection;
            }
            set
            {
                _useBackgroundCorrection = value;
            }
        }


        public double TestAssayVersion
        {
            get
            {
                return _minimumAssayVersion;
            }
            set
            {
                _minimumAssayVersion = value;
            }
        }
        public IXfeAssay Assay
        {
            get
            {
                return _Assay;
            }
            set
            {
                _Assay = value;
            }
        }


        public DateTime TestStartTime
        {
            get
            {
                return _testStartTime;
            }
            set
            {
                _testStartTime = value;
            }
        }

        public string Info
        {
            get
            {
                return TestName + " Version: " + Version.ToString();
            }
        }


        /// <summary>
        /// Maps the assay's instrument identifier to a descriptor, comparing lower-cased strings.
        /// Paired identifiers collapse to one family: both 24-well ids give xf24, both 96-well ids
        /// give xf96, and so on. An id not listed, or no assay, yields none. The cast to XfeAssay
        /// assumes the concrete assay type.
        /// </summary>
        public InstrumentDescriptor InstrumentFromAssay()
        {
            if (Assay == null)
                return InstrumentDescriptor.none;

            string instrumentCurrent = (Assay as XfeAssay).Instrument.ToString().ToLower();
            if (instrumentCurrent == InstrumentInfo.Xfe24Id.ToString().ToLower())
                return InstrumentDescriptor.xf24;
            else if (instrumentCurrent == InstrumentInfo.Xfe24hId.ToString().ToLower())
                return InstrumentDescriptor.xf24;
            else if (instrumentCurrent == InstrumentInfo.Xfe96Id.ToString().ToLower())
                return InstrumentDescriptor.xf96;
            else if (instrumentCurrent == InstrumentInfo.Xfe96hId.ToString().ToLower())
                return InstrumentDescriptor.xf96;
            else if (instrumentCurrent == InstrumentInfo.Xfe8Id.ToString().ToLower())
                return InstrumentDescriptor.xf8;
            else if (instrumentCurrent == InstrumentInfo.Xfe8HId.ToString().ToLower())
                return InstrumentDescriptor.xf8;
            else if (instrumentCurrent == InstrumentInfo.Xfe96PId.ToString().ToLower())
                return InstrumentDescriptor.xfp96;
            else if (instrumentCurrent == InstrumentInfo.RalriVikId.ToString().ToLower())
                return InstrumentDescriptor.xfp96;
            else if (instrumentCurrent == InstrumentInfo.Xfe24PId.ToString().ToLower())
                return InstrumentDescriptor.xfp24;
            else if (instrumentCurrent == InstrumentInfo.Xfe24PhId.ToString().ToLower())
                return InstrumentDescriptor.xfp24;

            return InstrumentDescriptor.none;

        }

        /// <summary>
        /// Decodes the plate type from the assay's plate barcode, or returns an empty string when
        /// no assay is set.
        /// </summary>
        public string PlateTypeFromAssay()
        {
            if (Assay == null)
                return "";

            return BarcodeDecoder.GetPlateType((Assay as XfeAssay).PlateBarcode);

        }


        /// <summary>
        /// Chooses the calculator for unnormalized rates from the background-correction flag. The
        /// `as` cast yields null if the configured object is not a DataQCCalculator.
        /// </summary>
        public DataQCCalculator TestCalculator
        {
            get
            {
                if (UseBackgroundCorrection)
                    return _calculator as DataQCCalculator;
                else
                    return _calculatorNoCor as DataQCCalculator;

            }
        }


        /// <summary>
        /// Chooses the normalized calculator the same way. With correction off it falls back to the
        /// uncorrected calculator, which is the same object TestCalculator returns.
        /// </summary>
        public DataQCCalculator NormalizedTestCalculator
        {
            get
            {
                if (UseBackgroundCorrection)
                    return _calculatorNorm as DataQCCalculator;
                else
                    return _calculatorNoCor as DataQCCalculator;

            }
        }

        /// <summary>
        /// Add another parameter
        /// 
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Current"></param>
        /// <param name="Default"></param>
        /// <param name="Min"></param>
        /// <param name="Max"></param>
        /// <param name="Unit"></param>
        /// <param name="Locked"></param>
        /// <returns></returns>
        public bool AddParameter(string Name, object Current, object Default, object Min, object Max, string Unit = "", bool Locked = false)
        {
            // Rejects a name that matches an existing parameter in any letter case: "Threshold" is
            // refused when "threshold" exists. The method then returns false and leaves the
            // existing parameter untouched.
            foreach (TestParameter param in _parameters)
            {
                if (string.Equals(Name.ToLower(), param.Name.ToLower()))
                {
                    return false;
                }
            }
            TestParameter NewParam = new TestParameter(Name, Current, Default, Min, Max, Unit, Locked);
            _parameters.Add(NewParam);
            return true;
        }
        /// <summary>
        /// Add another parameter
        /// 
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Current"></param>
        /// <param name="Default"></param>
        /// <param name="List"></param>
        /// <param name="Locked"></param>
        /// <returns></returns>
        public bool AddParameter(string Name, object Current, object Default, List<object> List, bool Locked = false)
        {
            // This overload builds a parameter whose values come from a fixed list instead of a
            // min/max range. The same case-insensitive duplicate rule applies.
            foreach (TestParameter param in _parameters)
            {
                if (string.Equals(Name.ToLower(), param.Name.ToLower()))
                {
                    return false;
                }
            }
            TestParameter NewParam = new TestParameter(Name, Current, Default, List, Locked);
            _parameters.Add(NewParam);
            return true;
        }
        public string TestName
        {
            get
            {
                return Name;
            }
        }
        public string TestDescription
        {

            get
            {
                return Description;
            }
        }


        public bool TestIsRunning
        {
            get
            {
                return _running;
            }
        }

        public IDataQCTestResult CurrentTestResult
        {
            get
            {
                return Results;

            }
        }


        public Guid TestId
        {
            get
            {
                return Id;
            }
        }


        /// <summary>
        /// These parameters can be changed by the client safely.  We wont crash or be off, these are modifyable.  Anything we use in a calculation domain
        /// concern must have a parameter for control.
        /// </summary>
        public List<TestParameter> TestParameters
        {
            get
            {
                return _parameters;
            }
        }

        public string TestInfo
        {
            get
            {
                return Info;
            }
        }

        public double TestVersion
        {
            get
            {
                return Version;
            }
        }

        public double TestMinimumAssayVersion
        {
            get
            {
                return TestAssayVersion;
            }

        }


        public List<string> SubTestsNames
        {
            get
            {
                return _subTestsNames;
            }
        }

        public Dictionary<string, SubtestInfo> SubTestsInfoList
        {
            get
            {
                return _subTestsInfoList;
            }
        }


        /// <summary>
        /// Registers a sub-test and the result keys it produces. Dictionary.Add throws on a
        /// repeated name. ResetTest must run afterwards for the results store to get the matching
        /// result slots.
        /// </summary>
        public void AddSubTest(string name, SubTestType type, List<string> resultKeys, bool isGroupSubTest = false)
        {
            SubtestInfo subTestInfo = new SubtestInfo(name, type, resultKeys, isGroupSubTest);
            SubTestsInfoList.Add(name, subTestInfo);

        }
        /// <summary>
        /// Only replaces text for an existing sub-test and an existing key in its error-text table.
        /// Unknown names are ignored silently instead of being added.
        /// </summary>
        public void SetSubTestErrorDescription(string subTestName, string key, string description)
        {
            if (!SubTestsInfoList.ContainsKey(subTestName))
                return;

            SubtestInfo subTestInfo = SubTestsInfoList[subTestName];
            if (!subTestInfo.SubTestsErrorText.ContainsKey(key))
                return;

            subTestInfo.SubTestsErrorText[key] = description;
        }
        /// <summary>
        /// Follows the same rule as the error-text setter, applied to the warning-text table.
        /// </summary>
        public void SetSubTestWarningDescription(string subTestName, string key, string description)
        {
            if (!SubTestsInfoList.ContainsKey(subTestName))
                return;

            SubtestInfo subTestInfo = SubTestsInfoList[subTestName];
            if (!subTestInfo.SubTestsWarningText.ContainsKey(key))
                return;

            subTestInfo.SubTestsWarningText[key] = description;
        }
        /// <summary>
        /// Retrieves the textual details of a single subTest summary given a subtest name and well index
        /// </summary>
        /// <param name="SubTestName"></param>
        /// <param name="WellIndex"></param>
        /// <returns></returns>
        public List<string> GetWellSubTestDetails(string SubTestName, int WellIndex)
        {

            // The base class has no per-well summary details, so it always hands back an empty
            // list.
            return new List<string>();
        }
        /// <summary>
        /// this is used in the wizard to populate temperature, etc
        /// </summary>
        /// <param name="SubTestName"></param>
        /// <param name="WellIndex"></param>
        /// <returns></returns>
        public virtual string GetWellSubTestTextDetails(string SubTestName, int WellIndex)
        {
            return "";
        }

        /// <summary>
        /// Builds the combined result name that ResetTest registered, then defers to the virtual
        /// overload. Key "O2" with sub-test "Levels" becomes "O2:Levels".
        /// </summary>
        public List<string> GetWellSubTestErrorDetails(string SubTestName, string key, int WellIndex, IDataQCTestResult results = null)
        {

            string resultName = key + ":" + SubTestName;
            return GetWellSubTestErrorDetails(resultName, WellIndex, results);
        }
        /// <summary>
        /// Subclasses override this to report error text for one well. The base version returns an
        /// empty list. The optional results argument lets a caller query a result set other than
        /// the current one.
        /// </summary>
        public virtual List<string> GetWellSubTestErrorDetails(string SubTestName, int WellIndex, IDataQCTestResult results = null)
        {

            return new List<string>();
        }

        /// <summary>
        /// Builds the "key:subTest" result name and asks the virtual overload which measurements of
        /// the well were in error.
        /// </summary>
        public List<int> GetWellSubTestMeasErrorList(string SubTestName, string key, int WellIndex, IDataQCTestResult results = null)
        {
            string resultName = key + ":" + SubTestName;
            return GetWellSubTestMeasErrorList(resultName, WellIndex, results);

        }
        /// <summary>
        /// The base version reports no erroneous measurements. Overrides return the measurement
        /// numbers of failed ticks or rates for the well.
        /// </summary>
        public virtual List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, IDataQCTestResult results = null)
        {

            return new List<int>();
        }


        /// <summary>
        /// Builds the "key:subTest" name and defers to the virtual warning-details overload.
        /// </summary>
        public List<string> GetWellSubTestWarningDetails(string SubTestName, string key, int WellIndex, IDataQCTestResult results = null)
        {
            string resultName = key + ":" + SubTestName;
            return GetWellSubTestWarningDetails(resultName, WellIndex, results);

        }
        /// <summary>
        /// Builds the "key:subTest" name and defers to the virtual warning-measurement overload.
        /// </summary>
        public List<int> GetWellSubTestMeasWarningList(string SubTestName, string key, int WellIndex, IDataQCTestResult results = null)
        {
            string resultName = key + ":" + SubTestName;

            return GetWellSubTestMeasWarningList(resultName, WellIndex, results);
        }

        /// <summary>
        /// The base version has no warning text. Overrides supply it per well.
        /// </summary>
        public virtual List<string> GetWellSubTestWarningDetails(string SubTestName, int WellIndex, IDataQCTestResult results = null)
        {

            return new List<string>();
        }
        /// <summary>
        /// The base version reports no warning measurements for any well.
        /// </summary>
        public virtual List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, IDataQCTestResult results = null)
        {

            return new List<int>();
        }


        public bool TestUseBackgroundCorrection
        {
            get
            {
                return UseBackgroundCorrection;
            }

        }


        /// <summary>
        /// Normalization is only usable when the selected normalized calculator holds at least one
        /// normalization value. A null or empty table means false.
        /// </summary>
        public bool CanUseNormalizedCalculator
        {
            get
            {
                if ((NormalizedTestCalculator.NormalizationValues == null) ||
                    (NormalizedTestCalculator.NormalizationValues.Count == 0))
                    return false;

                return true;
            }
        }


        /// <summary>
        /// A well is rejected only when normalization is on, normalization values exist, and this
        /// well's value is zero or negative. In every other case the well counts as valid,
        /// including when normalization is off. The well index must fall inside the values table.
        /// </summary>
        public bool IsWellValidForNormalization(int wellIndex)
        {
            if (!UseNormalization)
                return true;

            if ((NormalizedTestCalculator.NormalizationValues == null) ||
                (NormalizedTestCalculator.NormalizationValues.Count == 0))
                return true;

            if (!CanUseNormalizedCalculator)
                return true;

            if (NormalizedTestCalculator.NormalizationValues[wellIndex] <= 0)
                return false;

            return true;

        }


        /// <summary>
        /// Case-insensitive lookup by name. It returns null when there are no parameters or no name
        /// matches.
        /// </summary>
        public TestParameter GetParameter(string name)
        {

            if (TestParameters.Count == 0)
                return null;

            foreach (TestParameter param in TestParameters)
            {
                if (string.Equals(name.ToLower(), param.Name.ToLower()))
                {
                    return param;
                }
            }
            return null;

        }


        /// <summary>
        /// Entry point for the worker thread; Data carries the analyte list. The base version only
        /// brackets an empty run, and subclasses override it to do the real checks between
        /// BeginTest and CompleteTest.
        /// </summary>
        public virtual void DoTest(object Data)
        {
            BeginTest(Data);
            CompleteTest(MIRONO.Infrastructure.Diagnostics.TestResult.Passed, "Test passed");

        }

        /// <summary>
        /// Allows a new start whenever the running flag is clear. This and CanStartTest behave
        /// identically.
        /// </summary>
        public bool CanStartNextTest()
        {

            if (Running)
                return false;

            return true;
        }

        public bool CanStartTest()
        {

            if (Running)
                return false;

            return true;
        }


        /// <summary>
        /// Marks the test running before waiting, so CanStartTest refuses new callers while this
        /// call still waits for the previous run's thread to end. The analyte list travels to
        /// DoTest as the thread's start argument.
        /// </summary>
        public bool StartTest(List<string> Analytes = null)
        {
            Running = true;

            //Thread spinning lock
            while (_RunThreadProtocol != null && _RunThreadProtocol.IsAlive)
            {
                // Polls every two seconds until the previous worker thread has finished. Starting
                // a second thread would let two runs share the same results and report fields.
                Thread.Sleep(2000);
            }

            try
            {
                //Thread safeguard
                if (_RunThreadProtocol != null && _RunThreadProtocol.IsAlive)
                {
                    TraceHelper.WriteError("StartTest; Error in DataQC StartTest Thread is alive and shoud not be.");
                }

                // A new thread is created for each run because a finished Thread cannot be
                // restarted. Any exception from creating or starting it is logged and rethrown to
                // the caller.
                _RunThreadProtocol = new Thread(this.DoTest);
                _RunThreadProtocol.Start(Analytes);
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("StartTest; Error in DataQC StartTest: {0}", ex.Message);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Quick mode changes what SetTestValue returns. CompleteTest switches it back off, so each
        /// quick run needs its own StartQuickTest call.
        /// </summary>
        public bool StartQuickTest(List<string> Analytes = null)
        {
            QuickMode = true;
            StartTest(Analytes);
            return true;
        }


        /// <summary>
        /// Always stores the value first. Outside quick mode the return value is false. In quick
        /// mode it is false for keys whose analyte is not being tested, and true for group-level
        /// values (negative well index). For a well that is not ignored it is also true when
        /// confidence is not exactly 1. For example, O2 at confidence 0.4 on a non-ignored well
        /// returns true, and the same value at confidence 1 returns false.
        /// </summary>
        public bool SetTestValue(string testName, string key,int wellIndex, int rateOrTick, double testValue, double confidence, string text = "", bool isGroupTest = false)
        {

            Results.SetTestValue(testName, key, wellIndex, rateOrTick, testValue, confidence, text, isGroupTest);

            if (QuickMode)  // the check to see if this overrides our calculations, so confidence doesnt break our analysis
            {

                // OCR is tied to O2, so an OCR value is gated by whether O2 is in the tested
                // analyte list. A null list lets every key through.
                if ((key == O2Key) || (key == OCRKey))
                {
                    if(AnalytesToTest!=null && !AnalytesToTest.Contains(O2Key) )
                            return false;

                }

                // ECAR is tied to pH in the same way.
                if ((key == pHKey) || (key == ECARKey))
                {
                    if (AnalytesToTest != null && !AnalytesToTest.Contains(pHKey))
                        return false;

                }

                // A negative index marks a value that belongs to no single well, so it is always
                // flagged in quick mode.
                if (wellIndex < 0)
                    return true;

                // Ignore flags are keyed by the well's display text, so the index is converted
                // before the lookup.
                string wellKey = AssayHelper.GetWellText(Assay as XfeAssay, wellIndex);
               // The temperature test looks up a single "Temperature" ignore flag instead of a
               // per-well one.
               if(TestName != "Temperature")
                { 
                if (!(Assay as XfeAssay).AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellKey) && confidence != 1.0f)
                    return true;
                }
                else
                {
                    if (!(Assay as XfeAssay).AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature") && confidence != 1.0f)
                        return true;
                }

      
            }
            return false;

        }

        /// <summary>
        /// The same logic as the keyed overload, minus the analyte filter. Values for analytes not
        /// under test still count in quick mode.
        /// </summary>
        public bool SetTestValue(string TestName, int WellIndex, int RateOrTick, double TestValue, double Confidence, string Text = "", bool isGroupTest = false)
        {
            Results.SetTestValue(TestName, WellIndex, RateOrTick, TestValue, Confidence, Text, isGroupTest);

            if (QuickMode)  // the check to see if this overrides our calculations, so confidence doesnt break our analysis
            {

                if (WellIndex < 0)
                    return true;

                string wellKey = AssayHelper.GetWellText(Assay as XfeAssay, WellIndex);
                if (!(Assay as XfeAssay).AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellKey) && Confidence != 1.0f)
                    return true;

            }
            return false;
        }

        // signal for the test implementation to bail.
        // this might not work for every test, so we provide a way for the client to see the test is terminated.   
        public virtual void AbortTest()
        {
            // Only raises the request flag; the worker notices it when it next calls CheckAbort.
            // Signalling the shared event also wakes any wait on it, so a paused test can see the
            // abort.
            _needToAbort = true;
            requestPauseCompletedManualResetEvent.Set();
        }

        /// <summary>
        /// Allows the client to edit the test parameter.  The test takes care of its own consistency checks.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="NewValue"></param>
        /// <returns></returns>
        public bool ModifyParameter(string Name, object NewValue)
        {
            // Parameters match case-insensitively. The parameter's own Modify decides whether the
            // value is acceptable, and its result is returned; an unknown name returns false.
            foreach (TestParameter s in _parameters)
            {
                if (string.Equals(Name.ToLower(), s.Name.ToLower()))
                {
                    return s.Modify(NewValue);
                }

            }
            return false;
        }

        /// <summary>
        /// The client uses this to query the test result for individual errors that are non-plate related.   The test result delivers the plate errors and finale diagnosis
        /// as final and cnnot be changed by the client.   We need to deliver the detail to the client in wells though, so that they can build the bitplane maps.
        /// 
        /// The list corresponds the plate wells.
        /// 
        /// </summary>
        public List<ErrorSummary> GetTestErrorsSummary()
        {
            // Walks every sub-test and result key, reading the results list under its
            // "key:subTest" name. The list is indexed by group for group sub-tests and by well
            // otherwise. Each result list must therefore hold at least as many entries as the
            // assay has groups or wells.
            List<ErrorSummary> DetailsList = new List<ErrorSummary>();

            // The counts come from the assay's plate and group list, not from the result lists, so
            // both must describe the same assay.
            int wells = (Assay as XfeAssay).Plate.Wells.Count;
            int groups = (Assay as XfeAssay).Groups.Count;
            foreach (KeyValuePair<string, SubtestInfo> subTest in _subTestsInfoList)
            {

                foreach (string key in subTest.Value.ResultKeys)
                {
                    string resultName = key + ":" + subTest.Key;
                    List<IQCWellResult> resultsList = Results.GetWellsResults(resultName);

                    // Group sub-tests report every result regardless of confidence. Their well
                    // index is -1, marking the entry as group-level.
                    if (subTest.Value.IsGroupSubTest)
                    {
                        for (int gi = 0; gi < groups; gi++)
                        {
                            foreach (KeyValuePair<int, QCResult> result in resultsList[gi].QCResults)
                            {
                                double conf = result.Value.Confidence;



                                // The summary is filled field by field without a constructor. The
                                // compiler accepts this for a struct only once every field is
                                // assigned, so a new field needs a line here.
                                ErrorSummary newItem;
                                newItem.SubTestName = subTest.Key;
                                newItem.TestKey = key;
                                newItem.GroupIndex = gi;
                                newItem.WellIndex = -1;
                                newItem.Value = result.Value.TestValue;
                                newItem.Confidence = conf;
                                DetailsList.Add(newItem);


                            }
                        }
                    }
                    else
                    {
                        // Per-well sub-tests report only failures. A confidence of 0 is an error,
                        // while partial confidences count as warnings and are left out.
                        for (int wellIndex = 0; wellIndex < wells; wellIndex++)
                        {
                            foreach (KeyValuePair<int, QCResult> result in resultsList[wellIndex].QCResults)
                            {
                                double conf = result.Value.Confidence;
                                if (conf == 0)
                                {
                                    ErrorSummary newItem;
                                    newItem.SubTestName = subTest.Key;
                                    newItem.TestKey = key;
                                    newItem.WellIndex = wellIndex;
                                    newItem.GroupIndex = -1;
                                    newItem.Value = result.Value.TestValue;
                                    newItem.Confidence = conf;
                                    DetailsList.Add(newItem);

                                }
                            }
                        }
                    }
                }


            }

            return DetailsList;
        }



        /// <summary>
        /// Workers call this at safe points. When an abort is pending it clears the flag, publishes
        /// an Aborted completion and closes the report, so the caller must stop after a true
        /// result.
        /// </summary>
        public bool CheckAbort()
        {
            if (NeedToAbort)
            {
                _needToAbort = false;
                CompleteTest(TestResult.Aborted, "Test Aborted");
                return true;

            }

            return false;

        }

        /// <summary>
        /// Binds the assay and checks its version stamp. On success it optionally resets the
        /// results so they match this assay's plate and sub-tests. A null assay fails without
        /// setting InitError.
        /// </summary>
        public virtual bool InitializeTest(IXfeAssay assay, bool reset = true, bool doExport = false)
        {
            if (assay == null)
                return false;

            // The assay is stored before the checks, so a failed initialization still leaves it
            // set.
            _Assay = assay;

            // An empty stamp is rejected here because GetAssayVersionStamp cannot convert an empty
            // string.
            if (((_Assay as XfeAssay).VersionStamp == ""))
            {
                _initError = "Empty Version Stamp";
                return false;
            }
            // Stamps older than the test's minimum assay version are refused. With a minimum of
            // 2.3, a stamp of "2.2.9" reads as 2.2 and fails.
            if (GetAssayVersionStamp() < TestAssayVersion)
            {
                _initError = "Invalid Version Stamp";
                return false;
            }
            // This flag decides whether StartReport creates an export file on the next run.
            _exportQCTest = doExport;

            //client does not have to reset test if running consecutive runs
            if (reset)
                ResetTest();

            return true;

        }

        /// <summary>
        /// determines if this assay is new enough to process.   It uses the assay version stamp and the test version stamp (maintained in code)
        /// the code and assay rev must be kept in sync when a new implementation is made.    Call it under these circumstances:  when an implementation 
        /// change is made and the result of the test will change, but has not been rev'd yet.  Or when a fundamentally enough change is made to the assay that 
        /// a new revision of code is made to accommodate the new format.
        /// </summary>
        /// <returns></returns>
        public double GetAssayVersionStamp()
        {
            // Keeps the stamp up to the second dot and parses that prefix with the invariant
            // culture, so a comma decimal setting cannot change the result.
            int count = 0;
            string resultString = "";

            String realVersion = (_Assay as XfeAssay).VersionStamp;
            // For "2.3.17", the characters '2', '.' and '3' are kept. The second '.' pushes the
            // count to 2 and stops the loop, so "2.3" is parsed as 2.3. A stamp with one dot, such
            // as "4.1", is kept whole.
            for (int i = 0; i < realVersion.Length; i++)
            {
                char x = realVersion[i];
                if (x == '.')
                    count++;
                if (count > 1)
                    break;
                resultString = resultString + x.ToString();
            }

            return Convert.ToDouble(resultString, System.Globalization.CultureInfo.InvariantCulture);

        }


        /// <summary>
        /// resets the test
        /// </summary>
        public virtual void ResetTest()
        {

            // Builds the full list of result names for the store. It starts with "GlobalResults",
            // then one entry per sub-test key. For example, key O2 in sub-test "Levels" gives
            // "O2:Levels".
            List<string> subTestKeys = new List<string>();
            subTestKeys.Add("GlobalResults");  // for the Export
            foreach (KeyValuePair<string, SubtestInfo> subTest in _subTestsInfoList)
            {

                foreach (string key in subTest.Value.ResultKeys)
                {
                    string resultName = key + ":" + subTest.Key;
                    // Group sub-tests get a trailing "*", such as "OCR:Levels*", which the results
                    // store receives along with the per-well names.
                    if (subTest.Value.IsGroupSubTest)
                        resultName = resultName + "*";

                    subTestKeys.Add(resultName);
                }

            }
            // Result slots are rebuilt for the current assay, so results from a previous run are
            // replaced instead of accumulated.
            _results.InitResults(_Assay, TestName, subTestKeys);

            // Report sheets and not-run errors belong to one run and are dropped here with the
            // results.
            reportSheets.Clear();
            _notRunErrors.Clear();
        }

        /// <summary>
        /// This can be a graceful exit if there are no analytes, to do.  I.E., Drift and Leak don't use the OCR/ECAR/pH calculation so there is no need to process that part.
        /// Or it is a no-op and doesn't have to be called by the child class.   The child class can assume the base initialization has been done.   
        /// 
        /// if it returns true the caller can skip the part where it parses out the analytes.   If it returns false, then the caller can process the analytes and call SetTestValue
        /// 
        /// </summary>
        /// <returns></returns>
        public bool BeginTest(object Data)

        {
            // Runs on the worker thread at the start of every test. The cast requires the thread
            // argument to be a List<string> or null.
            TraceHelper.WriteDebug("BeginTest; " + TestName + " TESTSTARTED");
            AnalytesToTest = (List<string>)Data;
            // Both a missing list and an empty list fall back to testing O2 and pH.
            if (AnalytesToTest == null)
            {
                AnalytesToTest = new List<string>();
                AnalytesToTest.Add(O2Key);
                AnalytesToTest.Add(pHKey);
            }
            if (AnalytesToTest.Count == 0)
            {
                AnalytesToTest.Add(O2Key);
                AnalytesToTest.Add(pHKey);
            }
            // The results store is told which analytes to keep before any SetTestValue call from
            // the subclass.
            _results.SetAnalytesToRecord(AnalytesToTest);
            _needToAbort = false;
            _testStartTime = System.DateTime.Now;
            // Publishes a Running status carrying the assay's file name, which is how clients
            // learn the worker has started. The event aggregator must have been imported.
            DataQCTestStatusChanged testEvent = EventAggregator.GetEvent<DataQCTestStatusChanged>();
            DataQCTestStatusChange info = new DataQCTestStatusChange(Id, System.IO.Path.GetFileName(Assay.FileName), DataQCTestStatusChangeEventType.Running, null, "");
            testEvent.Publish(info);
            // StartReport needs the assay, version and normalization flag already set. It produces
            // no file unless export was requested at initialization.
            StartReport();



            if (AnalytesToTest.Count == 0)
            {
                return true;
            }


            return false;

        }


        /// <summary>
        /// on completion of the test this has to be called to let the client know they can call the results and show the detailed/summary results.
        /// </summary>
        /// <param name="TResult"></param>
        public virtual void CompleteTest(MIRONO.Infrastructure.Diagnostics.TestResult TResult = MIRONO.Infrastructure.Diagnostics.TestResult.Passed, string RDescription = "")

        {
            // Publishes the final status and ends the run. Only a Passed outcome carries the
            // results object; Aborted and every other outcome send null results.
            TraceHelper.WriteDebug("CompleteTest; " + TestName + " COMPLETETEST " + RDescription);

            DataQCTestStatusChanged testEvent = EventAggregator.GetEvent<DataQCTestStatusChanged>();
            DataQCTestStatusChange info;
            // Every result other than Aborted or Passed is reported as Failed.
            if (TResult == MIRONO.Infrastructure.Diagnostics.TestResult.Aborted)
            {
                info = new DataQCTestStatusChange(Id, System.IO.Path.GetFileName(Assay.FileName), DataQCTestStatusChangeEventType.Aborted, null, RDescription);
            }
            else if (TResult == MIRONO.Infrastructure.Diagnostics.TestResult.Passed)
            {
                info = new DataQCTestStatusChange(Id, System.IO.Path.GetFileName(Assay.FileName), DataQCTestStatusChangeEventType.Passed, _results, RDescription);
            }
            else
            {
                info = new DataQCTestStatusChange(Id, System.IO.Path.GetFileName(Assay.FileName), DataQCTestStatusChangeEventType.Failed, null, RDescription);
            }
            // Recorded before publishing, so handlers of the event can already read the outcome
            // here.
            GlobalTestResult = TResult;
            testEvent.Publish(info);

            // Quick mode lasts for one run only. The report is closed last, after
            // WriteErrorsToReport has had its chance to write.
            QuickMode = false;
            EndReport();
        }



        /// <summary>
        /// A convenience
        /// </summary>
        public int NumBadWells
        {
            get
            {
                return Results.NumBadWells;
            }
        }

        /// <summary>
        /// A convenience
        /// </summary>
        public int NumWarningWells
        {
            get
            {
                return Results.NumWarningWells;
            }
        }
        /// <summary>
        /// Counts warning wells that have no ignore flag under their display text. Ignored wells
        /// are left out of the total.
        /// </summary>
        public int NumWarningWellsNotIgnored
        {
            get
            {
                int num = 0;
                foreach (int wellIndex in Results.WarningWellsList)
                {
                    string wellKey = AssayHelper.GetWellText(Assay as XfeAssay, wellIndex);
                    if (!(Assay as XfeAssay).AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellKey))
                        num++;
                }
                return num;
            }
        }


        /// <summary>
        /// Counts error wells that are not ignored, using the same rule as the warning count. It is
        /// virtual so tests with other ignore rules can override it.
        /// </summary>
        public virtual int NumErrorWellsNotIgnored
        {
            get
            {
                int num = 0;
                foreach (int wellIndex in Results.ErrorWellsList)
                {
                    string wellKey = AssayHelper.GetWellText(Assay as XfeAssay, wellIndex);
                    if (!(Assay as XfeAssay).AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellKey))
                        num++;
                }
                return num;
            }
        }

        /// <summary>
        /// This writes the test and param out into the app.root + xfephd file  so the user can tamper with the values
        /// </summary>
        /// <param name="xmlDoc"></param>
        public void SaveConfiguration(XmlDocument xmlDoc, XmlNode rootNode)
        {
            // Drops a trailing " Test" so the name is a valid XML element name. "Leak Test"
            // becomes element "Leak". LoadConfiguration falls back to the same shortened name.
            string nodeName = TestName;
            if (nodeName.Contains(" Test"))
            {
                nodeName = nodeName.Substring(0, nodeName.Length - 5);

            }

            // A test element is appended under the caller's root, and each parameter becomes a
            // child element of it.
            XmlNode testNode = xmlDoc.CreateElement(nodeName);

            SaveParameters(xmlDoc, testNode);
            rootNode.AppendChild(testNode);

        }

        /// <summary>
        /// Saves the current parameters to the xml file, which is read and interpreted by the dll that loaded and called this test
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="testNode"></param>
        public void SaveParameters(XmlDocument xmlDoc, XmlNode testNode)
        {

            // Each parameter becomes a "Parameter" element. Name, Minimum, Maximum, Editable and
            // Default go in attributes, and the current value goes in the text.
            foreach (TestParameter param in _parameters)
            {

                //param
                XmlNode paramNode = xmlDoc.CreateElement("Parameter");

                //param name
                XmlAttribute nameAttribute = xmlDoc.CreateAttribute("Name");
                nameAttribute.Value = param.Name;
                paramNode.Attributes.Append(nameAttribute);

                //param min
                XmlAttribute minAttribute = xmlDoc.CreateAttribute("Minimum");
                // A missing minimum or maximum still produces the attribute, only with an empty
                // value.
                if (param.Minimum != null)
                    minAttribute.Value = (param.Minimum).ToString();
                paramNode.Attributes.Append(minAttribute);

                //param max
                XmlAttribute maxAttribute = xmlDoc.CreateAttribute("Maximum");
                if (param.Maximum != null)
                    maxAttribute.Value = (param.Maximum).ToString();
                paramNode.Attributes.Append(maxAttribute);

                //param editable
                XmlAttribute EditableAttribute = xmlDoc.CreateAttribute("Editable");
                EditableAttribute.Value = (param.Editable).ToString();
                paramNode.Attributes.Append(EditableAttribute);

                //param default
                XmlAttribute DefaultAttribute = xmlDoc.CreateAttribute("Default");
                DefaultAttribute.Value = (param.Default).ToString();
                paramNode.Attributes.Append(DefaultAttribute);

                // The current value is written as text via ToString, so doubles follow the current
                // culture.
                paramNode.InnerText = (param.Value).ToString();
                testNode.AppendChild(paramNode);
            }

        }

        /// <summary>
        /// Loads the parameter set back into the calc test
        /// </summary>
        /// <param name="testNodes"></param>
        public void LoadConfiguration(XmlNodeList testNodes)
        {
            // Searches each supplied node for "//Tests/<TestName>/Parameter". A name with a space
            // is not a valid XPath step, so that query throws.
            string xmlTestNodeName = "//Tests/" + TestName;

            xmlTestNodeName += "/Parameter";
            foreach (XmlNode node in testNodes)
            {
                XmlNodeList pNodes = null;
                try
                {
                    pNodes = node.SelectNodes(xmlTestNodeName);
                }
                catch
                {
                    // After the throw, " Test" is removed from the path to match the element name
                    // SaveConfiguration wrote. "//Tests/Leak Test/Parameter" becomes
                    // "//Tests/Leak/Parameter". If that query also fails, the node is skipped.
                    if (xmlTestNodeName.Contains(" Test"))
                    {
                        int pos = xmlTestNodeName.IndexOf(" Test");
                        string pathWithoutTest = xmlTestNodeName.Substring(0, pos);
                        pathWithoutTest += xmlTestNodeName.Substring(pos + 5, xmlTestNodeName.Length - pos - 5);

                        try
                        {
                            pNodes = node.SelectNodes(pathWithoutTest);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
                // A node is skipped when both attempts failed, and also when the name has no "
                // Test" to remove.
                if (pNodes == null)
                    continue;
                foreach (XmlNode pNode in pNodes)
                {
                    //First get the param from its name
                    String name = pNode.Attributes["Name"].Value;
                    TraceHelper.WriteDebug("LoadConfiguration; Param Name. " + name);
                    TestParameter testParameter = GetParameter(name);

                    // Only parameters that already exist are updated, and only double and boolean
                    // values are handled; other types in the file are ignored. Every element must
                    // carry a Name attribute.
                    if (testParameter != null)
                    {
                        //Then set the vale of the parameter by type   (make sure we only have these two types in our test)
                        if (testParameter.Value is double)
                        {
                            // Doubles are parsed with the invariant culture. Text that is not a
                            // number throws and stops the load.
                            double value = Convert.ToDouble(pNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                            testParameter.Modify(value);
                        }
                        else if (testParameter.Value is bool)
                        {
                            bool value = false;
                            // Only the exact text "True" means true; "true" or "1" load as false.
                            if (String.Equals(pNode.InnerText, "True"))
                            {
                                value = true;
                            }
                            testParameter.Modify(value);
                        }
                    }
                }

            }
            // Runs once all values are loaded, so a subclass can repair combinations the
            // individual values allow.
            FixConfiguration();
        }

        /// <summary>
        /// Hook for subclasses to adjust loaded parameters. It does nothing here.
        /// </summary>
        public virtual void FixConfiguration()
        {

        }


        /// <summary>
        /// Gets the data back from a test.   GroupID  = -1 for all, selectedWellIndex = -1 for all, dataType is the string needed to get back the data
        /// The subtest name is needed to disamiguate the data. null for subtest means return all subtests.  selectedSubTestName means give me the specified single.
        /// </summary>
        /// <param name="GroupID"></param>
        /// <param name="SelectedWellIndex"></param>
        /// <param name="dataType"></param>
        /// <param name="subTestName"></param>
        /// <returns></returns>
        public virtual Dictionary<int, List<DataPoint>> GetDataFromTest(int GroupID, int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult results = null)
        {
            // The base class has no plottable data. Overrides return points grouped by an integer
            // key.
            return new Dictionary<int, List<DataPoint>>();
        }

        /// <summary>
        /// Counts zero-confidence results for the well under both result names of the analyte
        /// family: O2 and OCR, or pH and ECAR. A missing result list is skipped. Any other data
        /// type finds nothing and returns false.
        /// </summary>
        public bool WellHasErrorsInTest(int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult Results = null)
        {
            // The parameter hides the property of the same name, so `this.Results` is needed to
            // fall back to the current results.
            if (Results == null)
                Results = this.Results;
            bool retVal = false;
            int numErrors = 0;
            List<IQCWellResult> wellResults;
            if ((dataType == O2Key) || (dataType == OCRKey))
            {
                String resultName = O2Key + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    // Result lists are indexed by well, so the index must be in range for every
                    // list that exists.
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        if (result.Value.Confidence == 0.0f)
                            numErrors++;
                    }
                }
                resultName = OCRKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        if (result.Value.Confidence == 0.0f)
                            numErrors++;
                    }
                }
            }
            // pH and ECAR are checked together, the same way O2 and OCR are.
            if ((dataType == pHKey) || (dataType == ECARKey))
            {
                String resultName = pHKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        if (result.Value.Confidence == 0.0f)
                            numErrors++;
                    }
                }
                resultName = ECARKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        if (result.Value.Confidence == 0.0f)
                            numErrors++;
                    }
                }
            }
            // A single zero-confidence measurement under either name is enough to mark the well.
            if (numErrors > 0)
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// The same walk as WellHasErrorsInTest, but it counts warnings instead of errors.
        /// </summary>
        public bool WellHasWarningsInTest(int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult Results = null)
        {
            if (Results == null)
                Results = this.Results;
            bool retVal = false;
            int numWarnings = 0;
            List<IQCWellResult> wellResults;
            if ((dataType == O2Key) || (dataType == OCRKey))
            {
                String resultName = O2Key + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        double conf = result.Value.Confidence;
                        // A warning is any confidence strictly between 0 and 1. Exactly 0 is an
                        // error and exactly 1 is clean, so neither counts here.
                        if ((conf > 0) && (conf < 1))
                            numWarnings++;
                    }
                }
                resultName = OCRKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        double conf = result.Value.Confidence;
                        if ((conf > 0) && (conf < 1))
                            numWarnings++;
                    }
                }
            }
            if ((dataType == pHKey) || (dataType == ECARKey))
            {
                String resultName = pHKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        double conf = result.Value.Confidence;
                        if ((conf > 0) && (conf < 1))
                            numWarnings++;
                    }
                }
                resultName = ECARKey + ":" + subTestName;

                wellResults = Results.GetWellsResults(resultName);
                if (wellResults != null)
                {
                    foreach (KeyValuePair<int, QCResult> result in wellResults[SelectedWellIndex].QCResults)
                    {
                        double conf = result.Value.Confidence;
                        if ((conf > 0) && (conf < 1))
                            numWarnings++;
                    }
                }
            }
            if (numWarnings > 0)
                retVal = true;

            return retVal;
        }



        /// <summary>
        /// Returns the worst analyte that contributed to an error in the well
        /// </summary>
        /// <param name="wellIndex"></param>
        /// <returns></returns>
        public string GetWorstAnalyte(int wellIndex, string subTestName, IDataQCTestResult results = null)
        {
            // Returns the key with the lowest well confidence in the sub-test. It returns an empty
            // string if the sub-test has no keys, and the dictionary lookup throws for an unknown
            // sub-test name.
            string analyte = "";
            // The starting value sits above any stored confidence, so the first key always becomes
            // the initial candidate.
            double conf = 2.0;
            foreach (string key in SubTestsInfoList[subTestName].ResultKeys)
            {
                string resultName = key + ":" + subTestName;
                double val = 0.0;
                if (results == null)
                {
                    val = Results.GetWellConfidence(resultName, wellIndex);
                }
                else
                {
                    val = results.GetWellConfidence(resultName, wellIndex);
                }
                // Strict comparison keeps the earlier key on ties. With O2 at 0.5 and OCR at 0.5,
                // the result is O2.
                if (val < conf)
                {
                    conf = val;
                    analyte = key;
                }
            }

            return analyte;
        }

        public bool ExportTest
        {
            get
            {
                return _exportQCTest;
            }
        }

        /// <summary>
        /// Builds the style table by reading each named style from the opened template. The wrapper
        /// must exist, and every name must resolve to a cell, before any writer uses StyleMap.
        /// </summary>
        public void LoadStyles()
        {
            StyleMap = new Dictionary<string, UInt32Value>()
            {
                {"BOLD_STYLE", GetStyleRef("BOLD_STYLE")},
                {"ITALIC_STYLE", GetStyleRef("ITALIC_STYLE")},
                {"UNDERLINE_STYLE", GetStyleRef("UNDERLINE_STYLE")},
                {"GRID_STYLE", GetStyleRef("GRID_STYLE")},
                {"GAGNAM_STYLE", GetStyleRef("GAGNAM_STYLE")},
                {"GRID_TITLE_STYLE", GetStyleRef("GRID_TITLE_STYLE")},
                {"ERROR_STYLE", GetStyleRef("ERROR_STYLE")},
                {"LOW_KEY_ERROR_STYLE", GetStyleRef("LOW_KEY_ERROR_STYLE")},
                {"GRID_ERROR_STYLE", GetStyleRef("GRID_ERROR_STYLE")},
                {"GRID_GOOD_STYLE", GetStyleRef("GRID_GOOD_STYLE")},
                {"BLUE_FILL_STYLE", GetStyleRef("BLUE_FILL_STYLE")},
                {"RED_FILL_STYLE", GetStyleRef("RED_FILL_STYLE")},
                {"GREEN_FILL_STYLE", GetStyleRef("GREEN_FILL_STYLE")},
                {"ORANGE_FILL_STYLE", GetStyleRef("ORANGE_FILL_STYLE")},
                {"TAN_FILL_STYLE", GetStyleRef("TAN_FILL_STYLE")},
                {"BLUE_FILL_GRID_STYLE", GetStyleRef("BLUE_FILL_GRID_STYLE")},
                {"RED_FILL_GRID_STYLE", GetStyleRef("RED_FILL_GRID_STYLE")},
                {"GREEN_FILL_GRID_STYLE", GetStyleRef("GREEN_FILL_GRID_STYLE")},
                {"ORANGE_FILL_GRID_STYLE", GetStyleRef("ORANGE_FILL_GRID_STYLE")},
                {"TAN_FILL_GRID_STYLE", GetStyleRef("TAN_FILL_GRID_STYLE")},
                {"NORMAL_STYLE", GetStyleRef("NORMAL_STYLE")},
                {"RIGHT_JUSTIFY_STYLE", GetStyleRef("RIGHT_JUSTIFY_STYLE")},
                {"CENTER_STYLE", GetStyleRef("CENTER_STYLE")},
                {"RIGHT_JUSTIFY_BOLD_STYLE", GetStyleRef("RIGHT_JUSTIFY_BOLD_STYLE")},
                {"CENTER_BOLD_STYLE", GetStyleRef("CENTER_BOLD_STYLE")},
                {"RIGHT_JUSTIFY_GRID_STYLE", GetStyleRef("RIGHT_JUSTIFY_GRID_STYLE")},
                {"CENTER_GRID_STYLE", GetStyleRef("CENTER_GRID_STYLE")},
                {"NUMBER_STYLE", GetStyleRef("NUMBER_STYLE")},
                {"NERD_STYLE", GetStyleRef("NERD_STYLE")},
                {"GRID_ABORT_STYLE", GetStyleRef("GRID_ABORT_STYLE")},
                {"REVISION_STYLE", GetStyleRef("REVISION_STYLE")},
                {"GRID_CENTER_TITLE", GetStyleRef("GRID_CENTER_TITLE")},
                {"DOUBLE_NUMBER", GetStyleRef("DOUBLE_NUMBER")},
                {"GOOD_STEP0", GetStyleRef("GOOD_STEP0")},
                {"GOOD_STEP1", GetStyleRef("GOOD_STEP1")},
                {"GOOD_STEP2", GetStyleRef("GOOD_STEP2")},
                {"GOOD_STEP3", GetStyleRef("GOOD_STEP3")},
                {"GOOD_STEP4", GetStyleRef("GOOD_STEP4")},
                {"GOOD_STEP01", GetStyleRef("GOOD_STEP01")},
                {"GOOD_STEP02", GetStyleRef("GOOD_STEP02")},
                {"GOOD_STEP03", GetStyleRef("GOOD_STEP03")},
                {"GOOD_STEP04", GetStyleRef("GOOD_STEP04")},
                {"GOOD_STEP05", GetStyleRef("GOOD_STEP05")},
                {"STEP0", GetStyleRef("STEP0")},
                {"STEP1", GetStyleRef("STEP1")},
                {"STEP2", GetStyleRef("STEP2")},
                {"STEP3", GetStyleRef("STEP3")},
                {"STEP4", GetStyleRef("STEP4")},
                {"STEP01", GetStyleRef("STEP01")},
                {"STEP02", GetStyleRef("STEP02")},
                {"STEP03", GetStyleRef("STEP03")},
                {"STEP04", GetStyleRef("STEP04")},
                {"STEP05", GetStyleRef("STEP05")},

                {"DATE_CELL", GetStyleRef("DATE_CELL")},
                {"TIME_CELL", GetStyleRef("TIME_CELL")}
            };



        }

       /// <summary>
       /// Each style is taken from the style index of the template cell that the wrapper returns
       /// for that defined name.
       /// </summary>
       public DocumentFormat.OpenXml.UInt32Value GetStyleRef(string defname)
        {
            return _xlsxwrapper.GetCell(defname, true).StyleIndex;
        }

        public OpenXMLUtil Xlsxwrapper
        {
            get { return _xlsxwrapper; }
        }

        public IDictionary<string, UInt32Value> StyleMap
        {
            get { return _stylemap; }
            set { _stylemap = value; }
        }

        /// <summary>
        /// Copies the template embedded in this assembly to the export path. The return value is
        /// true when the test has no template, meaning nothing was created, and false after a copy.
        /// </summary>
        private bool CreateExportFile(string exportFileName)
        {
            string testResourceName = GetExportTemplate();

            // An empty resource name is the base-class default and means the test has no report.
            if (testResourceName.Length == 0)
                return true;

            //Get the manifest stream
            using (Stream templateStream = GetType().Assembly.GetManifestResourceStream(testResourceName))
            {
                using (Stream outputStream = File.Create(exportFileName))
                {
                    // The template is copied through an 8 KB buffer until a read returns 0.
                    byte[] buffer = new byte[8 * 1024];
                    int len;
                    while ((len = templateStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outputStream.Write(buffer, 0, len);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty name when export is off. Otherwise it builds a path such as
        /// "QC_&lt;test&gt;_&lt;assay&gt;.xlsx" in a Tests folder two directory levels above the
        /// application data folder, creating the folder if needed.
        /// </summary>
        public string CreateTestFileName()
        {
            if (!ExportTest)
                return "";

            string fileName = "QC_" + TestName + "_" + Assay.Name + ".xlsx";
            var directoryInfo = new DirectoryInfo(XfeSettings.ApplicationDataFolder);
            var sharedRootPath = directoryInfo.Parent.Parent.FullName;
            string path = sharedRootPath + "\\_sh\\Tests\\";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string fullFilename = path + fileName;

            // An existing report of the same name is deleted, so the template copy starts from a
            // fresh file.
            if (File.Exists(fullFilename))
                File.Delete(fullFilename);
            return (path + fileName);
        }

        /// <summary>
        /// Subclasses return the manifest resource name of their workbook template. The empty
        /// default disables reporting.
        /// </summary>
        public virtual string GetExportTemplate()
        {
            return "";
        }

        /// <summary>
        /// Opens a fresh report for this run. It closes any previous stream and wrapper, copies the
        /// template, opens it for writing, loads styles, and writes the general info, in that
        /// order. Each later step depends on the one before it.
        /// </summary>
        public bool StartReport()
        {

            

            string filename = CreateTestFileName();
            if (filename == null || filename.Length == 0)
            {
                return false;
            }
            // Leftovers from an earlier run are released before the file is recreated, so the old
            // handle does not hold the file open.
            if (_outputstream != null)
            {
                _outputstream.Dispose();
                _outputstream = null;
            }
            if (_xlsxwrapper != null)
            {
                _xlsxwrapper.Dispose();
                _xlsxwrapper = null;
            }
            // No template means no report, and the wrapper stays null so all writers skip.
            if (CreateExportFile(filename))
                return false;

            if (!ExportTest) return false;

            // The copied template is opened in place. The wrapper edits the workbook through this
            // stream until EndReport.
            _outputstream = new FileStream(filename, FileMode.OpenOrCreate);
            _xlsxwrapper = new OpenXMLUtil(_outputstream);
            LoadStyles();
            WriteTestGeneralInfo();
            return true;
        }

        /// <summary>
        /// Gives subclasses a last chance to write errors while the workbook is still open. It then
        /// saves, disposing the wrapper before the stream it writes through. When no report is
        /// open, the hook still runs but writers see a null wrapper.
        /// </summary>
        public void EndReport()
        {
            WriteErrorsToReport();

            if (_xlsxwrapper != null)
            {
                _xlsxwrapper.Document.WorkbookPart.Workbook.Save();
                _xlsxwrapper.Dispose();
                _xlsxwrapper = null;
            }
            if (_outputstream != null)
            {
                _outputstream.Dispose();
                _outputstream = null;
            }

        }

        /// <summary>
        /// Fills the template's FILE_NAME and TEST_DATE named ranges. The date is written as an OLE
        /// automation number so the date style shows it as a date.
        /// </summary>
        public virtual void WriteTestGeneralInfo()
        {

            if (_xlsxwrapper == null)
                return;

            _xlsxwrapper.SetValueForNamedRange("FILE_NAME", Assay.Name, null);
            _xlsxwrapper.SetValueForNamedRange("TEST_DATE", System.DateTime.Now.ToOADate(), StyleMap["DATE_CELL"]);

            // The version goes in column 3 of the row named TEST_VERSION, on that name's sheet.
            // The template must define that name or the lookup result is null.
            DefinedNameVal test_version = Xlsxwrapper.GetDefinedNameByKey("TEST_VERSION");
            String sheetname = test_version.SheetName;
            uint rownum = uint.Parse(test_version.StartRow);
             

            _xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(3), rownum, Version, StyleMap["REVISION_STYLE"]);

            // When normalization is on, a marker goes in column 4 of the same row.
            if (UseNormalization)
            {
                _xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(4), rownum, "NORMALIZATION ON", StyleMap["CENTER_BOLD_STYLE"]); 
            }
        }

        /// <summary>
        /// Draws headers sized to the assay's plate dimensions.
        /// </summary>
        protected void DrawWellplateHeadersAt(string sheetname, string columnName, uint rowIndex)
        {
            DrawWellplateHeadersAt(sheetname, columnName, rowIndex, (Assay as XfeAssay).Plate.RowCount, (Assay as XfeAssay).Plate.ColumnCount);
        }

        /// <summary>
        /// Draws headers at a named location. The call does nothing when the template lacks that
        /// name.
        /// </summary>
        protected void DrawWellplateHeadersAt(string name)
        {
            DefinedNameVal headers = Xlsxwrapper.GetDefinedNameByKey(name);
            if (headers != null)
            {
                DrawWellplateHeadersAt(headers.SheetName, headers.StartColumn, uint.Parse(headers.StartRow));
            }
        }
        /// <summary>
        /// Column numbers go across the anchor row, starting one column right of the anchor. Row
        /// letters go down the anchor column, starting one row below. For 8 rows by 12 columns
        /// anchored at B5, C5 through N5 get 1 to 12 and B6 through B13 get A to H.
        /// </summary>
        protected void DrawWellplateHeadersAt(string sheetname, string columnName, uint rowIndex, int rows, int cols)
        {
            for (int i = 1; i <= cols; i++)
            {
                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(OpenXMLUtil.ColumnLabelToNumber(columnName) + i), rowIndex, i, StyleMap["CENTER_BOLD_STYLE"]);
            }
            for (uint i = 1; i <= rows; i++)
            {
                // 64 + 1 is the code for 'A', so row i is labelled with the i-th capital letter.
                Xlsxwrapper.SetValue(sheetname, columnName, rowIndex + i, Convert.ToChar(64 + i), StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);

            }
        }

        /// <summary>
        /// Hook called by EndReport. Subclasses write their error sections here while the workbook
        /// is still open.
        /// </summary>
        public virtual void WriteErrorsToReport()
        {
        }




        /// <summary>
        /// Writes one sub-test block: a bold title, then one row per well with any failed or
        /// cautionary ticks. It returns the row after the block plus two spacer rows, so calls can
        /// be chained by passing the result back in. It returns 0 when no report is open.
        /// </summary>
        public uint WriteSubTestToReport(string SubTest, uint newrow = 0)

        {
            OpenXMLUtil exporter = Xlsxwrapper;

            if (exporter == null)
                return 0;

            DefinedNameVal outputdestpreference = Xlsxwrapper.GetDefinedNameByKey("OUTPUTPLACE");
            String sheetname = outputdestpreference.SheetName;
            uint rownum = uint.Parse(outputdestpreference.StartRow);
            // A nonzero row from the caller overrides the template's OUTPUTPLACE start row.
            if (newrow != 0)
                rownum = newrow;

            exporter.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(1), rownum, SubTest, StyleMap["BOLD_STYLE"]);
            rownum++;
            //Detailed results
            List<IQCWellResult> Wells = Results.GetWellsResults(SubTest);
            // The sub-test string is used directly as the result name, so callers pass the full
            // "key:subTest" form.
            for (int i = 0; i < Wells.Count; i++)
            {
                int row = AssayHelper.RowIndexFromWellIndex(Assay as XfeAssay, i);
                int col = AssayHelper.ColumnIndexFromWellIndex(Assay as XfeAssay, i);
                // Well names take the form letter plus one-based column. Row 0, column 2 gives
                // "A3".
                string wellName = ((char)(65 + row)) + (col + 1).ToString();

                // Ticks are sorted by confidence: exactly 0 goes to the failed list, and values
                // strictly between 0 and 1 go to the caution list.
                List<int> bad = new List<int>();
                List<int> warning = new List<int>();
                int sheetColumn = 1;
                foreach (KeyValuePair<int, QCResult> result in Wells[i].QCResults)

                {
                    int tick = result.Value.RateOrTick;
                    double conf = result.Value.Confidence;
                    if ((conf > 0) && (conf < 1))
                        warning.Add(tick);

                    if (conf == 0)
                        bad.Add(tick);
                }
                sheetColumn = 1;
                if (warning.Count > 0 || bad.Count > 0)
                {
                    // Group ordinals are one-based, so ordinal 1 names Groups[0]. Every well with
                    // findings must belong to a group.
                    string GName = (Assay as XfeAssay).Groups[(Assay as XfeAssay).Plate.Wells[i].ParentGroup.Ordinal - 1].GroupName;
                    exporter.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(sheetColumn), rownum, wellName + " (" + GName + ")", StyleMap["BOLD_STYLE"]);
                    // Zero-confidence ticks fill the first cell after the well name, and
                    // partial-confidence ticks the next. Ticks 3 and 7 appear as "3; 7". Wells
                    // with no findings get no row.
                    if (bad.Count > 0)
                    {
                        sheetColumn++;
                        string str = "";
                        for (int k = 0; k < bad.Count; k++)
                        {
                            if (str.Length != 0)
                                str += "; ";
                            str += bad[k];
                        }
                        exporter.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(sheetColumn), rownum, "Warnings: " + str, StyleMap["NORMAL_STYLE"]);
                    }
                    if (warning.Count > 0)
                    {
                        sheetColumn++;
                        string str = "";
                        for (int k = 0; k < warning.Count; k++)
                        {
                            if (str.Length != 0)
                                str += "; ";
                            str += warning[k];
                        }
                        exporter.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(sheetColumn), rownum, "Cautions: " + str, StyleMap["NORMAL_STYLE"]);
                    }
                    rownum++;

                }
            }
            // Two rows are skipped so the next block starts after a blank row.
            rownum += 2;
            return rownum;
        }


        /// <summary>
        /// This is to create a sheet for either the background well group or a specific well group
        /// </summary>
        /// <param name="group"></param>
        /// <param name="NamePrefix"></param>
        /// <param name="SubTestName"></param>
        /// <returns></returns>
        public string AddReportSheet(WellGroup group, string NamePrefix, string SubTestName)

        {
            // Returns an empty name without creating anything when no report is open. Callers must
            // not use the result as a key then, since no entry is added.
            if (Xlsxwrapper == null)
                return "";
            ReportSheet retSheet = new ReportSheet();

            // A null group means the background sheet, named by the prefix alone.
            string reportSheetName = NamePrefix;
            if (group != null)
            {
                string temp = group.GroupName;

                // Characters that Excel forbids in sheet names are replaced with spaces. With
                // prefix "G_", group "Ctrl/High" gives the sheet "G_Ctrl High".
                temp = temp.Replace('\\', ' ');
                temp = temp.Replace('/', ' ');
                temp = temp.Replace('*', ' ');
                temp = temp.Replace('[', ' ');
                temp = temp.Replace(']', ' ');
                temp = temp.Replace(':', ' ');
                temp = temp.Replace('?', ' ');
                reportSheetName = NamePrefix + temp;
            }

            
            retSheet.Name = reportSheetName;
            // Rows are one-based. The header uses rows 1 and 3, leaving CurrentRow at 5 for the
            // first data block.
            retSheet.CurrentRow = 1;
            retSheet.SubTestName = SubTestName;

            Xlsxwrapper.AddWorksheet(reportSheetName);

            Xlsxwrapper.SetValue(reportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), retSheet.CurrentRow, "Sub-Test Name:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(reportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), retSheet.CurrentRow, SubTestName, StyleMap["NORMAL_STYLE"]);

            // A blank row separates the sub-test line from the group line.
            retSheet.CurrentRow += 2;

            Xlsxwrapper.SetValue(reportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), retSheet.CurrentRow, "Group Name:", StyleMap["BOLD_STYLE"]);

            // The original group name is shown, even when the sheet name had characters replaced.
            if (group != null)

                Xlsxwrapper.SetValue(reportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), retSheet.CurrentRow, group.GroupName, StyleMap["NORMAL_STYLE"]);
            else
                Xlsxwrapper.SetValue(reportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), retSheet.CurrentRow, "Background", StyleMap["NORMAL_STYLE"]);

            retSheet.CurrentRow += 2;



            // Sheet names must be unique within a run. A second group that cleans to the same name
            // makes Dictionary.Add throw. ResetTest clears the table.
            _reportSheets.Add(retSheet.Name, retSheet);
            return retSheet.Name;
        }


        /// <summary>
        /// Writes OCR and/or ECAR grids onto a sheet created by AddReportSheet. There is one row
        /// per listed well and one column per measurement chunk. Each chunk must be indexable by
        /// well index, and foreach casts every grouping to IList&lt;WellData&gt;, so the groupings
        /// must implement that interface.
        /// </summary>
        public void WriteGroupData(string SheetName, IEnumerable<IGrouping<int, WellData>> measurechunks, List<int> WellsToDo, CalculationType analyte = CalculationType.Both, Dictionary<int, List<int>> StatusDictionary = null)
        {
            if (Xlsxwrapper == null)
                return;
            if (measurechunks == null)
                return;

            // The OCR block is a title row, then a header row "Well, Rate1..RateN" where N is the
            // number of chunks, then the well rows, then two blank rows.
            if (analyte == CalculationType.Both || analyte == CalculationType.Ocr)
            {
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[SheetName].CurrentRow, "OCR", StyleMap["BOLD_STYLE"]);
                reportSheets[SheetName].CurrentRow++;
                int col = 1;
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, "Well", StyleMap["GRID_TITLE_STYLE"]);
                col++;

                // Count() enumerates the chunks again for each header cell.
                for (int i = 0; i < measurechunks.Count(); i++)
                {
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, "Rate" + (i + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    col++;
                }
                col = 1;
                reportSheets[SheetName].CurrentRow++;

                // Wells appear in the caller's order, each named from its plate row and column.
                foreach (int wellIndex in WellsToDo)
                {
                    col = 1;
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, GetWellName(wellIndex), StyleMap["GRID_STYLE"]);
                    col++;
                    int k = 0;
                    // k tracks the chunk position so the status list lines up with the Rate column
                    // being written.
                    foreach (IList<WellData> chunk in measurechunks)
                    {
                        if (StatusDictionary == null)
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].OCR, StyleMap["GRID_STYLE"]);
                        else
                        {
                            // Status codes choose the cell style: 0 is good and 1 is error. Any
                            // other code gets the abort style. A given status dictionary must hold
                            // a list for every listed well with an entry per chunk.
                            if (StatusDictionary[wellIndex][k] == 0)
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].OCR, StyleMap["GRID_GOOD_STYLE"]);
                            else if (StatusDictionary[wellIndex][k] == 1)
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].OCR, StyleMap["GRID_ERROR_STYLE"]);
                            else
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].OCR, StyleMap["GRID_ABORT_STYLE"]);

                        }
                        k++;

                        col++;
                    }

                    reportSheets[SheetName].CurrentRow += 1;
                }
                // Two rows are skipped after the grid, so the ECAR block, or the next caller's
                // output, starts after a blank line.
                reportSheets[SheetName].CurrentRow += 1;

                reportSheets[SheetName].CurrentRow += 1;

            }

            // The ECAR block repeats the OCR layout with ECAR values and continues from the row
            // where the OCR block ended.
            if (analyte == CalculationType.Both || analyte == CalculationType.Ecar)
            {
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[SheetName].CurrentRow, "ECAR", StyleMap["BOLD_STYLE"]);
                reportSheets[SheetName].CurrentRow++;
                int col = 1;
                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, "Well", StyleMap["GRID_TITLE_STYLE"]);
                col++;

                for (int i = 0; i < measurechunks.Count(); i++)
                {
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, "Rate" + (i + 1).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                    col++;
                }
                col = 1;
                reportSheets[SheetName].CurrentRow++;

                foreach (int wellIndex in WellsToDo)
                {
                    col = 1;
                    Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, GetWellName(wellIndex), StyleMap["GRID_STYLE"]);
                    col++;

                    int k = 0;

                    foreach (IList<WellData> chunk in measurechunks)
                    {
                        if (StatusDictionary == null)
                            Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].ECAR, StyleMap["GRID_STYLE"]);
                        else
                        {
                            if (StatusDictionary[wellIndex][k] == 0)
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].ECAR, StyleMap["GRID_GOOD_STYLE"]);
                            else if (StatusDictionary[wellIndex][k] == 1)
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].ECAR, StyleMap["GRID_ERROR_STYLE"]);
                            else
                                Xlsxwrapper.SetValue(SheetName, OpenXMLUtil.ColumnNumberToLabel(col), reportSheets[SheetName].CurrentRow, chunk[wellIndex].ECAR, StyleMap["GRID_ABORT_STYLE"]);

                        }
                        k++;
                        col++;
                    }

                    reportSheets[SheetName].CurrentRow += 1;
                }
                reportSheets[SheetName].CurrentRow += 1;

                reportSheets[SheetName].CurrentRow += 1;

            }
        }

        /// <summary>
        /// Builds a well label from the plate position: 'A' plus the zero-based row, then the
        /// one-based column. Row 1, column 0 gives "B1".
        /// </summary>
        public string GetWellName(int wellIndex)
        {
            return ((char)(65 + (Assay as XfeAssay).Plate.Wells[wellIndex].RowIndex)).ToString() + ((Assay as XfeAssay).Plate.Wells[wellIndex].ColumnIndex + 1).ToString();
        }





    }



}
