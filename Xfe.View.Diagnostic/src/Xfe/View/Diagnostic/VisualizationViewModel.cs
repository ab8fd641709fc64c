/*
 * Hosts the diagnostic overview as a composable visualization and saves and restores its state. It
 * is exported under two contracts and created fresh for each import; MEF injects LocalViewModel,
 * and OnImportsSatisfied hands it to the base as ViewModel. Deserialize parses saved text into
 * SessionData, converting the pre-V2 Overview format when the id matches OldViewId. InitializeView
 * then applies SessionData to LocalViewModel before the base initialization runs. Serialize
 * snapshots the current state through DiagnosticViewData, which is the same type Deserialize reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.AnalyzeBase;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Diagnostic
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        private const string DefaultName = "Overview";
        private const string DefaultIcon = @"/XFE.Presentaion.Styles;component/Images/write_64.png";

        public VisualizationViewModel() : base(DefaultName, DefaultIcon)
        {
            // OldViewId lets Deserialize recognize data written by the older Overview view and
            // convert it.
            Id = 5;
            ViewId = new Guid(@"{0133956B-8FD1-4A6E-8931-74B34F1304AC}");
            OldViewId = PreV2Views.OverviewId;
            IsDefault = false;
        }

        [Import]
        public DiagnosticViewModel LocalViewModel { get; set; }

        public override Guid InstanceGuid
        {
            get
            {
                // Delegates to the imported view model, so reading it before LocalViewModel is set
                // dereferences null.
                return LocalViewModel.InstanceGuid;
            }
        }

        public override void InitializeView(List<double> values, string label, double factor)
        {
            // Returns without reapplying saved state once IsInitialized is set.
            if (IsInitialized)
            {
                return;
            }

            if (SessionData != null)
            {
                var init = SessionData as DiagnosticViewData;
                if (init != null)
                {
                    LoadSessionData(init);
                }
            }
            
            base.InitializeView(values, label, factor);
        }

        /// <summary>
        /// Restores in order: analytes and settings first, then missing groups rebuilt from wells
        /// so the selection loops below can find them, then baselines, and finally the line chart,
        /// group box, bar chart and plate grid.
        /// </summary>
        private void LoadSessionData(DiagnosticViewData data)
        {
            Name = data.Name;

            //analytesy1,y2
            LocalViewModel.SelectedDataType = LocalViewModel.AvailableDataTypes.FirstOrDefault(a => a.CalculationType == data.Analyte);
            if (data.AnalyteY2 != null)
            {
                LocalViewModel.SelectedAnalyteY2 = LocalViewModel.AvailableY2DataTypes.FirstOrDefault(a =>a.CalculationType == data.AnalyteY2);
            }
            //Group Box
            LocalViewModel.ShowGroupDetails = data.GroupList.ShowDetails;
            LocalViewModel.GroupSettings.ShowMeasurmentDetails = data.GroupList.ShowDetails;
            LocalViewModel.SelectedMeasurement = LocalViewModel.MeasurementPeriods.FirstOrDefault(m => m.IndexPosition == data.SelectedMeasurementPeriod);
            LocalViewModel.IsBackgroundCorrectionOn = data.BackgroundCorrection;

            LocalViewModel.SelectedErrorCorrection = data.ErrorCorrection;

            //Recreate wells group from wells
            foreach (var well in LocalViewModel.Wells)
            {
                try
                {
                    // Each grouped well either finds its group's row already in GroupRateData and
                    // is skipped, or creates that row; a failure for one well is handled and the
                    // loop moves on to the next well.
                    if (well?.Group == null)
                    {
                        continue;
                    }

                    var wells = LocalViewModel.Wells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList();

                    if (LocalViewModel.GroupRateData.Any(g => g.Key == well.Group.Ordinal))
                    {
                        continue;
                    }

                    // The row is tagged with the first well met for that group and counts as
                    // excluded only when every well of the group is excluded. For example, group 3
                    // with A1 excluded and A2 not gives IsExcluded false.
                    var group = new WellGroupViewModel(LocalViewModel.Assay, well.Group, false)
                    {
                        Key = well.Group.Ordinal,
                        Tag = well.WellText,
                        GroupName = well.Group.GroupName,
                        GroupColor = well.Group.GroupColor,
                        IsExcluded = wells.All(w => w.IsExcluded)
                    };
                    LocalViewModel.GroupRateData.Add(group);
                }
                catch (Exception e)
                {
                    e.HandleException();
                }

            }

            //set visible groups
            foreach (var group in LocalViewModel.GroupRateData)
            {
                // Assigning the Contains result also clears selection on groups not saved, so
                // these three loops make the selection match the saved list exactly.
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            }

            //secondary
            foreach (IChartGroup group in LocalViewModel.LineChartSecondarySeries)
            {
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            }

            //primary
            foreach (IChartGroup group in LocalViewModel.LineChartPrimarySeries)
            {
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            }

            //Set Baseline
            foreach (var baseline in data.BaseLine)
            {
                // First throws InvalidOperationException if a saved index has no matching point,
                // and nothing here catches it.
                LocalViewModel.AvailableBaseLinePoints.First(b => b.IndexPosition == baseline).IsBaseline =
                    true;
            }

            //Set Group baseline
            if (data.BaseLineGroup != null && LocalViewModel.AvailableBaseLineGroups.Count > 0)
            {
                LocalViewModel.AvailableBaseLineGroups.First(b => b.Ordinal == data.BaseLineGroup.Value).IsBaseline =
                    true;
                LocalViewModel.BaselineMode = BaselineMode.Group;
            }

            //LineChart
            LoadLineChart(data.LineChart, LocalViewModel);
            // Runs after LoadLineChart, so it compares against whatever XMax the restored chart
            // leaves in Settings.
            CheckXPadding();

            //Group Box
            LoadGroupBox(data.GroupList, LocalViewModel.GroupSettings);

            //Bar chart
            LoadBarChart(data.BarChart, LocalViewModel);

            //Plate Chart
            LoadPlateGrid(data.PlateGrid, LocalViewModel);
        }

        /// <summary>
        /// Widens the X axis while it sits at the automatic maximum. maxTime is the minutes from
        /// tick 0 to the end tick of the last rate span. If XMax equals maxTime + 0.5 and the span
        /// from the first Measure start to the last Inject end exceeds maxTime, the axis becomes
        /// that span + 10.5. For example, maxTime 60, XMax 60.5 and a span of 75 give 85.5, while a
        /// span of 50 leaves both at 60.5. Exceptions, such as from empty RateSpans, are handled.
        /// </summary>
        protected void CheckXPadding()
        {
            try
            {
                if (LocalViewModel.Assay.AssayDataSet != null)
                {
                    int maxTick = LocalViewModel.Assay.AssayDataSet.RateSpans.Last().EndTickIndex;
                    double maxTime = LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[maxTick].TimeStamp.TotalMinutes -
                                     LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[0].TimeStamp.TotalMinutes;

                    List<CommandHistory> injectHistory =
                        LocalViewModel.Assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Inject")).ToList();
                    List<CommandHistory> measureHistory = LocalViewModel.Assay.AssayDataSet.CommandHistory
                        .Where(c => c.CommandName.Contains("Measure")).ToList();

                    if (LocalViewModel.Settings.XMax == maxTime + 0.5 && injectHistory.Count > 0 && measureHistory.Count > 0)
                    {
                        CommandHistory lastInject = injectHistory.Last();
                        CommandHistory firstMeasurement = measureHistory.First();
                        double max = (lastInject.EndTime - firstMeasurement.StartTime).TotalMinutes;
                        if(max > maxTime)
                        {
                            maxTime = max + 10;
                        }
                        LocalViewModel.Settings.XAutoMax = maxTime + 0.5;
                        LocalViewModel.Settings.XMax = maxTime + 0.5;
                    }
                }

            }
            catch (Exception e)
            {
                e.HandleException();
            }
        }

        public override void OnImportsSatisfied()
        {
            ViewModel = LocalViewModel;
        }

        public override void Deserialize(Guid id, string data)
        {
            // Blank data leaves SessionData as it was.
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }

            if (id == OldViewId)
            {
                // Old-format text is parsed as Overview and converted; Name is not copied here but
                // is restored from SessionData in LoadSessionData.
                IVisualizationBase view = VisualizationBase.Deserialize<Overview>(data);
                SessionData = new DiagnosticViewData(view as Overview);
                return;
            }

            SessionData = VisualizationBase.Deserialize<DiagnosticViewData>(data);
            Name = SessionData.Name;
        }

        public override string Serialize()
        {
            // The snapshot reads LocalViewModel through ViewModel, which OnImportsSatisfied has
            // set.
            DiagnosticViewData data = new DiagnosticViewData(this);
            return data.Serialize<DiagnosticViewData>();
        }
    }
}
