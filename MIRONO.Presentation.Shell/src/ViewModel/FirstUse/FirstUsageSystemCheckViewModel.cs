/*
 * Backs the first-use "System Check" page, sorting compatible diagnostic tests into three headers
 * (overall system, measurement system, thermal performance) by the prefix of their export ID.
 * Selection flows both ways: select-all pushes a state down to the headers and tests, and a header
 * toggle pushes its state to its own tests. CheckSelectAll then recomputes whether everything is
 * checked and publishes RefreshSelectAllEvent, while _allowSelectAllCheck silences it during bulk
 * changes. Starting a run queues the checked tests into the base class's TestsToBeRun and marks
 * headers in progress. Aborts and the end of a run then settle header indices, completion and
 * aborted status, and the end of a run publishes a pass/fail results event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.TestResult;
using MIRONO.Infrastructure.Diagnostics;
using TestStatus = MIRONO.Presentation.Controls.TestResult.TestStatus;

namespace MIRONO.Presentation.Shell.ViewModel.FirstUse
{
    [Export(typeof(FirstUsageSystemCheckViewModel))]
	[Export(typeof(IFirstUsageView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FirstUsageSystemCheckViewModel : DiagnosticViewModelBase, IDisposable, IFirstUsageView
    {

        #region Member Variables
        /// <summary>
        /// This makes ResetTimeEstimate do its work only on its first call for this instance.
        /// </summary>
        private bool _firstConnect = true;
        /// <summary>
        /// This is the gate for CheckSelectAll. While it is false, CheckSelectAll returns at once,
        /// so intermediate states during bulk checking are not published.
        /// </summary>
        private bool _allowSelectAllCheck;
        private bool _selectAll;
        private bool _isSelectable;
        private MiroNoTestHeader _overallSystemTests;
        private MiroNoTestHeader _measurementSystemTests;
        private MiroNoTestHeader _thermalTests;
        #endregion

        #region Constructors
        /// <summary>
        /// The gate stays false until the three headers and the initial flags are set, so any
        /// CheckSelectAll during setup returns early. The headers must exist here because MEF sets
        /// the LazyTests import after construction and writes into them.
        /// </summary>
        public FirstUsageSystemCheckViewModel()
        {
            _allowSelectAllCheck = false;
            ViewTitle = "System Check";
            _overallSystemTests = new MiroNoTestHeader { TestName = "Overall System", _parent = this };
            _measurementSystemTests = new MiroNoTestHeader { TestName = "Measurement System", _parent = this };
            _thermalTests = new MiroNoTestHeader { TestName = "Thermal Performance", _parent = this };
            SelectAll = true;
            IsSelectable = true;
            _allowSelectAllCheck = true;
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
        }
        #endregion

        #region Properties
        /// <summary>
        /// This only stores the flag and raises change notification. Pushing the value down to
        /// headers and tests happens in ExecuteSelectAll.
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
        /// Unlike SelectAll, these header setters raise PropertyChanged even when the same header
        /// is assigned again.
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
        #endregion

        #region Methods

        /// <summary>
        /// This import is setter-only. Each assignment gives every header a new test collection.
        /// Tests are sorted by metadata ID with the default string comparer and placed by ID
        /// prefix. For example, "ThermalPerformanceTest01" goes to thermal, while an ID matching
        /// none of the three prefixes is dropped.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<ITestInterface, IExportOrderMap>> LazyTests
        {
            set
            {
                _overallSystemTests.Tests = new ObservableCollection<MironoTest>();
                _measurementSystemTests.Tests = new ObservableCollection<MironoTest>();
                _thermalTests.Tests = new ObservableCollection<MironoTest>();

                foreach (var lazyTest in value.OrderBy(s => s.Metadata.ID))
                {
                    // Reading Value creates the test instance even when it then proves
                    // incompatible and is skipped.
                    if (lazyTest.Value.IsTestCompatible())
                    {
                        if (lazyTest.Metadata.ID.StartsWith("OverallSystemTest"))
                        {
                            _overallSystemTests.Tests.Add(new MironoTest(_overallSystemTests) { Test = lazyTest.Value });
                        }
                        else if (lazyTest.Metadata.ID.StartsWith("MeasurementSystemTest"))
                        {
                            _measurementSystemTests.Tests.Add(new MironoTest(_measurementSystemTests) { Test = lazyTest.Value });
                        }
                        else if (lazyTest.Metadata.ID.StartsWith("ThermalPerformanceTest"))
                        {
                            _thermalTests.Tests.Add(new MironoTest(_thermalTests) { Test = lazyTest.Value });
                        }
                    }
                }
                // These lines append to TestsOnThisView without clearing it first;
                // ResetTimeEstimate later clears and rebuilds it from the headers.
                TestsOnThisView.AddRange(_overallSystemTests.Tests);
                TestsOnThisView.AddRange(_measurementSystemTests.Tests);
                TestsOnThisView.AddRange(_thermalTests.Tests);
            }
        }

        /// <summary>
        /// Only ChangeType is handled. It re-raises Icon and Enabled so that bindings read those
        /// base-class values again.
        /// </summary>
        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            switch (systemStatusChange.Status)
            {
                case SystemStatusChangeEventType.ChangeType:
                    RaisePropertyChanged(() => Icon);
                    RaisePropertyChanged(() => Enabled);
                    break;
            }
        }

        /// <summary>
        /// Base handling runs first. The consumable events then flip TestsAreNotRunning on all
        /// three headers together: false while a consumable is being added, true if none was added.
        /// </summary>
        public override void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            base.OnTestStatusChange(testStatusChange);
            switch (testStatusChange.Status)
            {
                case TestStatusChangeEventType.AddingTestConsumable:
                    _overallSystemTests.TestsAreNotRunning = false;
                    _measurementSystemTests.TestsAreNotRunning = false;
                    _thermalTests.TestsAreNotRunning = false;
                    break;
                case TestStatusChangeEventType.ConsumableNotAdded:
                    _overallSystemTests.TestsAreNotRunning = true;
                    _measurementSystemTests.TestsAreNotRunning = true;
                    _thermalTests.TestsAreNotRunning = true;
                    break;
            }
        }

		/// <summary>
		/// By this point MEF has run the LazyTests setter, so the base DoSelectAll sees the
		/// populated headers.
		/// </summary>
		public override void OnImportsSatisfied()
		{
			base.OnImportsSatisfied();
			DoSelectAll();
		}

        /// <summary>
        /// This flips the flag, then takes the null-argument path of ExecuteSelectAll to apply the
        /// new value to every header and test.
        /// </summary>
        public override void ToggleSelectAll()
        {
            SelectAll = !_selectAll;
            ExecuteSelectAll(null);
        }

        /// <summary>
        /// A null arg means the global select-all changed. A header arg means that header's own box
        /// changed. Either way the gate is closed for the duration and reopened just before the
        /// final CheckSelectAll, so one consistent result is published.
        /// </summary>
        protected override void ExecuteSelectAll(object arg)
        {

            _allowSelectAllCheck = false;
            if (arg == null)
            {
                // InternalCheck is raised on each header around its IsChecked write and cleared
                // only after all tests are updated.
                _overallSystemTests.InternalCheck = true;
                _overallSystemTests.IsChecked = _selectAll;
                _measurementSystemTests.InternalCheck = true;
                _measurementSystemTests.IsChecked = _selectAll;
                _thermalTests.InternalCheck = true;
                _thermalTests.IsChecked = _selectAll;
                foreach (var test in _overallSystemTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }
                foreach (var test in _measurementSystemTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }
                foreach (var test in _thermalTests.Tests)
                {
                    test.IsChecked = _selectAll;
                }
                _overallSystemTests.InternalCheck = false;
                _measurementSystemTests.InternalCheck = false;
                _thermalTests.InternalCheck = false;
            }
            else if (arg is MiroNoTestHeader)
            {
                var checkIt = ((MiroNoTestHeader)arg).IsChecked;
                foreach (var test in ((MiroNoTestHeader)arg).Tests)
                {
                    test.IsChecked = checkIt;
                }
                // Unchecking a header clears SelectAll. Checking a header never sets SelectAll
                // back to true; that is left to the RefreshSelectAllEvent published by
                // CheckSelectAll.
                if (checkIt == false && _selectAll == true)
                {
                    SelectAll = checkIt;
                }
            }
            base.ExecuteSelectAll(arg);
            _allowSelectAllCheck = true;
            CheckSelectAll();
        }

        /// <summary>
        /// Headers are reset before counting, so SelectedTestCount starts fresh for each run.
        /// Checked tests are queued header by header (overall, then measurement, then thermal) and
        /// marked InProgress.
        /// </summary>
        protected override void ExecuteStartTest(object arg)
        {
            _overallSystemTests.Reset();
            _measurementSystemTests.Reset();
            _thermalTests.Reset();
            foreach (var test in _overallSystemTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _overallSystemTests.SelectedTestCount++;
                    test.Status = TestStatus.InProgress;
                }
            }
            foreach (var test in _measurementSystemTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _measurementSystemTests.SelectedTestCount++;
                    test.Status = TestStatus.InProgress;
                }
            }
            foreach (var test in _thermalTests.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _thermalTests.SelectedTestCount++;
                    test.Status = TestStatus.InProgress;
                }
            }

            // HasRun and TestsAreNotRunning change on all three headers, even ones with nothing
            // selected. Header status becomes InProgress only for checked headers.
            _overallSystemTests.TestsAreNotRunning = false;
            _measurementSystemTests.TestsAreNotRunning = false;
            _thermalTests.TestsAreNotRunning = false;
            _overallSystemTests.HasRun = true;
            _measurementSystemTests.HasRun = true;
            _thermalTests.HasRun = true;
            if (_overallSystemTests.IsChecked)
            {
                _overallSystemTests.Status = TestStatus.InProgress;
            }
            if (_measurementSystemTests.IsChecked)
            {
                _measurementSystemTests.Status = TestStatus.InProgress;
            }
            if (_thermalTests.IsChecked)
            {
                _thermalTests.Status = TestStatus.InProgress;
            }
            base.ExecuteStartTest(arg);

        }
        #endregion

        /// <summary>
        /// The work runs once only, guarded by _firstConnect. Each header drops tests that are no
        /// longer compatible and sums the estimated time of its checked, compatible tests. For
        /// example, checked tests of 2 and 3 minutes plus an unchecked one of 4 minutes give 5
        /// minutes.
        /// </summary>
        public override void ResetTimeEstimate()
        {

            if (!_firstConnect)
            {
                return;
            }
            _firstConnect = false;
            _overallSystemTests.EstimatedTime = TimeSpan.Zero;
            _measurementSystemTests.EstimatedTime = TimeSpan.Zero;
            _thermalTests.EstimatedTime = TimeSpan.Zero;
            // Iterating over a copy lets items be removed from the header's ObservableCollection.
            // Removing while enumerating the collection itself would throw
            // InvalidOperationException.
            var list = new List<MironoTest>();
            list.AddRange(_overallSystemTests.Tests);
            foreach (var item in list)
            {
                if (!item.Test.IsTestCompatible())
                {
                    _overallSystemTests.Tests.Remove(item);
                }
                else if (item.IsChecked)
                {
                    _overallSystemTests.EstimatedTime += item.EstimatedTime;

                }
            }
            list.Clear();
            list.AddRange(_measurementSystemTests.Tests);
            foreach (var item in list)
            {
                if (!item.Test.IsTestCompatible())
                {
                    _measurementSystemTests.Tests.Remove(item);
                }
                else if (item.IsChecked)
                {
                    _measurementSystemTests.EstimatedTime += item.EstimatedTime;
                }
            }
            list.Clear();
            list.AddRange(_thermalTests.Tests);
            foreach (var item in list)
            {
                if (!item.Test.IsTestCompatible())
                {
                    _thermalTests.Tests.Remove(item);
                }
                else if (item.IsChecked)
                {
                    _thermalTests.EstimatedTime += item.EstimatedTime;

                }
            }
            // Cleared and rebuilt, so that removed tests no longer appear in TestsOnThisView.
            TestsOnThisView.Clear();
            TestsOnThisView.AddRange(_overallSystemTests.Tests);
            TestsOnThisView.AddRange(_measurementSystemTests.Tests);
            TestsOnThisView.AddRange(_thermalTests.Tests);
        }

        public override void AbortCurrentTest()
        {
            base.AbortCurrentTest();
        }

        public override void AbortAllTests()
        {
            // The base abort runs first, and header completion is read before the IsAborting check
            // below.
            base.AbortAllTests();
            // completedHeaders counts how many of the first two headers had finished before the abort. It
            // decides whether measurement and thermal show Aborted: measurement only if neither
            // had finished, thermal only if fewer than two had.
            var completedHeaders = 0;
            if (_overallSystemTests.IsComplete)
            {
                completedHeaders++;
            }
            if (_measurementSystemTests.IsComplete)
            {
                completedHeaders++;
            }
            // The rest runs only while IsAborting is true. Clearing it here means a second call
            // does not mark tests aborted again.
            if (!IsAborting)
            {
                return;
            }
            IsAborting = false;
            // Only checked tests still incomplete are marked Aborted; tests that already finished
            // keep their result.
            foreach (var test in _overallSystemTests.Tests)
            {
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Aborted;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }
            foreach (var test in _measurementSystemTests.Tests)
            {
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Aborted;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }
            foreach (var test in _thermalTests.Tests)
            {
                if (!test.IsComplete && test.IsChecked)
                {
                    test.Status = TestStatus.Aborted;
                    test.IsComplete = true;
                    test.TestRunning = false;
                    test.IsCurrent = false;
                }
            }
            if (_overallSystemTests.IsChecked)
            {
                // The index is set to the header's full test count, not to SelectedTestCount as
                // EndTest does.
                _overallSystemTests.CurrentTestIndex = _overallSystemTests.Tests.Count;
                _overallSystemTests.IsComplete = true;
            }
            if (_measurementSystemTests.IsChecked)
            {
                _measurementSystemTests.CurrentTestIndex = _measurementSystemTests.Tests.Count;
                _measurementSystemTests.IsComplete = true;
                if (completedHeaders < 1)
                {
                    _measurementSystemTests.Status = TestStatus.Aborted;
                }
            }
            if (_thermalTests.IsChecked)
            {
                _thermalTests.CurrentTestIndex = _thermalTests.Tests.Count;
                _thermalTests.IsComplete = true;
                if (completedHeaders < 2)
                {
                    _thermalTests.Status = TestStatus.Aborted;
                }
            }

        }

        protected override void ExecuteAbortTest(object arg)
        {
            base.ExecuteAbortTest(arg);
        }
        /// <summary>
        /// After base handling, any header whose CurrentTestIndex has moved past 0 is snapped to
        /// its selected count. For example, index 2 with 3 selected becomes 3, while untouched
        /// headers stay at 0. The results event then reports Failed if any test failed, otherwise
        /// Passed, with the completed count.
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
            EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>().Publish(
                new DisplayTestsResultsArgs(
                    TestsFailed ? TestResultType.Failed : TestResultType.Passed, NumTestsCompleted));
        }

        /// <summary>
        /// The result is true only when all three headers are checked and every test under them is
        /// checked. A checked header with no tests counts as fully checked. The result is published
        /// on every call that passes the gate, even when it has not changed.
        /// </summary>
        public override void CheckSelectAll()
        {
            if (!_allowSelectAllCheck)
            {
                return;
            }
            var result = true;
            if (!_overallSystemTests.IsChecked || !_measurementSystemTests.IsChecked || !_thermalTests.IsChecked)
            {
                result = false;
            }
            else
            {
                foreach (var test in _overallSystemTests.Tests)
                {
                    if (!test.IsChecked)
                    {
                        result = false;
                        break;
                    }
                }
                foreach (var test in _measurementSystemTests.Tests)
                {
                    if (!test.IsChecked)
                    {
                        result = false;
                        break;
                    }
                }
                foreach (var test in _thermalTests.Tests)
                {
                    if (!test.IsChecked)
                    {
                        result = false;
                        break;
                    }
                }
            }
            EventAggregator.GetEvent<RefreshSelectAllEvent>().Publish(result);
        }

        /// <summary>
        /// Starting needs base approval, no run in progress, and at least one checked header or
        /// test. For example, three unchecked headers with one checked thermal test still allow a
        /// start.
        /// </summary>
        protected override bool CanStartTest(object arg)
        {
            
            if (!base.CanStartTest(arg) || AreTestsRunning)
            {
                return false;
            }

            if (_overallSystemTests.IsChecked || _measurementSystemTests.IsChecked || _thermalTests.IsChecked)
                return true;
            foreach (var test in _overallSystemTests.Tests)
            {
                if (test.IsChecked)
                    return true;
            }
            foreach (var test in _measurementSystemTests.Tests)
            {
                if (test.IsChecked)
                    return true;
            }
            foreach (var test in _thermalTests.Tests)
            {
                if (test.IsChecked)
                    return true;
            }
            return false;


        }

        #region IFirstUseView implementation
        /// <summary>
        /// The explicit interface member returns the same ViewTitle the constructor set.
        /// </summary>
        string IFirstUsageView.ViewTitle
        {
            get { return ViewTitle; }
        }
		#endregion
	}
}
