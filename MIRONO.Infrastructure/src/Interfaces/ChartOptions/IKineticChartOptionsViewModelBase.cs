/*
 * Describes the bindable settings of a kinetic chart: title and data name, two Y axes and an X
 * axis, and per-type user axis limits. Each axis has optional min, max, major, interval and
 * decimals, an auto range and an error-bar flag. Display toggles cover markers, zero lines, value
 * lines, the measurement bar, injection lines and quadrant labels. Clearing limits and opening the
 * options dialog are RelayCommand properties, each with a matching CanX predicate and ExecuteX
 * method.
 */
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MIRONO.Infrastructure.Commands;

namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    public interface IKineticChartOptionsViewModelBase : INotifyPropertyChanged
    {
        string DataName { get; set; }
        // data axis min and max are saved per measured value type
        Dictionary<string, double?> UserY1MinValues { get; set; }
        /// <summary>
        /// Keys are strings and values are nullable doubles, so a key can be present with no limit
        /// recorded against it.
        /// </summary>
        Dictionary<string, double?> UserY1MaxValues { get; set; }
        Dictionary<string, double?> UserY2MinValues { get; set; }
        Dictionary<string, double?> UserY2MaxValues { get; set; }
        /// <summary>
        /// Nullable, so a bound can be empty; the auto range is held apart in the non-null
        /// Y1AutoMin and Y1AutoMax.
        /// </summary>
        double? Y1Min { get; set; }
        double? Y1Max { get; set; }
        double? Y1Major { get; set; }
        double? Y1Interval { get; set; }
        /// <summary>
        /// Decimals is a nullable double rather than an integer, so using it as a digit count needs
        /// a conversion.
        /// </summary>
        double? Y1Decimals { get; set; }
        bool Y1ErrorBars { get; set; }
        int Y1IntervalMax { get; set; }
        bool Y1AutoMode { get; set; }
        double Y1AutoMax { get; set; }
        double Y1AutoMin { get; set; }
        /// <summary>
        /// A three-state bool?, so null is a value distinct from both true and false.
        /// </summary>
        bool? Y1ShowMarkers { get; set; }
        bool ShowY1ZeroLine { get; set; }
        bool Y1PointToPoint { get; set; }
        bool CanShowY1ZeroLine { get; set; }
        double? Y2Min { get; set; }
        double? Y2Max { get; set; }
        double? Y2Major { get; set; }
        double? Y2Interval { get; set; }
        double? Y2Decimals { get; set; }
        bool Y2ErrorBars { get; set; }
        int Y2IntervalMax { get; set; }
        bool Y2AutoMode { get; set; }
        double Y2AutoMax { get; set; }
        double Y2AutoMin { get; set; }
        string Y2AxisTitle { get; set; }
        bool? Y2ShowMarkers { get; set; }
        bool Y2PointToPoint { get; set; }
        bool ShowY2ZeroLine { get; set; }
        bool CanShowY2ZeroLine { get; set; }
        /// <summary>
        /// The X axis adds XMinor and separate log-scale auto bounds, XAutoLogMin and XAutoLogMax,
        /// which neither Y axis has.
        /// </summary>
        double? XMin { get; set; }
        double? XMax { get; set; }
        double? XMajor { get; set; }
        double? XMinor { get; set; }
        bool XAutoMode { get; set; }
        double XAutoMax { get; set; }
        double XAutoMin { get; set; }
        double XAutoLogMax { get; set; }
        double XAutoLogMin { get; set; }
        double? XInterval { get; set; }
        double? XDecimals { get; set; }
        bool XErrorBars { get; set; }
        int XIntervalMax { get; set; }
        string GraphTitle { get; set; }
        bool ShowDateInTitle { get; set; }
        string XAxisTitle { get; set; }
        string Y1AxisTitle { get; set; }
        /// <summary>
        /// NumericScaleMode comes from the Infragistics chart library and sets the X axis scale;
        /// LogBase is kept beside it.
        /// </summary>
        NumericScaleMode XAxisType { get; set; }
        double HighDose { get; set; }
        double LowDose { get; set; }
        int LogBase { get; set; }
        bool CanShowPointToPoint { get; set; }
        bool ShowXValueLines { get; set; }
        bool ShowYValueLines { get; set; }
        /// <summary>
        /// AxisMin and AxisMax are get-only, so callers can read them but not set them through this
        /// interface.
        /// </summary>
        double? AxisMin { get; }
        double? AxisMax { get; }
        bool ShowMeasurementBar { get; set; }
        bool CanShowMeasurementBar { get; set; }
        bool ShowInjectionLines { get; set; }
        bool ShowQuadrantLabels { get; set; }
        Type ViewType { get; set; }

        /// <summary>
        /// The nine clear commands cover Y1, Y2 and X, each with a general, a Max and an Interval
        /// variant.
        /// </summary>
        RelayCommand ClearY1Command { get; }
        bool CanClearY1(object arg);
        void ExecuteClearY1(object arg);
        RelayCommand ClearY1MaxCommand { get; }
        bool CanClearY1Max(object arg);
        void ExecuteClearY1Max(object arg);
        RelayCommand ClearY1IntervalCommand { get; }
        bool CanClearY1Interval(object arg);
        void ExecuteClearY1Interval(object arg);
        RelayCommand ClearY2Command { get; }
        bool CanClearY2(object arg);
        void ExecuteClearY2(object arg);
        RelayCommand ClearY2MaxCommand { get; }
        bool CanClearY2Max(object arg);
        void ExecuteClearY2Max(object arg);
        RelayCommand ClearY2IntervalCommand { get; }
        bool CanClearY2Interval(object arg);
        void ExecuteClearY2Interval(object arg);
        RelayCommand ClearXCommand { get; }
        bool CanClearX(object arg);
        void ExecuteClearX(object arg);
        RelayCommand ClearXMaxCommand { get; }
        bool CanClearXMax(object arg);
        void ExecuteClearXMax(object arg);
        RelayCommand ClearXIntervalCommand { get; }
        bool CanClearXInterval(object arg);
        void ExecuteClearXInterval(object arg);
        /// <summary>
        /// Follows the same pattern as the clear commands: a RelayCommand property plus Can and
        /// Execute methods taking an object argument.
        /// </summary>
        RelayCommand ShowOptionsDialogCommand { get; }
        bool CanShowOptionsDialog(object arg);
        void ExecuteShowOptionsDialog(object arg);
    }
}
