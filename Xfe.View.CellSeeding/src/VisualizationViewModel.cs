/*
 * Registers the cell seeding visualization with MEF as a non-shared part, each instance wrapping
 * an imported CellSeedingViewModel. Once imports are satisfied, the wrapped model becomes
 * ViewModel and supplies InstanceGuid. Serialize and Deserialize carry the view's state and name
 * through a session as CellSeedingViewData.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.CellSeeding
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Cell Seeding";
        private const string DefaultIcon = "/MIRONO.Presentation.Styles;component/Images/write_64.png";

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 84;
            // ViewId identifies saved views of this type and must stay stable.
            ViewId = new Guid("8A4C2E1D-5B7F-4E39-A0C6-84D1F2B3C5E7");
        }

        [Import]
        public CellSeedingViewModel VM { get; set; }

        /// <summary>
        /// This reads VM, so it can only be used after MEF has set the import.
        /// </summary>
        public override Guid InstanceGuid => VM.InstanceGuid;

        public override void OnImportsSatisfied()
        {
            ViewModel = VM;
        }

        public override void Deserialize(Guid id, string data)
        {
            // A blank payload leaves SessionData and Name as they were.
            if (string.IsNullOrWhiteSpace(data))
                return;

            SessionData = AnalyzeBase.Data.VisualizationBase.Deserialize<CellSeedingViewData>(data);
            // A saved blank name keeps the default "Cell Seeding".
            if (!string.IsNullOrWhiteSpace(SessionData.Name))
                Name = SessionData.Name;
        }

        public override string Serialize()
        {
            return new CellSeedingViewData(this).Serialize<CellSeedingViewData>();
        }
    }
}
