/*
 * Builds the "System Check" diagnostic page, which sorts MEF-imported tests into three groups,
 * each held by a MiroNoTestHeader: Overall System, Measurement System and Thermal Performance. The
 * LazyTests setter wraps every import in a MironoTest tied to its group header, so the headers
 * must exist before MEF sets that property; the constructor builds them. A License status change
 * copies the compatible tests into each header's Tests and into TestsOnThisView, then applies
 * SelectAll. Checking flows two ways: ExecuteSelectAll pushes a select-all or header state down to
 * the tests, and CheckSelectAll works SelectAll back out from them, with _allowSelectAllCheck
 * blocking that recompute mid-propagation. Starting queues checked tests in group order, aborting
 * marks unfinished ones cancelled, and EndTest publishes a results event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces;
using System.ComponentModel;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.TestResult;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// Exported as an IXfeDiagnosticPart with NonShared creation, so each import gets its own
    /// instance with its own headers, test lists and event subscription.
    /// </summary>
    [Export(typeof(IXfeDiagnosticPart))]
    [ExportOrderMap("3")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SystemDiagnosticViewModel : DiagnosticViewModelBase, IXfeDiagnosticPart
    {
        #region Consructor and Destructor
        /// <summary>
        /// Builds the three group headers and links each back to this view model;
        /// _allowSelectAllCheck stays false until the end of setup, so any CheckSelectAll call made
        /// in between returns at once.
        /// </summary>
        public SystemDiagnosticViewModel()
        {
            // Lets the first ResetTimeEstimate call prune and total the tests; later calls return
            // early.
            _firstConnect = true;
            _allowSelectAllCheck = false;

            _overallSystemTests = new MiroNoTestHeader()
                                      {
                                          TestName = "Overall System"
                                      };
            // Each header gets a back reference to this view model through _parent.
            _overallSystemTests._parent = this;

            _measurementSystemTests = new MiroNoTestHeader()
                                          {
                                              TestName = "Measurement System"                                             
                                          };
            _measurementSystemTests._parent = this;

            _thermalTests = new MiroNoTestHeader()
                                {
                                    TestName = "Thermal Performance"                                     
                                };
            _thermalTests._parent = this;


            ViewTitle = "System Check";

            // SelectAll starts true, so the DoSelectAll after the first license pass checks every
            // header and test.
            SelectAll = true;
            IsSelectable = true;
            _allowSelectAllCheck = true;
            // Dispose removes this subscription.
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
        }

        /// <summary>
        /// Cleared by the first ResetTimeEstimate call, which is what keeps reconnects from
        /// resetting the estimates.
        /// </summary>
        private bool _firstConnect;
        #endregion

        #region Implementation

        /// <summary>
        /// MEF may set this import; if it is still null when read, the getter resolves the proxy
        /// from ServiceLocator once and caches it in _serviceProxy.
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set
            {
                _serviceProxy = value;
            }
        }

        /// <summary>
        /// Unsubscribes before calling base.Dispose; any exception from either step is swallowed,
        /// so Dispose never throws.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChanged);
                base.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Header and Header2 give the fixed two-line tab caption "System" / "Check", which
        /// HasSecondHeaderLine reports.
        /// </summary>
        public string Header
        {
            get
            {
                return "System";
            }
        }

        public string Header2
        {
            get
            {
                return "Check";
            }
        }

        public bool HasSecondHeaderLine
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Instrument changes only refresh Icon, Enabled and Header bindings; License changes build
        /// the visible test lists and then hand the event to the base class. Other status types are
        /// ignored here.
        /// </summary>
        public override void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            if (systemStatusChange.Status == SystemStatusChangeEventType.Instrument)
            {
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
                RaisePropertyChanged(() => Header);
            }
            else if (systemStatusChange.Status == SystemStatusChangeEventType.License)
            {
                // only do this once.
                if (TestsOnThisView.Count > 0)
                    return;

                // The guard above keys on TestsOnThisView being non-empty, so if no test is
                // compatible, this rebuild runs again on the next license change.
                _overallSystemTests.Tests = new ObservableCollection<MironoTest>();
                _measurementSystemTests.Tests = new ObservableCollection<MironoTest>();
                _thermalTests.Tests = new ObservableCollection<MironoTest>();

                // Keeps the ID order set by LazyTests; tests failing IsTestCompatible stay in the
                // available list but are not shown.
                foreach (MironoTest test in _availableOverallTests)
                {
                    if (test.Test.IsTestCompatible())
                    {
                        _overallSystemTests.Tests.Add(test);
                    }
                }

                foreach (MironoTest test in _availableMeasurementTests)
                {
                    if (test.Test.IsTestCompatible())
                    {
                        _measurementSystemTests.Tests.Add(test);
                    }
                }


                foreach (MironoTest test in _availableThermalTests)
                {
                    if (test.Test.IsTestCompatible())
                    {
                        _thermalTests.Tests.Add(test);
            }
                }

                // TestsOnThisView ends up ordered overall, then measurement, then thermal tests.
                TestsOnThisView.AddRange(_overallSystemTests.Tests);
                TestsOnThisView.AddRange(_measurementSystemTests.Tests);
                TestsOnThisView.AddRange(_thermalTests.Tests);

                // Passes null to ExecuteSelectAll, which applies the current SelectAll value (true
                // on first load) to every header and test.
                DoSelectAll();

                // The base handler runs only in the License branch, after the lists are filled.
                base.OnSystemStatusChanged(systemStatusChange);
            }
        }

        /// <summary>
        /// True for the XFp, XF24p, XFe24 and XFe96 instrument types, false for any other.
        /// </summary>
        public bool IsXFPro
        {
            get
            {
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFp ||
                    ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF24p ||
                    ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe24 ||
                    ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe96)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Starts from the default picture, switches to the pro picture for pro types, then lets a
        /// 24-well instrument override both: a 24-well pro type gets the flex image and a 24-well
        /// non-pro type the default. Example: a pro type reporting 96 wells returns
        /// XFProInstrumentImage.png.
        /// </summary>
        public string ImageName
        {
            get
            {
                string imageName = "MediumInstrumentPicture.png";

                if (IsXFPro)
                {
                    imageName = "XFProInstrumentImage.png";
                }

                // Reads CurrentInstrument on every call, so the image follows the connected
                // instrument.
                if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                {
                    imageName = "MediumInstrumentPicture.png";

                    if (IsXFPro)
                    {
                        imageName = "XF-Flex-w-controller-2medium.png";
                    }
                }

                return imageName;
            }
        }


        /// <summary>
        /// Returns the base value unchanged; EndTest reads it to choose Failed or Info.
        /// </summary>
        public bool TestsFailed
        {
            get
            {
                return base.TestsFailed;
            }
        }

        /// <summary>
        /// Shows the "D_" icon variant while AutomationService.IsRunning; the Instrument status
        /// change re-raises this binding.
        /// </summary>
        public string Icon
        {
            get
            {
                return AutomationService.IsRunning ? "D_IQOQ_System_Check_48px" : "IQOQ_System_Check_48px";
            }
        }


        /// <summary>
        /// Each setter stores the header and notifies; every method below then reads the field, so
        /// they all work on the new instance.
        /// </summary>
        public MiroNoTestHeader OverallSystemTests
        {
            get { return _overallSystemTests; }
            set
            {
                _overallSystemTests = value;
                RaisePropertyChanged(() => OverallSystemTests);
            }
        }

        public MiroNoTestHeader MeasurementSystemTests
        {
            get { return _measurementSystemTests; }
            set
            {
                _measurementSystemTests = value;
                RaisePropertyChanged(() => MeasurementSystemTests);
            }
        }

        public MiroNoTestHeader ThermalTests
        {
            get { return _thermalTests; }
            set
            {
                _thermalTests = value;
                RaisePropertyChanged(() => ThermalTests);
            }
        }


        /// <summary>
        /// Always true, so the select-all box is always offered.
        /// </summary>
        public bool DisplaySelectAll
        {
            get { return true; }
        }

        /// <summary>
        /// Counts checked tests across all three groups whether or not the header is checked.
        /// Example: 2 overall, 1 measurement and 0 thermal tests checked gives 3.
        /// </summary>
        public int NumTestsSelected
        {
            get
            {
                int testCount = 0;

                foreach (MironoTest test in _overallSystemTests.Tests)
            {
                    if (test.IsChecked)
                        testCount++;
                }
                
                foreach (MironoTest test in _measurementSystemTests.Tests)
                {
                    if (test.IsChecked)
                        testCount++;
                }

                foreach (MironoTest test in _thermalTests.Tests)
                {
                    if (test.IsChecked)
                        testCount++;
                }
                return testCount;
            }
        }

        private bool _selectAll;
        /// <summary>
        /// Notifies only on a real change and does not itself touch the tests; DoSelectAll and
        /// ExecuteSelectAll(null) push the value down.
        /// </summary>
        public bool SelectAll
        {
            get
            {
                return _selectAll;
            }
            set
            {
                if (_selectAll != value)
                {
                    _selectAll = value;

                    RaisePropertyChanged(() => SelectAll);
                }
            }
        }

        /// <summary>
        /// SelectAll becomes true only when all three headers and every test under them are
        /// checked; one unchecked header or test makes it false. Example: all headers checked but
        /// one thermal test unchecked gives false.
        /// </summary>
        public override void CheckSelectAll()
        {
            if (!_allowSelectAllCheck)
            {
                return;
            }

            bool setAll = true;

            // if the top-most node is not check,
            // the uncheck the select all
            if (!_overallSystemTests.IsChecked
                || !_measurementSystemTests.IsChecked
                || !_thermalTests.IsChecked)
            {
                setAll = false;
            }
                // if the top-most node is checked then check it children
            else
            {
                // Stops at the first unchecked test, and the later groups are skipped once setAll
                // is false.
                foreach (MironoTest test in _overallSystemTests.Tests)
                {
                    if (!test.IsChecked)
                    {
                        setAll = false;
                        break;
                    }
                }

                if (setAll)
                {
                    foreach (MironoTest test in _measurementSystemTests.Tests)
                    {
                        if (!test.IsChecked)
                        {
                            setAll = false;
                            break;
                        }
                    }
                }

                if (setAll)
                {
                    foreach (MironoTest test in _thermalTests.Tests)
                    {
                        if (!test.IsChecked)
                        {
                            setAll = false;
                            break;
                        }
                    }
                }
            }
                
            SelectAll = setAll;
            EventAggregator.GetEvent<RefreshSelectAllEvent>();
        }
             
        /// <summary>
        /// Notifies only when the value changes; the constructor sets it true.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                return _isSelectable;
            }
            set
            {
                if (_isSelectable != value)
                {
                    _isSelectable = value;
                    RaisePropertyChanged(() => IsSelectable);
                }
            }
        }

        /// <summary>
        /// A null argument selects the select-all branch of ExecuteSelectAll.
        /// </summary>
        public void DoSelectAll()
        {
            ExecuteSelectAll(null);
        }

        /// <summary>
        /// MEF calls this setter with every ITestInterface export; each call replaces the three
        /// available lists, sorted by Metadata.ID and split by ID prefix, and exports matching no
        /// prefix are dropped. Sorting is by string, so "OverallSystemTest10" comes before
        /// "OverallSystemTest2". These lists are not shown until a License status change filters
        /// them into the headers.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<ITestInterface, IExportOrderMap>> LazyTests
        {
            set
            {
                _availableOverallTests = new ObservableCollection<MironoTest>();
                _availableMeasurementTests = new ObservableCollection<MironoTest>();
                _availableThermalTests = new ObservableCollection<MironoTest>();

                foreach (var test in value.OrderBy(s => s.Metadata.ID))
                {
                    if (test.Metadata.ID.StartsWith("OverallSystemTest"))
                    {
                        // Each MironoTest is created with its group header, so these wrappers depend
                        // on the headers the constructor built earlier.
                        _availableOverallTests.Add(new MironoTest(_overallSystemTests) {Test = test.Value});
                    }

                    if (test.Metadata.ID.StartsWith("MeasurementSystemTest"))
                    {
                        _availableMeasurementTests.Add(new MironoTest(_measurementSystemTests) {Test = test.Value});
                    }

                    if (test.Metadata.ID.StartsWith("ThermalPerformanceTest"))
                    {
                        _availableThermalTests.Add(new MironoTest(_thermalTests) {Test = test.Value});
                    }

                }
            }
        }
     
        /// <summary>
        /// A null arg applies _selectAll to every header and test; a header arg copies that
        /// header's state to its tests; a test arg adds nothing here. Every path then calls the
        /// base, re-enables the check and has CheckSelectAll recompute SelectAll from the result.
        /// </summary>
        protected override void ExecuteSelectAll(object arg)
        {
            // Blocks CheckSelectAll while states are being changed, so it only runs once the
            // cascade is done.
            _allowSelectAllCheck = false;

            // the select all button has been pressed
            if (arg == null)
            {
                // Each header's InternalCheck is held true from before its IsChecked is set until
                // all tests are updated, and all three are cleared together afterwards.
                _overallSystemTests.InternalCheck = true;
                _overallSystemTests.IsChecked = _selectAll;

                _measurementSystemTests.InternalCheck = true;
                _measurementSystemTests.IsChecked = _selectAll;

                _thermalTests.InternalCheck = true;
                _thermalTests.IsChecked = _selectAll;

                foreach (MironoTest test in _overallSystemTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }

                foreach (MironoTest test in _measurementSystemTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }

                foreach (MironoTest test in _thermalTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }

                

                _overallSystemTests.InternalCheck = false;
                _measurementSystemTests.InternalCheck = false;
                _thermalTests.InternalCheck = false;
            }
            else if (arg is MiroNoTestHeader)
            {
            // the user has expanded/contracted the tree using the check boxes.
                MiroNoTestHeader currentTest = (MiroNoTestHeader)arg;
                // The header's current state is copied to every test in that group.
                bool isChecked = currentTest.IsChecked;

                foreach (MironoTest test in currentTest.Tests)
                {
                    test.IsChecked = isChecked;
                }
                // un-checked a parent test
                if (!isChecked
                    && _selectAll)
                {
                    // Unchecking a header clears SelectAll; checking one leaves SelectAll to the
                    // CheckSelectAll call at the end.
                    SelectAll = isChecked;

                }

            }
            else if (arg is MironoTest)
            {
                // the user has check or unchecked one of the tests
                MironoTest currentTest = (MironoTest)arg;
                bool isChecked = currentTest.IsChecked;
            }
                    
            // send the event
            base.ExecuteSelectAll(arg);
                

            // Must be re-enabled before CheckSelectAll, which otherwise returns without updating
            // SelectAll.
            _allowSelectAllCheck = true;
            CheckSelectAll();
        }

        /// <summary>
        /// StartTests and CancelTests pass null, which ExecuteAbortTest treats as the main cancel
        /// button.
        /// </summary>
        public void StartTests()
        {
            ExecuteStartTest(null);
        }

        public void CancelTests()
        {
            ExecuteAbortTest(null);
        }

        /// <summary>
        /// Headers are reset, then checked tests are queued in group order, counted in their
        /// header's SelectedTestCount and marked Running. Example: overall has 3 tests with 2
        /// checked and its header unchecked, so 2 are queued, SelectedTestCount is raised by 2 and
        /// the header status is left as Reset left it.
        /// </summary>
        protected override void ExecuteStartTest(object arg)
        {
            _overallSystemTests.Reset();
            _measurementSystemTests.Reset();
            _thermalTests.Reset();

            foreach (MironoTest test in _overallSystemTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _overallSystemTests.SelectedTestCount++;
                    test.Status = TestStatus.Running;
                }
            }

            foreach (MironoTest test in _measurementSystemTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _measurementSystemTests.SelectedTestCount++;
                    test.Status = TestStatus.Running;
                }
            }
            foreach (MironoTest test in _thermalTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _thermalTests.SelectedTestCount++;
                    test.Status = TestStatus.Running;
                }
            }

            // These flags are set on all three headers, even a group with nothing checked.
            _overallSystemTests.TestsAreNotRunning = false;
            _measurementSystemTests.TestsAreNotRunning = false;
            _thermalTests.TestsAreNotRunning = false;

            _overallSystemTests.HasRun = true;
            _measurementSystemTests.HasRun = true;
            _thermalTests.HasRun = true;
            
            // Only a checked header is marked Running.
            if (_overallSystemTests.IsChecked)
            {
                _overallSystemTests.Status = TestStatus.Running;
            }

            if (_measurementSystemTests.IsChecked)
            {
                _measurementSystemTests.Status = TestStatus.Running;
            }

            if(_thermalTests.IsChecked)
            {
                _thermalTests.Status = TestStatus.Running;
            }

            // The base starts the run after TestsToBeRun is filled.
            base.ExecuteStartTest(arg);
        }



        /// <summary>
        /// After the base handler, TestsStopping sets TestsAreNotRunning to false and TestsComplete
        /// sets it to true on all three headers; other status types leave them as they are.
        /// </summary>
        public override void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // call the base anyway in case we handle more stuff later...
            base.OnTestStatusChange(testStatusChange);

            if (testStatusChange.Status == TestStatusChangeEventType.TestsStopping)
            {
                _overallSystemTests.TestsAreNotRunning = false;
                _measurementSystemTests.TestsAreNotRunning = false;
                _thermalTests.TestsAreNotRunning = false;
            }
            else if (testStatusChange.Status == TestStatusChangeEventType.TestsComplete)
            {
                _overallSystemTests.TestsAreNotRunning = true;
                _measurementSystemTests.TestsAreNotRunning = true;
                _thermalTests.TestsAreNotRunning = true;
            }
        }

        /// <summary>
        /// Counts how many of the overall and measurement groups were complete before the base
        /// abort. The later steps run only for the main cancel path (null arg) and only while
        /// IsAborting is true. Checked, unfinished tests become Cancelled, and each checked header
        /// jumps to the end and is marked complete.
        /// </summary>
        protected override void ExecuteAbortTest(object arg)
        {
            int completedTestGroupCount = 0;

            if (_overallSystemTests.IsComplete)
            {
                completedTestGroupCount++;
            }

            if (_measurementSystemTests.IsComplete)
            {
                completedTestGroupCount++;
            }


            base.ExecuteAbortTest(arg);

            // only do this for the main cancel button
            if (arg != null)
            {
                return;
            }

            // deal with the user pressing the cancel button again
            if (!IsAborting)
            {
                return;
            }

            // Cleared so a second cancel press returns at the check above.
            IsAborting = false;

            // mark any incomplete tests as cancelled
            foreach (MironoTest test in _overallSystemTests.Tests)
            {
                // Tests already complete keep their own status.
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Cancelled;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }
            foreach (MironoTest test in _measurementSystemTests.Tests)
            {
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Cancelled;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }
            foreach (MironoTest test in _thermalTests.Tests)
            {
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Cancelled;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }

            if (_overallSystemTests.IsChecked)
            {
                // CurrentTestIndex goes to the full Tests.Count, not SelectedTestCount.
                _overallSystemTests.CurrentTestIndex = _overallSystemTests.Tests.Count;

                _overallSystemTests.IsComplete = true;
            }

            if (_measurementSystemTests.IsChecked)
            {
                _measurementSystemTests.CurrentTestIndex = _measurementSystemTests.Tests.Count;

                _measurementSystemTests.IsComplete = true;

                // The measurement header is marked Cancelled only when the overall group had not
                // finished.
                if (completedTestGroupCount < 1)
                {
                    _measurementSystemTests.Status = TestStatus.Cancelled;
                }
            }
            if (_thermalTests.IsChecked)
            {
                _thermalTests.CurrentTestIndex = _thermalTests.Tests.Count;

                _thermalTests.IsComplete = true;

                // Thermal is marked Cancelled when fewer than two earlier groups had finished.
                // Example: overall complete and measurement running gives a count of 1, so thermal
                // is cancelled and measurement keeps its status.
                if (completedTestGroupCount < 2)
                {
                    _thermalTests.Status = TestStatus.Cancelled;
                }
            }
        }

        /// <summary>
        /// Aborting the single current test is handled by the base class.
        /// </summary>
        public override void AbortCurrentTest()
        {
            int completedTestGroupCount = 0;

            if (_overallSystemTests.IsComplete)
            {
                completedTestGroupCount++;
            }

            if (_measurementSystemTests.IsComplete)
            {
                completedTestGroupCount++;
            }

            base.AbortCurrentTest();
        }

        /// <summary>
        /// Requires the base check to pass and no run in progress, then needs at least one checked
        /// header or test. Example: all headers unchecked but one thermal test checked returns
        /// true.
        /// </summary>
        protected override bool CanStartTest(object arg)
        {
            if (!base.CanStartTest(arg))
            {
                return false;
            }

            if (AreTestsRunning)
            {
                return false;
            }

            if (_overallSystemTests.IsChecked
                || _measurementSystemTests.IsChecked
                || _thermalTests.IsChecked)
            {
                return true;
            }
            else
            {
                // need to check all the tests
                foreach (MironoTest test in _overallSystemTests.Tests)
                {
                    if (test.IsChecked)
                    {
                        return true;
                    }
                }

                foreach (MironoTest test in _measurementSystemTests.Tests)
                {
                    if (test.IsChecked)
                    {
                        return true;
                    }
                }

                foreach (MironoTest test in _thermalTests.Tests)
                {
                    if (test.IsChecked)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// On the first call only, drops tests that fail IsTestCompatible from each header and sets
        /// each header's EstimatedTime to the sum of its checked tests. Example: checked tests of 5
        /// and 7 minutes plus an unchecked 3-minute one gives 12 minutes.
        /// </summary>
        public override void ResetTimeEstimate()
        {
            // When reconnecting, don't reset the time estimates.
            if (!_firstConnect)
                return;

            _firstConnect = false;
            _overallSystemTests.EstimatedTime = TimeSpan.Zero;
            _measurementSystemTests.EstimatedTime = TimeSpan.Zero;
            _thermalTests.EstimatedTime = TimeSpan.Zero;
            // Loops over a copy, because removing items from a collection while enumerating it
            // with foreach throws.
            List<MironoTest> tempList = new List<MironoTest>();
            tempList.AddRange(_overallSystemTests.Tests);

            foreach (MironoTest test in tempList)
            {
                if (!test.Test.IsTestCompatible())
                {
                    _overallSystemTests.Tests.Remove(test);
                    continue;
                }

                if (test.IsChecked)
                {
                    _overallSystemTests.EstimatedTime += test.EstimatedTime;
                }
            }

            tempList.Clear();
            tempList.AddRange(_measurementSystemTests.Tests);

            foreach (MironoTest test in tempList)
            {
                if (!test.Test.IsTestCompatible())
                {
                    _measurementSystemTests.Tests.Remove(test);
                    continue;
                }

                if (test.IsChecked)
                {
                    _measurementSystemTests.EstimatedTime += test.EstimatedTime;
                }
            }
            tempList.Clear();
            tempList.AddRange(_thermalTests.Tests);

            foreach (MironoTest test in tempList)
            {
                if (!test.Test.IsTestCompatible())
                {
                    _thermalTests.Tests.Remove(test);
                    continue;
                }

                if (test.IsChecked)
                {
                    _thermalTests.EstimatedTime += test.EstimatedTime;
                }
            }

            // Rebuilt so TestsOnThisView matches the pruned lists.
            TestsOnThisView.Clear();

            TestsOnThisView.AddRange(_overallSystemTests.Tests);
            TestsOnThisView.AddRange(_measurementSystemTests.Tests);
            TestsOnThisView.AddRange(_thermalTests.Tests);


        }

        public override void OnImportsSatisfied()
        {
            base.OnImportsSatisfied();
        }

        /// <summary>
        /// After the base ends the run, any header that has advanced is jumped to its
        /// SelectedTestCount (for example, index 1 of 2 selected becomes 2). Then the results event
        /// is published with Failed or Info and NumTestsCompleted.
        /// </summary>
        protected override void EndTest()
        {
            base.EndTest();

            if (_overallSystemTests.CurrentTestIndex > 0)
            {
                _overallSystemTests.CurrentTestIndex = _overallSystemTests.SelectedTestCount;
            }

            if (_measurementSystemTests.CurrentTestIndex > 0)
            {
                _measurementSystemTests.CurrentTestIndex = _measurementSystemTests.SelectedTestCount;
            }
            if (_thermalTests.CurrentTestIndex > 0)
            {
                _thermalTests.CurrentTestIndex = _thermalTests.SelectedTestCount;
            }

            var displayXFeTestsResultsEvent = EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>();
            var testResultType = TestsFailed ? TestResultType.Failed : TestResultType.Info;
            var args = new DisplayTestsResultsArgs(testResultType, NumTestsCompleted);
            displayXFeTestsResultsEvent.Publish(args);
        }

        #endregion

        #region IXfeDiagnosticPart

        /// <summary>
        /// The explicit interface members forward Enabled, AreTestsRunning and QCEnabled to the
        /// inherited properties.
        /// </summary>
        bool IXfeDiagnosticPart.Enabled
        {
            get
            {
                return Enabled;
            }
            set
            {
                Enabled = value;
            }
        }

        bool IXfeDiagnosticPart.AreTestsRunning
        {
            get
            {
                return AreTestsRunning;
            }
        }

        bool IXfeDiagnosticPart.QCEnabled
        {
            get
            {
                return QCEnabled;
            }
            set
            {
                QCEnabled = value;
            }
        }
        #endregion

        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// False during construction and while ExecuteSelectAll propagates checks; CheckSelectAll
        /// does nothing while it is false.
        /// </summary>
        private bool _allowSelectAllCheck;

        /// <summary>
        /// Every imported test of each group, before the compatibility filter; the headers' Tests
        /// hold the filtered subsets that are shown.
        /// </summary>
        private ObservableCollection<MironoTest> _availableOverallTests;
        private ObservableCollection<MironoTest> _availableMeasurementTests;
        private ObservableCollection<MironoTest> _availableThermalTests;

        /// <summary>
        /// Created once in the constructor; LazyTests wraps tests with these instances.
        /// </summary>
        private MiroNoTestHeader _overallSystemTests;
        private MiroNoTestHeader _measurementSystemTests;
        private MiroNoTestHeader _thermalTests;

        private bool _isSelectable;
    }
}
