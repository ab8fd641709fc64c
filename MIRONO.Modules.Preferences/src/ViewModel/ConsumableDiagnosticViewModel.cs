/*
 * Gathers every imported test whose metadata ID starts with "ConsumableTest" under one expandable
 * header, lets the user check them, and runs the checked ones. MEF first calls the LazyTests
 * setter, which fills the header in ID order. OnImportsSatisfied then checks everything through
 * DoSelectAll. Each checkbox change passes through ExecuteSelectAll and then CheckSelectAll, which
 * recomputes SelectAll, rewrites the preparation text through FillTextHelper and publishes
 * RefreshSelectAllEvent. ExecuteStartTest queues the checked tests and sets cartridge load and
 * unload parameters from the combination chosen, then hands off to the base class. It and
 * FillTextHelper address tests by positions 0, 1 and 2, so at least three tests must have been
 * imported.
 */
using System;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Helpers;
using System.Windows.Threading;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.TestResult;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// NonShared gives every import its own instance. DiagnosticRootViewModel casts its Options[3]
    /// to this type, so where this part lands in that sorted list matters.
    /// </summary>
    [Export(typeof(IXfeDiagnosticPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public class ConsumableDiagnosticViewModel : DiagnosticViewModelBase, IXfeDiagnosticPart
    {
        #region Properties

        /// <summary>
        /// Gate for CheckSelectAll. DoSelectAll clears it while it pushes SelectAll into every
        /// checkbox, so the intermediate states do not recompute SelectAll. It then sets the gate
        /// again and recomputes once.
        /// </summary>
        private bool _allowCheckSelectAll;

        /// <summary>
        /// Material lines shown to the user. FillTextHelper rewrites them from whichever tests are
        /// checked.
        /// </summary>
        private string _matline1;
        private string _matline2;
        private string _matline3;
        private string _matline4;
        private bool _matlineVisible;

        /// <summary>
        /// Step-by-step preparation text, set by FillTextHelper alongside the material lines.
        /// </summary>
        private bool _beforeTheTestsVisible;
        private string _line1;
        private string _line2;
        private string _line3;

        /// <summary>
        /// FillTextHelper sets at most one of these two flags to true for any combination of
        /// checked tests.
        /// </summary>
        private bool _showPipettes;
        private bool _showPipettes2;

        public bool IsSaved;

        public string Header
        {
            get { return "Consumable"; }
        }

        public string Header2
        {
            get { return "Check"; }
        }

        public bool HasSecondHeaderLine
        {
            get { return true; }
        }

        public string Icon
        {
            get
            {
                // The "D_"-prefixed icon key is used while AutomationService reports running.
                // OnSystemStatusChanged raises PropertyChanged for Icon so bindings read it again.
                if (AutomationService.IsRunning == true)
                    return "D_IQOQ_Consumables_Check_48px";
                else
                    return "IQOQ_Consumables_Check_48px";
            }
        }


        public string MatLine1
        {
            get { return _matline1; }

            set
            {
                _matline1 = value;
                RaisePropertyChanged(() => MatLine1);
            }
        }

        public string MatLine2
        {
            get { return _matline2; }

            set
            {
                _matline2 = value;
                RaisePropertyChanged(() => MatLine2);
            }
        }

        public string MatLine3
        {
            get { return _matline3; }

            set
            {
                _matline3 = value;
                RaisePropertyChanged(() => MatLine3);
            }
        }
        public string MatLine4
        {
            get { return _matline4; }

            set
            {
                _matline4 = value;
                RaisePropertyChanged(() => MatLine4);
            }
        }

        /// <summary>
        /// Only the FillTextHelper branches that fill all four material lines set this to true:
        /// tests 1+2+3, 1+3 and 2+3.
        /// </summary>
        public bool MatLinesVisible
        {
            get { return _matlineVisible; }

            set
            {
                _matlineVisible = value;
                RaisePropertyChanged(() => MatLinesVisible);
            }
        }
        public bool BeforeTheTestsVisible
        {
            get { return _beforeTheTestsVisible; }

            set
            {
                _beforeTheTestsVisible = value;
                RaisePropertyChanged(() => BeforeTheTestsVisible);
            }
        }

        public string TextLine1
        {
            get { return _line1; }

            set
            {
                _line1 = value;
                RaisePropertyChanged(() => TextLine1);
            }
        }

        public string TextLine2
        {
            get { return _line2; }

            set
            {
                _line2 = value;
                RaisePropertyChanged(() => TextLine2);
            }
        }

        public string TextLine3
        {
            get { return _line3; }

            set
            {
                _line3 = value;
                RaisePropertyChanged(() => TextLine3);
            }
        }

        public bool PipetteImageVisible
        {
            get { return _showPipettes; }

            set
            {
                _showPipettes = value;
                RaisePropertyChanged(() => PipetteImageVisible);
            }
        }

        public bool PipetteImageVisible2
        {
            get { return _showPipettes2; }

            set
            {
                _showPipettes2 = value;
                RaisePropertyChanged(() => PipetteImageVisible2);
            }
        }

        /// <summary>
        /// MEF assigns every exported ITestInterface here. Reading test.Value creates the test. The
        /// tests are sorted by metadata ID because later code addresses them by position. Each call
        /// appends to Tests without clearing it.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<ITestInterface, IExportOrderMap>> LazyTests
        {
            set
            {
                foreach (Lazy<ITestInterface, IExportOrderMap> test in value.OrderBy((Lazy<ITestInterface, IExportOrderMap> s) => s.Metadata.ID))
                {
                    if (test.Metadata.ID.StartsWith("ConsumableTest"))
                    {
                        _consumableTest.Tests.Add(new MironoTest(_consumableTest) { Test = test.Value });
                    }
                }

                // TestsOnThisView is inherited; it receives the same MironoTest objects that the
                // header holds.
                TestsOnThisView.AddRange(_consumableTest.Tests);
                RaisePropertyChanged(() => ConsumableTest);
            }
        }

        private bool _isSelectable;
        public bool IsSelectable
        {
            get
            {
                return _isSelectable;
            }

            set
            {
                // PropertyChanged is raised only on an actual change, so setting the same value
                // again does not notify bindings.
                if (_isSelectable != value)
                {
                    _isSelectable = value;
                    RaisePropertyChanged(() => IsSelectable);
                }
            }
        }

        /// <summary>
        /// The single header holding every consumable test. ExecuteSelectAll keeps its checked
        /// state consistent with its children.
        /// </summary>
        private MiroNoTestHeader _consumableTest;
        public MiroNoTestHeader ConsumableTest
        {
            get
            {
                return this._consumableTest;
            }

            set
            {
                this._consumableTest = value;
                this.RaisePropertyChanged(() => ConsumableTest);
            }
        }
        #endregion

        /// <summary>
        /// The header and its Tests collection are built here because MEF sets LazyTests only after
        /// the constructor has run, and that setter adds to Tests.
        /// </summary>
        public ConsumableDiagnosticViewModel()
        {
            this._consumableTest = new MiroNoTestHeader() { TestName = "Consumables", IsExpanded = true };
            this._consumableTest.Tests = new ObservableCollection<MironoTest>();
            // Gives the header a back-reference to this view model.
            this._consumableTest._parent = this;

            ViewTitle = "Consumables Check";
            // SelectAll starts true, so the DoSelectAll run in OnImportsSatisfied leaves every
            // imported test checked.
            SelectAll = true;
            IsSelectable = true;
            _allowCheckSelectAll = true;

            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
        }

        /// <summary>
        /// This runs after LazyTests has been set, so the tests exist by the time DoSelectAll
        /// checks them.
        /// </summary>
        public override void OnImportsSatisfied()
        {
            base.OnImportsSatisfied();
            DoSelectAll();
        }

        #region construction

        public override void Dispose()
        {
            try
            {
                // Any exception from the base disposal is caught and discarded, so this override
                // does not throw.
                base.Dispose();
            }
            catch (Exception)
            {
            }
        }

        protected override void EndTest()
        {
            base.EndTest();

            // If any test had begun, the index is moved to the selected count. For example, index
            // 2 with 3 selected becomes 3, while index 0 stays 0.
            if (_consumableTest.CurrentTestIndex > 0)
                _consumableTest.CurrentTestIndex = _consumableTest.SelectedTestCount;

            // The results event carries Failed when TestsFailed is true and Completed otherwise,
            // together with the number of tests completed.
            this.EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>().Publish(
                new DisplayTestsResultsArgs(
                TestsFailed ? TestResultType.Failed
                : TestResultType.Completed,
                NumTestsCompleted));
        }

        /// <summary>
        /// The argument decides the scope. Null means the select-all toggle: the value of
        /// _selectAll is copied to the header and to every test. A header argument copies the
        /// header's state to its own tests. A single test argument only affects the header.
        /// Afterwards the base logic runs, then CheckSelectAll.
        /// </summary>
        protected override void ExecuteSelectAll(object arg)
        {
            if (arg == null)
            {
                bool check = _selectAll;
                _consumableTest.IsChecked = _selectAll;
                foreach (MironoTest test in _consumableTest.Tests)
                    test.IsChecked = check;
            }
            else if (arg is MiroNoTestHeader)
            {
                bool check = ((MiroNoTestHeader)arg).IsChecked;
                foreach (MironoTest test in ((MiroNoTestHeader)arg).Tests)
                    test.IsChecked = check;
            }
            else if (arg is MironoTest)
            {
                bool check = ((MironoTest)arg).IsChecked;
                // Only unchecking moves upward: unchecking a test unchecks its header, while
                // checking a test leaves the header as it was.
                if (!check)
                    ((MironoTest)arg).Header.IsChecked = check;
            }
            base.ExecuteSelectAll(arg);
            CheckSelectAll();
        }

        protected override bool CanStartTest(object arg)
        {
            // Start is refused while the base class refuses or while tests are running. Otherwise
            // it is allowed when the header or any single test is checked.
            if (!base.CanStartTest(arg) || AreTestsRunning)
                return false;

            bool enabled = false;
            if (_consumableTest.IsChecked)
                enabled = true;
            else
            {
                foreach (MironoTest test in _consumableTest.Tests)
                {
                    if (test.IsChecked)
                    {
                        enabled = true;
                        break;
                    }
                }
            }
            return enabled;
        }

        protected override void ExecuteStartTest(object arg)
        {
            // Resetting the header first lets SelectedTestCount start from the fresh state, since
            // the loop below only increments it.
            _consumableTest.Reset();
            _consumableTest.HasRun = true;

            // Checked tests are queued in collection order, which is ID order, and each one is
            // marked Started.
            foreach (MironoTest test in _consumableTest.Tests)
            {
                if (test.IsChecked)
                {
                    TestsToBeRun.Add(test);
                    _consumableTest.SelectedTestCount++;
                    test.Status = TestStatus.Started;
                }
            }

            //Here, we make sure the cartridge is unloaded
            _consumableTest.Tests[0].Test.ModifyParameter("UnloadCartridge", true);
            // Each parameter is first set to its default and then overridden, so no value is
            // carried over from an earlier start. Test 0 unloads the cartridge only when neither
            // test 1 nor test 2 is checked.
            if (_consumableTest.Tests[0].IsChecked == true)
                if (_consumableTest.Tests[1].IsChecked == true || _consumableTest.Tests[2].IsChecked == true)
                    _consumableTest.Tests[0].Test.ModifyParameter("UnloadCartridge", false);

            // Test 1 unloads unless test 2 is also checked.
            _consumableTest.Tests[1].Test.ModifyParameter("UnloadCartridge", true);
            if (_consumableTest.Tests[1].IsChecked == true && _consumableTest.Tests[2].IsChecked == true)
                _consumableTest.Tests[1].Test.ModifyParameter("UnloadCartridge", false);

            //Here, we test for and skip loading a cartridge and unloading it after a precheck
            _consumableTest.Tests[1].Test.ModifyParameter("DoPreloadCartridge", true);
            // When test 0 runs before test 1, it has left the cartridge in place, since its unload
            // is off whenever test 1 is checked. Test 1 therefore skips its preload.
            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == true)
                _consumableTest.Tests[1].Test.ModifyParameter("DoPreloadCartridge", false);

            //Here, we make sure a cartridge is loaded
            _consumableTest.Tests[2].Test.ModifyParameter("LoadCartridge", true);
            // Test 2 skips loading when test 0 or test 1 is checked with it, because both of those
            // have unload switched off when test 2 is checked.
            if (_consumableTest.Tests[0].IsChecked == true || _consumableTest.Tests[1].IsChecked == true)
                if (_consumableTest.Tests[2].IsChecked == true)
                    _consumableTest.Tests[2].Test.ModifyParameter("LoadCartridge", false);


            //Here, we test for and skip loading a cartridge and unloading it after a precheck
            _consumableTest.Tests[2].Test.ModifyParameter("DoPreloadCartridge", true);
            // Test 2 skips its preload only for the pairing of test 0 and test 2 without test 1.
            // With test 1 also checked, preload stays on.
            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == true)
                _consumableTest.Tests[2].Test.ModifyParameter("DoPreloadCartridge", false);

            // LoadMessageOption for test 0: all three tests checked gives 2, tests 0 and 2 gives
            // 1, tests 0 and 1 gives 3. Any other combination, including test 0 alone, keeps 0.
            _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 0);

            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[2].IsChecked == true && _consumableTest.Tests[1].IsChecked == true)
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 2);

            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[2].IsChecked == true && _consumableTest.Tests[1].IsChecked == false)
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 1);

            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[2].IsChecked == false && _consumableTest.Tests[1].IsChecked == true)
                _consumableTest.Tests[0].Test.ModifyParameter("LoadMessageOption", 3);

            base.ExecuteStartTest(arg);
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // Only DiagnosticModeOn is handled. Icon, Enabled and Header are re-raised so bindings
            // pick up the new automation state.
            if (systemStatusChange.Status == SystemStatusChangeEventType.DiagnosticModeOn)
            {
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
                RaisePropertyChanged(() => Header);
            }
        }

        /// <summary>
        /// Exposes the base TestsFailed value; EndTest reads it to choose between the Failed and
        /// Completed result types.
        /// </summary>
        public bool TestsFailed
        {
            get { return base.TestsFailed; }
        }

        #endregion

        public bool DisplaySelectAll
        {
            get { return true; }
        }

        /// <summary>
        /// Counts checked tests only; the header's own checked state is not counted.
        /// </summary>
        public int NumTestsSelected
        {
            get
            {
                int ret = 0;
                foreach (var test in ConsumableTest.Tests)
                {
                    if (test.IsChecked)
                        ret++;
                }

                return ret;
            }
        }

        private bool _selectAll;
        public bool SelectAll
        {
            get { return _selectAll; }
            set
            {
                // PropertyChanged is raised only on an actual change.
                if (_selectAll != value)
                {
                    _selectAll = value;
                    RaisePropertyChanged(() => SelectAll);
                }
            }
        }

        /// <summary>
        /// Pushes the current SelectAll value to the header and to every test with recomputation
        /// suppressed. The final CheckSelectAll then recomputes once, refreshes the text and
        /// publishes the event.
        /// </summary>
        public void DoSelectAll()
        {
            _allowCheckSelectAll = false;
            ExecuteSelectAll(null);
            _allowCheckSelectAll = true;
            CheckSelectAll();
        }

        /// <summary>
        /// Calls ExecuteStartTest directly, without consulting CanStartTest.
        /// </summary>
        public void StartTests()
        {
            ExecuteStartTest(null);
        }

        public void CancelTests()
        {
            ExecuteAbortTest(null);
        }

        public override bool HasHelp { get { return true; } }

        /// <summary>
        /// SelectAll becomes true only when the header and every test are checked. For example, a
        /// checked header with tests [checked, unchecked, checked] gives false. The text is then
        /// refreshed and the result is broadcast.
        /// </summary>
        public override void CheckSelectAll()
        {
            if (!_allowCheckSelectAll)
                return;
            bool selectAll = true;
            if (!_consumableTest.IsChecked)
                selectAll = false;
            else
            {
                foreach (MironoTest test in _consumableTest.Tests)
                {
                    if (!test.IsChecked)
                    {
                        selectAll = false;
                        break;
                    }
                }
            }
            SelectAll = selectAll;

            FillTextHelper();

            EventAggregator.GetEvent<RefreshSelectAllEvent>().Publish(SelectAll);

        }

        public override void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            base.OnTestStatusChange(testStatusChange);
            // Only TerminateAllTest and EndAllTests change the header's TestsAreNotRunning flag;
            // other statuses leave it unchanged.
            if (testStatusChange.Status == TestStatusChangeEventType.TerminateAllTest)
            {
                _consumableTest.TestsAreNotRunning = false;
            }
            else if (testStatusChange.Status == TestStatusChangeEventType.EndAllTests)
            {
                _consumableTest.TestsAreNotRunning = true;
            }
        }

        /// <summary>
        /// Picks one of eight branches from the checked states of tests 0, 1 and 2. It returns when
        /// no tests are imported. Branches that fill fewer than four material lines leave the
        /// remaining lines unchanged and set MatLinesVisible to false.
        /// </summary>
        private void FillTextHelper()
        {
            if (_consumableTest.Tests.Count == 0)
                return;

            // The branch comments number tests from 1, so "1,2,3" means indices 0, 1 and 2.
            if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == true && _consumableTest.Tests[2].IsChecked == true) //1,2,3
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
            else if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == true && _consumableTest.Tests[2].IsChecked == false) //1,2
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
            else if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == true)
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
            else if (_consumableTest.Tests[0].IsChecked == true && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == false) //1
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
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked == true && _consumableTest.Tests[2].IsChecked == true) //2,3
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
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked == true && _consumableTest.Tests[2].IsChecked == false) //2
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
            else if (_consumableTest.Tests[0].IsChecked == false && _consumableTest.Tests[1].IsChecked == false && _consumableTest.Tests[2].IsChecked == true) //3
            {
                // When only the third test is checked, three material lines are filled and the
                // first pipette image is shown, but MatLinesVisible stays false.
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

        #region IXfeDiagnosticPart


        /// <summary>
        /// Explicit interface members that forward reads and writes to the inherited base members.
        /// </summary>
        bool IXfeDiagnosticPart.Enabled { get { return base.Enabled; } set { base.Enabled = value; } }

        bool IXfeDiagnosticPart.AreTestsRunning { get { return base.AreTestsRunning; } }

        bool IXfeDiagnosticPart.QCEnabled { get { return base.QCEnabled; } set { base.QCEnabled = value; } }

        #endregion
    }
}
