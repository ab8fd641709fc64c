/*
 * Two MEF-exported, non-shared diagnostic view models for a first-use wizard. The consumables
 * check gathers every imported test whose metadata ID starts with "ConsumableTest" under one
 * header, sorted by ID. It turns the checked state of the first three tests into bound instruction
 * text and image flags. On start it queues the checked tests and sets cartridge load, unload and
 * preload parameters and a message option on each of the first three, based on which others are
 * checked. It then hands control to the base class, and when the run ends it publishes a pass or
 * fail results event. The start page picks a welcome title from the instrument type reported by a
 * lazily resolved service proxy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.TestResult;
using TestStatus = MIRONO.Presentation.Controls.TestResult.TestStatus;

namespace MIRONO.Presentation.Shell.ViewModel.FirstUse
{
    /// <summary>
    /// Diagnostic page for the consumables tests. It indexes Tests[0], Tests[1] and Tests[2]
    /// directly, so at least three matching tests must be imported before selection or start logic
    /// runs.
    /// </summary>
    [Export(typeof(FirstUsageConsumablesCheckViewModel))]
    [Export(typeof(IFirstUsageView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FirstUsageConsumablesCheckViewModel : DiagnosticViewModelBase, IFirstUsageView
    {
        #region Public Methods


        public FirstUsageConsumablesCheckViewModel()
        {
            _allowSelectAllCheck = false;
            _consumableTest = new MiroNoTestHeader { TestName = "Consumables", IsExpanded = true };
            _consumableTest.Tests = new ObservableCollection<MironoTest>();
            // Gives the header a back-reference to this view model.
            _consumableTest._parent = this;

            ViewTitle = "Consumables Check";
            SelectAll = true;
            IsSelectable = true;
            _allowSelectAllCheck = true;
            // Only the KeySwitchDisabled status is handled (see OnSystemStatusChanged).
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
        }
        private bool _allowSelectAllCheck;
        private bool _selectAll;
        /// <summary>
        /// Raises a change only when the value actually differs. CheckSelectAll and ToggleSelectAll
        /// write it, and ExecuteSelectAll(null) copies the backing field onto every checkbox.
        /// </summary>
        public bool SelectAll 
        {
            get { return _selectAll; }
            set
            {
                if (_selectAll != value)
                {
                    _selectAll = value;
                    RaisePropertyChanged(() => SelectAll);
                }
            }
        }
        private bool _isSelectable;
        public bool IsSelectable 
        { 
            get { return _isSelectable; } 
            set
            {
                if (_isSelectable != value)
                {
                    _isSelectable = value;
                    RaisePropertyChanged(() => IsSelectable);
                }
            }
        }
        

        private MiroNoTestHeader _consumableTest;
        /// <summary>
        /// Unlike SelectAll, this setter raises PropertyChanged even when the same header is
        /// assigned again.
        /// </summary>
        public MiroNoTestHeader ConsumableTest { 
            get { return _consumableTest; }
            set { _consumableTest = value; RaisePropertyChanged(() => ConsumableTest); }
        }
        /// <summary>
        /// Bound instruction texts, rewritten by FillTextHelper every time the selection is
        /// rechecked.
        /// </summary>
        private string _matline1;
        private string _matline2;
        private string _matline3;
        private string _matline4;
        private bool _matlineVisible;
        private bool _beforeTheTestsVisible;
        private string _line1;
        private string _line2;
        private string _line3;
        public string MatLine1 { get { return _matline1; } set { _matline1 = value; RaisePropertyChanged(() => MatLine1); } }
        public string MatLine2 { get { return _matline2; } set { _matline2 = value; RaisePropertyChanged(() => MatLine2); } }
        public string MatLine3 { get { return _matline3; } set { _matline3 = value; RaisePropertyChanged(() => MatLine3); } }
        public string MatLine4 { get { return _matline4; } set { _matline4 = value; RaisePropertyChanged(() => MatLine4); } }
        public bool MatLinesVisible { get { return _matlineVisible; } set { _matlineVisible = value; RaisePropertyChanged(() => MatLinesVisible); } }
        public bool BeforeTheTestsVisible { get { return _beforeTheTestsVisible; } set { _beforeTheTestsVisible = value; RaisePropertyChanged(() => BeforeTheTestsVisible); } }
        public string TextLine1 { get { return _line1; } set { _line1 = value; RaisePropertyChanged(() => TextLine1); } }
        public string TextLine2 { get { return _line2; } set { _line2 = value; RaisePropertyChanged(() => TextLine2); } }
        public string TextLine3 { get { return _line3; } set { _line3 = value; RaisePropertyChanged(() => TextLine3); } }

        private bool _showPipettes;
        private bool _showPipettes2;
        private bool _firstConnect = true;
        public bool PipetteImageVisible { get { return _showPipettes; } set { _showPipettes = value; RaisePropertyChanged(() => PipetteImageVisible); } }
        public bool PipetteImageVisible2 { get { return _showPipettes2; } set { _showPipettes2 = value; RaisePropertyChanged(() => PipetteImageVisible2); } }

        /// <summary>
        /// Setter-only MEF import that fills the header's Tests. The sort uses the default string
        /// comparer, so IDs "ConsumableTest1", "ConsumableTest2" and "ConsumableTest3" become
        /// Tests[0..2] in that order, but "ConsumableTest10" would sort before "ConsumableTest2".
        /// Entries whose ID lacks the prefix are ignored.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<ITestInterface, IExportOrderMap>> LazyTests
        {
            set
            {
                foreach (var test in value.OrderBy(s => s.Metadata.ID))
                {
                    if (test.Metadata.ID.StartsWith("ConsumableTest"))
                    {
                        _consumableTest.Tests.Add(new MironoTest(_consumableTest){ Test = test.Value});
                    }
                }
                // Also registers the collected tests with the base class's list for this view.
                TestsOnThisView.AddRange(_consumableTest.Tests);
                RaisePropertyChanged(()=> ConsumableTest);
            } 
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Each branch matches one of the eight checked and unchecked combinations of Tests[0],
        /// Tests[1] and Tests[2]. The conditions pair == false with != false, so exactly one branch
        /// runs. Branches that set only MatLine1 and MatLine2 leave MatLine3 and MatLine4 at their
        /// previous values. The last branch does not touch MatLinesVisible.
        /// </summary>
        private void FillTextHelper()
        {
            // All three checked: full materials list, both the hydration and the pipetting steps,
            // and the first pipette image.
            if (_consumableTest.Tests[0].IsChecked != false && _consumableTest.Tests[1].IsChecked != false && _consumableTest.Tests[2].IsChecked != false)
            {
                MatLine1 = "- Cartridge, hydrated for at least 12 hours";
                MatLine2 = "- Cell Plate with XF Calibrant";
                MatLine3 = "- Injection Liquid (Calibrant)";
                MatLine4 = "- Pipette";
                MatLinesVisible = true;
                BeforeTheTestsVisible = true;
                TextLine1 = "Hydrate your cartridge for at least 12 hours";
                TextLine2 = "Pipette the injection ports with 25µl of calibrant";
                TextLine3 = "When your plate and cartridge are prepared you may begin the tests";
                PipetteImageVisible = true;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked != false && _consumableTest.Tests[1].IsChecked != false && _consumableTest.Tests[2].IsChecked == false)
            {
                MatLine1 = "- Cartridge, hydrated for at least 12 hours";
                MatLine2 = "- Cell Plate with XF Calibrant";
                MatLinesVisible = false;
                BeforeTheTestsVisible = true;
                TextLine1 = "Hydrate your cartridge for at least 12 hours";
                TextLine2 = "When your plate and cartridge are prepared you may begin the tests";
                TextLine3 = "";
                PipetteImageVisible = false;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked != false && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked != false)
            {
                MatLine1 = "- Cartridge";
                MatLine2 = "- Cell Plate with XF Calibrant";
                MatLine3 = "- Injection Liquid (Calibrant)";
                MatLine4 = "- Pipette";
                MatLinesVisible = true;
                BeforeTheTestsVisible = true;
                TextLine1 = "Pipette the injection ports with 25µl of calibrant";
                TextLine2 = "When your plate and cartridge are prepared you may begin the tests";
                TextLine3 = "";
                PipetteImageVisible = false;
                PipetteImageVisible2 = true;
            }
            else if (_consumableTest.Tests[0].IsChecked != false && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == false)
            {
                MatLine1 = "- Cartridge";
                MatLine2 = "- Cell Plate";
                MatLinesVisible = false;
                BeforeTheTestsVisible = false;
                TextLine1 = "";
                TextLine2 = "";
                TextLine3 = "";
                PipetteImageVisible = false;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked != false && _consumableTest.Tests[2].IsChecked != false)
            {
                MatLine1 = "- Cartridge, hydrated for at least 12 hours";
                MatLine2 = "- Cell Plate with XF Calibrant";
                MatLine3 = "- Injection Liquid (Calibrant)";
                MatLine4 = "- Pipette";
                MatLinesVisible = true;
                BeforeTheTestsVisible = true;
                TextLine1 = "Hydrate your cartridge for at least 12 hours";
                TextLine2 = "Pipette the injection ports with 25µl of calibrant";
                TextLine3 = "When your plate and cartridge are prepared you may begin the tests";
                PipetteImageVisible = true;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked != false && _consumableTest.Tests[2].IsChecked == false)
            {
                MatLine1 = "- Cartridge, hydrated for at least 12 hours";
                MatLine2 = "- Cell Plate with XF Calibrant";
                MatLinesVisible = false;
                BeforeTheTestsVisible = true;
                TextLine1 = "Hydrate your cartridge for at least 12 hours";
                TextLine2 = "When your plate and cartridge are prepared you may begin the tests";
                TextLine3 = "";
                PipetteImageVisible = false;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked != false)
            {
                MatLine1 = "- Cartridge";
                MatLine2 = "- Injection Liquid (Calibrant)";
                MatLine3 = "- Pipette";
                MatLinesVisible = false;
                BeforeTheTestsVisible = true;
                TextLine1 = "Pipette the injection ports with 25µl of calibrant";
                TextLine2 = "When your plate and cartridge are prepared you may begin the tests";
                TextLine3 = "";
                PipetteImageVisible = true;
                PipetteImageVisible2 = false;
            }
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == false)
            {
                MatLine1 = "";
                MatLine2 = "";
                MatLine3 = "";
                MatLine4 = "";
                BeforeTheTestsVisible = false;
                TextLine1 = "";
                TextLine2 = "";
                TextLine3 = "";
                PipetteImageVisible = false;
                PipetteImageVisible2 = false;
            }
        }

        /// <summary>
        /// Re-raising Icon and Enabled makes bindings re-read those base-class values after the key
        /// switch is disabled. Other statuses are ignored.
        /// </summary>
        void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            switch (systemStatusChange.Status)
            {
                case SystemStatusChangeEventType.KeySwitchDisabled:
                    RaisePropertyChanged(() => Icon);
                    RaisePropertyChanged(() => Enabled);
                    break;
            }
        }

        /// <summary>
        /// The base class handles the change first. After that, the header's TestsAreNotRunning
        /// flag is cleared on StartTests and set again on EndTests.
        /// </summary>
        public override void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            base.OnTestStatusChange(testStatusChange);
            switch (testStatusChange.Status)
            {
                case TestStatusChangeEventType.StartTests:
                    _consumableTest.TestsAreNotRunning = false;
                    break;
                case TestStatusChangeEventType.EndTests:
                    _consumableTest.TestsAreNotRunning = true;
                    break;
            }
        }

        protected override void EndTest()
        {
            base.EndTest();
            // If progress moved past the first test, the index jumps to the selected count so the
            // header shows the run as finished. Example: 3 selected and stopped at index 1 gives
            // CurrentTestIndex = 3. At index 0 it is left unchanged.
            if (_consumableTest.CurrentTestIndex > 0)
            {
                _consumableTest.CurrentTestIndex = _consumableTest.SelectedTestCount;
            }
            var resultsEvent = EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>();
            // The result is FAILED if the base class recorded any failure, otherwise PASSED, sent
            // together with the number of tests completed.
            var type = TestsFailed ? TestResultType.FAILED : TestResultType.PASSED;
            var argsForPub = new DisplayTestsResultsArgs(type, NumTestsCompleted);
            resultsEvent.Publish(argsForPub);
        }

        #endregion

        /// <summary>
        /// SelectAll becomes true only when the header and every child test are checked. The first
        /// unchecked child ends the scan. FillTextHelper runs on every pass that gets past the
        /// guard, so the instructions follow each selection change, and RefreshSelectAllEvent
        /// broadcasts the result.
        /// </summary>
        public override void CheckSelectAll()
        {
            if (!_allowSelectAllCheck) return;
            var res = true;
            if (!_consumableTest.IsChecked) res = false;
            else
            {
                
                foreach (var test in _consumableTest.Tests)
                {
                    if (!test.IsChecked)
                    {
                        res = false;
                        break;
                    }
                }
            }
            FillTextHelper();
            SelectAll = res;
            EventAggregator.GetEvent<RefreshSelectAllEvent>().Publish(SelectAll);
        }

        protected override void ExecuteAbortTest(object arg)
        {
            base.ExecuteAbortTest(arg);
        }
        /// <summary>
        /// Starting is allowed only if the base class permits it, no tests are running, and the
        /// header or at least one child is checked.
        /// </summary>
        protected override bool CanStartTest(object arg)
        {
            if (!base.CanStartTest(arg)) return false;
            if (AreTestsRunning) return false;
            var res = false;
            if (_consumableTest.IsChecked) res = true;
            else
            {
                foreach (var test in _consumableTest.Tests)
                {
                    if (test.IsChecked)
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// DoSelectAll runs after the base class finishes import handling, by which point LazyTests
        /// has already filled the header.
        /// </summary>
        public override void OnImportsSatisfied()
        {
            base.OnImportsSatisfied();
            DoSelectAll();
        }

        /// <summary>
        /// Flips the flag first, then passes null so ExecuteSelectAll takes the branch that copies
        /// _selectAll onto every checkbox.
        /// </summary>
        public override void ToggleSelectAll()
        {
            SelectAll = !SelectAll;
            ExecuteSelectAll(null);
        }
        protected override void ExecuteSelectAll(object arg)
        {
            // A null argument copies _selectAll to the header and all children. InternalCheck is
            // held true only while the children are being set.
            if (arg == null)//this is from allow user to chose
            {
                _consumableTest.IsChecked = _selectAll;
                _consumableTest.InternalCheck = true;
                foreach (var test in _consumableTest.Tests) test.IsChecked = _selectAll;
                _consumableTest.InternalCheck = false;
            }
            else if (arg is MiroNoTestHeader)//this should be only from the header.
            {
                var isChecked = ((MiroNoTestHeader) arg).IsChecked; //this way we could check everything before pushing updates or animating
                foreach (var t in ((MiroNoTestHeader) arg).Tests)
                {
                    t.IsChecked = isChecked;
                }
            }
            else if (arg is MironoTest)//only from when current is unchecking
            {
                var test = (MironoTest)arg;
                var isChecked = test.IsChecked;
                if (!isChecked)
                {
                    test.Header.IsChecked = isChecked;
                }
            }
            // The base handling runs before the recount, so CheckSelectAll sees the final checkbox
            // states.
            base.ExecuteSelectAll(arg);
            CheckSelectAll();
        }

        protected override void ExecuteStartTest(object arg)
        {
            // Clears the header's previous run state and counts anew. Checked tests are queued in
            // Tests order, SelectedTestCount is incremented for each one, and each is marked
            // WAITING.
            _consumableTest.Reset();
            _consumableTest.HasRun = true;
            foreach (var test in _consumableTest.Tests.Where(test => test.IsChecked))
            {
                TestsToBeRun.Add(test);
                _consumableTest.SelectedTestCount++;
                test.Status = TestStatus.WAITING;
            }

            #region Consumables
            // Each parameter is first written with its default and then overridden, so it is set
            // on every start regardless of earlier runs. Example with Tests[0] and Tests[2]
            // checked and Tests[1] unchecked: Tests[0] UnloadCartridge=false, Tests[1]
            // UnloadCartridge=true and DoPreloadCartridge=true, Tests[2] LoadCartridge=false and
            // DoPreloadCartridge=false, and LoadMessageOption=1.
            _consumableTest.Tests[0].Test.ModifyParameter("UnloadCartridge", true);
            // Tests[0] keeps UnloadCartridge true only when neither later test is checked.
            if (_consumableTest.Tests[0].IsChecked)
            {
                if (_consumableTest.Tests[1].IsChecked || _consumableTest.Tests[2].IsChecked)
                {
                    _consumableTest.Tests[0].Test.ModifyParameter("UnloadCartridge", false);
                }
            }

            _consumableTest.Tests[1].Test.ModifyParameter("UnloadCartridge", true);
            // Tests[1] skips unloading only when Tests[2] also runs after it.
            if (_consumableTest.Tests[1].IsChecked && _consumableTest.Tests[2].IsChecked)
            {
                _consumableTest.Tests[1].Test.ModifyParameter("UnloadCartridge", false);
            }

            _consumableTest.Tests[1].Test.ModifyParameter("DoPreloadCartridge", true);
            // Tests[1] skips preloading when Tests[0] runs before it.
            if (_consumableTest.Tests[0].IsChecked && _consumableTest.Tests[1].IsChecked)
            {
                _consumableTest.Tests[1].Test.ModifyParameter("DoPreloadCartridge", false);
            }

            _consumableTest.Tests[2].Test.ModifyParameter("LoadCartridge", true);
            // Tests[2] skips loading when it runs and either earlier test is checked.
            if (_consumableTest.Tests[0].IsChecked || _consumableTest.Tests[1].IsChecked)
            {
                if (_consumableTest.Tests[2].IsChecked)
                {
                    _consumableTest.Tests[2].Test.ModifyParameter("LoadCartridge", false);
                }
            }
            
            _consumableTest.Tests[2].Test.ModifyParameter("DoPreloadCartridge", true);
            // Tests[2] skips preloading only in the combination where Tests[0] and Tests[2] run
            // and Tests[1] does not.
            if (_consumableTest.Tests[0].IsChecked && !_consumableTest.Tests[1].IsChecked && _consumableTest.Tests[2].IsChecked)
            {
                _consumableTest.Tests[2].Test.ModifyParameter("DoPreloadCartridge", false);
            }

            // The option values are exclusive: 0 by default, 2 when all three are checked, 1 for
            // Tests[0] and Tests[2] only, and 3 for Tests[0] and Tests[1] only. Any combination
            // without Tests[0] keeps 0.
            _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 0);
            if (_consumableTest.Tests[0].IsChecked && _consumableTest.Tests[2].IsChecked && _consumableTest.Tests[1].IsChecked)
            {
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 2);
            }
            if (_consumableTest.Tests[0].IsChecked && _consumableTest.Tests[2].IsChecked && !_consumableTest.Tests[1].IsChecked)
            {
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 1);
            }
            if (_consumableTest.Tests[0].IsChecked && !_consumableTest.Tests[2].IsChecked && _consumableTest.Tests[1].IsChecked)
            {
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 3);
            }
            #endregion Consumables


            // The base start runs last, after TestsToBeRun and the test parameters are ready.
            base.ExecuteStartTest(arg);
        }

        #region Implementation of IFirstUsageView

        /// <summary>
        /// Exposes the base ViewTitle through the interface.
        /// </summary>
        string IFirstUsageView.ViewTitle
        {
            get { return ViewTitle; }
        }

        #endregion
    }

    /// <summary>
    /// Opening page of the first-use wizard. Its content depends only on the instrument type.
    /// </summary>
    [Export(typeof(FirstUsageStartViewModel))]
    [Export(typeof(IFirstUsageView))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FirstUsageStartViewModel : DiagnosticViewModelBase, IFirstUsageView
    {
        #region ServiceProxy

        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// Returns the injected proxy if there is one. Otherwise it resolves a proxy from the
        /// service locator on first read and caches it. A resolution exception is logged as a
        /// warning and null is returned, so the lookup is tried again on the next read.
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                try
                {
                    return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
                }
                catch (Exception e)
                {
                    TraceHelper.WriteWarning("ServiceProxy; While obtaining service proxy:" + e.Message);
                    return null;
                }
            }
            set { _serviceProxy = value; }
        }

        #endregion ServiceProxy

        /// <summary>
        /// Constant true whatever the instrument.
        /// </summary>
        public bool IsXFPro
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the Welcome Title depending on the current Instrument Type
        /// </summary>
        public string WelcomeTitle
        {
            get
            {
                // The XF24 model and its analysis variant map to the Pro title, and XFe24 and its
                // analysis variant map to the Flex title. Every other instrument type falls
                // through to the generic title.
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.SeahorseXF24 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.SeahorseXF24_Analysis)
                {
                    return "Welcome to the Seahorse XF Pro";
                }

                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.SeahorseXFe24 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.SeahorseXFe24_Analysis)
                {
                    return "Welcome to the Seahorse XF Flex";
                }

                return "Welcome to the Seahorse XFe Instrument";
            }
        }

        #region Constructors

        public FirstUsageStartViewModel()
        {
            ViewTitle = "Start";
        }

        #endregion Constructors
        #region Implementation of IFirstUsageView
        string IFirstUsageView.ViewTitle
        {
            get { return ViewTitle; }
        }
        #endregion
    }
}
