/*
 * Wraps an imported OcrVsEcarViewModel as a deprecated, non-shared visualization that can be saved
 * and restored. Deserialize stores an OcrVEcarData in SessionData, converting the pre-V2 format
 * when the id matches OldViewId. InitializeView then replays that data onto the local view model
 * once, before base initialization runs. Restoring sets selections, baselines, the chart, the
 * group box and both plate grids, and may widen the chart's X range. Serialize captures the
 * current state back into OcrVEcarData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.ViewModel;
using PreV2 = Xfe.View.AnalyzeBase.Data.PreV2Data;

namespace Xfe.View.OcrVsEcar
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        #region Imports

        [Import]
        public OcrVsEcarViewModel LocalViewModel { get; set; }

        #endregion Imports

        #region Constructor

        private const string DefaultName = "OCR vs. ECAR";

        private const string DefaultIcon = "/XFE.Presentaion.Styles;component/Images/write_64.png";

        public VisualizationViewModel() :
            base(DefaultName, DefaultIcon)
        {
            Id = 10;
            ViewId = new Guid("6904BB5B-098F-4865-AAB8-B7654AF2AD79");
            // Deserialize compares incoming ids against this to detect the legacy format.
            OldViewId = PreV2Views.OcrVEcarId;
            IsDeprecated = true;
        }

        #endregion Constructor
        public override void InitializeView(List<double> values, string label, double factor)
        {
            // Once initialized, neither the session restore nor base initialization runs again.
            if (IsInitialized)
                return;

            if (SessionData != null)
            {
                // Session data of any other type is ignored, and only base initialization runs.
                var data = SessionData as OcrVEcarData;
                if (data != null)
                    LoadSessionData(data);
            }

            base.InitializeView(values, label, factor);
        }

        private void LoadSessionData(OcrVEcarData data)
        {
            Name = data.Name;

            // A saved analyte with no matching data type leaves the selection null.
            LocalViewModel.SelectedDataType = LocalViewModel.AvailableDataTypes.FirstOrDefault(a => a.CalculationType == data.Analyte);
            LocalViewModel.ShowGroupDetails = data.GroupList.ShowDetails;
            LocalViewModel.GroupSettings.ShowMeasurmentDetails = data.GroupList.ShowDetails;
            LocalViewModel.SelectedMeasurement = LocalViewModel.MeasurementPeriods.FirstOrDefault(m => m.IndexPosition == data.SelectedMeasurementPeriod);
            LocalViewModel.IsBackgroundCorrectionOn = data.BackgroundCorrection;
            LocalViewModel.SelectedErrorCorrection = data.ErrorCorrection;

            foreach (var group in LocalViewModel.GroupRateData)
            {
                // Groups are matched by ordinal, so a group missing from the saved list ends up
                // deselected.
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            }

            foreach (var series in LocalViewModel.LineChartPrimarySeries)
            {
                series.IsSelected = data.SelectedGroups.Contains(series.WellGroup.Ordinal);
            }

            foreach (var baseline in data.BaseLine)
            {
                // First throws if a saved baseline index has no matching point.
                LocalViewModel.AvailableBaseLinePoints.First(b => b.IndexPosition == baseline).IsBaseline = true;
            }

            if (data.BaseLineGroup != null && LocalViewModel.AvailableBaseLineGroups.Count > 0)
                LocalViewModel.AvailableBaseLineGroups.First(b => b.Ordinal == data.BaseLineGroup.Value).IsBaseline = true;


            LoadLineChart(data.LineChart, LocalViewModel);

            // Runs after LoadLineChart so that it compares against the restored X maximum.
            CheckXPadding();

            LoadGroupBox(data.GroupList, LocalViewModel.GroupSettings);

            LoadPlateGrid(data.OcrPlateGrid, LocalViewModel);

            LoadPlateGrid(data.EcarPlateGrid, LocalViewModel);
        }

        /// <summary>
        /// Widens the X axis only while XMax still equals the data span plus 0.5 minutes. Example:
        /// with a span of 60, XMax at 60.5, and the last inject ending 75 minutes after the first
        /// measure starts, both maxima become 85.5. Any exception goes to ExceptionHelper instead
        /// of propagating.
        /// </summary>
        protected void CheckXPadding()
        {
            try
            {
                if (LocalViewModel.Assay.AssayDataSet != null)
                {
                    // The span runs from the first tick to the end tick of the last rate span.
                    var end = LocalViewModel.Assay.AssayDataSet.RateSpans.Last().EndTickIndex;
                    var timespan = LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[end].TimeStamp.TotalMinutes - LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[0].TimeStamp.TotalMinutes;
                    var injects = LocalViewModel.Assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Inject")).ToList();
                    var measures = LocalViewModel.Assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Measure")).ToList();
                    if (LocalViewModel.Settings.XMax == timespan + 0.5 && injects.Count > 0 && measures.Count > 0)
                    {
                        var lastInject = injects.Last();
                        var firstMeasure = measures.First();
                        var overhang = (lastInject.EndTime - firstMeasure.StartTime).TotalMinutes;
                        // If the overhang does not exceed the span, the span is kept, and both
                        // maxima are set to the same value.
                        if (overhang > timespan)
                            timespan = overhang + 10;

                        LocalViewModel.Settings.XAutoMax = timespan + 0.5;
                        LocalViewModel.Settings.XMax = timespan + 0.5;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        public override void Deserialize(Guid id, string data)
        {
            // Blank data leaves SessionData unchanged.
            if (string.IsNullOrWhiteSpace(data))
                return;

            if (id == OldViewId)
            {
                var oldView = VisualizationBase.Deserialize<PreV2.OcrVEcar>(data);
                // The legacy object is converted to the current data shape, and Name is not copied
                // here.
                SessionData = new OcrVEcarData(oldView as PreV2.OcrVEcar);
            }
            else
            {
                SessionData = VisualizationBase.Deserialize<OcrVEcarData>(data);
                Name = SessionData.Name;
            }
        }

        public override string Serialize()
        {
            var data = new OcrVEcarData(this);
            return data.Serialize<OcrVEcarData>();
        }

        public override void OnImportsSatisfied()
        {
            // This hands the imported view model to the base class once MEF has filled the import.
            ViewModel = LocalViewModel;
        }

        public override Guid InstanceGuid
        {
            // The instance identity is taken from the local view model.
            get { return LocalViewModel.InstanceGuid; }
        }
    }
}
