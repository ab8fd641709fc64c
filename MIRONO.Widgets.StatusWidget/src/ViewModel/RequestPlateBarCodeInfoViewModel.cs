/*
 * Asks for a plate barcode before an assay continues and lets the user open or close the tray
 * meanwhile. The Barcode setter uppercases input and refreshes the commands; Accept is enabled by
 * ValidBarcode and hands the barcode to ServiceProxy.SetBarcodeAndContinue, while Cancel asks for
 * confirmation, records an audit entry and cancels the assay. IsTrayOpen, first read from
 * ServiceProxy and then updated from device status events, enables exactly one of Open Tray and
 * Close Tray. MEF must call OnImportsSatisfied, which builds the commands and subscribes, before
 * any setter that refreshes them runs.
 */
using System;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using CommonServiceLocator;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared gives each importer its own instance, with its own barcode, tray state and status
    /// subscription.
    /// </summary>
    [Export(typeof(RequestPlateBarCodeInfoViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RequestPlateBarCodeInfoViewModel :
        WidgetViewModelBase<IRequestPlateBarcodeInfoWindow>,
        IPartImportsSatisfiedNotification
    {
        private const string PlateBarcodeRegex = "^[A-Za-z][a-zA-Z0-9]{5}[0-9]{5}[K|V|k|v]$";

        private readonly Regex _plateBarcodeRegex = new Regex(PlateBarcodeRegex);

        private bool _entryError;
        private bool _entryWarning;
        private string _barcode = string.Empty;
        private bool _validBarcode;
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Mirrors the device tray; changed only through IsTrayOpen so the tray commands get
        /// refreshed.
        /// </summary>
        private bool _isTrayOpen;

        public RequestPlateBarCodeInfoViewModel()
        {
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        #region Model Properties
        public string Barcode
        {
            get
            {
                return _barcode;
            }
            set
            {
                // Every assignment is uppercased, so "abc12" is stored as "ABC12"; a null value
                // throws, since ToUpper is called on it. The commands are then refreshed, though
                // Accept follows ValidBarcode rather than this text.
                _barcode = value.ToUpper();
                RaisePropertyChanged(() => Barcode);
                UpdateCommands();
            }
        }

        public bool EntryError
        {
            get
            {
                return _entryError;
            }
            set
            {
                _entryError = value;
                RaisePropertyChanged(() => EntryError);
            }
        }

        public bool EntryWarning
        {
            get
            {
                return _entryWarning;
            }
            set
            {
                _entryWarning = value;
                RaisePropertyChanged(() => EntryWarning);
            }
        }

        /// <summary>
        /// CanAcceptInput returns this flag; its setter raises change notification but does not
        /// refresh the commands itself.
        /// </summary>
        public bool ValidBarcode
        {
            get
            {
                return _validBarcode;
            }
            set
            {
                _validBarcode = value;
                RaisePropertyChanged(() => ValidBarcode);
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            set
            {
                _errorMessage = value;
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        /// <summary>
        /// Private setter: only Initialize and the status handler change it, and each change
        /// refreshes the commands so Open Tray and Close Tray swap their enabled state.
        /// </summary>
        public bool IsTrayOpen
        {
            get
            {
                return _isTrayOpen;
            }
            private set
            {
                _isTrayOpen = value;
                RaisePropertyChanged(() => IsTrayOpen);
                UpdateCommands();
            }
        }
        #endregion

        #region Imports
        [Import]
        protected IPlateBarcodeCacheProvider PlateBarcodeCacheProvider
        {
            get;
            set;
        }

        [Import]
        protected IXfePlateService PlateService
        {
            get;
            set;
        }
        #endregion

        #region Commands
        #region "Accept Input Button"
        public RelayCommand AcceptInputCommand { get; private set; }

        public bool CanAcceptInput(object arg)
        {
            return ValidBarcode;
        }
        /// <summary>
        /// Passes the uppercased barcode to ServiceProxy before closing the window.
        /// </summary>
        public void ExecuteAcceptInputCommand(object arg)
        {
            ServiceProxy.SetBarcodeAndContinue(_barcode);
            // Close the window
            ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region "Cancel Button"
        public RelayCommand CancelCommand { get; private set; }

        public bool CanCancel(object arg)
        {
            return true;
        }
        /// <summary>
        /// Does nothing unless the user confirms; then an audit entry is added when the compliance
        /// service provides an audit trail, and the assay is cancelled before the window closes.
        /// </summary>
        public void ExecuteCancelCommand(object arg)
        {
            if (DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Cancel Assay", "No"))
            {
                IProvideAuditTrail auditTrail = ComplianceService.Get<IProvideAuditTrail>();
                if (auditTrail != null)
                    auditTrail.AddAuditTrailEntry("User has elected to cancel the assay.", GetType().Name);

                ServiceProxy.CancelAssay();

                // Close the window
                ExecuteCloseWidgetDialog(null);
            }
        }
        #endregion

        #region "Open Tray Button"
        public RelayCommand OpenTrayCommand { get; private set; }

        public bool CanOpenTray(object arg)
        {
            return !_isTrayOpen;
        }
        /// <summary>
        /// Only requests the tray to open; IsTrayOpen is not set here but waits for the device
        /// status event, so the buttons change once the device reports. Exceptions go to
        /// ExceptionHelper and the dialog stays open.
        /// </summary>
        public void ExecuteOpenTrayCommand(object arg)
        {
            try
            {
                ServiceProxy.OpenTrayForBarcode(true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region "Close Tray Button"
        public RelayCommand CloseTrayCommand { get; private set; }

        public bool CanCloseTray(object arg)
        {
            return _isTrayOpen;
        }
        /// <summary>
        /// Same call with false; the tray state again comes back through the status event.
        /// </summary>
        public void ExecuteCloseTrayCommand(object arg)
        {
            try
            {
                ServiceProxy.OpenTrayForBarcode(false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// The commands must exist before IsTrayOpen is set on the last line, because its setter
        /// refreshes them.
        /// </summary>
        private void Initialize()
        {
            // Commands.
            AcceptInputCommand = new RelayCommand(ExecuteAcceptInputCommand, CanAcceptInput);
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancel);
            OpenTrayCommand = new RelayCommand(ExecuteOpenTrayCommand, CanOpenTray);
            CloseTrayCommand = new RelayCommand(ExecuteCloseTrayCommand, CanCloseTray);

            // Subscribe to events.
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);

            IsTrayOpen = ServiceProxy.IsTrayOpen;
        }

        /// <summary>
        /// Every status change sets the flag, so any status other than TrayPosLoad marks the tray
        /// closed.
        /// </summary>
        private void OnDeviceStatusChangeEvent(DeviceStatusChange statusChange)
        {
            // Only the Tray Open(1005) status means the tray is open
            IsTrayOpen = (statusChange.Status == DeviceStatusChangeEventType.TrayPosLoad);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Dereferences all four commands, so it must not run before Initialize has built them.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();

            AcceptInputCommand.OnCanExecuteChanged();
            OpenTrayCommand.OnCanExecuteChanged();
            CloseTrayCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
        }

        /// <summary>
        /// MEF calls this after the imports are set; the commands and the status subscription are
        /// created here.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Initialize();
        }
    }
}
