/*
 * Captures the saved state of the diagnostic overview view so it can be serialized and later
 * restored. One constructor converts a pre-V2 Overview record, another snapshots a live
 * VisualizationViewModel, and the parameterless one serves deserialization. Groups, baseline
 * points and wells are stored as integer ordinals, channels or index positions rather than
 * objects. VisualizationViewModel.LoadSessionData matches them back against the live view model's
 * collections.
 */
using System.Collections.Generic;
using Xfe.View.AnalyzeBase.Data;
using CalculationType = MIRONO.Client.Domain.CalculationType;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using MIRONO.Infrastructure.Interfaces;
using System.Linq;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Interfaces.Assay;
using ErrorType = MIRONO.Client.Domain.ErrorType;

namespace Xfe.View.Diagnostic
{
    public class DiagnosticViewData : VisualizationBase
    {
        /// <summary>
        /// Allocates no lists; only the other two constructors create BaseLine, BackgroundWells,
        /// VisibleGroups and SelectedGroups.
        /// </summary>
        public DiagnosticViewData()
        {

        }

        /// <summary>
        /// Converts the older Overview format: scalar settings are assigned directly, while the
        /// four integer lists are fresh lists filled from the old record's items, not the old
        /// record's list instances.
        /// </summary>
        public DiagnosticViewData(Overview preV2Data) : base(preV2Data)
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
            VerticalSplitter = preV2Data.VerticalSplitter;
            HorizontalGroupChartSplitter = preV2Data.HorizontalGroupChartSplitter;
            HorizontalPlateChartSplitter = preV2Data.HorizontalPlateChartSplitter;

            BaseLine.AddRange(preV2Data.BaseLine);
            BackgroundWells.AddRange(preV2Data.BackgroundWells);
            VisibleGroups.AddRange(preV2Data.VisibleGroups);
            SelectedGroups.AddRange(preV2Data.SelectedGroups);

            // These assignments replace the empty chart, grid and group list objects created above
            // with the ones held by the old record.
            LineChart = preV2Data.LineChart;
            BarChart = preV2Data.BarChart;
            PlateGrid = preV2Data.PlateGrid;
            GroupList = preV2Data.GroupList;
        }

        public DiagnosticViewData(VisualizationViewModel vm) : base(vm)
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
            // With no selected data type, Analyte keeps its default enum value.
            if (vm.ViewModel.SelectedDataType != null)
            {
                Analyte = vm.ViewModel.SelectedDataType.CalculationType;
            }
            
            //Diagnostic uses multiple analytes because of the rate result graph
            if(vm.ViewModel is DiagnosticViewModel && ((DiagnosticViewModel)vm.ViewModel).SelectedAnalyteY2 != null)
            { 
                AnalyteY2 = ((DiagnosticViewModel)vm.ViewModel).SelectedAnalyteY2.CalculationType;
            }

            BaseLine.Clear();
            // Rate mode stores the index position of every flagged point, so points 1 and 2
            // flagged out of 0 to 2 give [1, 2]. Group mode stores only the first flagged group's
            // ordinal. If neither mode is on, BaseLine stays empty and BaseLineGroup stays null.
            if (vm.ViewModel.BaselineRateOn)
            {
                var list = vm.ViewModel.AvailableBaseLinePoints.Where(baseline => baseline.IsBaseline);
                foreach (var displayPeriod in list)
                {
                    BaseLine.Add(displayPeriod.IndexPosition);
                }
            }
            else if (vm.ViewModel.BaselineGroupOn)
            {
                var group = vm.ViewModel.AvailableBaseLineGroups.FirstOrDefault(a => a.IsBaseline);
                if (group != null)
                {
                    BaseLineGroup = group.Ordinal;
                }
            }

            VisibleGroups.Clear();
            SelectedGroups.Clear();
            // Only selected groups are recorded, by ordinal; on load, every group whose ordinal is
            // absent is deselected.
            foreach (var group in vm.ViewModel.GroupRateData)
            {
                if (group.IsSelected)
                {
                    SelectedGroups.Add(group.WellGroup.Ordinal);
                }
            }

            // Keeps the channel of each well that belongs to a group and is not excluded.
            WellsInCalculations = new List<int>();
            WellsInCalculations.AddRange(
                vm.ViewModel.Wells.Where(well => well.Group != null && !well.IsExcluded).Select(well =>
                    well.Channel));

            // The as casts yield null when the view model does not implement
            // IChartViewVisualization.
            LineChart = new LineChart(vm.ViewModel as IChartViewVisualization);
            BarChart = new BarChart(vm.ViewModel as IChartViewVisualization);
            PlateGrid = new PlateGrid(vm.ViewModel);
            GroupList = new GroupList(vm.ViewModel);
        }

        //Overview
        public bool BackgroundCorrection { get; set; }

        public ErrorType ErrorCorrection { get; set; }

        public int SelectedMeasurementPeriod { get; set; }

        public CalculationType Analyte { get; set; }

        public CalculationType? AnalyteY2 { get; set; }

        public double VerticalSplitter { get; set; }

        public double HorizontalGroupChartSplitter { get; set; }

        public double HorizontalPlateChartSplitter { get; set; }

        public List<int> BaseLine { get; set; }

        public int? BaseLineGroup { get; set; }

        public List<int> BackgroundWells { get; set; }

        public List<int> VisibleGroups { get; set; }

        public List<int> SelectedGroups { get; set; }

        public LineChart LineChart { get; set; }

        public BarChart BarChart { get; set; }

        public PlateGrid PlateGrid { get; set; }

        public GroupList GroupList { get; set; }
    }
}
