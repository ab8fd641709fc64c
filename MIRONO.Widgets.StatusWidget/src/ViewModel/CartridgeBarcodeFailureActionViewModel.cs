using System;
using System.ComponentModel.Composition;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// The cartridge barcode could not be read: rescan it, type it in, or cancel the assay.
    /// NonShared: MEF creates a new instance for every dialog.
    /// </summary>
    [Export(typeof(CartridgeBarcodeFailureActionViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CartridgeBarcodeFailureActionViewModel : WidgetViewModelBase<ICartridgeBarcodeFailureActionWindow>, IPartImportsSatisfiedNotification
    {
        public void OnImportsSatisfied()
        {
            this.RescanCommand = new RelayCommand(this.ExecuteRescanCommand, arg => true);
            this.EnterManuallyCommand = new RelayCommand(this.ExecuteEnterManuallyCommand, arg => true);
            this.CancelCommand = new RelayCommand(this.ExecuteCancelCommand, arg => true);
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        public RelayCommand RescanCommand { get; private set; }

        public RelayCommand EnterManuallyCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        /// <summary>
        /// Resumes the assay, which reads the cartridge barcode again.
        /// </summary>
        public void ExecuteRescanCommand(object arg)
        {
            try
            {
                this.ServiceProxy.ContinueAssay(0);
                this.ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Switches the service to manual barcode input before the assay resumes, so the resumed
        /// step asks for the typed code.
        /// </summary>
        public void ExecuteEnterManuallyCommand(object arg)
        {
            try
            {
                this.ServiceProxy.EnableManualBarcodeInput();
                this.ServiceProxy.ContinueAssay(0);
                this.ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Cancels the assay once the user confirms; answering "No" leaves the dialog open.
        /// </summary>
        public void ExecuteCancelCommand(object arg)
        {
            if (this.DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Cancel Assay", "No") == true)
            {
                this.ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User has elected to cancel the assay from the Cartridge Barcode Failure dialog.", "");
                this.ServiceProxy.CancelAssay();
                this.ExecuteCloseWidgetDialog(null);
            }
        }
    }
}
