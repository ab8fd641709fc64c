/*
 * Holds the overview tab settings kept by older sessions: the corrections, analyte, splitter
 * positions, well and group selections, and the nested line chart, bar chart, plate grid and group
 * list settings. It has no constructor, so every list and nested object stays null unless
 * something sets it, and readers must check for that.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// Overview tab settings as sessions before version 2 saved them; the views convert them to
    /// their own data.
    /// </summary>
    public class Overview : VisualizationBase
    {
        public bool BackgroundCorrection { get; set; }

        public ErrorType ErrorCorrection { get; set; }

        public int SelectedMeasurementPeriod { get; set; }

        public CalculationType Analyte { get; set; }

        public double VerticalSplitter { get; set; }

        public double HorizontalGroupChartSplitter { get; set; }

        public double HorizontalPlateChartSplitter { get; set; }

        /// <summary>
        /// Null unless set, since nothing here creates the list.
        /// </summary>
        public List<int> BaseLine { get; set; }

        public List<int> BackgroundWells { get; set; }

        public List<int> VisibleGroups { get; set; }

        public List<int> SelectedGroups { get; set; }

        public LineChart LineChart { get; set; }

        public BarChart BarChart { get; set; }

        public PlateGrid PlateGrid { get; set; }

        public GroupList GroupList { get; set; }
    }
}
