using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Xfe.View.AnalyzeBase.Data;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.GroupList;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;

namespace Xfe.View.AnalyzeBase.ViewModel
{
    /// <summary>
    /// Base class for ViewModel for Visualizations.
    /// </summary>
    public abstract class VisualizationBaseViewModel : NotificationObject, IVisualization, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Resolved lazily through the EventAggregator property, so the constructor can subscribe
        /// before any import has been satisfied.
        /// </summary>
        IEventAggregator _eventAggregator;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualizationBaseViewModel"/> class.
        /// </summary>
        /// <param name="name">The name of the visualization.</param>
        /// <param name="icon">The icon to display in the application ribbon.</param>
        public VisualizationBaseViewModel(string name, string icon)
        {
            Name = name;
            Icon = icon;

            CanDuplicate = true;
            CanClose = true;
            SingleInstance = false;
            IsDefault = false;
            IsDeprecated = false;
            OnSelectionChange = SelectionChanged;

            // Strong subscription: the aggregator holds this instance alive until Dispose
            // unsubscribes, so a visualization that is never disposed is never collected.
            const bool keepSubscriberReferenceAlive = true;
            IsDirty = false;
            EventAggregator.GetEvent<RibbonVisualizationNameChangeEvent>()
                .Subscribe(OnVisualizationNameChange, keepSubscriberReferenceAlive);
        }

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public AnalyzeBaseViewModel ViewModel { get; set; }

