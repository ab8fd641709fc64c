using System;
using System.ComponentModel.Composition;
using Xfe.View.Base.ViewModel;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;


namespace Xfe.View.PropertyPanes.ViewModel
{
    /// <summary>
    /// VM is used to edit various assay properties in a tabbed property editor
    /// </summary>
    [Export(typeof(IAnalysisPropertyPane))]
    [Export(typeof(AnalyzeAssayEditorViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("0")]
    public class AnalyzeAssayEditorViewModel : AssayBaseViewModel, IAnalysisPropertyPane
    {
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public AnalyzeAssayEditorViewModel()
        {
            TraceHelper.WriteDebug("Constructor;");
            this.Icon = "/XFE.Presentation.Styles;component/Images/map-preview-icon.png";
            this.Name = "Group Definitions";
        }

        #endregion

        #region Properties

        /// <summary>
        /// The ViewModel responsible for creating, editing, and deleting conditions and strategies
        /// </summary>
        public AssayStrategiesViewModel VariablesAndConditions { get; private set; }

        /// <summary>
        /// The ViewModel responsible for creating, editing, and deleting groups
        /// </summary>
        public AssayGroupsViewModel GroupEditor { get; private set; }

        /// <summary>
        /// The currently active content view model
        /// </summary>
        public IViewModel ActiveContent { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// This member sets the Assay property.
        /// </summary>
        /// <param name="xfeAssay">The assay to set as the Assay property</param>
        void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
        {
            // Setting the assay replaces both child editors. The old editors are disposed before
            // the new ones are created, so each assay change leaves one live pair.
            try
            {
                this.Assay = xfeAssay as XfeAssay;
                
                this.GroupEditor?.Dispose();
                this.GroupEditor = new AssayGroupsViewModel(this.Assay){ IsUsedInConditions = true};

                this.VariablesAndConditions?.Dispose();
                this.VariablesAndConditions = new AssayStrategiesViewModel(this.Assay) {AnalysisMode = true};

                // The change notifications are raised only after both editors have been replaced,
                // so bindings see the new instances.
                this.RaisePropertyChanged(() => this.GroupEditor);
                this.RaisePropertyChanged(() => this.VariablesAndConditions);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies the changes - Not possible here
        /// </summary>
        /// <returns>Always return true - nothing changed here</returns>
        public bool ApplyChanges()
        {
            return true;
        }

        /// <summary>
        /// Cancels any changes - Not possible here
        /// </summary>
        public void CancelChanges()
        {
            
        }


        /// <summary>
        /// Disposes the group and condition editors and the base view model.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // The child editors are disposed before the base, and any failure is passed to the
                // exception handler instead of being thrown.
                this.GroupEditor?.Dispose();
                this.VariablesAndConditions?.Dispose();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            
        }

        /// <summary>
        /// The widgets bar is shown only while the assay has not yet run.
        /// </summary>
        public bool ShowWidgetsBar => !this.HasRun;

        #endregion
    }
}
