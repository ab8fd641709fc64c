/*
 * A property pane, exported through MEF with a new instance per import, that shows an assay's
 * plate map. Calling SetAssay through the pane interface stores the assay and replaces the group
 * editor with one built for it. Apply always succeeds and Cancel does nothing. Dispose releases
 * the group editor and then the base. The widgets bar is shown only while HasRun is false.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using System;
    using System.ComponentModel.Composition;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Assay;
    using MIRONO.Presentation.Controls;
    using Xfe.View.Base.ViewModel;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;

    [Export(typeof(IAnalysisPropertyPane))]
    [Export(typeof(PlateMapEditorViewModel))]
    [ExportOrderMap("0")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PlateMapEditorViewModel : AssayBaseViewModel, IAnalysisPropertyPane
    {
        private AssayGroupsViewModel _groupEditor;

        public PlateMapEditorViewModel()
        {
            TraceHelper.WriteDebug("Constructor;");
            Icon = "/XFE.Presentation.Styles;component/Images/map-preview-icon.png";
            Name = "Plate Map";
        }

        public IViewModel ActiveContent { get; set; }

        public AssayGroupsViewModel GroupEditor
        {
            get
            {
                return _groupEditor;
            }

            set
            {
                // Reassigning the same instance returns early, so no change notification is
                // raised.
                if (_groupEditor == value)
                {
                    return;
                }

                _groupEditor = value;
                this.RaisePropertyChanged(() => this.GroupEditor);
            }
        }

        void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
        {
            // The `as` cast yields null when the assay is not an XfeAssay, and the new editor is
            // then built with null.
            this.Assay = xfeAssay as XfeAssay;

            if (this.GroupEditor != null)
            {
                // The pane owns each editor it creates, so the previous one is disposed before it
                // is replaced.
                this.GroupEditor.Dispose();
            }

            this.GroupEditor = new AssayGroupsViewModel(Assay);
        }

        public bool ApplyChanges()
        {
            // No edits are staged, so there is nothing to apply or roll back.
            return true;
        }

        public void CancelChanges()
        {
        }

        public override void Dispose()
        {
            try
            {
                if (_groupEditor != null)
                {
                    _groupEditor.Dispose();
                }

                base.Dispose();
            }
            catch (Exception ex)
            {
                // If the editor's Dispose throws, base.Dispose is skipped and the exception goes
                // to the handler instead of propagating.
                ExceptionHelper.HandleException(ex);
            }
        }

        public bool ShowWidgetsBar
        {
            get
            {
                return !HasRun;
            }
        }
    }
}