        /// <summary>
        /// Gets the event aggregator.
        /// </summary>
        /// <value>The event aggregator.</value>
        protected IEventAggregator EventAggregator
        {
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <remarks>
        /// Implements INotifyPropertyChanged
        /// </remarks>
        /// <value>
        /// The name.
        /// </value>
        string _name;

        /// <summary>
        /// While session data carries a non-blank name, that name wins over the stored field, so a
        /// restored session keeps its saved title.
        /// </summary>
        public string Name
        {
            get
            {
                if (SessionData != null && !string.IsNullOrWhiteSpace(SessionData.Name))
                {
                    return SessionData.Name;
                }

                return _name;
            }
            set
            {
                // Compares against the field, not the getter, so a value equal to the session name
                // but not to the field is still written and still raises a change.
                if (_name == value)
                {
                    return;
                }

                _name = value;

                // Session data is updated only when it already holds a name; a blank session name
                // stays blank and the getter keeps falling back to the field.
                if (SessionData != null && !string.IsNullOrWhiteSpace(SessionData.Name))
                {
                    SessionData.Name = value;
                }

                RaisePropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        /// <remarks>
        /// Implements INotifyPropertyChanged
        /// </remarks>
        /// <value>
        /// The icon.
        /// </value>
        string _icon;

        public string Icon
        {
            get { return _icon; }
            set
            {
                if (_icon == value)
                {
                    return;
                }

                _icon = value;
                RaisePropertyChanged(() => Icon);
            }
        }

        protected bool IsInitialized { get; set; }

        /// <summary>
        /// Set false by the constructor and again at the end of InitializeView; the setter raises
        /// no change notification.
        /// </summary>
        bool _isDirty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is dirty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is dirty; otherwise, <c>false</c>.
        /// </value>
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                _isDirty = value;
            }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // Without a ViewModel there is nothing to initialize and the call does nothing.
            if (ViewModel != null)
            {
                ViewModel.Initialize();
            }
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            if (ViewModel != null)
            {
                ViewModel.Dispose();
            }

            if (SessionData != null)
            {
                SessionData.Dispose();
            }

            // Unsubscribing is required here because the subscription keeps a strong reference to
            // this instance.
            EventAggregator.GetEvent<RibbonVisualizationNameChangeEvent>().Unsubscribe(OnVisualizationNameChange);
        }

        /// <summary>
        /// Restores the visualization from its serialized data.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="data">The serialized data.</param>
        public abstract void Deserialize(Guid id, string data);

        /// <summary>
        /// Serializes the visualization.
        /// </summary>
        /// <returns>The serialized data.</returns>
        public abstract string Serialize();

        #region IVisualization Members

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <remarks>
        /// Set by AssayPluginHost.
        /// </remarks>
        /// <value>
        /// The identifier.
        /// </value>
        public int Id { get; protected set; }

        /// <summary>
        /// Gets the view identifier.
        /// </summary>
        /// <remarks>
        /// Set by AssayPluginHost.
        /// </remarks>
        /// <value>
        /// The view identifier.
        /// </value>
        public Guid ViewId { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance is visible.
        /// </summary>
        /// <remarks>
        /// Set by AssayPluginHost.
        /// </remarks>
        /// <value>
        /// <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is default.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is default; otherwise, <c>false</c>.
        /// </value>
        public bool IsDefault { get; protected set; }

        /// <summary>
        /// Gets the state of the old view identifier.
        /// In V1.4 the view id for some of the charts has changed and we need to know the previous view id when loading sessions.
        /// </summary>
        /// <value>
        /// The state of the old view identifier.
        /// </value>
        public Guid OldViewId { get; protected set; }

        /// <summary>
        /// Gets or sets the instance GUID.
        /// </summary>
        /// <value>
        /// The instance GUID.
        /// </value>
        public virtual Guid InstanceGuid { get; set; }

        /// <summary>
        /// Gets a value indicating whether [single instance].
        /// </summary>
        /// <value>
        /// <c>true</c> if [single instance]; otherwise, <c>false</c>.
        /// </value>
        public bool SingleInstance { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance is normalized.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is normalized; otherwise, <c>false</c>.
        /// </value>
        public bool IsNormalized { get; private set; }

        /// <summary>
        /// Determines whether the specified assay is supported.
        /// </summary>
        /// <remarks>
        /// The default implementation just returns true.
        /// Visualizations can overwrite this method to decide if it is supported.
        /// </remarks> 
        /// <param name="assay">The assay.</param>
        /// <returns>
        /// <c>true</c> if the visualization supports the specified assay; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool IsSupported(IXfeAssay assay)
        {
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is deprecated.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is deprecated; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeprecated { get; set; }

        /// <summary>
        /// Updates the commands if any command state changes.
        /// </summary>
        /// <remarks>
        /// Need to update commands when data or processing methods change. This will prompt the commands 
        /// to re-evaluate their can execute status.
        /// </remarks>
        public virtual void UpdateCommands()
        {
        }

        /// <summary>
        /// Gets the index of the tab.
        /// </summary>
        /// <value>
        /// The index of the tab.
        /// </value>
        public int TabIndex { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance can close.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can close; otherwise, <c>false</c>.
        /// </value>
        public bool CanClose { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance can duplicate.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can duplicate; otherwise, <c>false</c>.
        /// </value>
        public bool CanDuplicate { get; protected set; }

        /// <summary>
        /// Gets or sets the session data.
        /// </summary>
        /// <value>
        /// The session data.
        /// </value>
        protected IVisualizationBase SessionData { get; set; }

        // Let's set the view to display
        public void SetAssay(IXfeAssay assay)
        {
            if (ViewModel != null)
            {
                ViewModel.SetAssay(assay);
            }
        }

        /// <summary>
        /// Initializes the view to the specified values.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="label">The label.</param>        
        /// <param name="factor">The factor.</param>
        public virtual void InitializeView(List<double> values, string label, double factor)
        {
            // The order matters: normalization status and exclusion must be applied before the
            // ViewModel builds the view, and both need the wells to exist already.
            if (ViewModel != null)
            {
                // We have to set the IsNormalized between loading sessions      
                RefreshWellNormalizationStatus();

                // This has to run before refresh is called as well. But we have to call it after the well are available
                // When loading Analysis, session normalization will not be available because ViewModel.Assay is empty at this time.
                SetWellExclusion(SessionData);

                ViewModel.InitializeView(values, label, factor);
            }

            // DUO-5683
            IsInitialized = true;

            // Have to set it back to false again.  When sessions are loaded.
            IsDirty = false;
        }

        /// <summary>
        /// Sets the assay and refreshes.
        /// </summary>
        /// <param name="assay"></param>
        public void SetAssayAndRefresh(IXfeAssay assay)
        {
            // Called from background threads; the call is re-posted to the UI dispatcher and this
            // invocation returns at once, so the refresh happens later, not before the method
            // returns.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke((Action)delegate
                {
                    SetAssayAndRefresh(assay);
                });
                return;
            }

            if (ViewModel == null)
            {
                return;
            }

            // The assay must be set before Refresh so the refresh reads the new data.
            ViewModel.SetAssay(assay);
            Refresh();
        }

        /// <summary>
        /// Refresh the IsNormalized property of the wells.
        /// </summary>
        protected void RefreshWellNormalizationStatus()
        {
            // ViewModel must not be null here; InitializeView checks it before calling.
            foreach (IWellViewModel well in ViewModel.Wells)
            {
                ViewModel.RefreshWellNormalizationStatus();
            }
        }

        /// <summary>
        /// Sets the well exclusion state.
        /// </summary>
        /// <param name="sessionData"></param>
        protected void SetWellExclusion(IVisualizationBase sessionData)
        {
            // With no session data or no saved list of included wells, the current exclusion state
            // is left untouched.
            if (sessionData == null || sessionData.WellsInCalculations == null)
            {
                return;
            }

            foreach (IWellViewModel well in ViewModel.Wells)
            {
                // Wells left out of the calculations keep their state when either calibration failed
                if (!sessionData.WellsInCalculations.Contains(well.Channel) &&
                    (ViewModel.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(ViewModel.Assay, well.Channel)][AssayHelper.ColumnIndexFromWellIndex(ViewModel.Assay, well.Channel)]
                        == CalibrationQuality.Fail ||
                    ViewModel.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(ViewModel.Assay, well.Channel)][AssayHelper.ColumnIndexFromWellIndex(ViewModel.Assay, well.Channel)]
                        == CalibrationQuality.Fail))
                    continue;

                // Every other well is excluded exactly when its channel is missing from the saved
                // list, so a listed well is re-included.
                ViewModel.SetWellExclusion(well, !sessionData.WellsInCalculations.Contains(well.Channel));
            }
        }

        public void Reset()
        {
            if (ViewModel != null) ViewModel.Reset();
        }

        public void Refresh()
        {
            if (ViewModel != null) ViewModel.Refresh();
        }

        void OnVisualizationNameChange(RibbonVisualizationNameChangeArgs args)
        {
            // Only the instance whose GUID matches reacts, and only if its current name is still
            // the old one, so a stale rename event is ignored.
            if (InstanceGuid == args.InstanceId && Name == args.OldName)
            {
                Name = args.NewName;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is header in edit mode.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is header in edit mode; otherwise, <c>false</c>.
        /// </value>
        bool _isHeaderInEditMode;

        public bool IsHeaderInEditMode
        {
            get { return _isHeaderInEditMode; }
            set
            {
                if (_isHeaderInEditMode == value)
                {
                    return;
                }

                _isHeaderInEditMode = value;

                // A change notification is raised both on entering and on leaving edit mode.
                RaisePropertyChanged(() => IsHeaderInEditMode);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is loading.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is loading; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoading { get; set; }

        /// <summary>
        /// AnalyzeController sets these values after all the visualization views are created.
        /// </summary>
        /// <value>
        /// The string.
        /// </value>
        public string NormalizationLabel { get; set; }

        /// <summary>
        /// Gets or sets the normalization factor.
        /// </summary>
        /// <value>
        /// The normalization factor.
        /// </value>
        public double NormalizationFactor { get; set; }

        /// <summary>
        /// Sets the normalization values.
        /// </summary>
        /// <param name="list">The list.</param>
        public void SetNormalizationValues(List<double> list)
        {
        }

        /// <summary>
        /// Fills the baseline rates.
        /// </summary>
        /// <param name="list">The list.</param>
        public void FillBaselineRates(List<int> list)
        {
            // A null list is ignored; otherwise the list is always cleared first, so without a
            // ViewModel the caller gets an empty list.
            if (list == null)
            {
                return;
            }

            list.Clear();

            if (ViewModel != null)
            {
                if (ViewModel.BaselineRates.Count() == 0)
                {
                    return;
                }

                for (int i = 0; i < ViewModel.BaselineRates.Count(); i++)
                {
                    list.Add(ViewModel.BaselineRates[i]);
                }
            }
        }

        /// <summary>
        /// Fills the wells to exclude.
        /// </summary>
        /// <param name="list">The list.</param>
        public void FillWellsToExclude(List<int> list)
        {
            // Same contract as FillBaselineRates: null is ignored and the list is cleared before
            // any copy.
            if (list == null)
            {
                return;
            }

            list.Clear();

            if (ViewModel != null)
            {
                if (ViewModel.WellsToExclude.Count() == 0)
                {
                    return;
                }

                for (int i = 0; i < ViewModel.WellsToExclude.Count(); i++)
                {
                    list.Add(ViewModel.WellsToExclude[i]);
                }
            }
        }

        /// <summary>
        /// Gets the type of the error.
        /// </summary>
        /// <returns></returns>
        public ErrorType GetErrorType()
        {
            if (ViewModel != null)
            {
                return ViewModel.SelectedErrorCorrection;
            }

            // Without a ViewModel the observed error is reported as the default.
            return ErrorType.Observed;
        }

        /// <summary>
        /// Action to execute when the user changes the selection of the list.
        /// </summary>
        /// <value>
        /// The on selection change.
        /// </value>
        public Action<object> OnSelectionChange { get; private set; }

        /// <summary>
        /// Called if the user clicks on another item in the list.
        /// </summary>
        /// <param name="args">The args.</param>
        public virtual void SelectionChanged(object args)
        {
            // Exceptions from the selection handler are shown to the user instead of escaping into
            // the list control's event.
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowException(e);
            }
        }

        #endregion

        #region IPartImportsSatisfiedNotification Members

        public abstract void OnImportsSatisfied();

        #endregion

        protected static void LoadPlateGrid(PlateGrid plateGrid, IChartViewVisualization view)
        {
        }

        /// <summary>
        /// Loads the bar chart.
        /// </summary>
        /// <param name="barChart">The bar chart.</param>
        /// <param name="view">The view.</param>
        protected static void LoadBarChart(BarChart barChart, IChartViewVisualization view)
        {
            // First throws if no display mode matches the saved source type, unlike the line chart
            // loader, which leaves null.
            view.SelectectedBarChartDisplayMode = view.AvailableDisplayModes.First(d => d.SourceType == barChart.DisplayMode);
            view.BarChartShowErrorBars = barChart.ShowErrorBars;
        }

        /// <summary>
        /// Loads the line chart.
        /// </summary>
        /// <param name="chart">The chart.</param>
        /// <param name="view">The view.</param>
        protected static void LoadLineChart(LineChart chart, IChartViewVisualization view)
        {
            // FirstOrDefault leaves a selection null when the saved value is no longer offered.
            view.SelectectedDisplayMode = view.AvailableDisplayModes.FirstOrDefault(d => d.SourceType == chart.DisplayMode);
            view.SelectedDataType = view.AvailableDataTypes.FirstOrDefault(d => d.CalculationType == chart.Y1);
            view.SelectedDataMode = view.AvailableDataModes.FirstOrDefault(d => d.CalculatedResultType == chart.DataMode);

            if (view.AvailableY2DataTypes != null)
            {
                view.SelectedAnalyteY2 = view.AvailableY2DataTypes.FirstOrDefault(d => d.CalculationType == chart.Y2);
            }

            LoadLineChartOptions(chart.Options, view.Settings);
        }

        /// <summary>
        /// Loads the line chart options.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="settings">The settings.</param>
        protected static void LoadLineChartOptions(LineChartOptions options, IKineticChartOptionsViewModelBase settings)
        {
            settings.GraphTitle = options.GraphTitle;
            settings.Y1Decimals = options.Y1Decimals;
            // Nullable options missing from older saved data fall back to error bars shown, auto
            // mode on, markers shown and point-to-point off.
            settings.Y1ErrorBars = options.Y1ErrorBars ?? true;
            settings.Y1Interval = options.Y1Interval;
            settings.Y1Major = options.Y1Major;
            settings.Y1AutoMode = options.Y1AutoMode ?? true;
            settings.Y1ShowMarkers = options.Y1ShowMarkers ?? true;
            settings.Y1PointToPoint = options.Y1PointToPoint ?? false;

            settings.ShowY1ZeroLine = options.ShowZeroLine;
            settings.Y1Max = options.Y1Max;
            settings.Y1Min = options.Y1Min;

            settings.Y2Decimals = options.Y2Decimals;
            settings.Y2ErrorBars = options.Y2ErrorBars ?? true;
            settings.Y2Interval = options.Y2Interval;
            settings.Y2Major = options.Y2Major;
            settings.Y2AutoMode = options.Y2AutoMode ?? true;
            settings.Y2ShowMarkers = options.Y2ShowMarkers ?? true;
            settings.Y2PointToPoint = options.Y2PointToPoint ?? false;

            settings.ShowY2ZeroLine = options.ShowY2ZeroLine;
            settings.Y2Max = options.Y2Max;
            settings.Y2Min = options.Y2Min;

            settings.XDecimals = options.XDecimals;
            settings.XErrorBars = options.XErrorBars;
            settings.XInterval = options.XInterval;
            settings.XMajor = options.XMajor;
            settings.XMax = options.XMax;
            settings.XMin = options.XMin;

            settings.ShowQuadrantLabels = options.ShowQuadrantLabels;

            // The dictionaries are replaced, not merged, so nothing from an earlier chart
            // survives; a duplicate series name in the saved data makes Add throw.
            settings.UserY1MinValues = new Dictionary<string, double?>();
            settings.UserY2MinValues = new Dictionary<string, double?>();
            settings.UserY1MaxValues = new Dictionary<string, double?>();
            settings.UserY2MaxValues = new Dictionary<string, double?>();

            foreach (var item in options.UserY1Datas)
            {
                settings.UserY1MinValues.Add(item.Name, item.YMin);
                settings.UserY1MaxValues.Add(item.Name, item.YMax);
            }

            foreach (var item in options.UserY2Datas)
            {
                settings.UserY2MinValues.Add(item.Name, item.YMin);
                settings.UserY2MaxValues.Add(item.Name, item.YMax);
            }
        }

        /// <summary>
        /// Loads the group box.
        /// </summary>
        /// <param name="groupList">The group list.</param>
        /// <param name="groupSettings">The group settings.</param>
        protected static void LoadGroupBox(GroupList groupList, GroupOptionsViewModelBase groupSettings)
        {
            groupSettings.ShowMeasurmentDetails = groupList.ShowDetails;
        }
    }
}
