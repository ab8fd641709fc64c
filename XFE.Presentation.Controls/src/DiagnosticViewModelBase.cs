/*
 * Drives a diagnostic test page: derived pages fill TestsToBeRun and TestsOnThisView,
 * StartTestCommand hands the queued tests to the test service for the configured controller, and
 * the event aggregator subscriptions made in Initialize feed status, progress, operator-prompt and
 * system-status events back into the rows. Status events are matched to rows by test Guid, update
 * each row and its header group, and call EndTest once every queued test is complete or canceled.
 * EndTest clears the queue, so events that arrive after that are ignored. Abort buttons only
 * publish confirmation requests, while AbortAllTests and CompleteAbortCurrentTest are the methods
 * that call the service. Save, cancel and default commands confirm through the dialog service and
 * delegate to virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Commands;
using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Presentation.Controls.TestResult;
using System.Windows.Threading;
using ElvaVio.Util;
using TestStatus = MIRONO.Presentation.Controls.TestResult.TestStatus;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Base view model for diagnostic test pages. It starts and aborts test batches through the
    /// test service, mirrors status and progress events onto MironoTest rows, and answers test prompts
    /// from the operator.
    /// </summary>
    public class DiagnosticViewModelBase : ViewModelBase, IPartImportsSatisfiedNotification
    {        private bool _enabled = true;
        private bool _qcEnabled = true;
        protected bool initialized;


        /// <summary>
        /// Backed by isDirtyProperty rather than a field, so it is a WPF dependency property on
        /// this class and starts as false.
        /// </summary>
        public override bool IsDirty
        {
            get { return (bool)GetValue(isDirtyProperty); }
            set { SetValue(isDirtyProperty, value); }
        }

        public static readonly DependencyProperty isDirtyProperty =
            DependencyProperty.Register("IsDirty", typeof(bool), typeof(DiagnosticViewModelBase), new PropertyMetadata(false));

        /// <summary>
        /// Gets / sets to Enable the Options Page
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                RaisePropertyChanged(() => Enabled);
                // Raises Icon as well as Enabled, so anything bound to Icon re-reads it whenever
                // the page is enabled or disabled.
                RaisePropertyChanged(() => Icon);
            }
        }


        /// <summary>
        /// Gets/Sets to Enable the settings for QC users so SST has access to the Injection Calibration
        /// and other QC Scripts
        /// </summary>
        public bool QCEnabled
        {
            get { return _qcEnabled; }
            set
            {
                _qcEnabled = value;
                RaisePropertyChanged(() => QCEnabled);
            }
        }
      
        /// <summary>
        /// Overrides to toggle the IsChecked on/off for all tests.
        /// Else always defaults to "Select all (Uncheck)
        /// </summary>
        public virtual void ToggleSelectAll()
        { }

        /// <summary>
        /// Overrides in case a "Select all"
        /// checkbox is necessary
        /// </summary>
        public virtual void CheckSelectAll()
        { }

        /// <summary>
        /// Parameterless entry points that call the command handlers with a null argument, so
        /// callers outside command binding get the same behaviour as the buttons.
        /// </summary>
        public void StartTests()
        {
            this.ExecuteStartTest(null);
        }

        public bool CanStartTests()
        {
            return this.CanStartTest(null);
        }

        public void AbortTests()
        {
            this.ExecuteAbortTest(null);
        }

        public bool CanAbortTests()
        {
            return this.CanAbortTest(null);
        }

        /// <summary>
        /// Same call as AbortTests: a null argument is not a MironoTest, so it publishes the
        /// cancel-all request.
        /// </summary>
        public void CancelTests()
        {
            this.ExecuteAbortTest(null);
        }

        public void DoSelectAll()
        {
            this.ExecuteSelectAll(null);
        }
       

        public RelayCommand SaveCommand { get; private set; }

        public virtual bool CanSave(object arg)
        {
            return true;
        }

        public virtual void ExecuteSave(object arg)
        {
         
                SaveChanges();
        }


        public RelayCommand CancelCommand { get; private set; }
        public virtual bool CanCancel(object arg)
        {
            return true;
        }

        public virtual void ExecuteCancel(object arg)
        {
            // Discards only when the operator answers Yes; CancelChanges is an empty hook here
            // that derived pages override.
            if (DialogService.Question("Cancel Changes", "Are you sure you want to discard the changes?", "Yes", "No"))
                CancelChanges();
        }


        public RelayCommand DefaultCommand { get; private set; }
        public virtual bool CanDefault(object arg)
        {
            return true;
        }

        public virtual void ExecuteDefault(object arg)
        {
            if (DialogService.Question("Reset Defaults", "Are you sure you want load the default settings?", "Yes", "No"))
                SetDefaults();
        }

        protected DiagnosticViewModelBase()
        {
            // Commands are built in the constructor, before Initialize, because UpdateCommands
            // dereferences each of them.
            this.SaveCommand = new RelayCommand(this.ExecuteSave, this.CanSave);
            this.CancelCommand = new RelayCommand(this.ExecuteCancel, this.CanCancel);
            this.DefaultCommand = new RelayCommand(this.ExecuteDefault, this.CanDefault);

            //initialize the Tests Lists here as the OnPropertyChangeEvents come in from the concrete objects before Initialize
            TestsToBeRun = new List<MironoTest>();
            TestsOnThisView = new List<MironoTest>();
            this.SelectAllCommand = new RelayCommand(this.ExecuteSelectAll, this.CanSelectAll);
            this.StartTestCommand = new RelayCommand(this.ExecuteStartTest, this.CanStartTest);
            this.AbortTestCommand = new RelayCommand(this.ExecuteAbortTest, this.CanAbortTest);
            this.StartTestString = "Waiting to connect...";//set this initial so not empty

            this.IsAborting = false;//used for sst pages reset
            this.HasRun = false;//used to flag pages that haveRun Test at least once e.g. because their state var no longer SSTHasPassed

            // Overrides the field's initial true, so the QC settings stay off until a page turns
            // them on.
            QCEnabled = false; // for Injection Calibration Manager on the SST Calibration Page
          
        }



        public virtual void SaveChanges()
        {
        }

        public virtual void CancelChanges()
        {
        }

        public virtual void SetDefaults()
        {
        }

        public virtual void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// StartTestCommand is not refreshed here; ExecuteSelectAll raises its change notification
        /// instead.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            this.SaveCommand.OnCanExecuteChanged();
            this.CancelCommand.OnCanExecuteChanged();
            this.DefaultCommand.OnCanExecuteChanged();
            this.AbortTestCommand.OnCanExecuteChanged();
            this.SelectAllCommand.OnCanExecuteChanged();
        }


        /// <summary>
        /// Format used by CurrentTestString, where the test name fills {0}.
        /// </summary>
        private readonly string currentStringConst = "Running {0}";

        /// <summary>
        /// Change callback for dependency properties. Before initialized is set it does nothing, so
        /// values loaded during setup don't mark the page dirty. After that, the first change sets
        /// IsDirty, then the derived hook runs and command states are refreshed.
        /// </summary>
        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var target = o as DiagnosticViewModelBase;

            if (target.initialized)
            {


                if (!target.IsDirty)                
                    target.IsDirty = true;

                target.OnXfeOptionsViewModelBasePropertyChanged(e);
                target.UpdateCommands();
            }
        }

        #region "Buttons"


        /// <summary>
        /// returns false for things like Cradle and Test Tips since
        /// those are for each page of the SSTCalibraton Wizard NOT now
        /// the last page.
        /// </summary>
        public virtual bool IsHidden
        {
            get { return false; }
        }


        /// <summary>
        /// MEF calls this once the [Import] members are filled, so Initialize can use the dialog
        /// and test services. Any exception goes to ExceptionHelper instead of escaping into
        /// composition.
        /// </summary>
        public virtual void OnImportsSatisfied()
        {
            try
            {

                
                this.Initialize();

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        public override void Initialize()
        {
            base.Initialize();        

            // With a strong reference the aggregator keeps this view model alive, which is why
            // Dispose unsubscribes each handler.
            const bool keepSubscriberReferenceAlive = true;

            //register sub/unsubs in here that return safe results during OnImportsSatisfied since second wizard
            //derived pages from this class dont go through the OnImportsSatisfied() path
            this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(this.OnTestStatusChange, ThreadOption.UIThread, keepSubscriberReferenceAlive);
            // Status and progress events are delivered on the UI thread. User-action and
            // system-status events use Prism's default publisher thread, so the handlers also
            // check NeedInvoke.
            this.EventAggregator.GetEvent<TestProgressEventBackground>().Subscribe(this.OnTestProgressChange, ThreadOption.UIThread, keepSubscriberReferenceAlive);
            this.EventAggregator.GetEvent<TestNeedUserActionEvent>().Subscribe(this.OnTestNeedUserAction, keepSubscriberReferenceAlive);
            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(this.OnSystemStatusChanged, keepSubscriberReferenceAlive);
        }

        public override void Dispose()
        {
            try
            {
                // Unsubscribes the same four handlers Initialize added. base.Dispose runs only if
                // all four calls succeed, and a failure is reported, not thrown.
                this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Unsubscribe(this.OnTestStatusChange);
                this.EventAggregator.GetEvent<TestProgressEventBackground>().Unsubscribe(this.OnTestProgressChange);
                this.EventAggregator.GetEvent<TestNeedUserActionEvent>().Unsubscribe(this.OnTestNeedUserAction);
                this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(this.OnSystemStatusChanged);
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        #region "Run Test"

        private string _currentTestString;
        public string CurrentTestString
        {
            get { return this._currentTestString; }
            set
            {

                // Compares against the stored text, which is already formatted. For example,
                // setting "Prime" stores "Running Prime". A null or empty value is stored
                // unformatted, which clears the label.
                if (this._currentTestString == value)                
                    return;
                if (string.IsNullOrEmpty(value))                
                    this._currentTestString = value;
                else
                    this._currentTestString = string.Format(this.currentStringConst, value);

                this.RaisePropertyChanged(() => this.CurrentTestString);
            }
        }

        

        /// <summary>
        /// Set by EndTest: true when any queued test ended Failed or Canceled.
        /// </summary>
        public bool TestsFailed;

        private bool _isConnected;
        /// <summary>
        /// to enable Start Testing button only after system is connected and sent a SystemStatusEvent.Powermode
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            // Set true by OnSystemStatusChanged on a Powermode event; CanStartTest returns this
            // value.
            set
            {
                _isConnected = value;
                this.RaisePropertyChanged(() => this.IsConnected);
            }
        }

        private string _startTestButtonString;
        /// <summary>
        /// not visually displayed but reset in the VM
        /// </summary>
        public string StartTestString
        {
            get { return _startTestButtonString; }
            set
            {
                _startTestButtonString = value;
                this.RaisePropertyChanged(() => this.StartTestString);
            }
        }

        private bool _areTestRunning;
        public bool AreTestsRunning
        {
            get { return _areTestRunning; }
            set
            {
                // UpdateCommands refreshes AbortTestCommand and SelectAllCommand, whose enablement
                // depends on this flag.
                _areTestRunning = value;
                this.UpdateCommands();
            }
        }
        public bool IsInitialization;

        [Import]
        private IDialogService _dialogService;

        [Import]
        private ITestServiceProvider _testServiceProvider;

        [Import]
        private IAppAndInstrumentLocator _appAndInstrumentLocator;
        /// <summary>
        /// ExecuteStartTest resolves the controller through this property, while the prompt handler
        /// uses the _appAndInstrumentLocator field.
        /// </summary>
        [Import] private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        /// Tests queued for the current batch. Completion is counted over this list, and once
        /// EndTest clears it the status, progress and prompt handlers ignore events.
        /// </summary>
        protected List<MironoTest> TestsToBeRun;
        /// <summary>
        /// All rows shown on the page. Event Guids are looked up here, so events for a test not on
        /// this view don't change any row.
        /// </summary>
        protected List<MironoTest> TestsOnThisView;

        #region Test Logic
        public RelayCommand StartTestCommand { get; private set; }
        public RelayCommand AbortTestCommand { get; private set; }

        protected virtual void ExecuteStartTest(object arg)
        {
            // Set first so that abort becomes available and select-all disabled as the batch
            // starts.
            this.AreTestsRunning = true;
            string ControllerName = XfeSettings.ControllerName;
            // In simulation mode the controller name gets a "Sim" suffix unless it already
            // contains one: "Main" becomes "MainSim", while "MainSim" stays unchanged.
            if (XfeSettings.IsSimulationMode)
            {
                if(!ControllerName.Contains("Sim"))
                    ControllerName += "Sim";
            }
            this.NumTestsCompleted = 0;
            // Only the underlying Test objects go to the service; the event handlers match them
            // back to rows by TestId.
            _testServiceProvider.StartMultipleTest(this.AppAndInstrumentLocator.GetController(ControllerName), this.TestsToBeRun.Select(i => i.Test).ToList(), 1);

            this.HasRun = true;
        }

        protected virtual bool CanStartTest(object arg)
        {
            return _isConnected;
        }
        protected virtual bool CanAbortTest(object arg)
        {
            return _areTestRunning;
        }

        /// <summary>
        /// Stops nothing by itself: it publishes a confirmation request on
        /// ClientAttentionRequestedEvent_BG. The service is only called from AbortAllTests or
        /// CompleteAbortCurrentTest.
        /// </summary>
        protected virtual void ExecuteAbortTest(object arg)
        {
            string ControllerName = XfeSettings.ControllerName;
            if (XfeSettings.IsSimulationMode)
            {
                if (!ControllerName.Contains("Sim"))
                    ControllerName += "Sim";
            }
            // If user wants to cancel only one --> arg = current XFETest
            if (arg is MironoTest)
            {
                // Records which test is current now, so that CompleteAbortCurrentTest can ignore
                // the confirmation if another test has started meanwhile.
                _testToAbort = _currentTest;
                ClientAttentionRequestedEventArgs eventArgs  = null;
                eventArgs = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.AbortCurrentTest,
                   "Are you sure you want to Skip the current test? The remaining tests will continue to run.", false, false, null);
                        this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(eventArgs);


                return;
            }

            //If user wants to cancel all tests
            {
                ClientAttentionRequestedEventArgs eventArgs = null;
                eventArgs = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.AbortAllTest,
                    "Are you sure you want to Cancel the Tests?", false, false, null);

                this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(eventArgs);

            }
            

        }
        /// <summary>
        /// Cancel All Tests
        /// </summary>
        public virtual void AbortAllTests()
        {
            // AbortAllTests passes true and CompleteAbortCurrentTest passes false to the same
            // service call.
            _testServiceProvider.AbortMultipleTest(true);
            this.IsAborting = true;
        }
        /// <summary>
        /// Cancel Current Tests
        /// </summary>
        public virtual void AbortCurrentTest()
        {
            _testToAbort = _currentTest;
            ClientAttentionRequestedEventArgs args = null;
            args = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.AbortCurrentTest,
               "Are you sure you want to Skip the current test? The remaining tests will continue to run.", false, false, null);
            this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(args);
        }

        public virtual void CompleteAbortCurrentTest()
        {
            // Suppose a skip is requested while test A runs, so _testToAbort is A. If A stops and
            // B starts before the confirmation, _currentTest is B and nothing is aborted. If both
            // fields are null, the references match and the call still goes through.
            if (_currentTest != _testToAbort)
                return;
            _testServiceProvider.AbortMultipleTest(false);
        }

        MironoTest _currentTest;
        MironoTest _testToAbort;
        #endregion Test Logic

        public RelayCommand SelectAllCommand { get; private set; }

        protected virtual void ExecuteSelectAll(object arg)
        {
            // Only re-queries StartTestCommand; the selection itself is left to overrides.
            this.StartTestCommand.OnCanExecuteChanged();
        }

        private bool CanSelectAll(object arg)
        {
            return !this.AreTestsRunning;
        }

        public virtual void OnSystemStatusChanged(SystemStatusChange e)
        {
            if (e.Status == SystemStatusChangeEventType.Powermode)
            {
                this.IsConnected = true;//Removing Manual Start test button
                // Powermode is treated as the connect signal: it enables start, relabels the start
                // text, refreshes commands and lets derived pages reset their time estimate.
                this.StartTestString = "Continue"; 
                this.UpdateCommands();
                this.ResetTimeEstimate();
            }
        }

        private MironoTest GetUITestFromGuid(Guid testId)
        {
            // Returns null when no row on this view has the Guid, and every caller copes with a
            // null row.
            return TestsOnThisView.FirstOrDefault(i => i.Test.TestId == testId);
        }

        public virtual void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // When NeedInvoke reports the wrong thread, the same call is queued with BeginInvoke
            // and this one returns.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => OnTestStatusChange(testStatusChange)));
                return;
            }
            // Checked before the queue test, so the current test is cleared even after EndTest has
            // emptied TestsToBeRun.
            if (testStatusChange.Status == TestStatusChangeEventType.TestAllDone)
                _currentTest = null;

            if (TestsToBeRun.Count > 0)
            {
                if (testStatusChange.Status == TestStatusChangeEventType.TestStartedRunning)
                {
                    MironoTest uiTest = GetUITestFromGuid(testStatusChange.Id);

                    // IsCurrent is set only for checked rows, but the label, the running flag and
                    // the header update apply to any matching row.
                    if (uiTest != null && uiTest.IsChecked)
                        uiTest.IsCurrent = true;

                    if (uiTest != null)
                        CurrentTestString = uiTest.Test.TestName;

                    if (uiTest != null)
                    {
                        uiTest.TestRunning = true;

                        // A header index of 0 means none of its checked tests has stopped yet, so
                        // the first test to start puts the header into Running.
                        if (uiTest.Header.CurrentTestIndex == 0)
                            uiTest.Header.Status = TestStatus.Running;
                    }

                    // Null when the Guid isn't on this view.
                    _currentTest = uiTest;
                }
                else if (testStatusChange.Status == TestStatusChangeEventType.TestWaitTime)
                    SetTestValues(GetUITestFromGuid(testStatusChange.Id), (int) testStatusChange.WaitTimeDone.TotalSeconds,
                        (int) testStatusChange.TotalWaitTime.TotalSeconds, true);
                else if (testStatusChange.Status == TestStatusChangeEventType.TestStopped ||
                         testStatusChange.Status == TestStatusChangeEventType.TestStoppedWithoutAction ||
                         testStatusChange.Status == TestStatusChangeEventType.TestCanceled)
                {
                    // Canceled rows never get IsComplete from SetTestStatus, so the count below
                    // also accepts Status Canceled. For example, three queued tests with two
                    // Passed and one Canceled count to 3 and call EndTest.
                    SetTestStatus(GetUITestFromGuid(testStatusChange.Id));

                    //have to wait until it's finished to mark everything as done (stopping test can happen before finish)
                    int numTestsComplete = 0;
                    foreach (var test in TestsToBeRun)
                    {
                        if (test.IsComplete || test.Status == TestStatus.Canceled)
                            numTestsComplete++;
                    }
                    if (numTestsComplete == TestsToBeRun.Count)
                    {
                        EndTest();
                    }
                    _currentTest = null;
                }
            }
        }

        private void OnTestProgressChange(TestProgressChange testProgressChange)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => OnTestProgressChange(testProgressChange)));
                return;
            }
            // Position becomes the bar value and Range its maximum, with IsWait cleared. Wait-time
            // updates instead pass seconds done and total seconds with IsWait set.
            if (TestsToBeRun.Count > 0)
                SetTestValues(GetUITestFromGuid(testProgressChange.TestId), testProgressChange.Position,
                    testProgressChange.Range);
        }

        /// <summary>
        /// Passed to the port widget dialog for Special prompts.
        /// </summary>
        public FrameworkElement StatusWidgetElement { get; set; }
        private void OnTestNeedUserAction(TestNeedUserAction testAction)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => OnTestNeedUserAction(testAction)));
                return;
            }
            if (TestsToBeRun.Count > 0)
            {
                MessageBoxResult result;
                string questionTitle = "";
                string noteMessage = "";

                // Both strings start empty, so the title is always the test's name and the note is
                // the prompt's message.
                if (string.IsNullOrEmpty(questionTitle))
                    questionTitle = _appAndInstrumentLocator.GetTest(testAction.Id).TestName;
                if (string.IsNullOrEmpty(noteMessage))
                    noteMessage = testAction.Message;

                // Only the three question types show a dialog here; any other type, including
                // Special, gets Cancel as its answer.
                switch (testAction.Type)
                {
                    case TestAnswerType.InfoQuestion:
                        result = _dialogService.Show(_appAndInstrumentLocator.GetTest(testAction.Id).TestName, testAction.Message, MessageBoxButton.OK);
                        break;
                    case TestAnswerType.OkCancelQuestion:
                        result = _dialogService.Question(questionTitle, noteMessage, "OK", "Cancel") ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                        break;
                    case TestAnswerType.YesNoQuestion:
                        bool? answer = _dialogService.Question(questionTitle, noteMessage, "Yes", "No", "Cancel");
                        // A null answer maps to Cancel, true to Yes and false to No.
                        result = answer.HasValue ? (answer.Value ? MessageBoxResult.Yes : MessageBoxResult.No) : MessageBoxResult.Cancel;
                        break;
                    default:
                        result = MessageBoxResult.Cancel;
                        break;
                }

                //Special Message that requires widget display
                byte configuration = 0x00;
                // Special prompts show the port widget. Each ticked port sets one bit through
                // BitHelper.SetBit, PortA to bit 1 up to PortD to bit 4. The byte goes to
                // ContinueTest with every answer and stays 0 for other prompt types.
                if (testAction.Type == TestAnswerType.Special)
                {
                    TestResultMessageWindowViewModel w = null;
                    w = new TestResultMessageWindowViewModel(TestResultType.Question)
                    {
                        Title = "Injection Test Confirmation"
                        ,PositiveButtonLabel = "Continue"
                        ,IsNegativeButtonVisible = false
                        ,ShowOKIcon = false
                        ,ShowErrorIcon = false
                        ,ShowWarningIcon = false
                        ,ShowQuestionIcon = true
                        ,DisplayPorts = true
                        ,Owner = (Window)ServiceLocator.Current.GetInstance<IXFEServiceProxy>().FirstUsageWindow
                    };
                    w.ExecuteShowWidgetDialog(StatusWidgetElement);

                    if (w.PortA)
                        configuration = BitHelper.SetBit(configuration, 1, true);
                    if (w.PortB)
                        configuration = BitHelper.SetBit(configuration, 2, true);
                    if (w.PortC)
                        configuration = BitHelper.SetBit(configuration, 3, true);
                    if (w.PortD)
                        configuration = BitHelper.SetBit(configuration, 4, true);
                }

                // Only Cancel, No, Yes and OK are answered; for any other dialog result
                // ContinueTest is not called.
                switch (result)
                {
                    case MessageBoxResult.Cancel:
                        _appAndInstrumentLocator.GetTest(testAction.Id).ContinueTest(TestAnswer.Cancel, configuration);
                        break;
                    case MessageBoxResult.No:
                        _appAndInstrumentLocator.GetTest(testAction.Id).ContinueTest(TestAnswer.No, configuration);
                        break;
                    case MessageBoxResult.Yes:
                        _appAndInstrumentLocator.GetTest(testAction.Id).ContinueTest(TestAnswer.Yes, configuration);
                        break;
                    case MessageBoxResult.OK:
                        _appAndInstrumentLocator.GetTest(testAction.Id).ContinueTest(TestAnswer.OK, configuration);
                        break;
                }
            }
        }
        /// <summary>
        /// Clearing TestsToBeRun means derived pages must queue tests again before the next start,
        /// and later events for this batch fail the Count checks.
        /// </summary>
        protected virtual void EndTest()
        {
            AreTestsRunning = false;
            CurrentTestString = string.Empty;
            // Canceled counts as failed here, so any skipped or cancelled test in the batch sets
            // TestsFailed.
            TestsFailed = TestsToBeRun.Any(i => i.Status == TestStatus.Failed) || TestsToBeRun.Any(i => i.Status == TestStatus.Canceled);
            TestsToBeRun.Clear();
        }

        /// <summary>
        /// Null rows are ignored, and progressBarMaxValue defaults to 0 when omitted.
        /// </summary>
        protected virtual void SetTestValues(MironoTest xmt, int progressBarValue, int progressBarMaxValue = 0, bool isWait = false)
        {
            if (xmt != null)
            {
                xmt.ProgressBarCurrentValue = progressBarValue;
                xmt.ProgressBarMaximum = progressBarMaxValue;
                xmt.IsWait = isWait;
            }
        }

        protected virtual void SetTestStatus(MironoTest xmt)
        {
            if (xmt != null)
            {
                xmt.IsWait = false;
                // Passed and Failed mark the row complete and count it. A trace cancel counts
                // toward NumTestsCompleted and a user cancel does not, and neither kind sets
                // IsComplete.
                if (xmt.Test.CurrentTestResult == MIRONO.Infrastructure.Diagnostics.TestResult.SSTSuccess)
                {
                    xmt.Status = TestStatus.Passed;
                    xmt.IsComplete = true;
                    xmt.TestRunning = false;
                    NumTestsCompleted++;
                }
                else if (xmt.Test.CurrentTestResult == MIRONO.Infrastructure.Diagnostics.TestResult.SSTFailed)
                {
                    xmt.Status = TestStatus.Failed;
                    xmt.IsComplete = true;
                    xmt.TestRunning = false;
                    NumTestsCompleted++;
                }
                else if (xmt.Test.CurrentTestResult == MIRONO.Infrastructure.Diagnostics.TestResult.SSTCanceledTrace || xmt.Test.CurrentTestResult == MIRONO.Infrastructure.Diagnostics.TestResult.SSTCanceledUser)
                {
                    xmt.IsCurrent = false;
                    xmt.Status = TestStatus.Canceled;
                    xmt.TestRunning = false; //Removing Restart Test behavior
                    if (xmt.Test.CurrentTestResult == MIRONO.Infrastructure.Diagnostics.TestResult.SSTCanceledTrace)
                        NumTestsCompleted++;
                }
                // Each checked row that stops moves the header index on. When the index equals the
                // header's checked rows the group is finished; for example, 3 checked children
                // reach index 3 on the third stop.
                if (xmt.IsChecked)
                    xmt.Header.CurrentTestIndex++;
                int numChecked = 0;
                foreach (var child in xmt.Header.Tests)
                {
                    if (child.IsChecked)
                        numChecked += 1;
                }
                if (xmt.Header.CurrentTestIndex == numChecked)
                {
                    xmt.Header.IsComplete = true;
                    // Status is set in order Passed, then Failed, then Canceled, so a canceled
                    // child outweighs a failed one.
                    xmt.Header.Status = TestStatus.Passed;
                    if (xmt.Header.Tests.Any(k => k.Status == TestStatus.Failed))
                        xmt.Header.Status = TestStatus.Failed;

                    //If any test of the header was canceled it should be stated
                    if (xmt.Header.Tests.Any(k => k.Status == TestStatus.Canceled))
                        xmt.Header.Status = TestStatus.Canceled;

                }
            }
        }
        #endregion
        /// <summary>
        /// Plain properties without change notification, so bindings don't see updates to
        /// IsAborting, HasRun or NumTestsCompleted.
        /// </summary>
        public bool IsAborting
        {
            get { return this._isAborting; }
            set { this._isAborting = value; }
        }

        public virtual bool HasHelp
        {
            get { return false; }
        }

        public virtual void ShowHelp()
        {
        }

        public bool HasRun
        {
            get { return _hasRun; }
            set { _hasRun = value; }
        }

        /// <summary>
        /// Reset to 0 by ExecuteStartTest and increased by SetTestStatus.
        /// </summary>
        public int NumTestsCompleted
        {
            get { return _numTestsCompleted; }
            set { _numTestsCompleted = value; }
        }

        private bool _isAborting;
        private bool _hasRun;
        private int _numTestsCompleted;

        public virtual void ResetTimeEstimate()//add in so DiagnosticsPaneViewModel.UpdateTestTitleandLengthMethod is accessible from SASubsystemDiagnosticsViewModel
        { }

      
    }
}
