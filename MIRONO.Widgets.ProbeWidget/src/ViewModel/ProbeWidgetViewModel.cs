/*
 * Backs the probes widget: five relay commands raise or lower the probes, strip or load the
 * cartridge, or stop an action, and each forwards to the base class's ServiceProxy. All but the
 * stop command take their can-execute answer from matching ServiceProxy flags. Event subscriptions
 * made in the constructor keep the UI current. Device status events toggle StopActionVisible and
 * re-query all commands, while test status and troubleshooting changes re-raise Enabled. Enabled
 * goes false while tests or the automation service are running.
 */
using System;
using System.Linq.Expressions;
using MIRONO.Presentation.Controls;
using System.Windows;
using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Commands;
using CommonServiceLocator;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Widgets.ProbeWidget.ViewModel
{
    [Export(typeof(IWidget))]
    [ExportOrderMap("4")]
    public class ProbeWidgetViewModel : WidgetViewModelBase<IProbesPopupWindow>
    {
        /// <summary>
        /// Filled by MEF after construction, so it can still be null when Enabled is read; Enabled
        /// checks for that before using it.
        /// </summary>
        [Import]
        private ITestServiceProvider _testServiceProvider;
        public ProbeWidgetViewModel()
        {
            // Each command pairs an execute handler with a can-execute handler, and UpdateCommands
            // re-queries all five of them.
            RaiseProbesCommand = new RelayCommand(ExecuteRaiseProbes, CanRaiseProbes);
            LowerProbesCommand = new RelayCommand(ExecuteLowerProbes, CanLowerProbes);
            StripCartridgeCommand = new RelayCommand(ExecuteStripCartridge, CanStripCartridge);
            LoadCartridgeCommand = new RelayCommand(ExecuteLoadCartridge, CanLoadCartridge);
            StopActionCommand = new RelayCommand(ExecuteStopAction, CanStopAction);
            // The first three subscriptions use the default thread option, so their handlers may
            // run off the UI thread; OnClientAttentionRequestedEvent marshals itself back for that
            // reason.
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);
            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
            // Subscribed on the UI thread, so the Enabled change notification from
            // OnTestStatusChange is raised there.
            EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(OnTestStatusChange, ThreadOption.UIThread);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // Only troubleshooting changes re-raise Enabled; every other system status is ignored.
            if(systemStatusChange.Status == SystemStatusChangeEventType.TroubleShootingChange)
            {
                RaisePropertyChanged(() => Enabled);
            }
        }
        private void OnDeviceStatusChangeEvent(DeviceStatusChange obj)
        {
            try
            {
                TraceHelper.WriteInfo("OnDeviceStatusChangeEvent; Device Change: {0}-{1}", obj.Status, obj.Message);
                // Statuses ordered after EndTest in the enum leave StopActionVisible unchanged,
                // but the finally block still refreshes the commands after this return.
                if (obj.Status > DeviceStatusChangeEventType.EndTest)
                {
                    return;
                }
                // The two begin statuses show the stop action, and every other status up to
                // EndTest hides it. For example, BeginConnectiveElementBiasTest sets it to true,
                // and the following ConnectiveElementThermistorBiasTestComplete sets it back to
                // false.
                switch (obj.Status)
                {
                    case DeviceStatusChangeEventType.BeginMultipleEngineeringTests:
                    case DeviceStatusChangeEventType.BeginConnectiveElementBiasTest:
                        StopActionVisible = true;
                        break;
                    case DeviceStatusChangeEventType.ConnectiveElementThermistorBiasTestComplete:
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
                // Runs after every device event, including the early return and a handled
                // exception, so command states always follow the latest status.
                UpdateCommands();
            }
        }

        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs obj)
        {
            try
            {
                // Off the UI thread, the handler reposts itself with the same argument and
                // returns. The reposted call then refreshes the commands on the dispatcher thread.
                if (ViewModelBase.NeedInvoke)
                {
                    ViewModelBase.BeginInvoke(new Action(() => OnClientAttentionRequestedEvent(obj)));
                    return;
                }
                UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        [Import]
        protected IXfeAutomationService AutomationService
        {
            // Resolves the service through the ServiceLocator on first read if the import has not
            // set it yet, and caches the result in the field.
            get { return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>()); }
            set { _automationService = value; }
        }
        #region Command - StopAction
        private bool _stopActionVisible;
        private IXfeAutomationService _automationService;

        public bool StopActionVisible
        {
            get
            {
                return _stopActionVisible;
            }
            set
            {
                // The trace is written on every set, even when the value does not change.
                TraceHelper.WriteDebug("StopActionVisible; Can Stop = {0}", value);
                // An unchanged value raises no property change and no command refresh.
                if (_stopActionVisible == value)
                {
                    return;
                }
                _stopActionVisible = value;
                RaisePropertyChanged(() => StopActionVisible);
                // A visibility change also re-queries every command's can-execute state.
                UpdateCommands();
            }
        }
        protected override void UpdateCommands()
        {
            // All five notifications share one try, so an exception from one skips the ones after
            // it and goes to ExceptionHelper.
            try
            {
                RaiseProbesCommand.OnCanExecuteChanged();
                LowerProbesCommand.OnCanExecuteChanged();
                StripCartridgeCommand.OnCanExecuteChanged();
                LoadCartridgeCommand.OnCanExecuteChanged();
                StopActionCommand.OnCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }
        #endregion
        #region Command - RaiseProbes
        public RelayCommand RaiseProbesCommand { get; private set; }
        /// <summary>
        /// Returns true only when ServiceProxy exists and reports that raising is allowed. An
        /// exception while reading the flag is handled and yields false.
        /// </summary>
        public virtual bool CanRaiseProbes(object arg)
        {
            bool retVal = false;
            try
            {
                if (ServiceProxy != null && ServiceProxy.CanRaiseProbes)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public virtual void ExecuteRaiseProbes(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRaiseProbes;");
                // A null ServiceProxy throws here and is routed to ExceptionHelper like any other
                // failure.
                ServiceProxy.RaiseProbes();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region Command - LowerProbes
        public RelayCommand LowerProbesCommand { get; private set; }
        /// <summary>
        /// Same rule as CanRaiseProbes, using the CanLowerProbes flag.
        /// </summary>
        public virtual bool CanLowerProbes(object arg)
        {
            bool retVal = false;
            try
            {
                if (ServiceProxy != null && ServiceProxy.CanLowerProbes)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return retVal;
        }

        public virtual void ExecuteLowerProbes(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteLowerProbes;");
                ServiceProxy.LowerProbes();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region Command - StripCartridge
        public RelayCommand StripCartridgeCommand { get; private set; }
        /// <summary>
        /// Same rule as CanRaiseProbes, using the CanStripCartridge flag.
        /// </summary>
        public virtual bool CanStripCartridge(object arg)
        {
            bool retVal = false;
            try
            {
                if (ServiceProxy != null && ServiceProxy.CanStripCartridge)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public virtual void ExecuteStripCartridge(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteStripCartridge;");
                ServiceProxy.StripCartridge();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region Command - LoadCartridge
        public RelayCommand LoadCartridgeCommand { get; private set; }
        /// <summary>
        /// Same rule as CanRaiseProbes, using the CanLoadCartridge flag.
        /// </summary>
        public virtual bool CanLoadCartridge(object arg)
        {
            bool retVal = false;
            try
            {
                if (ServiceProxy != null && ServiceProxy.CanLoadCartridge)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return retVal;
        }

        public virtual void ExecuteLoadCartridge(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteLoadCartridge;");
                ServiceProxy.LoadCartridge();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region Command - StopAction
        public RelayCommand StopActionCommand { get; private set; }
        /// <summary>
        /// Always executable; whether stopping is offered is controlled by StopActionVisible
        /// instead.
        /// </summary>
        public virtual bool CanStopAction(object arg)
        {
            return true;
        }

        public virtual void ExecuteStopAction(object arg)
        {
            try
            {
                // StopProbes runs before the trace, so the trace appears only if the call returned
                // without throwing.
                ServiceProxy.StopProbes();
                TraceHelper.WriteInfo("ExecuteStopAction;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// A fixed display name for the widget.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Probes";
            }
        }
        private void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // Only the start and the end of a test can change Enabled, so only those two statuses
            // re-raise it.
            if(testStatusChange.Status == TestStatusChangeEventType.Started || testStatusChange.Status == TestStatusChangeEventType.Done)
            {
                RaisePropertyChanged(() => Enabled);
            }
        }
        /// <summary>
        /// Checked in order: running tests come first and are skipped while the provider is not
        /// imported, then the automation service. For example, RunningTests false and IsRunning
        /// true gives false, and both false gives true.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                if (_testServiceProvider != null && _testServiceProvider.RunningTests)
                {
                    return false;
                }
                // Reading AutomationService may resolve it from the ServiceLocator on this first
                // access.
                if (AutomationService.IsRunning)
                {
                    return false;
                }
                
                return true;
            }
        }
    }
}
