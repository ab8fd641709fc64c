using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Mirono.View.Screening
{
    /// <summary>
    /// The screening view as the analysis frame lists and opens it: the frame offers the view
    /// whose ViewId is its screening id only for a validated kit or a licensed feature.
    /// </summary>
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Screening";
        private const string DefaultIcon = "/MIRONO.Presentation.Styles;component/Images/write_64.png";

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 92;
            // The frame's ScreeningTypeGuidString: saved views of this type are found by it.
            ViewId = new Guid("7D3B961F-8894-414F-8BE3-0C6D33A18964");
        }

        [Import]
        public ScreeningViewModel VM { get; set; }

        public override Guid InstanceGuid => VM.InstanceGuid;

        public override void OnImportsSatisfied()
        {
            ViewModel = VM;
        }

        public override void Deserialize(Guid id, string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return;

            SessionData = Xfe.View.AnalyzeBase.Data.VisualizationBase.Deserialize<Xfe.View.AnalyzeBase.Data.VisualizationBase>(data);
            if (!string.IsNullOrWhiteSpace(SessionData.Name))
                Name = SessionData.Name;
        }

        public override string Serialize()
        {
            return new Xfe.View.AnalyzeBase.Data.VisualizationBase(this).Serialize<Xfe.View.AnalyzeBase.Data.VisualizationBase>();
        }
    }
}
