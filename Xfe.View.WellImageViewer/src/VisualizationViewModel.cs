/*
 * Registers the "Well Images" view for MEF composition, creating a new instance for each import.
 * It wraps an imported WellImageViewerViewModel, which becomes the displayed view model once
 * imports are satisfied, and it saves and restores its state as WellImageViewerViewData.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.WellImageViewer
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Well Images";
        private const string DefaultIcon = "/MIRONO.Presentation.Styles;component/Images/write_64.png";

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 94;
            // ViewId identifies saved views of this type and must stay stable.
            ViewId = new Guid("5B0C1E57-3E0A-4C59-9D4B-94A1E6A0B1C2");
        }

        [Import]
        public WellImageViewerViewModel VM { get; set; }

        /// <summary>
        /// Delegates to VM, so it may only be read after MEF has imported it.
        /// </summary>
        public override Guid InstanceGuid => VM.InstanceGuid;

        public override void OnImportsSatisfied()
        {
            ViewModel = VM;
        }

        /// <summary>
        /// Blank data returns early and keeps the current session data, and a blank saved name
        /// keeps the current Name.
        /// </summary>
        public override void Deserialize(Guid id, string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return;

            SessionData = AnalyzeBase.Data.VisualizationBase.Deserialize<WellImageViewerViewData>(data);
            if (!string.IsNullOrWhiteSpace(SessionData.Name))
                Name = SessionData.Name;
        }

        public override string Serialize()
        {
            return new WellImageViewerViewData(this).Serialize<WellImageViewerViewData>();
        }
    }
}
