namespace Xfe.View.Runtime.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Media;
    using MIRONO.Client.Domain.Assay.Data;
    using MIRONO.Client.Domain.Assay.Groups;
    using MIRONO.Client.Domain.Controls;
    using MIRONO.Infrastructure.Commands;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Assay;
    using MIRONO.Presentation.Controls.LineChart;
    using Xfe.View.Base.ViewModel;

    /// <summary>
    /// Main properties : groups of wells
    /// </summary>
    public class WellGroupViewModel : AssayBaseViewModel, IChartGroup, IXfeLineChartSeries
    {
        #region PrivateMembers

        /// <summary>
        /// Holds the instance of the wellGroup
        /// </summary>
        private readonly IWellGroup _wellGroup;

        /// <summary>
        /// Holds the fill color of the data points of the group
        /// </summary>
        private Brush _groupColorBrush;

        private double _columnPosition;

        /// <summary>
        /// Defines if the group is selected or not.
        /// </summary>
        private bool _isSelected;

        /// <summary>
        /// Define if the group is in the data to consider or not
        /// </summary>
        private bool _isEnabled;

        private bool _isVisible;
        private bool _isHover;
        private bool _isExcluded;
        private bool _isBaseline;
        private bool _isRate;
        private int _key;
        private int _measurement;

        private bool _isDataQCChart;
        private bool _isPrimaryQCChart;

        private double _groupCv;
        private double _groupSd;
        private double _groupMean;
        private double _groupCv2;
        private double _groupSd2;
        private double _groupMean2;
        #endregion

        #region Constructors

        public WellGroupViewModel(IXfeAssay xfeAssay, IWellGroup wellGroup) : base(xfeAssay)
        {
            // A null group is replaced by a fresh group named "Unassigned", so every member below
            // may dereference _wellGroup without a null check.
            _wellGroup = wellGroup ?? new WellGroup {GroupName = "Unassigned"};
            // The column position starts at the group's ordinal but is tracked separately
            // afterwards; changing Ordinal later does not move it.
            _columnPosition = _wellGroup.Ordinal;
            Wells = new ObservableCollection<WellViewModel>();
            _isVisible = true;
            _isRate = false;

            Data = new ObservableCollection<DataPoint>();

            OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);

            // Set through the property so the initial value raises change notification like any
            // later toggle.
            IsEnabled = true;

            IsDataQCChart = false;
            IsPrimaryQCChart = false;
        }

        /// <summary>
        /// Data is cleared before the wells are disposed, and each well is disposed before the
        /// collection is emptied, so no well is left undisposed when the list goes away.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (Data != null)
                {
                    Data.Clear();
                }

                if (Wells != null)
                {
                    foreach (var well in Wells)
                    {
                        well.Dispose();
                    }
                    Wells.Clear();
                }

                // The base is disposed last, after this group's own collections are released; any
                // failure along the way is routed to the exception handler and not rethrown.
                base.Dispose();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }
        #endregion

        #region Public Members (Properties)
        public IWellGroup WellGroup
        {
            get { return _wellGroup; }
        }

        public ObservableCollection<WellViewModel> Wells { get; set; }

        public ObservableCollection<DataPoint> Data { get; set; }
        #endregion

        #region Public Members (IWellGroup interface)

        public Guid Id
        {
            // Because the constructor always assigns a group, this falls back to an empty Guid
            // only if WellGroup is overridden or altered elsewhere.
            get { return WellGroup != null ? WellGroup.Id : new Guid(); }
        }

        public int Ordinal
        {
            get { return _wellGroup.Ordinal; }
            set
            {
                if (_wellGroup.Ordinal == value) return;
                _wellGroup.Ordinal = value;
                RaisePropertyChanged(() => Ordinal);
            }
        }

        public string GroupName
        {
            get { return _wellGroup.GroupName; }
            set
            {
                if (_wellGroup.GroupName == value) return;
                _wellGroup.GroupName = value;
                RaisePropertyChanged(() => GroupName);
            }
        }

        public bool IsLocked
        {
            get { return _wellGroup.IsLocked; }
            set
            {
                if (_wellGroup.IsLocked == value) return;
                _wellGroup.IsLocked = value;
                RaisePropertyChanged(() => IsLocked);
            }
        }

        public byte[] GroupColor
        {
            get { return _wellGroup.GroupColor; }
            set
            {
                // This compares array references, not contents, so an array with the same three
                // bytes still copies and raises a change.
                if (_wellGroup.GroupColor == value) return;
                // Only the first three bytes are copied into the existing array, so value must
                // hold at least three entries and the group keeps its own array instance.
                _wellGroup.GroupColor[0] = value[0];
                _wellGroup.GroupColor[1] = value[1];
                _wellGroup.GroupColor[2] = value[2];
                RaisePropertyChanged(() => GroupColor);
                _groupColorBrush = null;
                RaisePropertyChanged(() => GroupColorBrush);
            }
        }

        #endregion

        #region Public Members

        public Brush GroupColorBrush
        {
            // The brush is built from the colour and cached until GroupColor changes,
            // including through UpdateGroupProperties.
            get { return _groupColorBrush ?? (_groupColorBrush = ColorHelper.GetBrushFromRGB(GroupColor)); }
        }

        public double ColumnPosition
        {
            get { return _columnPosition; }
            set
            {
                // Any difference at or above double.Epsilon counts as a change, so this only
                // filters out exactly equal values.
                if (Math.Abs(_columnPosition - value) < double.Epsilon)
                {
                    return;
                }
                _columnPosition = value;
                RaisePropertyChanged(() => ColumnPosition);
            }
        }

        public bool IsBackground
        {
            get { return _wellGroup.IsBackground; }
        }

        /// <summary>
        /// Idicates if the group is selected or not
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }

        /// <summary>
        /// Defines if the group is in the data to consider or not
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
            }
        }

        public bool IsVisibleInLegend
        {
            // A group with no data points is hidden from the legend; this value raises no change
            // notification when Data fills or empties.
            get { return Data.Count > 0; }
        }
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value) return;

                _isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        public bool IsHover
        {
            get { return _isHover; }
            set
            {
                if (_isHover == value) return;
                _isHover = value;
                RaisePropertyChanged(() => IsHover);
            }
        }

        public bool IsPrimarySeries { get; set; }

        /// <summary>
        /// Indicates if the group is excluded of not.
        /// An excluded group is not used to calcualted the trend lines of the parameter charts.
        /// </summary>
        public bool IsExcluded
        {
            get { return _isExcluded; }
            set
            {
                if (_isExcluded == value) return;
                _isExcluded = value;
                RaisePropertyChanged(() => IsExcluded);
            }
        }

        /// <summary>
        /// Indicates if the group is selected as the baseline of all parameters.
        /// </summary>
        public bool IsBaseline
        {
            get { return _isBaseline; }
            set
            {
                if (_isBaseline == value) return;
                _isBaseline = value;
                RaisePropertyChanged(() => IsBaseline);
            }
        }

        /// <summary>
        /// Indicates if the group is flagged as rate or not.
        /// </summary>
        public bool IsRate
        {
            get { return _isRate; }
            set
            {
                if (_isRate == value) return;
                _isRate = value;
                RaisePropertyChanged(() => IsRate);
            }
        }

        public int Key
        {
            get { return _key; }
            set
            {
                if (_key == value) return;
                _key = value;
                RaisePropertyChanged(() => Key);
            }
        }

        public int Measurement
        {
            get { return _measurement; }
            set
            {
                if (_measurement == value) return;
                _measurement = value;
                RaisePropertyChanged(() => Measurement);
            }
        }

        /// <summary>
        /// Gets or sets a boolean that indicates if the group is performing as QC DATA CHART  or not.
        /// </summary>
        public bool IsDataQCChart
        {
            get { return _isDataQCChart; }
            set
            {
                if (_isDataQCChart == value)
                {
                    return;
                }
                _isDataQCChart = value;
                RaisePropertyChanged(() => IsDataQCChart);
            }
        }

        /// <summary>
        /// Gets or sets a boolean that indicates if the chart is a primary or a secondary QC CHART.
        /// </summary>
        public bool IsPrimaryQCChart
        {
            get { return _isPrimaryQCChart; }
            set
            {
                if (_isPrimaryQCChart == value)
                {
                    return;
                }
                _isPrimaryQCChart = value;
                RaisePropertyChanged(() => IsPrimaryQCChart);
            }
        }

        /// <summary>
        /// Gets or sets the CV (Coefficient of Variation) of the measurement in the group.
        /// </summary>
        public double GroupCV
        {
            get { return _groupCv; }
            set
            {
                // The statistic setters treat only exactly equal values as unchanged; the same
                // rule applies to SD, mean and their second-measurement counterparts.
                if (Math.Abs(_groupCv - value) < double.Epsilon)
                {
                    return;
                }
                _groupCv = value;
                RaisePropertyChanged(() => GroupCV);
            }
        }

        /// <summary>
        /// Gets or sets the standard deviation of the measurement in the group.
        /// </summary>
        public double GroupSD
        {
            get { return _groupSd; }
            set
            {
                if (Math.Abs(_groupSd - value) < double.Epsilon)
                {
                    return;
                }
                _groupSd = value;
                RaisePropertyChanged(() => GroupSD);
            }
        }

        /// <summary>
        /// Gets or sets the average measurement in the group.
        /// </summary>
        public double GroupMean
        {
            get { return _groupMean; }
            set
            {
                if (Math.Abs(_groupMean - value) < double.Epsilon)
                {
                    return;
                }
                _groupMean = value;
                RaisePropertyChanged(() => GroupMean);
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification, so bound views only see the value set
        /// before binding.
        /// </summary>
        public string MeasurementDetails1Label { get; set; }

        /// <summary>
        /// Gets or sets the CV (Coefficient of Variation) of the measurement in the group.
        /// </summary>
        public double GroupCV2
        {
            get { return _groupCv2; }
            set
            {
                if (Math.Abs(_groupCv2 - value) < double.Epsilon)
                {
                    return;
                }
                _groupCv2 = value;
                RaisePropertyChanged(() => GroupCV2);
            }
        }

        /// <summary>
        /// Gets or sets the standard deviation of the measurement in the group.
        /// </summary>
        public double GroupSD2
        {
            get { return _groupSd2; }
            set
            {
                if (Math.Abs(_groupSd2 - value) < double.Epsilon)
                {
                    return;
                }
                _groupSd2 = value;
                RaisePropertyChanged(() => GroupSD2);
            }
        }

        /// <summary>
        /// Gets or sets the average measurement in the group.
        /// </summary>
        public double GroupMean2
        {
            get { return _groupMean2; }
            set
            {
                if (Math.Abs(_groupMean2 - value) < double.Epsilon)
                {
                    return;
                }
                _groupMean2 = value;
                RaisePropertyChanged(() => GroupMean2);
            }
        }
        

        /// <summary>
        /// Like the first label, this raises no change notification.
        /// </summary>
        public string MeasurementDetails2Label { get; set; }

        #endregion

        #region IDataGroup Members

        /// <summary>
        /// Indicates the first measurment of the data in the group
        /// </summary>
        public double MeasurementStart
        {
            get
            {
                // With no data points both start and end fall back to 0, which cannot be told
                // apart from a real first or last value of 0.
                if (Data != null && Data.Count > 0)
                {
                    return Data[0].Data1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Indicates the last measurment of the data in the group
        /// </summary>
        public double MeasurementEnd
        {
            get
            {
                if (Data != null && Data.Count > 0)
                {
                    return Data[Data.Count - 1].Data1;
                }
                return 0;
            }
        }

        public DataPoint CurrentMeasurement
        {
            get
            {
                // Measurement is used as a zero-based index into Data; a value at or past the end
                // yields null. A negative Measurement passes this check and would index out of
                // range.
                if (Data != null && Data.Count > Measurement)
                {
                    return Data[Measurement];
                }
                return null;
            }
        }
        #endregion

        #region Commands

        public RelayCommand OnMouseDoubleClickCommand { get; private set; }

        public virtual bool CanOnMouseDoubleClick(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnMouseDoubleClick(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnMouseDoubleClick;");
                // A double click toggles whether the group is in the data to consider.
                IsEnabled = !IsEnabled;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
        #endregion Commands

        #region IChartGroup

        /// <summary>
        /// Updates the some of the properties of the group
        /// </summary>
        /// <param name="group"></param>
        public void UpdateGroupProperties(IWellGroup group)
        {
            // A null source leaves the group unchanged.
            if (group == null) return;
            _wellGroup.GroupName = group.GroupName;
            RaisePropertyChanged(() => GroupName);

            // Unlike the GroupColor setter, this shares the source group's array reference instead
            // of copying bytes into the existing array.
            _wellGroup.GroupColor = group.GroupColor;
            RaisePropertyChanged(() => GroupColor);
            _groupColorBrush = null;
            RaisePropertyChanged(() => GroupColorBrush);

            _wellGroup.Ordinal = group.Ordinal;
            RaisePropertyChanged(() => Ordinal);

            // The tag goes onto the wrapped group, while the property change is raised for this
            // view model's own Tag, which IChartGroup.Tag maps to the base class.
            _wellGroup.Tag = group.Tag;
            RaisePropertyChanged(() => Tag);
        }

        object IChartGroup.Tag
        {
            // The chart interface's Tag is backed by the base view model's Tag, not by the wrapped
            // group's Tag.
            get { return base.Tag; }
            set { base.Tag = value; }
        }

        #endregion
    }
}
