/*
 * Holds what the OCR vs. ECAR view saves. The empty constructor starts every list and nested
 * setting non-null. One constructor converts an older OcrVEcar record, setting ECAR as the analyte
 * and copying its corrections, period, baselines, groups and group list. Another captures the live
 * LocalViewModel: the corrections, data type, baseline, selected groups, calculated wells and the
 * chart, group list and plate grid settings.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using Xfe.View.AnalyzeBase.Data;
using PreV2 = Xfe.View.AnalyzeBase.Data.PreV2Data;

namespace Xfe.View.OcrVsEcar
{
    /// <summary>
    /// Saved settings of the OCR vs. ECAR view, built from an older session or from the live view
    /// model, and read back by VisualizationViewModel.LoadSessionData.
    /// </summary>
    public class OcrVEcarData : VisualizationBase
    {
        public OcrVEcarData()
        {
            BaseLine = new List<int>();
            SelectedGroups = new List<int>();
            GroupList = new GroupList();
            LineChart = new LineChart();
            OcrPlateGrid = new PlateGrid();
            EcarPlateGrid = new PlateGrid();
        }

        /// <summary>
        /// Converts a session saved before version 2. Those views always showed ECAR as the second
        /// data type.
        /// </summary>
        public OcrVEcarData(PreV2.OcrVEcar preV2Data) : base(preV2Data)
        {
            BaseLine = new List<int>();
            SelectedGroups = new List<int>();
            GroupList = new GroupList();
            LineChart = new LineChart();
            OcrPlateGrid = new PlateGrid();
            EcarPlateGrid = new PlateGrid();
            // These are set before the null check, so even a null older record yields ECAR as the
            // analyte and non-null lists.
            Analyte = CalculationType.Ecar;

            if (preV2Data == null)
                return;

            BackgroundCorrection = preV2Data.BackgroundCorrection;
            ErrorCorrection = preV2Data.ErrorCorrection;
            SelectedMeasurementPeriod = preV2Data.SelectedMeasurementPeriod;
            // The baseline and group values are copied into this object's own lists, but the older
            // record's GroupList is taken by reference below.
            BaseLine.AddRange(preV2Data.BaseLine);
            SelectedGroups.AddRange(preV2Data.SelectedGroups);
            // A null group list keeps the new empty one.
            if (preV2Data.GroupList != null)
                GroupList = preV2Data.GroupList;
        }

        /// <summary>
        /// Captures the live view model's state for saving.
        /// </summary>
        public OcrVEcarData(VisualizationViewModel vm) : base(vm)
        {
            // WellsInCalculations is not created here, yet AddRange is called on it below, so the
            // base constructor must supply it.
            BaseLine = new List<int>();
            SelectedGroups = new List<int>();

            var view = vm.LocalViewModel;
            BackgroundCorrection = view.IsBackgroundCorrectionOn;
            ErrorCorrection = view.SelectedErrorCorrection;
            SelectedMeasurementPeriod = view.SelectedMeasurementNumber;
            // With no data type selected ECAR is saved, which matches what older sessions showed.
            Analyte = view.SelectedDataType == null ? CalculationType.Ecar : view.SelectedDataType.CalculationType;

            // Rate baselines are stored by index position; otherwise the first baseline group.
            if (view.BaselineRateOn)
            {
                // Only one baseline mode is saved. With rate baselines on, the index positions of
                // the marked points are kept and BaseLineGroup stays null. With group baselines
                // on, only the first marked group's ordinal is kept.
                BaseLine.AddRange(view.AvailableBaseLinePoints.Where(b => b.IsBaseline).Select(b => b.IndexPosition));
            }
            else if (view.BaselineGroupOn)
            {
                var group = view.AvailableBaseLineGroups.FirstOrDefault(a => a.IsBaseline);
                if (group != null)
                    BaseLineGroup = group.Ordinal;
            }

            // Groups are stored by their ordinal, not by their place in the list.
            SelectedGroups.AddRange(view.GroupRateData.Where(g => g.IsSelected).Select(g => g.WellGroup.Ordinal));

            // A well counts as used in calculations when it belongs to a group and is not
            // excluded; only OcrWells are read, and each well's channel is saved.
            WellsInCalculations.AddRange(view.OcrWells.Where(well => well.Group != null && !well.IsExcluded).Select(well => well.Channel));

            LineChart = new LineChart(view);
            GroupList = new GroupList(view);
            OcrPlateGrid = new PlateGrid(view);
            // Both plate grids are built by the same constructor from the same view model.
            EcarPlateGrid = new PlateGrid(view);
        }

        public CalculationType Analyte { get; set; }

        public bool BackgroundCorrection { get; set; }

        public ErrorType ErrorCorrection { get; set; }

        public int SelectedMeasurementPeriod { get; set; }

        public List<int> BaseLine { get; set; }

        /// <summary>
        /// Null unless a group baseline was on and one group was marked when the settings were
        /// saved.
        /// </summary>
        public int? BaseLineGroup { get; set; }

        public List<int> SelectedGroups { get; set; }

        public LineChart LineChart { get; set; }

        public GroupList GroupList { get; set; }

        public PlateGrid OcrPlateGrid { get; set; }

        public PlateGrid EcarPlateGrid { get; set; }
    }
}
