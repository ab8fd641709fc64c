using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved bar chart settings, read back by LoadBarChart.
    /// </summary>
    public class BarChart
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BarChart"/> class.
        /// </summary>
        public BarChart()
        {
        }

        /// <remarks>
        /// Because BarChart is not visualization, we pass IChartViewVisualization instead of IChartViewModel
        /// </remarks>
        public BarChart(IChartViewVisualization view)
        {
            // With no selected mode, DisplayMode keeps the enum default, which LoadBarChart must
            // then find among the available modes.
            if (view.SelectectedBarChartDisplayMode != null)
            {
                DisplayMode = view.SelectectedBarChartDisplayMode.SourceType;
            }
            ShowErrorBars = view.BarChartShowErrorBars;
        }

        /// <summary>
        /// Gets or sets the display mode.
        /// </summary>
        /// <value>
        /// The display mode.
        /// </value>
        public SourceType DisplayMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [show error bars].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show error bars]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowErrorBars { get; set; }
    }
}
