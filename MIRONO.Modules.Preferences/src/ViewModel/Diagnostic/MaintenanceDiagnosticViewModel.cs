/*
 * A diagnostic panel view model exported through MEF, offering relay commands that move the tray
 * in and out, raise and lower probes, strip or load a cartridge and stop the probes, each
 * forwarding to a service proxy. Apart from the stop command, each command's can-execute check
 * reads a matching flag on that proxy and yields false when the proxy is null or throws. Two
 * event-aggregator subscriptions made in the constructor drive state. Device status changes toggle
 * StopActionVisible and refresh the commands, and a configuration reload re-raises Icon, Enabled
 * and Header notifications. Failures in handlers go to ExceptionHelper instead of propagating.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using CommonServiceLocator;

namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
#region MaintenanceDiagnosticViewModel "diagnostic maintenance utilities view model"

    /// <summary>
    /// NonShared makes MEF create a separate instance for each importer instead of one shared part,
    /// so every diagnostic host gets its own command and visibility state.
    /// </summary>
    [Export(typeof(IXfeDiagnosticPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("5")]
    public class MaintenanceDiagnosticViewModel : DiagnosticViewModelBase, IXfeDiagnosticPart
    {
        #region private fields declaration
        private bool _allowCheckSelectAll;
        private bool _stopActionVisible;
        private bool _isSelectable;
        public bool IsSaved;
        /// <summary>
        /// Backing store for ServiceProxy, filled either by the MEF import setter or lazily by the
        /// getter's service-locator fallback.
        /// </summary>
        private IXFEServiceProxy _serviceProxy;
        #endregion private fields declaration

        #region IXfeDiagnosticPart interface properties

        public string Header
        {
            get
            {
                return "Maintenance";
            }
        }

        public string Header2
        {
            get
            {
                return "";
            }
        }

        public bool HasSecondHeaderLine
        {
            get
            {
                return false;
            }
        }

        public string Icon
        {
            get
            {
                // Icon is computed on each read, so a bound view only picks up a change in
                // AutomationService.IsRunning when OnSystemStatusChanged raises a notification for
                // it.
                if (AutomationService.IsRunning)
                {
                    return "D_Maintenance_Icon_48px";
                }

                return "Maintenance_Icon_48px";
            }
        }

        public bool StopActionVisible
        {
            get
            {
                return _stopActionVisible;
            }
            set
            {
                // The trace is written before the equality check, so every assignment is logged,
                // including ones that change nothing.
                TraceHelper.WriteDebug("StopActionVisible; Set = {0}", value);
                if (_stopActionVisible == value) return;
                _stopActionVisible = value;
                RaisePropertyChanged(() => StopActionVisible);
                // Property-change notification and UpdateCommands run only on a real change,
                // because an unchanged value returns on the line above.
                UpdateCommands();
            }
        }

        #endregion IXfeDiagnosticPart interface properties

        #region constructors

        public MaintenanceDiagnosticViewModel()
        {
            // Subscribing here happens before MEF imports are satisfied, so handlers that touch
            // ServiceProxy can rely on its getter resolving the proxy from the service locator.
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
            RaiseProbesCommand = new RelayCommand(this.ExecuteRaiseProbes, this.CanRaiseProbes);
            LowerProbesCommand = new RelayCommand(this.ExecuteLowerProbes, this.CanLowerProbes);
            StripCartridgeCommand = new RelayCommand(this.ExecuteStripCartridge, this.CanStripCartridge);
            LoadCartridgeCommand = new RelayCommand(this.ExecuteLoadCartridge, this.CanLoadCartridge);

            TrayInCommand = new RelayCommand(this.ExecuteTrayIn, this.CanTrayIn);
            TrayOutCommand = new RelayCommand(this.ExecuteTrayOut, this.CanTrayOut);

            // CanStopAction always returns true, so whether the stop action is offered depends on
            // StopActionVisible, not on this command's can-execute state.
            StopActionCommand = new RelayCommand(this.ExecuteStopAction, this.CanStopAction);
           
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);
        }

        public override void OnImportsSatisfied()
        {
            base.OnImportsSatisfied();
        }

        public override void Dispose()
        {
            // Any exception thrown while the base class disposes is swallowed, so Dispose never
            // throws to its caller.
            try
            {
                base.Dispose();
            }
            catch (Exception){}
        }

        #endregion constructors

        #region public properties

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

        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // On first read without a MEF-set value, the proxy is resolved from
            // ServiceLocator.Current and cached. A later MEF assignment through the setter
            // replaces the cached instance.
            get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }

        #endregion public properties

        #region #region TrayInCommand command property

        public RelayCommand TrayInCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true only when a proxy exists and reports CanTrayGoIn. Any exception from
        /// resolving or querying the proxy is handled and leaves the result false, so the tray-in
        /// button is disabled instead of the failure reaching the binding.
        /// </summary>
        public virtual bool CanTrayIn(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanTrayGoIn) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
            }
            return retVal;
        }

        public virtual void ExecuteTrayIn(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteTrayIn;");
                // There is no null check here. If no proxy can be obtained, the resulting
                // exception is handled below like any other proxy failure.
                ServiceProxy.TrayIn();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion  #region TrayInCommand command property

        #region #region TrayOutCommand command property

        public RelayCommand TrayOutCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Same pattern as CanTrayIn, gated on the proxy's CanTrayGoOut flag.
        /// </summary>
        public virtual bool CanTrayOut(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanTrayGoOut) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
            }
            return retVal;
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
        #endregion  #region TrayOutCommand command property


        #region # StopActionCommand command property

        public RelayCommand StopActionCommand
        {
            get; private set;
        }

        public virtual bool CanStopAction(object arg)
        {
            return true;
        }

        public virtual void ExecuteStopAction(object arg)
        {
            try
            {
                // The trace entry comes after StopProbes, so it is written only when the proxy
                // call returned without throwing.
                ServiceProxy.StopProbes();
                TraceHelper.WriteInfo("ExecuteStopAction;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion # StopActionCommand command property

        #region #region RaiseProbesCommand command property

        public RelayCommand RaiseProbesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// True only when a proxy exists and its CanRaiseProbes flag is set. Exceptions are handled
        /// and yield false.
        /// </summary>
        public virtual bool CanRaiseProbes(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanRaiseProbes ) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
            }
            return retVal;
        }

        public virtual void ExecuteRaiseProbes(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRaiseProbes;");
                // The command does not wait for the probes to reach any position. Further state
                // changes arrive through OnDeviceStatusChangeEvent.
                ServiceProxy.RaiseProbes();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion  #region RaiseProbesCommand command property

        #region #region LowerProbesCommand command property

        public RelayCommand LowerProbesCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Mirrors CanRaiseProbes, reading the proxy's CanLowerProbes flag instead.
        /// </summary>
        public virtual bool CanLowerProbes(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanLowerProbes) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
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
        #endregion  #region LowerProbesCommand command property



        #region #region StripCartridgeCommand command property

        public RelayCommand StripCartridgeCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Enabled only while the proxy reports CanStripCartridge. A missing or failing proxy
        /// disables the command.
        /// </summary>
        public virtual bool CanStripCartridge(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanStripCartridge) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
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
        #endregion  #region StripCartridgeCommand command property

        #region #region LoadCartridgeCommand command property

        public RelayCommand LoadCartridgeCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Enabled only while the proxy reports CanLoadCartridge, with the same null and exception
        /// handling as the other checks.
        /// </summary>
        public virtual bool CanLoadCartridge(object arg)
        {
            var retVal = false;
            try
            {
                if ((ServiceProxy != null) && (ServiceProxy.CanLoadCartridge) )
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException( ex);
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
        #endregion  #region LoadCartridgeCommand command property

        /// <summary>
        /// Handles background device status events and decides whether the stop action should be
        /// shown.
        /// </summary>
        private void OnDeviceStatusChangeEvent(DeviceStatusChange deviceStatusChange)
        {
            try
            {
                // While a protocol runs, events are ignored without logging. The finally block
                // still runs after this return, so command states are refreshed anyway.
                if (ServiceProxy.IsProtocolRunning)
                {
                    return;
                }

                TraceHelper.WriteInfo("OnDeviceStatusChangeEvent; Device Change: {0}-{1}", deviceStatusChange.Status, deviceStatusChange.Message);
                // Only statuses whose enum value is at or below DebugMessage are considered. Any
                // status ordered above it leaves StopActionVisible as it was.
                if (deviceStatusChange.Status <= DeviceStatusChangeEventType.DebugMessage)
                {
                    switch (deviceStatusChange.Status)
                    {
                        // ErrorMessage and StopAction show the stop action. For example, an
                        // ErrorMessage event sets StopActionVisible to true, which raises its
                        // notification and calls UpdateCommands.
                        case DeviceStatusChangeEventType.ErrorMessage:
                        case DeviceStatusChangeEventType.StopAction:
                            StopActionVisible = true;
                            break;

                        // Complete behaves the same as the default branch; every other in-range
                        // status also hides the stop action.
                        case DeviceStatusChangeEventType.Complete:
                            StopActionVisible = false;
                            break;

                        default:
                            StopActionVisible = false;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                // Runs for every event, whether the handler returned early, changed visibility or
                // threw, so command availability is re-queried after each device status change.
                UpdateCommands();
            }
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // Only ConfigurationReload is acted on. Other system status changes are ignored.
            if (systemStatusChange.Status == SystemStatusChangeEventType.ConfigurationReload)
            {
                // These notifications make bindings reread the computed Icon and Header values and
                // the base Enabled value after a configuration reload.
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
                RaisePropertyChanged(() => Header);
            }
        }

        /// <summary>
        /// Always true, telling the host that this diagnostic part provides help.
        /// </summary>
        public override bool HasHelp
        {
            get
            {
                return true;
            }
        }


        #region IXfeDiagnosticPart + missing overrides implementation

        /// <summary>
        /// The explicit interface implementation forwards to the base class, so callers using
        /// IXfeDiagnosticPart read and write the same Enabled state as the base view model.
        /// </summary>
        bool IXfeDiagnosticPart.Enabled
        {
            get { return base.Enabled; }
            set { base.Enabled = value; }
        }

        /// <summary>
        /// Read-only through the interface; the value comes straight from the base class.
        /// </summary>
        bool IXfeDiagnosticPart.AreTestsRunning
        {
            get { return base.AreTestsRunning; }
        }

        /// <summary>
        /// Forwards both get and set to the base QCEnabled, keeping interface callers and the base
        /// class on one value.
        /// </summary>
        bool IXfeDiagnosticPart.QCEnabled
        {
            get { return base.QCEnabled; }
            set { base.QCEnabled = value; }
        }
        #endregion IXfeDiagnosticPart + missing overrides implementation
    }

    #endregion MaintenanceDiagnosticViewModel "diagnostic maintenance utilities view model"
}
