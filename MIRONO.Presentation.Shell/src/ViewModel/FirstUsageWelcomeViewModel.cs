namespace MIRONO.Presentation.Shell.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using System.Windows;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Commands;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Events;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces.Services;
    using Presentation.Controls;
    using Presentation.Shell.ViewModel.FirstUse;
    using Microsoft.Practices.Prism.Events;
    using CommonServiceLocator;

    /// <summary>
    /// Shared part, so every import gets the same wizard; FillTab adds to the collection each time
    /// it is called, so calling it twice on this instance would list the tabs twice.
    /// </summary>
    [Export(typeof(FirstUsageWelcomeViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class FirstUsageWelcomeViewModel : MainDiagnosticViewModelBase, IDisposable
    {
        private Window welcomeWindow;
        private int _previousTab;

        /// <summary>
        /// The commands are built before any tab is filled; SelectedTabIndex = 0 only touches the
        /// tab list in cases 1 and 2, so it is safe before FillTab.
        /// </summary>
        public FirstUsageWelcomeViewModel()
        {
            this._firstUsageViews = new ObservableCollection<IFirstUsageView>();
            this.SelectedTabIndex = 0;
            this.SkipAllTestCommand = new RelayCommand(this.ExecuteSkipAllTestCommand, this.CanSkipAllTestCommand);
            this.SelectAllCommand = new RelayCommand(this.ExecuteSelectAllCommand, this.CanSelectAllCommand);
            this.RunTestsCommand = new RelayCommand(this.ExecuteRunTestsCommand, this.CanRunTestsCommand);
            this.SkipTestsCommand = new RelayCommand(this.ExecuteSkipTestsCommand, this.CanSkipTestsCommand);
            this.ContinueToConsumablesCommand = new RelayCommand(this.ExecuteContinueToConsumablesCommand, this.CanContinueToConsumablesCommand);
            this.CancelTestsCommand = new RelayCommand(this.ExecuteCancelTestsCommand, this.CanCancelTestsCommand);
            this.GoHomeCommand = new RelayCommand(this.ExecuteGoHomeCommand, this.CanGoHomeCommand);
            this.ShowStartCommand = new RelayCommand(ExecuteShowStartCommand, CanShowStartCommand);
            this.ShowSystemCommand = new RelayCommand(ExecuteShowSystemCommand, CanShowSystemCommand);
            this.ShowConsumablesCommand = new RelayCommand(ExecuteShowConsumablesCommand, CanShowConsumablesCommand);
            // The second argument keeps a strong reference to the handler, so the subscription
            // lives until Dispose removes it.
            this.EventAggregator.GetEvent<RefreshSelectAllEvent>().Subscribe(this.OnRefreshSelectAllEvent, true);
        }

        public override void Dispose()
        {
            try
            {
                base.Dispose();
                // Unsubscribe runs after base.Dispose inside the same try; if the base throws, the
                // handler stays subscribed and the exception is only passed to the helper.
                this.EventAggregator.GetEvent<RefreshSelectAllEvent>().Unsubscribe(this.OnRefreshSelectAllEvent);
            }
            catch (Exception e) { ExceptionHelper.HandleException(e); }
        }

        /// <summary>
        /// Call before any command that closes the wizard; CloseDialog uses this window and would
        /// fail on null.
        /// </summary>
        public void SetWindow(Window window)
        {
            this.welcomeWindow = window;
            this.ServiceProxy.FirstUsageWindow = window;
            this.OwnerWindow = window;
        }

        private IXFEServiceProxy _serviceProxy;
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // Falls back to the service locator when MEF has not filled the import, and caches the
            // result.
            get => this._serviceProxy ?? (this._serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            set => this._serviceProxy = value;
        }

        private FirstUsageStartViewModel _firstUsageStartViewModel;
        public FirstUsageStartViewModel FirstUsageStartVM
        {
            get => this._firstUsageStartViewModel ?? (this._firstUsageStartViewModel = ServiceLocator.Current.GetInstance<FirstUsageStartViewModel>());
            set => this._firstUsageStartViewModel = value;
        }

        private FirstUsageSystemCheckViewModel _firstUsageSystemCheckViewModel;
        public FirstUsageSystemCheckViewModel FirstUsageSystemCheckVM
        {
            get => this._firstUsageSystemCheckViewModel ?? (this._firstUsageSystemCheckViewModel = ServiceLocator.Current.GetInstance<FirstUsageSystemCheckViewModel>());
            set => this._firstUsageSystemCheckViewModel = value;
        }

        private FirstUsageConsumablesCheckViewModel _firstUsageConsumablesCheckViewModel;
        public FirstUsageConsumablesCheckViewModel FirstUsageConsumablesCheckVM
        {
            get => this._firstUsageConsumablesCheckViewModel ?? (this._firstUsageConsumablesCheckViewModel = ServiceLocator.Current.GetInstance<FirstUsageConsumablesCheckViewModel>());
            set => this._firstUsageConsumablesCheckViewModel = value;
        }

        /// <summary>
        /// The order of adds fixes the tab indexes the rest of this class relies on: 0 start, 1
        /// system check, 2 consumables check.
        /// </summary>
        public void FillTab()
        {
            this._firstUsageViews.Add(this.FirstUsageStartVM);
            this._firstUsageViews.Add(this.FirstUsageSystemCheckVM);
            this._firstUsageViews.Add(this.FirstUsageConsumablesCheckVM);
            FirstUsageStartVM.IsConnected = true;
            FirstUsageSystemCheckVM.IsConnected = true;
            FirstUsageConsumablesCheckVM.IsConnected = true;
            this.RaisePropertyChanged(() => this.FirstUsageViews);

            // Buttons1 is set last among the true ones, but the later false assignments do not
            // change SelectAllVisible, so select-all stays hidden until the last line sets it
            // explicitly.
            this.Buttons1 = true;
            this.Buttons2 = false;
            this.Buttons3 = false;
            this.Buttons4 = false;
            this.Buttons5 = false;
            this.SelectAllVisible = false;
        }

        private readonly ObservableCollection<IFirstUsageView> _firstUsageViews;
        public ObservableCollection<IFirstUsageView> FirstUsageViews => this._firstUsageViews;

        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => this._selectedTabIndex;

            // Setting any value, even the current one, clears all three tab markers and re-runs
            // the button and select-all logic.
            set
            {
                this._selectedTabIndex = value;
                this.RaisePropertyChanged(() => this.SelectedTabIndex);

                this.StartChecked = false;
                this.SystemChecked = false;
                this.ConsumablesChecked = false;

                switch (this.SelectedTabIndex)
                {
                    case 0:
                        this.DisplayButtons(1);
                        this.StartChecked = true;
                        break;

                    case 1:
                        this.DisplayButtons(2);
                        this.SystemChecked = true;
                        (this._firstUsageViews[1] as FirstUsageSystemCheckViewModel).CheckSelectAll();
                        break;

                    case 2:
                        this.DisplayButtons(2);
                        this.ConsumablesChecked = true;
                        (this._firstUsageViews[2] as FirstUsageConsumablesCheckViewModel).CheckSelectAll();
                        break;

                    // Indexes outside 0 to 2 leave every tab marker false and the buttons
                    // unchanged.
                    default:
                        break;
                }
            }
        }

        private bool _allSelected = true;
        public bool AllSelected
        {
            get => this._allSelected;

            set
            {
                this._allSelected = value;
                this.RaisePropertyChanged(() => this.AllSelected);
            }
        }

        // Visibility for buttons
        private bool _button1;
        public bool Buttons1
        {
            get => this._button1;

            set
            {
                this._button1 = value;
                if (value) this.SelectAllVisible = false;
                this.RaisePropertyChanged(() => this.Buttons1);
            }
        }

        private bool _button2;
        public bool Buttons2
        {
            get => this._button2;

            set
            {
                this._button2 = value;
                if (value) this.SelectAllVisible = true;
                this.RaisePropertyChanged(() => this.Buttons2);
            }
        }

        private bool _button3;
        public bool Buttons3
        {
            get => this._button3;

            set
            {
                this._button3 = value;
                if (value) this.SelectAllVisible = false;
                this.RaisePropertyChanged(() => this.Buttons3);
            }
        }

        private bool _button4;
        public bool Buttons4
        {
            get => this._button4;

            set
            {
                this._button4 = value;
                if (value) this.SelectAllVisible = false;
                this.RaisePropertyChanged(() => this.Buttons4);
            }
        }

        private bool _button5;
        public bool Buttons5
        {
            get => this._button5;

            set
            {
                this._button5 = value;
                if (value) this.SelectAllVisible = false;
                this.RaisePropertyChanged(() => this.Buttons5);
            }
        }

        private bool _selectAllVisible;
        public bool SelectAllVisible
        {
            get => this._selectAllVisible;

            set
            {
                this._selectAllVisible = value;
                this.RaisePropertyChanged(() => this.SelectAllVisible);
            }
        }

        private bool _startChecked;
        public bool StartChecked
        {
            get => this._startChecked;

            set
            {
                // The equality check suppresses change notices when the tab setter writes false
                // and then true again for the same tab.
                if (this._startChecked == value) return;
                this._startChecked = value;
                this.RaisePropertyChanged(() => this.StartChecked);
            }
        }

        private bool _systemChecked;
        public bool SystemChecked
        {
            get => this._systemChecked;

            set
            {
                if (this._systemChecked == value) return;
                this._systemChecked = value;
                this.RaisePropertyChanged(() => this.SystemChecked);
            }
        }

        private bool _consumablesChecked;
        public bool ConsumablesChecked
        {
            get => this._consumablesChecked;

            set
            {
                if (this._consumablesChecked == value) return;
                this._consumablesChecked = value;
                this.RaisePropertyChanged(() => this.ConsumablesChecked);
            }
        }

        /// <summary>
        /// Hides all five button groups, then shows the one for id; any id outside 1 to 5 leaves
        /// all hidden and select-all as the last true setter left it.
        /// </summary>
        private void DisplayButtons(int id)
        {
            this.Buttons1 = false;
            this.Buttons2 = false;
            this.Buttons3 = false;
            this.Buttons4 = false;
            this.Buttons5 = false;
            switch (id)
            {
                case 1:
                    this.Buttons1 = true;
                    break;
                case 2:
                    this.Buttons2 = true;
                    break;
                case 3:
                    this.Buttons3 = true;
                    break;
                case 4:
                    this.Buttons4 = true;
                    break;
                case 5:
                    this.Buttons5 = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only these four instrument types count; any other value, including new types, reads as
        /// false.
        /// </summary>
        public bool IsXFPro
        {
            get
            {
                if (this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe24Pro ||
                    this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe48Pro ||
                    this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe24ProCD15 ||
                    this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFe48ProCD15)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Order matters: the 24-well check runs last and overrides the first choice. Example: a
        /// Pro type with 24 wells gives the flex picture, a Pro type with another well count gives
        /// the Pro picture, and a non-Pro type always gives the large picture.
        /// </summary>
        public string ImageName
        {
            get
            {
                var image = "LargeInstrumentPicture.png";

                if (this.IsXFPro)
                {
                    image = "XFProInstrumentImage.png";
                }

                if (ServiceProxy.CurrentInstrument.NumberOfWells == 24)
                {
                    image = "LargeInstrumentPicture.png";

                    if (this.IsXFPro)
                        image = "XF-Flex-w-controller-2.png";
                }
                return image;
            }
        }

        #region test commands

        // Event driven commands issued by the test event handler.
        /// <summary>
        /// Gets the command to update the display to show starts tab.
        /// </summary>
        public RelayCommand ShowStartCommand { get; private set; }

        public virtual void ExecuteShowStartCommand(object arg)
        {
            this.SelectedTabIndex = 0;
        }

        /// <summary>
        /// All three tab switches are blocked while either check has tests running, so the tab
        /// cannot change mid run.
        /// </summary>
        protected virtual bool CanShowStartCommand(object arg)
        {
            if (this.FirstUsageConsumablesCheckVM.AreTestsRunning || this.FirstUsageSystemCheckVM.AreTestsRunning)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the command to update the display to show system tab.
        /// </summary>
        public RelayCommand ShowSystemCommand { get; private set; }
        public virtual void ExecuteShowSystemCommand(object arg)
        {
            this.SelectedTabIndex = 1;
        }

        protected virtual bool CanShowSystemCommand(object arg)
        {
            if (this.FirstUsageConsumablesCheckVM.AreTestsRunning || this.FirstUsageSystemCheckVM.AreTestsRunning)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the command to update the display to show consumables tab.
        /// </summary>
        public RelayCommand ShowConsumablesCommand { get; private set; }
        public virtual void ExecuteShowConsumablesCommand(object arg)
        {
            // Kept so that a declined no-hardware prompt in EndDisplayTestResult can return to the
            // tab the user came from.
            this._previousTab = this.SelectedTabIndex;
            if (this.FirstUsageSystemCheckVM.HasRun == false)
            {
                // The markers are cleared before the prompt, so no tab shows as selected while it
                // is open.
                this.SystemChecked = false;
                this.StartChecked = false;
                // When DisplayResultTest returns false, the tab change is left to
                // EndDisplayTestResult, which either moves to consumables or restores
                // _previousTab.
                if (!this.DisplayResultTest(TestResultType.TestsNoHardware))
                    return;
            }
            this.SelectedTabIndex = 2;
        }

        protected virtual bool CanShowConsumablesCommand(object arg)
        {
            if (this.FirstUsageConsumablesCheckVM.AreTestsRunning || this.FirstUsageSystemCheckVM.AreTestsRunning)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the root command to cause the skipping of all the tests
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand SkipAllTestCommand { get; private set; }

        /// <summary>
        /// The method that is associated with skipping tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteSkipAllTestCommand(object arg)
        {
            // Only two of the four HasRun combinations are handled; when the consumables check has
            // already run, this command does nothing.
            if (this.FirstUsageSystemCheckVM.HasRun == false && this.FirstUsageConsumablesCheckVM.HasRun == false)
            {
                this.DisplayResultTest(TestResultType.NothingRun);
            }
            else if (this.FirstUsageSystemCheckVM.HasRun == true && this.FirstUsageConsumablesCheckVM.HasRun == false)
            {
                if (this.DisplayResultTest(TestResultType.SystemTestOnly))
                {
                    this.CloseDialog();
                }
            }
        }

        /// <summary>
        /// The method that is associated with enabling skipping tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanSkipAllTestCommand(object arg)
        {
            return true;
        }

        private void CloseDialog()
        {
            // Cleared before Close so the service proxy no longer refers to a window that is
            // closing.
            this.ServiceProxy.FirstUsageWindow = null;
            this.welcomeWindow.Close();
        }

        /// <summary>
        /// Gets the command to cause the all the tests to be selected.
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand SelectAllCommand { get; private set; }

        /// <summary>
        /// The method that is associated with toggling the state of all selected tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteSelectAllCommand(object arg)
        {
            // On the start tab (index 0) this toggles nothing.
            if (this.SelectedTabIndex == 1)
            {
                this.FirstUsageSystemCheckVM.ToggleSelectAll();
            }
            if (this.SelectedTabIndex == 2)
            {
                this.FirstUsageConsumablesCheckVM.ToggleSelectAll();
            }
        }

        /// <summary>
        /// The method that is associated with enabling selecting all the tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanSelectAllCommand(object arg)
        {
            if (this.FirstUsageSystemCheckVM.AreTestsRunning || this.FirstUsageConsumablesCheckVM.AreTestsRunning)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the command to cause the selected tests to be executed.
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand RunTestsCommand { get; private set; }

        /// <summary>
        /// The method that is associated with running the selected tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteRunTestsCommand(object arg)
        {
            // Marks this view model as the owner of the test run before the tests start.
            this.TestOwner = true;

            if (this.SelectedTabIndex == 1)
            {
                this.FirstUsageSystemCheckVM.StartTests();
            }
            if (this.SelectedTabIndex == 2)
            {
                this.FirstUsageConsumablesCheckVM.StartTests();
            }
            // Switches to the running-tests buttons; this also runs on the start tab, where no
            // tests were started.
            this.DisplayButtons(4);
        }

        /// <summary>
        /// The method that is associated with enabling running the tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanRunTestsCommand(object arg)
        {
            // Outside tabs 1 and 2 the command stays enabled.
            if (this.SelectedTabIndex == 1)
            {
                return this.FirstUsageSystemCheckVM.CanStartTests();
            }
            return this.SelectedTabIndex != 2 || this.FirstUsageConsumablesCheckVM.CanStartTests();
        }

        /// <summary>
        /// Gets the command to cause the skipping of all tests.
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand SkipTestsCommand { get; private set; }

        /// <summary>
        /// The method that is associated with skipping tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        public virtual void ExecuteSkipTestsCommand(object arg)
        {
            if (this.SelectedTabIndex == 1)
            {
                // Skipping the system check goes through the same path as the tab button,
                // including the no-hardware prompt.
                this.ExecuteShowConsumablesCommand(null);
                return;
            }
            if (this.SelectedTabIndex == 2)
            {
                if (this.DisplayResultTest(TestResultType.SystemTestOnly))
                {
                    this.CloseDialog();
                }
                return;
            }
            return;
        }

        /// <summary>
        /// The method that is associated with enabling skipping tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanSkipTestsCommand(object arg)
        {
            return true;
        }

        /// <summary>
        /// Gets the command to cause the movement to the next tab.
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand ContinueToConsumablesCommand { get; private set; }

        /// <summary>
        /// The method that is associated with continuing with executing the test pipeline.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteContinueToConsumablesCommand(object arg)
        {
            this.SelectedTabIndex = 2;
            // The tab setter already shows group 2, so this call repeats it.
            this.DisplayButtons(2);
        }

        /// <summary>
        /// The method that is associated with enabling skipping tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanContinueToConsumablesCommand(object arg)
        {
            return true;
        }

        /// <summary>
        /// Gets the command to cause the cancellation of all tests.
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand CancelTestsCommand { get; private set; }

        /// <summary>
        /// The method that is associated with cancelling the selected tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteCancelTestsCommand(object arg)
        {
            if (this.SelectedTabIndex == 1)
            {
                this.FirstUsageSystemCheckVM.AbortTests();
            }
            if (this.SelectedTabIndex == 2)
            {
                this.FirstUsageConsumablesCheckVM.AbortTests();
            }
        }

        /// <summary>
        /// The method that is associated with enabling cancelling tests.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanCancelTestsCommand(object arg)
        {
            // Outside tabs 1 and 2 this returns true, so cancel stays enabled there.
            if (this.SelectedTabIndex == 1)
            {
                return this.FirstUsageSystemCheckVM.CanAbortTests();
            }
            return this.SelectedTabIndex != 2 || this.FirstUsageConsumablesCheckVM.CanAbortTests();
        }

        /// <summary>
        /// Gets the command to cause the return to "home".
        /// </summary>
        /// <value>A RelayCommand instance.</value>
        public RelayCommand GoHomeCommand { get; private set; }

        /// <summary>
        /// The method that is associated with home.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual void ExecuteGoHomeCommand(object arg)
        {
            this.CloseDialog();
        }

        /// <summary>
        /// The method that is associated with allowing display of home.
        /// </summary>
        /// <param name="arg">The command parameter</param>
        protected virtual bool CanGoHomeCommand(object arg)
        {
            return true;
        }

        #endregion test commands

        #region Event Recievers

        /// <summary>
        /// This is to enable the protected region to be concurrency safe.
        /// </summary>
        /// <param name="status"></param>
        private void OnRefreshSelectAllEvent(bool status)
        {
            // force the event received to be executed in the UI thread.
            if (ViewModelBase.NeedInvoke)
            {
                // Re-posts itself to the UI thread and returns, so the rest of the method only
                // runs on that thread.
                ViewModelBase.BeginInvoke(new Action(() => OnRefreshSelectAllEvent(status)));
                return;
            }

            // Only the system tab is pushed the value here; the consumables tab reads the cached
            // state later.
            this.AllSelected = status;   // Cache this to know what the state of the checkbox should be for next Tab

            if (this.SelectedTabIndex == 1)
            {
                this.FirstUsageSystemCheckVM.SelectAll = this.AllSelected;
            }
        }

        /// <summary>
        /// The event handler for the AbortTestsRequested event.
        /// </summary>
        /// <param name="Continue">Whether or not tests can continue</param>
        public override void EndAbortTests(ClientAttentionRequest Type, bool Continue)
        {
            // Both abort kinds act on the tab currently shown; a false Continue leaves the tests
            // untouched.
            if (Type == ClientAttentionRequest.AbortTests)
            {
                if (Continue)
                {
                    if (this.SelectedTabIndex == 1)
                    {
                        this.FirstUsageSystemCheckVM.AbortAllTests();
                    }
                    if (this.SelectedTabIndex == 2)
                    {
                        this.FirstUsageConsumablesCheckVM.AbortAllTests();
                    }
                }
            }
            else if (Type == ClientAttentionRequest.AbortCurrentTest)
            {
                if (Continue)
                {
                    if (this.SelectedTabIndex == 1)
                    {
                        this.FirstUsageSystemCheckVM.CompleteAbortCurrentTest();
                    }
                    if (this.SelectedTabIndex == 2)
                    {
                        this.FirstUsageConsumablesCheckVM.CompleteAbortCurrentTest();
                    }
                }
            }
        }

        /// <summary>
        /// The method that is associated with an EndTestResult.
        /// </summary>
        /// <param name="Type">The type of test, since there are test type specific actions.</param>
        /// <param name="Continue">Whether or not the user wants to continue on.</param>
        public override void EndDisplayTestResult(TestResultType Type, bool Continue)
        {
            // Called when a result dialog closes; Continue is the user's answer.
            switch (Type)
            {
                case TestResultType.NothingRun:
                    if (Continue)
                    {
                        this.CloseDialog();
                    }
                    break;

                case TestResultType.CombinedResults:
                case TestResultType.SystemTests:
                case TestResultType.ConsumablesTestOnly:
                case TestResultType.SystemConfiguration:
                    if (Continue)
                    {
                        // decide which page to show next; if system test results then show consumables page
                        if (this.SelectedTabIndex == 1)
                        {
                            this.SelectedTabIndex = 2;
                        }
                        else // consumables test results, get out of here
                        {
                            this.CloseDialog();
                        }
                    }
                    break;

                case TestResultType.TestsNoHardware:
                    if (Continue)
                    {
                        // Declining the hardware test still counts as run, so later skips take the
                        // SystemTestOnly path.
                        this.FirstUsageSystemCheckVM.HasRun = true;
                        this.SelectedTabIndex = 2;
                    }
                    else
                    {
                        this.SelectedTabIndex = this._previousTab;
                    }
                    break;
                default:
                    break;
            }
            // Runs for every result type, including ones not handled above, so status is refreshed
            // and HasRun flags reset after each dialog.
            this.FirstUsageSystemCheckVM.MeasurementSystemTests.RefreshStatus();
            this.FirstUsageSystemCheckVM.OverallSystemTests.RefreshStatus();
            this.FirstUsageSystemCheckVM.ThermalTests.RefreshStatus();

            this.FirstUsageSystemCheckVM.MeasurementSystemTests.HasRun = false;
            this.FirstUsageSystemCheckVM.OverallSystemTests.HasRun = false;
            this.FirstUsageSystemCheckVM.ThermalTests.HasRun = false;
            this.FirstUsageConsumablesCheckVM.ConsumableTest.HasRun = false;
        }

        #endregion

    }
}
