using System;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls.TestResult;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Base view model for a screen that hosts diagnostic pages (DiagnosticViewModelBase), such as
    /// the diagnostics root and the first-usage wizard. The screen that owns the running tests
    /// (TestOwner) answers the pages' abort requests and shows the results they publish; the
    /// derived screen acts on the answers in EndAbortTests and EndDisplayTestResult.
    /// </summary>
    public class MainDiagnosticViewModelBase : ViewModelBase
    {
        private bool _isConnected;
        private int _numTestsToSave;

        protected MainDiagnosticViewModelBase()
        {
            // Strong references: the subscriptions live until Dispose removes them.
            this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(this.OnTestStatusChange, ThreadOption.UIThread, true);
            this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(this.OnClientAttentionRequested, ThreadOption.UIThread, true);
            this.EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>().Subscribe(this.OnDisplayTestsResults, ThreadOption.UIThread, true);
            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(this.OnSystemStatusChanged, true);
        }

        /// <summary>
        /// True once the instrument is connected, so tests can be started.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                RaisePropertyChanged(() => IsConnected);
                RaisePropertyChanged(() => Enabled);
            }
        }

        /// <summary>
        /// True while this screen owns the test run; only the owner answers abort requests and
        /// shows the results. Showing the results of a run ends the ownership.
        /// </summary>
        public bool TestOwner { get; set; }

        /// <summary>
        /// The window the result dialogs are shown over.
        /// </summary>
        public Window OwnerWindow { get; set; }

        public virtual void OnTestStatusChange(TestStatusChange testStatusChange)
        {
        }

        /// <summary>
        /// Called with the operator's answer to an abort request; Continue is true when the tests
        /// are to be aborted.
        /// </summary>
        public virtual void EndAbortTests(ClientAttentionRequest Type, bool Continue)
        {
        }

        /// <summary>
        /// Called when a result dialog has closed; Continue is the operator's answer.
        /// </summary>
        public virtual void EndDisplayTestResult(TestResultType Type, bool Continue)
        {
        }

        /// <summary>
        /// Shows the result dialog for Type over OwnerWindow and waits for it to close, passes the
        /// answer to EndDisplayTestResult and returns it.
        /// </summary>
        public bool DisplayResultTest(TestResultType type)
        {
            var dialog = new TestResultMessageWindowViewModel(type)
            {
                Owner = this.OwnerWindow,
                NumberOfTestsToInclude = _numTestsToSave
            };
            dialog.ExecuteShowWidgetDialog(null);
            this.EndDisplayTestResult(type, dialog.Continue);
            return dialog.Continue;
        }

        private void OnClientAttentionRequested(ClientAttentionRequestedEventArgs e)
        {
            if (e == null || !this.TestOwner)
                return;
            switch (e.ClientAttentionRequest)
            {
                case ClientAttentionRequest.ConfirmAllTestsAbort:
                case ClientAttentionRequest.ConfirmCurrentTestAbort:
                    bool answer = this.DialogService.Question("Cancel Tests", e.MessageText, "Yes", "No");
                    this.EndAbortTests(e.ClientAttentionRequest, answer);
                    break;
            }
        }

        /// <summary>
        /// The instrument is connected once the service proxy has started its services, as the diagnostic pages take it.
        /// </summary>
        private void OnSystemStatusChanged(SystemStatusChange e)
        {
            if (e.Status == SystemStatusChangeEventType.ServicesStarted)
                this.IsConnected = true;
        }

        private void OnDisplayTestsResults(DisplayTestsResultsArgs args)
        {
            if (args == null || !this.TestOwner)
                return;
            _numTestsToSave = args.NumTestToSave;
            this.DisplayResultTest(args.Type);
            this.TestOwner = false;
        }

        public override void Dispose()
        {
            try
            {
                this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Unsubscribe(this.OnTestStatusChange);
                this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(this.OnClientAttentionRequested);
                this.EventAggregator.GetEvent<DisplayXFeTestsResultsEvent>().Unsubscribe(this.OnDisplayTestsResults);
                this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(this.OnSystemStatusChanged);
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
