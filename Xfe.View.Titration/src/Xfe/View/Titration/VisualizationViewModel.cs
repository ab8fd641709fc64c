/*
 * A visualization that persists the state of an imported TitrationViewModel as TitrationViewData.
 * Deserialize stores the parsed data in SessionData, and InitializeView later applies it through
 * LoadSessionData before calling the base initialization. LoadSessionData pushes analytes, groups,
 * selections, baselines, chart settings and axis settings into LocalViewModel. OnImportsSatisfied
 * makes LocalViewModel the base ViewModel, and InstanceGuid reads from it, so the import must be
 * satisfied before either is used. Serialize captures the current state by building a new
 * TitrationViewData from this instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Titration
{
    [Export(typeof(VisualizationViewModel))]
    [Export(typeof(IVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class VisualizationViewModel : VisualizationBaseViewModel
    {
        const string DefaultName = "Dose Response";
        const string DefaultIcon = "/XFE.Presentaion.Styles;component/Images/write_64.png";
        
        public VisualizationViewModel()
            : base(DefaultName, DefaultIcon)
        {
            this.Id = 90;
            this.ViewId = new Guid("{76F32EEA-ADF7-46A0-A428-C3AAB3921F58}");
            // Deserialize compares incoming ids against OldViewId, so data saved under the earlier
            // overview id is still recognised and converted.
            this.OldViewId = PreV2Views.OverviewId;
            this.IsDefault = false;
        }

        public override void InitializeView(List<double> values, string label, double factor)
        {
            // Returns early once IsInitialized is set, so the session data is not applied a second
            // time.
            if (this.IsInitialized)
                return;
            if (this.SessionData != null)
            {
                // SessionData of any other type is ignored, and only the base initialization runs.
                TitrationViewData data = this.SessionData as TitrationViewData;
                if (data != null)
                    this.LoadSessionData(data);
            }

            // Runs after LoadSessionData, so the base initialization sees the restored
            // LocalViewModel state.
            base.InitializeView(values, label, factor);
        }

        [Import]
        public TitrationViewModel LocalViewModel { get; set; }

        override public Guid InstanceGuid
        {
            get
            {
                return LocalViewModel.InstanceGuid;
            }
        }

        private void LoadSessionData(TitrationViewData data)
        {
            this.Name = data.Name;
            // FirstOrDefault gives null when no available data type matches the saved analyte. The
            // Y2 selection is changed only when a Y2 analyte was saved.
            this.LocalViewModel.SelectedDataType = this.LocalViewModel.AvailableDataTypes.FirstOrDefault(a => a.CalculationType == data.Analyte);
            if (data.AnalyteY2.HasValue)
                this.LocalViewModel.SelectedAnalyteY2 = this.LocalViewModel.AvailableY2DataTypes.FirstOrDefault(a => a.CalculationType == data.AnalyteY2);
            this.LocalViewModel.ShowGroupDetails = data.GroupList.ShowDetails;
            this.LocalViewModel.GroupSettings.ShowMeasurmentDetails = data.GroupList.ShowDetails;
            this.LocalViewModel.SelectedMeasurement = this.LocalViewModel.MeasurementPeriods.FirstOrDefault(m => m.IndexPosition == data.SelectedMeasurementPeriod);
            this.LocalViewModel.IsBackgroundCorrectionOn = data.BackgroundCorrection;
            this.LocalViewModel.SelectedErrorCorrection = data.ErrorCorrection;
            // Builds one WellGroupViewModel per group ordinal that is not yet in GroupRateData.
            // For example, wells A1 and A2 in group 3 give a single entry with key 3, tagged with
            // the text of the first of those wells reached. That entry is excluded only if every
            // well in group 3 is excluded. An exception for one well is handled, and the loop goes
            // on with the next well.
            foreach (var well in this.LocalViewModel.Wells)
                try
                {
                    if (well == null || well.Group == null)
                        continue;
                    List<IWellViewModel> wells = this.LocalViewModel.Wells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList();
                    if (this.LocalViewModel.GroupRateData.Any(g => g.Key == well.Group.Ordinal))
                        continue;
                    WellGroupViewModel groupViewModel = new WellGroupViewModel(this.LocalViewModel.Assay, well.Group, false);
                    groupViewModel.Key = well.Group.Ordinal; groupViewModel.Tag = well.WellText; groupViewModel.GroupName = well.Group.GroupName; groupViewModel.GroupColor = well.Group.GroupColor;
                    groupViewModel.IsExcluded = wells.All(w => w.IsExcluded);
                    this.LocalViewModel.GroupRateData.Add(groupViewModel);
                }
                catch (Exception ex) { ExceptionHelper.HandleException(ex); }
            // Restores the saved selection by ordinal in three places: the group list and both
            // line chart series.
            foreach (var group in this.LocalViewModel.GroupRateData)               
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);           
            foreach (var group in this.LocalViewModel.LineChartSecondarySeries)
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            foreach (var group in this.LocalViewModel.LineChartPrimarySeries)
                group.IsSelected = data.SelectedGroups.Contains(group.WellGroup.Ordinal);
            // First throws InvalidOperationException when a saved baseline index has no matching
            // point, and that exception is not caught in this method.
            foreach (var baseline in data.BaseLine)
                this.LocalViewModel.AvailableBaseLinePoints.First(b => b.IndexPosition == baseline).IsBaseline = true;
            // A group baseline is applied only when one was saved and groups are available. It
            // also switches the baseline mode to group subtraction.
            if (data.BaseLineGroup != null && this.LocalViewModel.AvailableBaseLineGroups.Count > 0)
            {
                this.LocalViewModel.AvailableBaseLineGroups.First(b => b.Ordinal == data.BaseLineGroup.Value).IsBaseline = true;
                this.LocalViewModel.BaselineMode = BaselineMode.GroupSubtract;
            }

            LoadLineChart(data.LineChart, this.LocalViewModel);
            // Runs after the line chart settings are loaded, so it can widen the X maximum that
            // they set.
            CheckXPadding();
            // Data older than version 1.1 carries no dose settings, so DoseSettings keeps its
            // current values.
            if (data.Version >= 1.1)
            {                
                this.LocalViewModel.DoseSettings.XAxisType = data.XAxisType;
                this.LocalViewModel.DoseSettings.ShowY1ZeroLine = data.ShowY1ZeroLine;
                this.LocalViewModel.DoseSettings.Y1ShowMarkers = data.Y1ShowMarkers;
                this.LocalViewModel.DoseSettings.Y1ErrorBars = data.Y1ErrorBars;
                this.LocalViewModel.DoseSettings.Y1PointToPoint = data.Y1PointToPoint;
                this.LocalViewModel.DoseSettings.GraphTitle = data.GraphTitle;
                this.LocalViewModel.DoseSettings.Y1AutoMode = data.Y1AutoMode;
                this.LocalViewModel.DoseSettings.Y1Min = data.Y1Min;
                this.LocalViewModel.DoseSettings.Y1Max = data.Y1Max;
                this.LocalViewModel.DoseSettings.XMin = data.XMin;
                this.LocalViewModel.DoseSettings.XMax = data.XMax;

                // A saved interval of 0.0 becomes null and any other value is kept. For example,
                // 0.0 gives null and 2.5 gives 2.5.
                if (data.Y1Interval == 0.0)
                    this.LocalViewModel.DoseSettings.Y1Interval = null;
                else if (data.Y1Interval != 0.0)
                    this.LocalViewModel.DoseSettings.Y1Interval = data.Y1Interval;

                if (data.XInterval == 0.0)
                    this.LocalViewModel.DoseSettings.XInterval = null;
                else if (data.XInterval != 0.0)
                    this.LocalViewModel.DoseSettings.XInterval = data.XInterval;

                this.LocalViewModel.DoseSettings.Y1Major = data.Y1Major;
                this.LocalViewModel.DoseSettings.XMajor = data.XMajor;
            }
            LoadGroupBox(data.GroupList, this.LocalViewModel.GroupSettings);
            LoadBarChart(data.BarChart, this.LocalViewModel);
            LoadPlateGrid(data.PlateGrid, this.LocalViewModel);            

        }

        /// <summary>
        /// Extends the X axis past the last injection. lastStamp is the number of minutes from the
        /// first tick to the end tick of the last rate span. It acts only when XMax is exactly
        /// lastStamp + 0.5 and at least one inject command and one measure command exist. Example:
        /// lastStamp is 60 and XMax is 60.5, and the last inject ends 75 minutes after the first
        /// measure starts. Then lastStamp becomes 85, and XMax and XAutoMax become 85.5. Errors
        /// such as empty RateSpans go to the exception handler.
        /// </summary>
        protected void CheckXPadding()
        {            
            try
            {
                if (this.LocalViewModel.Assay.AssayDataSet != null)
                {
                    int endTick = this.LocalViewModel.Assay.AssayDataSet.RateSpans.Last().EndTickIndex;
                    double lastStamp = this.LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[endTick].TimeStamp.TotalMinutes -
                        this.LocalViewModel.Assay.AssayDataSet.PlateTickDataSets[0].TimeStamp.TotalMinutes;
                    List<CommandHistory> inject = this.LocalViewModel.Assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Inject")).ToList();
                    List<CommandHistory> meas = this.LocalViewModel.Assay.AssayDataSet.CommandHistory.Where(c => c.CommandName.Contains("Measure")).ToList();
                    if (this.LocalViewModel.Settings.XMax == (lastStamp + 0.5) && inject.Count > 0 && meas.Count > 0)
                    {
                        CommandHistory injHist = inject.Last();
                        CommandHistory measHist = meas.First();
                        double injend = (injHist.EndTime - measHist.StartTime).TotalMinutes;
                        // Adds 10 minutes of padding only when the injection ends after the last
                        // data point. Otherwise both values are set back to lastStamp + 0.5.
                        if (injend > lastStamp)
                        {
                            lastStamp = injend + 10.0;
                        }
                        this.LocalViewModel.Settings.XAutoMax = lastStamp + 0.5;
                        this.LocalViewModel.Settings.XMax = lastStamp + 0.5;
                    }                        
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override void OnImportsSatisfied()
        {
            // Links the imported view model to the base class, whose own members work through
            // ViewModel.
            this.ViewModel = this.LocalViewModel;            
        }

        /// <summary>
        /// Deserialize string to view model
        /// </summary>
        public override void Deserialize(Guid id, string data)
        {
            if (String.IsNullOrWhiteSpace(data))
                return;
            // Data saved under the old id is passed through the TitrationViewData copy
            // constructor. Name is not taken from it on this path.
            if (id == this.OldViewId)
            {
                var oldData = VisualizationBase.Deserialize<TitrationViewData>(data);
                this.SessionData = new TitrationViewData(oldData);
                return;
            }
            this.SessionData = VisualizationBase.Deserialize<TitrationViewData>(data);
            this.Name = SessionData.Name;
        }

        /// <summary>
        /// Serialize view model to string
        /// </summary>
        public override string Serialize()
        {
            // Built from the current instance, so the output reflects live state rather than any
            // stored SessionData.
            return new TitrationViewData(this).Serialize<TitrationViewData>();
        }        
    }
}
