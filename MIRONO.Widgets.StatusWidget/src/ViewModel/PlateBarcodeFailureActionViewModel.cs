using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Windows;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared: MEF creates a new instance for every dialog, so there is no state shared between
    /// plates.
    /// </summary>
    [Export(typeof(PlateBarcodeFailureActionViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PlateBarcodeFailureActionViewModel : WidgetViewModelBase<IPlateBarcodeFailureActionWindow>, IPartImportsSatisfiedNotification
    {
        #region Constructors/Destructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public PlateBarcodeFailureActionViewModel()
            : base()
        {
        }
        #endregion

        #region OnImportsSatisfied method
        /// <summary>
        /// Method called after all MEF imports are satisfied.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Commands are created here rather than in the constructor, because imported services
            // are available only after composition.
            this.Initialize();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the module or service name.
        /// </summary>
        public override string Name
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Gets whether the tray is open.
        /// </summary>
        private bool _isTrayOpen;
        public bool IsTrayOpen
        {
            get
            {
                return _isTrayOpen;
            }
            // Every change refreshes the commands, even when the value is the same.
            private set
            {
                _isTrayOpen = value;
                this.RaisePropertyChanged(() => this.IsTrayOpen);

                this.UpdateCommands();
            }
        }
        #endregion

        #region RescanCommand Relay Properties, Methods, Functions

        /// <summary>
        /// Gets the Rescan command button.
        /// </summary>
        public RelayCommand RescanCommand { get; private set; }

        /// <summary>
        /// Method to check whether the Rescan command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanRescan(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the Rescan command is executed.
        /// </summary>
        public void ExecuteRescanCommand(object arg)
        {
            try
            {
                // Rescan and manual entry both resume with ContinueAssay(0). Manual entry first
                // enables barcode input so that the resumed step accepts the typed code.
                this.ServiceProxy.ContinueAssay(0);
                this.ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region EnterManuallyCommand Relay Properties, Methods, Functions

        /// <summary>
        /// Gets the EnterManually command button.
        /// </summary>
        public RelayCommand EnterManuallyCommand { get; private set; }

        /// <summary>
        /// Method to check whether the EnterManually command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanEnterManually(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the EnterManually command is executed.
        /// </summary>
        public void ExecuteEnterManuallyCommand(object arg)
        {
            try
            {
                // Must come before ContinueAssay, so the service is in manual mode when the step
                // resumes.
                this.ServiceProxy.EnableManualBarcodeInput();
                this.ServiceProxy.ContinueAssay(0);
                this.ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region CancelCommand Relay Properties, Methods, Functions

        /// <summary>
        /// Gets the Cancel command button.
        /// </summary>
        public RelayCommand CancelCommand { get; private set; }

        /// <summary>
        /// Method to check whether the Cancel command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanCancel(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the Cancel command is executed.
        /// </summary>
        public void ExecuteCancelCommand(object arg)
        {
            // Ask the user to confirm cancelling the assay
            if (this.DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Cancel Assay", "No") == true)
            {
                // The audit service may be absent, so the entry is skipped when none is registered
                // and the cancel still goes ahead.
                var auditTrailService = this.ComplianceService.Get<IProvideAuditTrail>();
                auditTrailService?.AddAuditTrailEntry("User has elected to cancel the assay from the Plate Barcode Failure dialog.", "");

                // The assay is cancelled only after confirmation; answering "No" leaves the dialog
                // open.
                this.ServiceProxy.CancelAssay();
                this.ExecuteCloseWidgetDialog(null);
            }
        }

        #endregion
        
        #region Event Methods

        /// <summary>
        /// Initializes the relay commands.
        /// </summary>
        private void Initialize()
        {
            this.RescanCommand = new RelayCommand(this.ExecuteRescanCommand, this.CanRescan);
            this.EnterManuallyCommand = new RelayCommand(this.ExecuteEnterManuallyCommand, this.CanEnterManually);
            this.CancelCommand = new RelayCommand(this.ExecuteCancelCommand, this.CanCancel);
        }

        /// <summary>
        /// Method to update any commands registered to the properties collection.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();

            // RescanCommand is not refreshed here; its CanRescan is constant anyway.
            this.EnterManuallyCommand.OnCanExecuteChanged();
            this.CancelCommand.OnCanExecuteChanged();
        }

        #endregion
    }
}
