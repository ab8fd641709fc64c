using System.Linq.Expressions;
using System.ComponentModel.Composition;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared export: each orientation error gets its own dialog instance.
    /// </summary>
    [Export(typeof(PlateOrientationErrorViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PlateOrientationErrorViewModel : WidgetViewModelBase<IPlateOrientationErrorStatusWindow>, IPartImportsSatisfiedNotification
    {
        #region Constructors/Destructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public PlateOrientationErrorViewModel()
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
            // The commands exist only after MEF composition, so UpdateCommands must not run before
            // this.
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
        #endregion

        #region ContinueAssay Relay Properties, Methods, Functions
        /// <summary>
        /// Gets the ContinueAssay command button.
        /// </summary>
        public RelayCommand ContinueAssayCommand { get; private set; }

        /// <summary>
        /// Method to check whether the ContinueAssay command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanContinueAssay(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the ContinueAssay command is executed.
        /// </summary>
        public void ExecuteContinueAssay(object arg)
        {
            // Resume the assay with the standard positive choice (0), the same one the other
            // dialogs use.
            this.ServiceProxy.ContinueAssay(0);
            this.ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region IgnoreErrorInAssay Relay Properties, Methods, Functions
        /// <summary>
        /// Gets the IgnoreErrorInAssay command button.
        /// </summary>
        public RelayCommand IgnoreErrorInAssayCommand { get; private set; }

        /// <summary>
        /// Method to check whether the IgnoreErrorInAssay command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanIgnoreErrorInAssay(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the IgnoreErrorInAssay command is executed.
        /// </summary>
        public void ExecuteIgnoreErrorInAssay(object arg)
        {
            // Continues with the orientation error accepted, unlike ContinueAssay, which resumes
            // normally.
            this.ServiceProxy.IgnoreErrorInAssay();
            this.ExecuteCloseWidgetDialog(null);
        }
        #endregion

        #region CancelAssay Relay Properties, Methods, Functions
        /// <summary>
        /// Gets the CancelAssay command button.
        /// </summary>
        public RelayCommand CancelAssayCommand { get; private set; }

        /// <summary>
        /// Method to check whether the CancelAssay command may execute.
        /// </summary>
        /// <returns></returns>
        public bool CanCancelAssay(object arg)
        {
            return true;
        }

        /// <summary>
        /// Method to invoke when the CancelAssay command is executed.
        /// </summary>
        public void ExecuteCancelAssay(object arg)
        {
            // Unlike the barcode dialog, this cancels immediately with no confirmation and no
            // audit entry.
            this.ServiceProxy.CancelAssay();
            this.ExecuteCloseWidgetDialog(null);
        }
        #endregion
        
        #region Event Methods

        /// <summary>
        /// Initializes the relay commands.
        /// </summary>
        private void Initialize()
        {
            this.ContinueAssayCommand = new RelayCommand(this.ExecuteContinueAssay, this.CanContinueAssay);
            this.IgnoreErrorInAssayCommand = new RelayCommand(this.ExecuteIgnoreErrorInAssay, this.CanIgnoreErrorInAssay);
            this.CancelAssayCommand = new RelayCommand(this.ExecuteCancelAssay, this.CanCancelAssay);
        }

        /// <summary>
        /// Method to update any commands registered to the properties collection.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();

            this.ContinueAssayCommand.OnCanExecuteChanged();
            this.IgnoreErrorInAssayCommand.OnCanExecuteChanged();
            this.CancelAssayCommand.OnCanExecuteChanged();
        }

        #endregion
    }
}
