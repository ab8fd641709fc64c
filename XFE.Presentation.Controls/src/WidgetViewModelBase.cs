using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Linq.Expressions;
using Microsoft.Practices.Prism.Regions;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// View Model class for instrument trays
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class WidgetViewModelBase<T> : NotificationObject, IWidget, IDisposable
    {
        /// <summary>
        /// The security service;
        /// </summary>
        private ISecurityService _securityService;
        private IXfeComplianceService _complianceService;
        /// <summary>
        /// Is connected only widget enabled
        /// </summary>
        private bool _connectedOnly;
        /// <summary>
        /// The configuration service;
        /// </summary>
        private IConfigurationService _configurationService;

        /// <summary>
        /// physical_owner system window owner
        /// </summary>
        private Window _owner;
        /// <summary>
        /// The dialog service
        /// </summary>
        private IDialogService _dialogService;
        /// <summary>
        /// The region manager
        /// </summary>
        private IRegionManager _regionManager;
        /// <summary>
        /// The _service proxy
        /// </summary>
        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// profile event here
        /// </summary>
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public abstract string Name { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WidgetViewModelBase{T}" /> class.
        /// </summary>
        protected WidgetViewModelBase()
        {
            // This runs before MEF fills the [Import] properties, so the getter falls back to the
            // ServiceLocator. Passing true keeps a strong reference to this handler, which holds
            // the view model alive until Dispose unsubscribes.
            if (this.EventAggregator != null)
            {
                this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(this.OnSystemStatusChange, true);

            }
            // The show command's CanExecute follows IsSystemConnected.
            this.ShowWidgetDialogCommand = new RelayCommand(this.ExecuteShowWidgetDialog, this.CanShowWidgetDialog);
            this.CloseWidgetDialogCommand = new RelayCommand(this.ExecuteCloseWidgetDialog, this.CanCloseWidgetDialog);
            // Starting state is connecting and barcode attached, while IsSystemConnected keeps its
            // default of false. The show command stays disabled until a ConnectSucceed status
            // arrives.
            this.IsSystemConnecting = true;
            this.IsBarCodeConnected = true;
            // With a null owner, LaunchDialog receives no owner window unless a caller sets one.
            this.Owner = null;
        }
      
        /// <summary>
        /// Gets or sets the compliance service.
        /// </summary>
        /// <value>The compliance service.</value>
        [Import]
        protected IXfeComplianceService ComplianceService
        {
            // A value from MEF wins. Otherwise the first get resolves the service from
            // ServiceLocator.Current and caches it, so the locator must be set up before first
            // use.
            get { return this._complianceService ?? (this._complianceService = ServiceLocator.Current.GetInstance<IXfeComplianceService>()); }
            set { this._complianceService = value; }
        }
        [Import]
        protected ISecurityService SecurityService
        {
            get { return this._securityService ?? (this._securityService = ServiceLocator.Current.GetInstance<ISecurityService>()); }
            set
            {
                // Assigning the same instance again is ignored and writes no trace line.
                if (this._securityService == value)
                {
                    return;
                }
                this._securityService = value;
                TraceHelper.WriteDebug("SecurityService; {0}", value != null);
            }
        }

        /// <summary>
        /// Gets or sets the configuration service.
        /// </summary>
        /// <value>The configuration service.</value>
        [Import]
        protected IConfigurationService ConfigurationService
        {
            get { return this._configurationService ?? (this._configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>()); }
            set { this._configurationService = value; }
        }

      

        /// <summary>
        /// Called when [system status change].
        /// </summary>
        /// <param name="obj">The object.</param>
        private void OnSystemStatusChange(SystemStatusChange obj)
        {
            try
            {
                    // ClearOverlay and InstrumentNotConnected both end in not connecting and not connected.
                    // Statuses not listed leave these two flags unchanged.
                    if (obj.Status == SystemStatusChangeEventType.ClearOverlay || obj.Status == SystemStatusChangeEventType.InstrumentNotConnected)
                    {
                        this.IsSystemConnecting = false;
                        this.IsSystemConnected = false;
                    }
                    else if (obj.Status == SystemStatusChangeEventType.ConnectSucceed)
                    {
                        this.IsSystemConnecting = false;
                        this.IsSystemConnected = true;
                    }

                    // Only these two statuses touch the barcode flag; every other status leaves it
                    // as it was.
                    if (obj.Status == SystemStatusChangeEventType.DisConnectFail)
                    {
                        this.IsBarCodeConnected = false;
                    }
                    else if (obj.Status == SystemStatusChangeEventType.DisConnectSucceed)
                    {
                        this.IsBarCodeConnected = true;
                    }

                    // The flags are auto-properties that raise nothing themselves. All three
                    // notifications are sent on every event, even when nothing changed.
                    this.RaisePropertyChanged(() => this.IsSystemConnecting);
                    this.RaisePropertyChanged(() => this.IsSystemConnected);
                    this.RaisePropertyChanged(() => this.IsBarCodeConnected);

                     // Hook for derived classes to refresh command state after a status change;
                     // the base version does nothing.
                     this.UpdateCommands();
            }
            catch (Exception ex)
            {
                // Failures go to ExceptionHelper instead of propagating to the event publisher.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Releases the system status subscription.
        /// </summary>
        public virtual void Dispose()
        {
            // Needed because the constructor subscribed with a strong reference; without this the
            // aggregator keeps the view model alive.
            if (this.EventAggregator != null)
            {
                this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(this.OnSystemStatusChange);
            }
        }

        /// <summary>
        /// Updates the commands.
        /// </summary>
        protected virtual void UpdateCommands()
        {

        }

        /// <summary>
        /// Gets or sets widget enabled
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                // Derived classes return false to make both show methods return without opening
                // anything.
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the system window owner
        /// </summary>
        public System.Windows.Window Owner
        {
            get
            {
                return this._owner;
            }

            set
            {
                this._owner = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether widget [is connected only].
        /// </summary>
        /// <value><c>true</c> if [is connected only]; otherwise, <c>false</c>.</value>
        public bool Connectedonly
        {
            get
            {
                return this._connectedOnly;
            }

            set
            {
                this._connectedOnly = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is modal.
        /// </summary>
        /// <value><c>true</c> if this instance is modal; otherwise, <c>false</c>.</value>
        public bool IsModal { get; set; }

        /// <summary>
        /// Dialog Service
        /// </summary>
        [Import]
        protected IDialogService DialogService
        {
            get
            {
                return this._dialogService ?? (this._dialogService = ServiceLocator.Current.GetInstance<IDialogService>());
            }

            set
            {
                this._dialogService = value;
            }
        }

        /// <summary>
        /// Interface for region manager
        /// </summary>
        public IRegionManager RegionManager
        {
            get
            {
                // Resolved from the locator on every get, so the field is overwritten each time
                // and never serves as a cache.
                this._regionManager = ServiceLocator.Current.GetInstance<IRegionManager>();
                return this._regionManager;
            }
        }

        /// <summary>
        /// xfe server proxy service
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                try
                {
                    // When resolution throws, the getter traces a warning and returns null. The
                    // field stays null, so the next get tries again.
                    return this._serviceProxy ?? (this._serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteWarning("ServiceProxy; While obtaining service proxy:" + ex.Message);
                    return null;
                }
            }
            set
            {
                this._serviceProxy = value;
            }
        }

        /// <summary>
        /// Gets or sets the event aggregator.
        /// </summary>
        /// <value>The event aggregator.</value>
        [Import]
        protected IEventAggregator EventAggregator
        {
            get { return this._eventAggregator ?? (this._eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
            set { this._eventAggregator = value; }
        }

        /// <summary>
        /// show dialog by tray type for service macthing
        /// </summary>
        public RelayCommand ShowWidgetDialogCommand { get; protected set; }

        /// <summary>
        /// Gets whether the system is connected.
        /// </summary>
        /// <value>
        /// <c>true</c> if [is system connected]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSystemConnected { get; protected set; }

        /// <summary>
        /// Gets whether the system is connecting.
        /// </summary>
        /// <value>
        /// <c>true</c> if [is system connecting]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSystemConnecting { get; protected set; }

        /// <summary>
        /// Gets whether the barcode scanner is attached.
        /// </summary>
        /// <value>
        /// <c>true</c> if [is bar code connected]; otherwise, <c>false</c>.
        /// </value>
        public bool IsBarCodeConnected { get; protected set; }

        /// <summary>
        /// Determines whether this instance [can show widget dialog] the specified arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can show widget dialog] the specified arg; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool CanShowWidgetDialog(object arg)
        {
            // Only the connected flag counts here; IsSystemConnecting is not consulted.
            return this.IsSystemConnected;
        }

        /// <summary>
        /// Executes the show widget dialog.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteShowWidgetDialog(object arg)
        {
            try
            {
                if (!this.Enabled)
                {
                    return;
                }

                // Off the UI thread, the call is re-posted to the dispatcher with the same
                // argument and returns at once. The dialog then opens later, and the Enabled check
                // runs again on the UI thread.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    this.ExecuteShowWidgetDialog(arg);
                                }));
                    return;
                }

                // The instrument connection is required only when Connectedonly is set.
                if (!this.ServiceProxy.IsConnectedToInstrument && this.Connectedonly)
                {

                    return;
                }
                // Showing is allowed by default. A null argument, one that is not a
                // FrameworkElement, a null DataContext or an unlisted DataContext type all skip
                // the permission check.
                bool IsTheWidgetSecurityAssigned = true;

                if (arg != null)
                {
                    FrameworkElement widget = arg as FrameworkElement;
                    if (widget != null)
                    {
                        if (widget.DataContext != null)
                        {
                            // Matched by full type-name string, so renaming or moving one of these
                            // view models silently drops its permission check. When
                            // SecurityService is null, the check is skipped.
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.ProbeWidget.ViewModel.ProbeWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewProbeWidget))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TrayWidget.ViewModel.TrayWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewTrayWidget))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TemperatureWidget.ViewModel.TemperatureWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewTemperatureConfiguration))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TemperatureWidget.ViewModel.HeaterWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewHeaterControl))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                        }
                    }
                }

                    if (IsTheWidgetSecurityAssigned)
                    {
                        // The dialog for T gets this instance as its view model and Owner as its
                        // owner window.
                        DialogService.LaunchDialog<T>(this, this.Owner);
                    }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Executes the show modeless widget dialog.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteShowModelessWidgetDialog(object arg)
        {
            try
            {
                if (!this.Enabled)
                {
                    return;
                }

                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    this.ExecuteShowModelessWidgetDialog(arg);
                                }));
                    return;
                }

                // Same connection rule as in ExecuteShowWidgetDialog.
                if (!this.ServiceProxy.IsConnectedToInstrument && this.Connectedonly)
                {

                    return;
                }

                // Checks the probe, tray, temperature and heater view models by type name, as in
                // ExecuteShowWidgetDialog.
                bool IsTheWidgetSecurityAssigned = true;

                if (arg != null)
                {
                    FrameworkElement widget = arg as FrameworkElement;
                    if (widget != null)
                    {
                        if (widget.DataContext != null)
                        {
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.ProbeWidget.ViewModel.ProbeWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewProbeWidget))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TrayWidget.ViewModel.TrayWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewTrayWidget))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TemperatureWidget.ViewModel.TemperatureWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewTemperatureConfiguration))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                            if (widget.DataContext.GetType().ToString() == "XFE.Widgets.TemperatureWidget.ViewModel.HeaterWidgetViewModel")
                            {
                                if (this.SecurityService != null)
                                {
                                    if (!this.SecurityService.CanDo(Permission.ViewHeaterControl))
                                    {
                                        IsTheWidgetSecurityAssigned = false;
                                    }
                                }
                            }
                        }
                    }
                }

                    if (IsTheWidgetSecurityAssigned)
                    {
                        // Opens through ShowDialog with no owner window, unlike the LaunchDialog
                        // call in ExecuteShowWidgetDialog.
                        DialogService.ShowDialog<T>(this);
                    }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Close Widget Window
        /// </summary>
        public RelayCommand CloseWidgetDialogCommand { get; protected set; }

        /// <summary>
        /// Check if dialog window can be closed.
        /// </summary>
        /// <param name="arg">
        /// The arg.
        /// </param>
        /// <returns>
        /// All dialogs can close
        /// </returns>
        public virtual bool CanCloseWidgetDialog(object arg)
        {
            // Closing is never blocked by the base class.
            return true;
        }

        /// <summary>
        /// Close a dialog window.
        /// </summary>
        /// <param name="arg">
        /// The arg.
        /// </param>
        public virtual void ExecuteCloseWidgetDialog(object arg)
        {
            // The dialog to close is picked by the type T, not by this instance.
            this.DialogService.CloseDialog<T>();
        }
    }
}
