/*
 * Serializable session data for the summary visualization, adding Notes and a constructor that
 * converts the older PreV2Data form.
 */
using Xfe.View.AnalyzeBase.Data;

namespace Xfe.View.Summary
{
    public class SummaryView : VisualizationBase
    {
        public SummaryView()
        {
        }

        public SummaryView(MIRONO.Infrastructure.Interfaces.IVisualization vm) : base(vm)
        {
        }

        public SummaryView(Xfe.View.AnalyzeBase.Data.PreV2Data.SummaryView view) : base(view)
        {
        }

        public string Notes { get; set; }
    }
}
