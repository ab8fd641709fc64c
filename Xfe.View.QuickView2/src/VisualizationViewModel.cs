/*
 * Quick View visualization that wraps an imported QuickView2ViewModel: MEF sets VM,
 * OnImportsSatisfied hands it to the base as ViewModel, and InstanceGuid is read from it. Saved
 * state goes through QuickView2Data: Deserialize stores it and may take its name, InitializeView
 * copies its settings onto VM before the base initializes, and Serialize builds new data from this
 * view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.QuickView2
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Quick View";
        private const string DefaultIcon = "/MIRONO.Presentation.Styles;component/Images/write_64.png";

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            Id = 91;
            // ViewId identifies saved views of this type and must stay stable.
            ViewId = new Guid("0C9E7D41-6A2B-4F0B-9E35-90A2C4D7E118");
        }

        [Import]
        public QuickView2ViewModel VM { get; set; }

        /// <summary>
        /// Reading this before the import has set VM fails with a null reference.
        /// </summary>
        public override Guid InstanceGuid => VM.InstanceGuid;

        public override void OnImportsSatisfied()
        {
            ViewModel = VM;
        }

        /// <summary>
        /// Saved settings are applied once, before the base initialization.
        /// </summary>
        public override void InitializeView(List<double> values, string label, double factor)
        {
            if (IsInitialized)
                return;

            // Saved settings apply only if Deserialize ran first; otherwise VM keeps its own
            // values.
            var data = SessionData as QuickView2Data;
            if (data != null)
            {
                VM.IsBackgroundCorrectionOn = data.BackgroundCorrection;
                VM.SelectedMeasurementNumber = data.SelectedMeasurementPeriod;
            }

            base.InitializeView(values, label, factor);
        }

        public override void Deserialize(Guid id, string data)
        {
            // Blank data leaves SessionData and Name unchanged.
            if (string.IsNullOrWhiteSpace(data))
                return;

            SessionData = AnalyzeBase.Data.VisualizationBase.Deserialize<QuickView2Data>(data);
            if (!string.IsNullOrWhiteSpace(SessionData.Name))
                Name = SessionData.Name;
        }

        public override string Serialize()
        {
            return new QuickView2Data(this).Serialize<QuickView2Data>();
        }
    }
}
