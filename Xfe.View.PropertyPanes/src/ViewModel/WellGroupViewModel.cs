/*
 * Holds one well group's chart series: its DataPoint collection, the flags the chart binds to
 * (selection, baseline, rate, visibility, hover, exclusion and the two QC chart roles), an index
 * into the data for the current measurement, and two sets of mean, SD and CV statistics. Each
 * setter with a backing field compares against the stored value and raises a change notification
 * only on a real change. The exclusion setter also notifies IsEnabled, whose getter combines both
 * flags. The measurement getters are computed from Data, which the constructor creates and Dispose
 * sets to null, and the two chart interfaces are implemented explicitly as pass-throughs to the
 * base well group view model.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls.LineChart;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.PropertyPanes.ViewModel
{
    /// <summary>
    /// Chart series for one well group, adding selection, visibility, exclusion and the group
    /// statistics at the current measurement to the base well group view model.
    /// </summary>
    public class WellGroupViewModel : WellGroupBaseViewModel, IChartGroup, IXfeLineChartSeries
    {
        #region Backing Fields

        private bool _isSelected;
        private bool _isBaseline;
        /// <summary>
        /// Holds the value last set through IsEnabled; the getter reports it only while _isExcluded
        /// is false, so this field and the reported value can differ.
        /// </summary>
        private bool _isEnabled;
        private bool _isRate;
        private bool _isVisible;
        private bool _isHover;
        private bool _isExcluded;
        private bool _isDataQcChart;
        private bool _isPrimaryQcChart;
        /// <summary>
        /// Used as an index into Data by CurrentMeasurement; the setter does not check it against
        /// Data's size, so it may point past the end.
        /// </summary>
        private int _measurement;
        /// <summary>
        /// First set of group statistics, each with its own property and notification.
        /// </summary>
        private double _groupCv;
        private double _groupSd;
        private double _groupMean;
        /// <summary>
        /// Second set of the same three statistics, kept and notified apart from the first.
        /// </summary>
        private double _groupCv2;
        private double _groupSd2;
        private double _groupMean2;

        #endregion

        #region Constructors

        /// <summary>
        /// DefaultCollapsedState is only handed on to the base constructor.
        /// </summary>
        public WellGroupViewModel(IXfeAssay xfeAssay, IWellGroup wellGroup, bool DefaultCollapsedState = false)
            : base(xfeAssay, wellGroup, DefaultCollapsedState)
        {
            // Data must exist before IsVisibleInLegend is read, since that getter does not check
            // for null.
            Data = new ObservableCollection<DataPoint>();
            _isVisible = true;
            _isEnabled = true;
            // The two QC chart flags are set through their setters, which raise change
            // notifications because the fields start false; the flags above and below are written
            // to the fields directly and raise none.
            IsDataQCChart = true;
            IsPrimaryQCChart = true;
            _isRate = false;
        }


        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Data is cleared and set to null before the base is disposed; afterwards the measurement
        /// getters return 0 or null.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Clearing first raises a Reset on the collection, so anything bound to it sees it
                // empty before the reference is dropped.
                Data?.Clear();
                Data = null;
                
                base.Dispose();
            }
            catch (Exception e)
            {
                // Exceptions from clearing or from the base Dispose go to the helper and are not
                // thrown to the caller.
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Replacing the collection raises no notification, and IsVisibleInLegend,
        /// MeasurementStart, MeasurementEnd and CurrentMeasurement, which are computed from it, get
        /// no notifications from this class either.
        /// </summary>
        public ObservableCollection<DataPoint> Data { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;

            }
            set
            {
                // Setting the same value returns early, so bindings are refreshed only on an
                // actual change; the other flag setters follow the same rule.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }

        public bool IsBaseline
        {
            get
            {
                return _isBaseline;
            }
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
        /// Reads false while the group is excluded, whatever was set; the stored value returns once
        /// exclusion is lifted.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled && !_isExcluded;
            }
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

        public bool IsRate
        {
            get
            {
                return _isRate;
            }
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

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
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
        /// Throws if read after Dispose, because Data is then null.
        /// </summary>
        public bool IsVisibleInLegend
        {
            get { return (Data.Count > 0); }
        }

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

        /// <summary>
        /// Plain auto-property: it raises no change notification, so a binding does not see values
        /// set after it first reads.
        /// </summary>
        public bool IsPrimarySeries { get; set; }

        public bool IsExcluded
        {
            get { return _isExcluded; }
            set
            {
                if (_isExcluded != value)
                {
                    _isExcluded = value;
                    RaisePropertyChanged(() => IsExcluded);
                    // IsEnabled depends on exclusion, so bindings to it are told to refresh as
                    // well.
                    RaisePropertyChanged(() => IsEnabled);
                }
            }
        }

        public bool IsDataQCChart
        {
            get { return _isDataQcChart; }
            set
            {
                if (_isDataQcChart != value)
                {
                    _isDataQcChart = value;
                    RaisePropertyChanged(() => IsDataQCChart);
                }
            }
        }

        public bool IsPrimaryQCChart
        {
            get { return _isPrimaryQcChart; }
            set
            {
                if (_isPrimaryQcChart != value)
                {
                    _isPrimaryQcChart = value;
                    RaisePropertyChanged(() => IsPrimaryQCChart);
                }
            }
        }


        /// <summary>
        /// CurrentMeasurement reads this value, but this setter notifies only Measurement itself.
        /// </summary>
        public int Measurement
        {
            get { return _measurement; }
            set
            {
                if (_measurement != value)
                {
                    _measurement = value;
                    RaisePropertyChanged(() => Measurement);
                }
            }
        }

        public double GroupCV
        {
            get { return _groupCv; }
            set
            {
                // Values closer than double.Epsilon count as equal, so only a real change raises a
                // notification.
                if (Math.Abs(_groupCv - value) < double.Epsilon)
                {
                    return;
                }

                _groupCv = value;
                RaisePropertyChanged(() => GroupCV);
            }
        }

        public double GroupSD
        {
            get { return _groupSd; }
            set
            {
                // As in GroupCV, the test amounts to exact equality, since no nonzero difference
                // between two doubles is smaller than double.Epsilon. Setting 2.5 over 2.5 returns
                // here, while 2.5 over 2.5000000000000004 notifies, and a NaN value always
                // notifies because the comparison is then false.
                if (Math.Abs(_groupSd - value) < double.Epsilon)
                {
                    return;
                }

                _groupSd = value;
                RaisePropertyChanged(() => GroupSD);
            }
        }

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
        /// Plain auto-property without notification, unlike the statistics next to it.
        /// </summary>
        public string MeasurementDetails1Label { get; set; }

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
        /// Plain auto-property without notification, like MeasurementDetails1Label.
        /// </summary>
        public string MeasurementDetails2Label { get; set; }


        /// <summary>
        /// X value of the first point, or 0 when there is no data.
        /// </summary>
        public double MeasurementStart
        {
            get
            {
                if (Data != null && Data.Count > 0)
                {
                    return Data[0].Data1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// X value of the last point, or 0 when there is no data.
        /// </summary>
        public double MeasurementEnd
        {
            get
            {
                // With Data null or empty the method falls through to 0, so an empty series and a
                // disposed one both report 0.
                if (Data != null)
                {
                    if (Data.Count > 0)
                    {
                        return Data[Data.Count - 1].Data1;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Measurement is used as an index into Data; with three points, Measurement 2 gives the
        /// last point and 3 gives null. A negative Measurement is not checked.
        /// </summary>
        public DataPoint CurrentMeasurement
        {
            get
            {
                if (Data != null && Data.Count > Measurement)
                {
                    return Data[Measurement];
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        #region IChartGroup Members

        /// <summary>
        /// The explicit interface members below pass straight through to the base class.
        /// </summary>
        int IChartGroup.Ordinal
        {
            get
            {
                return base.Ordinal;
            }
        }

        bool IChartGroup.IsBackground
        {
            get
            {
                return base.IsBackground;
            }
        }

        string IChartGroup.GroupName
        {
            get
            {
                return base.GroupName;
            }
        }

        byte[] IChartGroup.GroupColor
        {
            get
            {
                return base.GroupColor;
            }
        }

        int IChartGroup.Key
        {
            get
            {
                return base.Key;
            }
        }

        /// <summary>
        /// Tag is the only IChartGroup member with a setter here, and both directions use the base
        /// Tag.
        /// </summary>
        object IChartGroup.Tag
        {
            get
            {
                return base.Tag;
            }
            set
            {
                base.Tag = value;
            }
        }

        IWellGroup IChartGroup.WellGroup
        {
            get
            {
                return base.WellGroup;
            }
        }

        System.Windows.Media.Brush IChartGroup.GroupColorBrush
        {
            get
            {
                return base.GroupColorBrush;
            }
        }

        /// <summary>
        /// Refreshing from another group is left entirely to the base class; Data, the flags and
        /// the statistics in this class are not touched.
        /// </summary>
        void IChartGroup.UpdateGroupProperties(IWellGroup group)
        {
            base.UpdateGroupProperties(group);
        }

        #endregion

        #region IXfeLineChartSeries Members

        /// <summary>
        /// Through this interface the group name can also be set, which writes to the base class.
        /// </summary>
        string IXfeLineChartSeries.GroupName
        {
            get
            {
                return base.GroupName;
            }
            set
            {
                base.GroupName = value;
            }
        }

        byte[] IXfeLineChartSeries.GroupColor
        {
            get
            {
                return base.GroupColor;
            }
        }

        /// <summary>
        /// Both interfaces read the same base Key and GroupColor, so the two views of this object
        /// always agree on them.
        /// </summary>
        int IXfeLineChartSeries.Key
        {
            get
            {
                return base.Key;
            }
        }

        #endregion
    }
}
