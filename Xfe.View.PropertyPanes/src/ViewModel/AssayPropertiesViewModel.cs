/*
 * Provides the general-information property pane for an assay, exported through MEF both as an
 * analysis pane and under its own type, with a new instance for each import. The host passes the
 * assay in through the interface's SetAssay, and the base summary view model does the loading.
 */
using System.ComponentModel.Composition;
using Xfe.View.Base.ViewModel.Summary;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.PropertyPanes.ViewModel
{
    [Export(typeof(IAnalysisPropertyPane))]
    [Export(typeof(AssayPropertiesViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("2")]
    public class AssayPropertiesViewModel : AssayGeneralSummaryViewModelBase, IAnalysisPropertyPane
    {
        public AssayPropertiesViewModel()
        {
            Name = "General Information";
            Icon = "/XFE.Presentation.Styles;component/Images/Assays_Gray.png";
        }

        /// <summary>
        /// Reachable only through the interface; exceptions from Initialize go to ExceptionHelper
        /// instead of reaching the caller.
        /// </summary>
        void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
        {
            try
            {
                Initialize(xfeAssay);
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public bool ApplyChanges()
        {
            // Only refreshes bindings on AssayNotes and always reports success; this method saves
            // nothing.
            RaisePropertyChanged(() => AssayNotes);
            
            return true;
        }

        public void CancelChanges()
        {
        }

        public override void Dispose() 
        {
            base.Dispose();
        }
    }
}
