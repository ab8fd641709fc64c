using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows.Media;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls.LineChart;

namespace Xfe.View.AnalyzeBase.ViewModel
{
    /// <summary>
    /// A well group as shown both in the group list and as a line-chart series, with the per-group
    /// DataQC statistics.
    /// </summary>
    public class WellGroupViewModel : WellGroupBaseViewModel, IChartGroup, IXfeLineChartSeries
    {
        public ObservableCollection<DataPoint> Data { get; set; }

        #region UI Properties

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is baseline.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is baseline; otherwise, <c>false</c>.
        /// </value>
        bool _isBaseline;

        public bool IsBaseline
        {
            get { return _isBaseline; }
            set
            {
                if (_isBaseline == value)
                {
                    return;
                }

                _isBaseline = value;
                RaisePropertyChanged(() => IsBaseline);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        bool _isEnabled;

        public bool IsEnabled
        {
            // An excluded group always reads as disabled, whatever was assigned to IsEnabled.
            get { return _isEnabled && !_isExcluded; }
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }

                _isEnabled = value;
                RaisePropertyChanged(() => IsEnabled);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is visible; otherwise, <c>false</c>.
        /// </value>
        bool _isVisible;

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        /// <summary>
        /// A group with no points is kept out of the legend; Data must not be null, so this throws
        /// after Dispose.
        /// </summary>
        public bool IsVisibleInLegend { get { return Data.Count > 0; } }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is rate.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is rate; otherwise, <c>false</c>.
        /// </value>
        bool _isRate;

        public bool IsRate
        {
            get { return _isRate; }
            set
            {
                if (_isRate == value)
                {
                    return;
                }

                _isRate = value;
                RaisePropertyChanged(() => IsRate);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is hovered.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is hovered; otherwise, <c>false</c>.
        /// </value>
        bool _isHover;

        public bool IsHover
        {
            get { return _isHover; }
            set
            {
                if (_isHover == value)
                {
                    return;
                }

                _isHover = value;
                RaisePropertyChanged(() => IsHover);
            }
        }

        public bool IsPrimarySeries { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is excluded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is excluded; otherwise, <c>false</c>.
        /// </value>
        bool _isExcluded;

        public bool IsExcluded
        {
            get { return _isExcluded; }
            set
            {
                if (_isExcluded == value)
                {
                    return;
                }

                _isExcluded = value;
                RaisePropertyChanged(() => IsExcluded);
                // IsEnabled depends on the exclusion flag, so bindings to it are refreshed as
                // well.
                RaisePropertyChanged(() => IsEnabled);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Groups start visible, enabled, not rate and not part of any DataQC chart.
        /// </summary>
        public WellGroupViewModel(IXfeAssay mironoAssay, IWellGroup wellGroup, bool DefaultCollapsedState = false) : base(mironoAssay, wellGroup,DefaultCollapsedState)
        {
            Data = new ObservableCollection<DataPoint>();
            _isVisible = true;
            _isEnabled = true;

            IsDataQCChart = false;
            IsPrimaryQCChart = false;

            _isRate = false;
        }

        #endregion

        #region DataQC

        public override void Dispose()
        {
            try
            {
                // Data is set to null after clearing, so members that read Data after Dispose must
                // check for null.
                Data?.Clear();
                Data = null;

                base.Dispose();
            }
            catch (Exception exception)
            {
                // Failures during disposal are handled and not rethrown, so the caller's teardown
                // continues.
                ExceptionHelper.HandleException(exception);
            }
        }

        bool _isDataQCChart;

        /// <summary>
        ///     Gets or sets a value indicating whether this chart is used for DataQC.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is data QC chart; otherwise, <c>false</c>.
        /// </value>
        public bool IsDataQCChart
        {
            get { return _isDataQCChart; }
            set
            {
                if (_isDataQCChart == value) return;
                _isDataQCChart = value;
                RaisePropertyChanged(() => IsDataQCChart);
            }
        }

        #endregion

        #region IChartGroup Members

        /// <summary>
        /// The explicit interface members forward to the base class properties so both chart
        /// interfaces see the same values.
        /// </summary>
        int IChartGroup.Ordinal
        {
           get
            {
                return Ordinal;
            }
        }

        bool IChartGroup.IsBackground
        {
            get {
                return this.IsBackground;
            }
        }

        string IChartGroup.GroupName
        {
            get { return GroupName; }
        }

        byte[] IChartGroup.GroupColor
        {
            get { return GroupColor; }
        }

        int IChartGroup.Key
        {
            get { return Key; }
        }

        object IChartGroup.Tag
        {
            get { return Tag; }
            set { Tag = value; }
        }
   
        IWellGroup IChartGroup.WellGroup
        {
            get { return WellGroup; }
        }

        Brush IChartGroup.GroupColorBrush
        {
            get { return GroupColorBrush; }
        }
                
        void IChartGroup.UpdateGroupProperties(IWellGroup group)
        {
            UpdateGroupProperties(group);
        }

        #endregion

        #region IXfeLineChartSeries Members

        string IXfeLineChartSeries.GroupName
        {
            get { return GroupName; }
            set { GroupName = value; }
        }

        byte[] IXfeLineChartSeries.GroupColor
        {
            get { return GroupColor; }
        }

        int IXfeLineChartSeries.Key
        {
            get { return Key; }
        }

        #endregion

        #region DataQC

        bool _isPrimaryQCChart;
        int _measurement;
        double _groupCv;
        double _groupSd;
        double _groupMean;
        double _groupCv2;
        double _groupSd2;
        double _groupMean2;

        /// <summary>
        ///     Gets or sets a value indicating whether this chart is the primary chart in DataQC ("Select Well Group:" in UI).
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is primary QC chart; otherwise, <c>false</c>.
        /// </value>
        public bool IsPrimaryQCChart
        {
            get { return _isPrimaryQCChart; }
            set
            {
                if (_isPrimaryQCChart == value) return;
                _isPrimaryQCChart = value;
                RaisePropertyChanged(() => IsPrimaryQCChart);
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

        public double GroupCV
        {
            get { return _groupCv; }
            set
            {
                // Any difference at least as large as Double.Epsilon counts as a change, so in
                // practice only identical values are skipped.
                if (Math.Abs(_groupCv - value) < Double.Epsilon) return;
                _groupCv = value;
                RaisePropertyChanged(() => GroupCV);
            }
        }

        public double GroupSD
        {
            get { return _groupSd; }
            set
            {
                if (Math.Abs(_groupSd - value) < Double.Epsilon) return;
                _groupSd = value;
                RaisePropertyChanged(() => GroupSD);
            }
        }

        public double GroupMean
        {
            get { return _groupMean; }
            set
            {
                if (Math.Abs(_groupMean - value) < Double.Epsilon) return;
                _groupMean = value;
                RaisePropertyChanged(() => GroupMean);
            }
        }

        public string MeasurementDetails1Label { get; set; }

        public double GroupCV2
        {
            get { return _groupCv2; }
            set
            {
                if (Math.Abs(_groupCv2 - value) < Double.Epsilon) return;
                _groupCv2 = value;
                RaisePropertyChanged(() => GroupCV2);
            }
        }

        public double GroupSD2
        {
            get { return _groupSd2; }
            set
            {
                if (Math.Abs(_groupSd2 - value) < Double.Epsilon) return;
                _groupSd2 = value;
                RaisePropertyChanged(() => GroupSD2);
            }
        }

        public double GroupMean2
        {
            get { return _groupMean2; }
            set
            {
                if (Math.Abs(_groupMean2 - value) < Double.Epsilon) return;
                _groupMean2 = value;
                RaisePropertyChanged(() => GroupMean2);
            }
        }

        public string MeasurementDetails2Label { get; set; }

        /// <summary>
        /// Start and end are the first and last point's Data1 value; with no data both are 0.0.
        /// </summary>
        public double MeasurementStart
        {
            get
            {
                if (Data != null && Data.Count > 0)
                {
                    return Data[0].Data1;
                }
                return 0.0;
            }
        }

        public double MeasurementEnd
        {
            get
            {
                if (Data != null && Data.Count > 0)
                {
                    return Data[Data.Count - 1].Data1;
                }
                return 0.0;
            }
        }

        public DataPoint CurrentMeasurement
        {
            get
            {
                // Returns null when Measurement is past the last point, e.g. Measurement 5 with 5
                // points; a negative Measurement is not checked and throws.
                if (Data == null || Data.Count <= Measurement)
                    return null;

                return Data[Measurement];
            }
        }

        #endregion
    }

}
