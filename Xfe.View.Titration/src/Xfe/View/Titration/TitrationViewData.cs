/*
 * Holds the saved settings of one titration visualization as plain properties: analyte choices,
 * baseline, group and well selections, chart, plate and group-list objects, axis ranges and
 * splitter positions. Its state can be filled from another instance of the same type or from a
 * live view model, and both ways set Version to 1.1. From the view model, baseline rate mode wins
 * over baseline group mode. Missing optional axis intervals become 0.
 */
using System.Collections.Generic;
using System.Linq;
using Infragistics.Controls.Charts;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.AnalyzeBase;
using Xfe.View.AnalyzeBase.Data;

namespace Xfe.View.Titration
{
    /// <summary>
    /// The base class receives the same source in each filling constructor before any property here
    /// is set.
    /// </summary>
    public class TitrationViewData : VisualizationBase
    {
        /// <summary>
        /// The lists stay null, the chart objects stay null and Version stays 0 until properties
        /// are assigned one by one.
        /// </summary>
        public TitrationViewData()
        { }

        /// <summary>
        /// Makes new selection lists and AddRange copies the source's elements into them, so adding
        /// to these lists does not change the source's lists. A source whose list is null makes
        /// AddRange throw ArgumentNullException.
        /// </summary>
        public TitrationViewData(TitrationViewData preV2Data)
            : base(preV2Data)
        {
            BaseLine = new List<int>();
            BackgroundWells = new List<int>();
            VisibleGroups = new List<int>();
            SelectedGroups = new List<int>();

            LineChart = new LineChart();
            BarChart = new BarChart();
            PlateGrid = new PlateGrid();
            GroupList = new GroupList();

            Name = preV2Data.Name;
            TabIndex = preV2Data.TabIndex;
            IsNormalized = preV2Data.IsNormalized;
            BackgroundCorrection = preV2Data.BackgroundCorrection;

            ErrorCorrection = preV2Data.ErrorCorrection;
            SelectedMeasurementPeriod = preV2Data.SelectedMeasurementPeriod;
            Analyte = preV2Data.Analyte;
            AnalyteY2 = preV2Data.AnalyteY2;

            VerticalSplitter = preV2Data.VerticalSplitter;
            HorizontalGroupChartSplitter = preV2Data.HorizontalGroupChartSplitter;
            HorizontalPlateChartSplitter = preV2Data.HorizontalPlateChartSplitter;

            BaseLine.AddRange(preV2Data.BaseLine);
            BaseLineGroup = preV2Data.BaseLineGroup;
            BackgroundWells.AddRange(preV2Data.BackgroundWells);
            VisibleGroups.AddRange(preV2Data.VisibleGroups);
            SelectedGroups.AddRange(preV2Data.SelectedGroups);

            LineChart = preV2Data.LineChart;
            BarChart = preV2Data.BarChart;
            PlateGrid = preV2Data.PlateGrid;
            GroupList = preV2Data.GroupList;

            XAxisType = preV2Data.XAxisType;
            ShowY1ZeroLine = preV2Data.ShowY1ZeroLine;
            Y1ShowMarkers = preV2Data.Y1ShowMarkers;
            Y1ErrorBars = preV2Data.Y1ErrorBars;
            Y1PointToPoint = preV2Data.Y1PointToPoint;
            GraphTitle = preV2Data.GraphTitle;

            Y1AutoMode = preV2Data.Y1AutoMode;
            Y1Min = preV2Data.Y1Min;
            Y1Max = preV2Data.Y1Max;
            XMin = preV2Data.XMin;
            XMax = preV2Data.XMax;
            Y1Interval = preV2Data.Y1Interval;
            Y1Major = preV2Data.Y1Major;
            XInterval = preV2Data.XInterval;
            XMajor = preV2Data.XMajor;
            Version = 1.1;
        }


