/*
 * Captures a line chart's display mode, its two plotted calculation types, its data mode and its
 * options from a live chart view, or starts empty with default options.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved line chart settings, read back by LoadLineChart.
    /// </summary>
    public class LineChart
    {
        public LineChart()
        {
            Options = new LineChartOptions();
        }

        /// <summary>
        /// Takes the chart's selections and options; a selection that is not made keeps its default.
        /// </summary>
        public LineChart(IChartViewVisualization view)
        {
            // Each selection is checked on its own, so one that is not made leaves its property at
            // the enum's default value.
            if (view.SelectectedDisplayMode != null)
            {
                DisplayMode = view.SelectectedDisplayMode.SourceType;
            }
            if (view.SelectedDataType != null)
            {
                Y1 = view.SelectedDataType.CalculationType;
            }
            if (view.SelectedDataMode != null)
            {
                DataMode = view.SelectedDataMode.CalculatedResultType;
            }
            if (view.SelectedAnalyteY2 != null)
            {
                Y2 = view.SelectedAnalyteY2.CalculationType;
            }
            // Missing settings give default options rather than null, so both constructors leave
            // Options set.
            Options = view.Settings == null ? new LineChartOptions() : new LineChartOptions(view.Settings);
        }

        public SourceType DisplayMode { get; set; }

        /// <summary>
        /// Y1 comes from the selected data type, and Y2 from the second-axis analyte.
        /// </summary>
        public CalculationType Y1 { get; set; }

        public CalculationType Y2 { get; set; }

        public CalculatedResultType DataMode { get; set; }

        public LineChartOptions Options { get; set; }
    }
}
