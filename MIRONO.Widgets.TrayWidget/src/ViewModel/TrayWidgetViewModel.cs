/*
 * Provides a tray widget with three commands that move the tray in, move it out, or stop probes,
 * all through the inherited ServiceProxy. The constructor subscribes to device, attention,
 * system-status and test-status events. Those handlers either re-raise Enabled or call
 * UpdateCommands, which makes bound controls re-query each command's can-execute predicate. Device
 * status also drives StopActionVisible, and only ProbeThreadStarted turns it on. Enabled is false
 * while tests or automation are running. Most handlers and command methods report exceptions to
 * ExceptionHelper instead of letting them propagate.
 */
using System;
using System.ComponentModel.Composition;
using CommonServiceLocator;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Widgets.TrayWidget.Properties;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Widgets.TrayWidget.ViewModel
{
    [Export(typeof(IWidget))]
    [ExportOrderMap("3")]
    public class TrayWidgetViewModel : WidgetViewModelBase<ITrayPopupWindow>
    {

        #region Composition

        /// <summary>
        /// Backing field that stays null until the MEF import sets it or the getter first resolves
        /// it.
        /// </summary>
        private IXfeAutomationService _automationService = null;

        [Import]
        protected IXfeAutomationService AutomationService
        {
            // Falls back to the service locator when nothing was imported, and caches the result
            // so later reads skip the lookup.
            get { return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>()); }
            set { _automationService = value; }
        }

        #endregion

        public override string Name
        {
            get { return Resources.TrayWidgetViewModel_Name_Tray; }

        }

        #region Constructor

        /// <summary>
        /// Starts false, so the stop action stays hidden until a ProbeThreadStarted device event
        /// arrives.
        /// </summary>
        bool _stopActionVisible = false;

        /// <summary>
        /// May remain null; Enabled checks for null, so a missing provider counts as no tests
        /// running.
        /// </summary>
        [Import]
        private ITestServiceProvider _testServiceProvider = null;

        public TrayWidgetViewModel()
            : base()
        {
            try
            {
                EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
                // Test status is delivered on the UI thread so the Enabled notification is raised
                // there; the other subscriptions use Prism's default thread option.
                EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(OnTestStatusChange, Microsoft.Practices.Prism.Events.ThreadOption.UIThread);

                // Each command pairs an execute method with a can-execute predicate, and
                // UpdateCommands refreshes all three.
                TrayInCommand = new RelayCommand(ExecuteTrayIn, CanTrayIn);
                TrayOutCommand = new RelayCommand(ExecuteTrayOut, CanTrayOut);
                StopActionCommand = new RelayCommand(ExecuteStopAction, CanStopAction);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // Only a universal lockout change matters here; it makes bindings re-read Enabled.
            if (systemStatusChange.Status == SystemStatusChangeEventType.UniversalLockoutChanged)
                RaisePropertyChanged(() => Enabled);
        }

        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs obj)
        {
            try
            {
                // The event arguments are not used; any attention request just re-evaluates
                // command availability.
                UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            if (testStatusChange.Status == TestStatusChangeEventType.ProbeStop || testStatusChange.Status == TestStatusChangeEventType.ProbeStopComplete)
                RaisePropertyChanged(() => Enabled);
        }

        private void OnDeviceStatusChangeEvent(DeviceStatusChange obj)
        {
            try
            {
                TraceHelper.WriteInfo("OnDeviceStatusChangeEvent; {0}-{1}", obj.Status, obj.Message);

                // Status codes above 2000 are ignored, and the first test is implied by the
                // second. For example, a status of 2500 returns before the switch, yet the finally
                // block still runs UpdateCommands.
                if ((int)obj.Status > 0 && (int)obj.Status > 2000)
                    return;

                // Every status other than ProbeThreadStarted, including unrelated ones, hides the
                // stop action.
                switch (obj.Status)
                {
                    case DeviceStatusChangeEventType.ProbeThreadStarted:
                        StopActionVisible = true;
                        break;
                    case DeviceStatusChangeEventType.ProbeThreadEnded:
                        StopActionVisible = false;
                        break;
                    default:
                        StopActionVisible = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                // Runs after an early return or a handled exception too, so command state is
                // refreshed for every device event.
                UpdateCommands();
            }
        }

        public bool StopActionVisible
        {
            get { return _stopActionVisible; }
            set
            {
                // Logs every assignment, even one that leaves the value unchanged.
                TraceHelper.WriteDebug("StopActionVisible; Can Stop {0}", value);

                // Skipping equal values avoids redundant change notifications.
                if (_stopActionVisible == value)
                    return;
                _stopActionVisible = value;
                RaisePropertyChanged(() => StopActionVisible);
            }
        }

        #endregion

        #region Method Overrides

        #region Dispose

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion

        protected override void UpdateCommands()
        {
            // Raising CanExecuteChanged makes bound controls call CanTrayIn, CanTrayOut and
            // CanStopAction again.
            TrayInCommand.OnCanExecuteChanged();
            TrayOutCommand.OnCanExecuteChanged();
            StopActionCommand.OnCanExecuteChanged();
        }

        #endregion

        #region Properties

        public override bool Enabled
        {
            get
            {
                // Running tests disable the widget before the automation check is reached.
                if (_testServiceProvider != null && _testServiceProvider.RunningTests)
                    return false;

                // Reading AutomationService may trigger the lazy service-locator lookup.
                if (AutomationService.IsRunning)
                    return false;

                return true;
            }
        }

        #endregion

        #region Tray

        #region Tray In Command

        public RelayCommand TrayInCommand { get; private set; }

        public virtual bool CanTrayIn(object arg)
        {
            // Defaults to false, so a null proxy or a thrown exception leaves tray-in unavailable.
            var result = false;

            try
            {
                if (ServiceProxy != null && ServiceProxy.CanTrayGoIn)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        public virtual void ExecuteTrayIn(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteTrayIn;");

                // The call sits inside the try, so a failure here, or a null proxy, is reported
                // rather than thrown to the caller.
                ServiceProxy.TrayIn();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Tray Out Command

        public RelayCommand TrayOutCommand { get; private set; }

        public virtual bool CanTrayOut(object arg)
        {
            // Defaults to false, so a null proxy or a thrown exception leaves tray-out
            // unavailable.
            var result = false;

            try
            {
                if (ServiceProxy != null && ServiceProxy.CanTrayGoOut)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        public virtual void ExecuteTrayOut(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteTrayOut;");

                ServiceProxy.TrayOut();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion



        #region Stop Action Command

        public RelayCommand StopActionCommand { get; private set; }

        public virtual bool CanStopAction(object arg)
        {
            // Availability is never gated here; StopActionVisible is the only probe-state flag
            // this class exposes.
            return true;
        }

        public virtual void ExecuteStopAction(object arg)
        {
            try
            {
                // The stop request comes first, so the log entry is written only when StopProbes
                // returns without throwing.
                ServiceProxy.StopProbes();

                TraceHelper.WriteInfo("ExecuteStopAction;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
        #endregion

        #region Status Properties

        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                // Equal values return early, so PropertyChanged fires only on a real change.
                if (_message == value)
                {
                    return;
                }

                _message = value;
                RaisePropertyChanged(() => Message);
            }
        }

        #endregion
    }
}
