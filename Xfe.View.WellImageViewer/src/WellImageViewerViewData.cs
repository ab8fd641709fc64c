/*
 * Visualization data type that only passes construction to VisualizationBase, casting the view
 * model to IVisualization.
 */
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.Data;

namespace Xfe.View.WellImageViewer
{
    public class WellImageViewerViewData : VisualizationBase
    {
        public WellImageViewerViewData()
        {

        }

        public WellImageViewerViewData(VisualizationViewModel vm) : base((IVisualization)vm)
        {

        }
    }
}