        /// <summary>
        /// The view model's inner ViewModel must implement IChartTitrationViewVisualization.
        /// Otherwise the `as` casts yield null and reading DoseSettings throws
        /// NullReferenceException.
        /// </summary>
        public TitrationViewData(VisualizationViewModel vm) : base(vm)
        {
            BaseLine = new List<int>();
            BackgroundWells = new List<int>();
            VisibleGroups = new List<int>();
            SelectedGroups = new List<int>();

            Name = vm.Name;
            TabIndex = vm.TabIndex;
            IsNormalized = vm.IsNormalized;

            BackgroundCorrection = vm.ViewModel.IsBackgroundCorrectionOn;

            ErrorCorrection = vm.ViewModel.SelectedErrorCorrection;
            SelectedMeasurementPeriod = vm.ViewModel.SelectedMeasurementNumber;
            // With no data type selected, Analyte keeps its default enum value.
            if (vm.ViewModel.SelectedDataType != null)
                Analyte = vm.ViewModel.SelectedDataType.CalculationType;
            // AnalyteY2 is set only for a TitrationViewModel with a second analyte chosen. In
            // every other case it stays null.
            if (vm.ViewModel is TitrationViewModel && ((TitrationViewModel)vm.ViewModel).SelectedAnalyteY2 != null)
                AnalyteY2 = ((TitrationViewModel)vm.ViewModel).SelectedAnalyteY2.CalculationType;

            BaseLine.Clear();
            // Only one baseline mode is recorded. When rate mode is on, each point flagged
            // IsBaseline adds its IndexPosition, and group mode is not checked. For example,
            // flagged points at positions 0 and 2 give BaseLine = [0, 2].
            if (vm.ViewModel.BaselineRateOn)
            {
                foreach (var baseLine in vm.ViewModel.AvailableBaseLinePoints.Where(baseline => baseline.IsBaseline))
                {
                    BaseLine.Add(baseLine.IndexPosition);
                }
            }
            else if (vm.ViewModel.BaselineGroupOn)
            {
                // Only the first group flagged IsBaseline is kept. If none is flagged,
                // BaseLineGroup stays null.
                var group = vm.ViewModel.AvailableBaseLineGroups.FirstOrDefault(a => a.IsBaseline);
                if (group != null)
                    BaseLineGroup = group.Ordinal;
            }

            VisibleGroups.Clear();
            SelectedGroups.Clear();
            // Records the WellGroup ordinal of each group whose IsSelected is true.
            foreach (var group in vm.ViewModel.GroupRateData)
            {
                if (group.IsSelected)
                    SelectedGroups.Add(group.WellGroup.Ordinal);

            }

            WellsInCalculations = new List<int>();
            // A well counts only if it belongs to a group and is not excluded, and its Channel is
            // what gets stored. For example, a grouped well on channel 5 is added, while an
            // ungrouped well or an excluded one is skipped.
            WellsInCalculations.AddRange(vm.ViewModel.Wells.Where(well => well.Group != null && !well.IsExcluded)
                .Select(well => well.Channel));

            // If the view model does not implement IChartViewVisualization, null is passed to
            // these constructors.
            LineChart = new LineChart(vm.ViewModel as MIRONO.Infrastructure.Interfaces.Assay.IChartViewVisualization);
            BarChart = new BarChart(vm.ViewModel as MIRONO.Infrastructure.Interfaces.Assay.IChartViewVisualization);
            PlateGrid = new PlateGrid(vm.ViewModel);
            GroupList = new GroupList(vm.ViewModel);

            XAxisType = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XAxisType;
            ShowY1ZeroLine = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.ShowY1ZeroLine;
            // The nullable settings read with .Value must all have values. If any is empty, an
            // InvalidOperationException is thrown.
            Y1ShowMarkers = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1ShowMarkers.Value;
            Y1ErrorBars = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1ErrorBars;
            Y1PointToPoint = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1PointToPoint;
            GraphTitle = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.GraphTitle;

            Y1AutoMode = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1AutoMode;
            Y1Min = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1Min.Value;
            Y1Max = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1Max.Value;

            XMin = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XMin.Value;
            XMax = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XMax.Value;

            // An unset interval is stored as 0 rather than left empty, because this property is a
            // non-nullable double.
            if ((vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1Interval.HasValue)
            {
                Y1Interval = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1Interval.Value;
            }
            else
            {
                Y1Interval = 0;
            }

            Y1Major = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.Y1Major.Value;

            if ((vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XInterval.HasValue)
            {
                XInterval = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XInterval.Value;
            }
            else
            {
                XInterval = 0;
            }

            XMajor = (vm.ViewModel as IChartTitrationViewVisualization).DoseSettings.XMajor.Value;
            Version = 1.1;

        }

        public bool BackgroundCorrection { get; set; }
        public ErrorType ErrorCorrection { get; set; }
        public int SelectedMeasurementPeriod { get; set; }
        public CalculationType Analyte { get; set; }
        /// <summary>
        /// Null means no second analyte was chosen.
        /// </summary>
        public CalculationType? AnalyteY2 { get; set; }
        public double VerticalSplitter { get; set; }
        public double HorizontalGroupChartSplitter { get; set; }
        public double HorizontalPlateChartSplitter { get; set; }
        /// <summary>
        /// Index positions of the baseline points. It is filled only when rate mode is on.
        /// </summary>
        public List<int> BaseLine { get; set; }
        /// <summary>
        /// Ordinal of the baseline group. It is set only in group mode, and only when a group is
        /// flagged.
        /// </summary>
        public int? BaseLineGroup { get; set; }
        public List<int> BackgroundWells { get; set; }
        public List<int> VisibleGroups { get; set; }
        /// <summary>
        /// Ordinals of the selected groups.
        /// </summary>
        public List<int> SelectedGroups { get; set; }
        public LineChart LineChart { get; set; }
        /// <summary>
        /// Scale mode of the x axis, taken from the dose settings.
        /// </summary>
        public NumericScaleMode XAxisType { get; set; }
        public bool ShowY1ZeroLine { get; set; }
        public bool Y1ShowMarkers { get; set; }
        public bool Y1ErrorBars { get; set; }
        public bool Y1PointToPoint { get; set; }
        public string GraphTitle { get; set; }

        public bool Y1AutoMode { get; set; }
        public double Y1Min { get; set; }
        public double Y1Max { get; set; }
        public double XMin { get; set; }
        public double XMax { get; set; }
        /// <summary>
        /// Zero stands for an interval that was not set in the dose settings.
        /// </summary>
        public double Y1Interval { get; set; }
        public double Y1Major { get; set; }
        public double XInterval { get; set; }
        public double XMajor { get; set; }

        /// <summary>
        /// Both filling constructors set this to 1.1. Only the parameterless constructor leaves it
        /// at 0.
        /// </summary>
        public double Version { get; set; }

        public BarChart BarChart { get; set; }
        public PlateGrid PlateGrid { get; set; }
        public GroupList GroupList { get; set; }
    }
}
