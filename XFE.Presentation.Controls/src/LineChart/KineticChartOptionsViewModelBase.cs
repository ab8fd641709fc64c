/*
 * Holds the editable axis and display options of a line chart as bindable properties, plus relay
 * commands that clear ranges and open an options dialog. For Y1 and Y2, auto limits supplied from
 * outside and user limits remembered per DataName in dictionaries are swapped into Min and Max
 * whenever the auto-mode flags change. The X axis keeps separate linear and logarithmic user
 * limits, mirrors Min and Max as formatted strings, and is rescaled from HighDose and LowDose when
 * the scale mode changes. Many setters call UpdateCommands, so the commands must exist before
 * those setters run; Dispose sets them to null.
 */
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Controls.LineChart
{
    using System.Collections.Generic;

    public class KineticChartOptionsViewModelBase : ViewModelBase, IKineticChartOptionsViewModelBase
    {
        #region Constructor

        /// <summary>
        /// Order matters here. DataName gets a non-null value and the dictionaries exist before any
        /// setter reads them. The ten commands are built before the first setter that calls
        /// UpdateCommands, which is Y1ErrorBars; that setter would otherwise dereference a null
        /// command.
        /// </summary>
        public KineticChartOptionsViewModelBase()
            : base()
        {
            this.DataName = "";
            this._userY1Min = new Dictionary<string, double?>();
            this._userY1Max = new Dictionary<string, double?>();
            this._userY2Min = new Dictionary<string, double?>();
            this._userY2Max = new Dictionary<string, double?>();

            this.ClearY1Command = new RelayCommand(this.ExecuteClearY1, this.CanClearY1);
            this.ClearY1MaxCommand = new RelayCommand(this.ExecuteClearY1Max, this.CanClearY1Max);
            this.ClearY1IntervalCommand = new RelayCommand(this.ExecuteClearY1Interval, this.CanClearY1Interval);

            this.ClearY2Command = new RelayCommand(this.ExecuteClearY2, this.CanClearY2);
            this.ClearY2MaxCommand = new RelayCommand(this.ExecuteClearY2Max, this.CanClearY2Max);
            this.ClearY2IntervalCommand = new RelayCommand(this.ExecuteClearY2Interval, this.CanClearY2Interval);

            this.ClearXCommand = new RelayCommand(this.ExecuteClearX, this.CanClearX);
            this.ClearXMaxCommand = new RelayCommand(this.ExecuteClearXMax, this.CanClearXMax);
            this.ClearXIntervalCommand = new RelayCommand(this.ExecuteClearXInterval, this.CanClearXInterval);
            this.ShowOptionsDialogCommand = new RelayCommand(this.ExecuteShowOptionsDialog, this.CanShowOptionsDialog);

            this.XErrorBars = false;

            this.Y1ErrorBars = true;
            this.Y2ErrorBars = true;

            // XAutoMode's setter has no equality check, so this always runs. With _useLinearScale
            // still false, it copies the log auto limits (both 0 at this point) into XMin and XMax
            // and sets both strings to "0.00".
            this.XAutoMode = true;
            // Both Y auto flags start false, so these assignments take the switch path. Min and
            // Max take the auto limits, which are still 0, and the interval is cleared to null.
            this.Y1AutoMode = true;
            this.Y2AutoMode = true;

            this.Y1ShowMarkers = true;
            this.Y2ShowMarkers = true;

            // Interval limits start at int.MaxValue; this class only stores and notifies them.
            this.XIntervalMax = int.MaxValue;

            this.Y1IntervalMax = int.MaxValue;
            this.Y2IntervalMax = int.MaxValue;

            this.XAxisTitle = "Time (minutes)";
            this.Y1AxisTitle = "Y Axis";
            this.Y2AxisTitle = string.Empty;

            // The zero-line flags are only requests. ShowY1ZeroLine still reads false until
            // CanShowY1ZeroLine becomes true.
            this.ShowY1ZeroLine = true;
            this.ShowY2ZeroLine = false;
            this.XMin = 0;
            this.ShowMeasurementBar = true;
            this.ShowInjectionLines = true;
            this.ShowQuadrantLabels = true;
            // These two strings must match the literals that SelectedScaleMode compares against
            // and XAxisType assigns, because the selection is matched by text.
            var modes = new List<string> { "Linear", "Logarithmic" };
            this.AvailableScaleModes = modes;

            // _xAxisType still holds the enum's default value here. The scale flags are written to
            // their fields, not through UseLogScale and UseLinearScale, so no XAxisType cascade or
            // dose-range update runs. The SelectedScaleMode assignment then finds both flags
            // already equal and ends by resetting XAutoMode to true.
            if (this.XAxisType == NumericScaleMode.Logarithmic10)
            {
                this._useLogScale = true;
                this._useLinearScale = false;
                this.SelectedScaleMode = modes[1];
            }
            else
            {
                this._useLogScale = false;
                this._useLinearScale = true;
                this.SelectedScaleMode = modes[0];
            }
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Drops the command references before base disposal. After this, any setter that reaches
        /// UpdateCommands would hit null commands, so properties must not be changed on a disposed
        /// instance. Exceptions go to ExceptionHelper instead of propagating.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                this.ClearY1Command = null;
                this.ClearY1MaxCommand = null;
                this.ClearY1IntervalCommand = null;

                this.ClearY2Command = null;
                this.ClearY2MaxCommand = null;
                this.ClearY2IntervalCommand = null;

                this.ClearXCommand = null;
                this.ClearXMaxCommand = null;
                this.ClearXIntervalCommand = null;

                this.ShowOptionsDialogCommand = null;

                base.Dispose();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region  Properties

        /// <summary>
        /// Key into the four user-limit dictionaries. The constructor sets it to "", which the
        /// private UserY* accessors treat as no data set: reads give null and writes are dropped.
        /// It must not be null, because those accessors read its Length.
        /// </summary>
        private string _dataName;
        public string DataName
        {
            get { return this._dataName; }
            set { this._dataName = value; }
        }

        /// <summary>
        /// Per-DataName user minimum for Y1; a stored null means no user value. The public setter
        /// replaces the whole map.
        /// </summary>
        private Dictionary<string, double?> _userY1Min;
        public Dictionary<string, double?> UserY1MinValues
        {
            get { return this._userY1Min; }
            set { this._userY1Min = value; }
        }

        /// <summary>
        /// Same per-DataName map as UserY1MinValues, for the Y1 maximum.
        /// </summary>
        private Dictionary<string, double?> _userY1Max;
        public Dictionary<string, double?> UserY1MaxValues
        {
            get { return this._userY1Max; }
            set { this._userY1Max = value; }
        }

        /// <summary>
        /// Same per-DataName map, for the Y2 minimum.
        /// </summary>
        private Dictionary<string, double?> _userY2Min;
        public Dictionary<string, double?> UserY2MinValues
        {
            get { return this._userY2Min; }
            set { this._userY2Min = value; }
        }

        /// <summary>
        /// Same per-DataName map, for the Y2 maximum.
        /// </summary>
        private Dictionary<string, double?> _userY2Max;
        public Dictionary<string, double?> UserY2MaxValues
        {
            get { return this._userY2Max; }
            set { this._userY2Max = value; }
        }

        /// <summary>
        /// The current data set's Y1 user minimum, kept in _userY1Min under DataName. A missing
        /// entry reads as null, and a write adds or overwrites the entry. Example: with DataName
        /// "A", setting 5 stores {A: 5}; after DataName changes to "B", this reads null until B
        /// gets a value of its own.
        /// </summary>
        private double? UserY1Min
        {
            get
            {
                if (this.DataName.Length == 0 || !this._userY1Min.ContainsKey(this.DataName))
                {
                    return null;
                }

                return this._userY1Min[this.DataName];
            }

            set
            {
                // With no DataName nothing is remembered, so user limits persist only once a data
                // set is named.
                if (this.DataName.Length == 0)
                {
                    return;
                }

                if (!this._userY1Min.ContainsKey(this.DataName))
                {
                    this._userY1Min.Add(this.DataName, value);
                    return;
                }

                this._userY1Min[this.DataName] = value;
            }
        }

        /// <summary>
        /// Same per-DataName lookup as UserY1Min, over _userY1Max.
        /// </summary>
        private double? UserY1Max
        {
            get
            {
                if (this.DataName.Length == 0 || !this._userY1Max.ContainsKey(this.DataName))
                {
                    return null;
                }

                return this._userY1Max[this.DataName];
            }

            set
            {
                if (this.DataName.Length == 0)
                {
                    return;
                }

                if (!this._userY1Max.ContainsKey(this.DataName))
                {
                    this._userY1Max.Add(this.DataName, value);
                    return;
                }

                this._userY1Max[this.DataName] = value;
            }
        }

        /// <summary>
        /// Same per-DataName lookup as UserY1Min, over _userY2Min.
        /// </summary>
        private double? UserY2Min
        {
            get
            {
                if (this.DataName.Length == 0 || !this._userY2Min.ContainsKey(this.DataName))
                {
                    return null;
                }

                return this._userY2Min[this.DataName];
            }

            set
            {
                if (this.DataName.Length == 0)
                {
                    return;
                }

                if (!this._userY2Min.ContainsKey(this.DataName))
                {
                    this._userY2Min.Add(this.DataName, value);
                    return;
                }

                this._userY2Min[this.DataName] = value;
            }
        }

        /// <summary>
        /// Same per-DataName lookup as UserY1Min, over _userY2Max.
        /// </summary>
        private double? UserY2Max
        {
            get
            {
                if (this.DataName.Length == 0 || !this._userY2Max.ContainsKey(this.DataName))
                {
                    return null;
                }

                return this._userY2Max[this.DataName];
            }

            set
            {
                if (this.DataName.Length == 0)
                {
                    return;
                }

                if (!this._userY2Max.ContainsKey(this.DataName))
                {
                    this._userY2Max.Add(this.DataName, value);
                    return;
                }

                this._userY2Max[this.DataName] = value;
            }
        }

        /// <summary>
        /// Y1 minimum shown on the chart. In manual mode a non-null value is saved as the current
        /// data set's user minimum. Clearing to null leaves that saved value in place.
        /// </summary>
        private double? _y1Min;
        public double? Y1Min
        {
            get { return this._y1Min; }

            set
            {
                if (this._y1Min == value)
                    return;

                this._y1Min = value;

                if (this.Y1AutoMode == false)
                {
                    if (value != null)
                    {
                        this.UserY1Min = value;
                    }
                }

                // Whatever value arrives first seeds the user minimum when none is stored yet,
                // including an auto value pushed in by Y1AutoMin. Example: with DataName "A" in
                // auto mode, Y1AutoMin = 5 makes UserY1Min 5, and a later switch to manual mode
                // shows 5.
                if (this.UserY1Min == null)
                {
                    this.UserY1Min = value;
                }

                // UpdateCommands runs after the field is assigned, so the CanClear checks read the
                // new value.
                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1Min);
            }
        }

        /// <summary>
        /// Y1 maximum. It is stored and remembered exactly like Y1Min, and the Y1 interval is then
        /// kept no larger than the maximum.
        /// </summary>
        private double? _y1Max;
        public double? Y1Max
        {
            get { return this._y1Max; }

            set
            {
                if (this._y1Max == value)
                    return;

                this._y1Max = value;

                if (this.Y1AutoMode == false)
                {
                    if (value != null)
                    {
                        this.UserY1Max = value;
                    }
                }

                if (this.UserY1Max == null)
                {
                    this.UserY1Max = value;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1Max);

                // Lifted comparisons on nullable doubles are false when either side is null, so a
                // cleared max or interval leaves the interval alone. Example: with interval 20,
                // setting max to 10 makes the interval 10 through its own setter.
                if ((this.Y1Max < this.Y1Interval) && (this.Y1Max != null) && (this.Y1Interval != null))
                {
                    this.Y1Interval = this._y1Max;
                }
            }
        }

        /// <summary>
        /// Y1 major step; it reads 0 while unset. The first non-null assignment always stores 0,
        /// whatever the value, because the backing field is still null. Later values below 0.5 snap
        /// to 0. Example: 2 set first becomes 0, a second 2 is kept, and 0.3 becomes 0. Assigning
        /// null over a set value stores null, which again reads as 0.
        /// </summary>
        private double? _y1Major;
        public double? Y1Major
        {
            get
            {
                return this._y1Major ?? 0.0;
            }

            set
            {
                if (this._y1Major == value)
                    return;

                if (this._y1Major != null)
                {
                    this._y1Major = value < 0.5 ? 0.0 : value;
                }
                else
                {
                    this._y1Major = 0.0;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1Major);
            }
        }

        /// <summary>
        /// Y1 tick interval. Null means none is chosen, and switching into auto mode resets it to
        /// null.
        /// </summary>
        private double? _y1Interval;
        public double? Y1Interval
        {
            get { return this._y1Interval; }

            set
            {
                if (this._y1Interval == value)
                    return;

                this._y1Interval = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1Interval);

                // An interval above Y1Max is replaced by Y1Max through a second call to this
                // setter. That call sees the interval equal to the max and stops. Example: with
                // max 10, setting 15 makes listeners first see 15 and then 10.
                if ((this.Y1Interval > this.Y1Max) && (this.Y1Max != null) && (this.Y1Interval != null))
                {
                    this.Y1Interval = this.Y1Max;
                }
            }
        }

        private double? _y1Decimals;
        public double? Y1Decimals
        {
            get { return this._y1Decimals; }

            set
            {
                if (this._y1Decimals == value)
                    return;

                this._y1Decimals = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1Decimals);
            }
        }

        /// <summary>
        /// The constructor's assignment of true here is the first call into UpdateCommands.
        /// </summary>
        private bool _y1ErrorBars;
        public bool Y1ErrorBars
        {
            get
            {
                return this._y1ErrorBars;
            }

            set
            {
                if (this._y1ErrorBars == value)
                    return;

                this._y1ErrorBars = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1ErrorBars);
            }
        }

        private int _y1IntervalMax;
        public int Y1IntervalMax
        {
            get
            {
                return this._y1IntervalMax;
            }

            set
            {
                if (this._y1IntervalMax == value)
                    return;

                this._y1IntervalMax = value;

                this.RaisePropertyChanged(() => this.Y1IntervalMax);
            }
        }

        /// <summary>
        /// Switches Y1 between computed limits and user limits. Going manual seeds any missing user
        /// limit from the current auto limit. The backing fields are then written directly,
        /// bypassing the Y1Min and Y1Max setters with their seeding and clamping. Example: auto
        /// range 0 to 100 with no user values; manual shows 0 to 100; after Y1Max = 50, auto shows
        /// 100 again and manual returns to 50.
        /// </summary>
        private bool _y1AutoMode;
        public bool Y1AutoMode
        {
            get
            {
                return this._y1AutoMode;
            }

            set
            {
                if (this._y1AutoMode == value)
                    return;

                this._y1AutoMode = value;
                this.RaisePropertyChanged(() => this.Y1AutoMode);

                // Seeding needs a non-empty DataName. Without one, UserY1Min stays null and manual
                // mode shows no Y1 limits.
                if (this._y1AutoMode == false)
                {
                    if (this.UserY1Min == null)
                    {
                        this.UserY1Min = this.Y1AutoMin;
                    }

                    if (this.UserY1Max == null)
                    {
                        this.UserY1Max = this.Y1AutoMax;
                    }
                }

                this._y1Max = this._y1AutoMode ? this.Y1AutoMax : this.UserY1Max;
                this.RaisePropertyChanged(() => this.Y1Max);

                this._y1Min = this._y1AutoMode ? this.Y1AutoMin : this.UserY1Min;
                this.RaisePropertyChanged(() => this.Y1Min);

                // Entering auto mode also drops any chosen interval.
                if (this._y1AutoMode)
                {
                    this._y1Interval = null;
                    this.RaisePropertyChanged(() => this.Y1Interval);
                }
            }
        }

        /// <summary>
        /// Takes a computed Y1 maximum. There is no equality check, so each assignment applies
        /// again. Auto mode pushes the value to Y1Max; manual mode applies the stored user maximum
        /// or, when none exists, the auto value. Because this goes through the Y1Max setter, the
        /// first value can seed the user maximum and can clamp the interval.
        /// </summary>
        public double Y1AutoMax
        {
            get
            {
                return this._y1AutoMax;
            }

            set
            {
                this._y1AutoMax = value;

                if (this.Y1AutoMode)
                {
                    this.Y1Max = value;
                }
                else
                {
                    if (this.UserY1Max != null)
                    {
                        this.Y1Max = this.UserY1Max;
                    }
                    else
                    {
                        this.Y1Max = value;
                    }
                }

                // This notification is raised even when the Y1Max setter already notified or
                // returned early on an unchanged value.
                this.RaisePropertyChanged(() => this.Y1Max);
            }
        }

        /// <summary>
        /// Counterpart of Y1AutoMax for the minimum, with the same order of auto value, user value
        /// and fallback.
        /// </summary>
        public double Y1AutoMin
        {
            get
            {
                return this._y1AutoMin;
            }

            set
            {
                this._y1AutoMin = value;

                if (this.Y1AutoMode)
                {
                    this.Y1Min = value;
                }
                else
                {
                    if (this.UserY1Min != null)
                    {
                        this.Y1Min = this.UserY1Min;
                    }
                    else
                    {
                        this.Y1Min = value;
                    }
                }

                this.RaisePropertyChanged(() => this.Y1Min);
            }
        }

        /// <summary>
        /// Last computed limits for each axis. X keeps a linear pair and a log pair, and only the
        /// pair matching the current scale is copied into XMin and XMax.
        /// </summary>
        private double _y1AutoMax;
        private double _y1AutoMin;
        private double _y2AutoMax;
        private double _y2AutoMin;
        private double _xAutoMax;
        private double _xAutoMin;
        private double _xAutoLogMax;
        private double _xAutoLogMin;

        /// <summary>
        /// User X limits, kept separately per scale so that switching scale keeps each set. Unlike
        /// the Y axes, these are single values, not per-DataName maps.
        /// </summary>
        private double? _userXMax;
        private double? _userXMin;
        private double? _userLogXMax;
        private double? _userLogXMin;

        private bool? _y1ShowMarkers;
        public bool? Y1ShowMarkers
        {
            get
            {
                return this._y1ShowMarkers;
            }

            set
            {
                if (this._y1ShowMarkers == value)
                    return;

                this._y1ShowMarkers = value;

                this.RaisePropertyChanged(() => this.Y1ShowMarkers);
            }
        }

        /// <summary>
        /// The getter returns false while CanShowY1ZeroLine is false, but the setter still stores
        /// the request, so it reappears once the line is allowed.
        /// </summary>
        private bool _showY1ZeroLine;
        public bool ShowY1ZeroLine
        {
            get
            {
                if (!this.CanShowY1ZeroLine)
                {
                    return false;
                }

                return this._showY1ZeroLine;
            }

            set
            {
                if (this._showY1ZeroLine == value)
                    return;

                this._showY1ZeroLine = value;
                this.RaisePropertyChanged(() => this.ShowY1ZeroLine);
            }
        }

        private bool _y1PointToPoint;
        public bool Y1PointToPoint
        {
            get
            {
                return this._y1PointToPoint;
            }

            set
            {
                if (this._y1PointToPoint == value)
                    return;

                this._y1PointToPoint = value;

                this.RaisePropertyChanged(() => this.Y1PointToPoint);
            }
        }

        /// <summary>
        /// ShowY1ZeroLine's value depends on this flag, so both notifications are raised.
        /// </summary>
        private bool _canShowY1ZeroLine;
        public bool CanShowY1ZeroLine
        {
            get
            {
                return this._canShowY1ZeroLine;
            }

            set
            {
                if (this._canShowY1ZeroLine == value)
                    return;

                this._canShowY1ZeroLine = value;
                this.RaisePropertyChanged(() => this.CanShowY1ZeroLine);
                this.RaisePropertyChanged(() => this.ShowY1ZeroLine);
            }
        }

        private bool _showQuadrantLabels;
        public bool ShowQuadrantLabels
        {
            get
            {
                return this._showQuadrantLabels;
            }

            set
            {
                if (this._showQuadrantLabels == value)
                    return;

                this._showQuadrantLabels = value;

                this.RaisePropertyChanged(() => this.ShowQuadrantLabels);
            }
        }

        /// <summary>
        /// Y2 minimum, with the same remembering and seeding rules as Y1Min, against the Y2
        /// per-DataName map.
        /// </summary>
        private double? _y2Min;
        public double? Y2Min
        {
            get { return this._y2Min; }

            set
            {
                if (this._y2Min == value)
                    return;

                this._y2Min = value;

                if (this.Y2AutoMode == false)
                {
                    if (value != null)
                    {
                        this.UserY2Min = value;
                    }
                }

                if (this.UserY2Min == null)
                {
                    this.UserY2Min = value;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2Min);
            }
        }

        /// <summary>
        /// Y2 maximum. It mirrors Y1Max, including trimming Y2Interval down to the new maximum.
        /// </summary>
        private double? _y2Max;
        public double? Y2Max
        {
            get { return this._y2Max; }

            set
            {
                if (this._y2Max == value)
                    return;

                this._y2Max = value;

                if (this.Y2AutoMode == false)
                {
                    if (value != null)
                    {
                        this.UserY2Max = value;
                    }
                }

                if (this.UserY2Max == null)
                {
                    this.UserY2Max = value;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2Max);

                // Example: with interval 5, setting max to 2 makes the interval 2.
                if ((this.Y2Max < this.Y2Interval) && (this.Y2Max != null) && (this.Y2Interval != null))
                {
                    this.Y2Interval = this._y2Max;
                }
            }
        }

        /// <summary>
        /// Same snapping as Y1Major: the first non-null assignment stores 0, and later values under
        /// 0.5 become 0.
        /// </summary>
        private double? _y2Major;
        public double? Y2Major
        {
            get
            {
                return this._y2Major ?? 0.0;
            }

            set
            {
                if (this._y2Major == value)
                    return;

                if (this._y2Major != null)
                {
                    this._y2Major = value < 0.5 ? 0.0 : value;
                }
                else
                {
                    this._y2Major = 0.0;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2Major);
            }
        }

        private double? _y2Interval;
        public double? Y2Interval
        {
            get { return this._y2Interval; }

            set
            {
                if (this._y2Interval == value)
                    return;

                this._y2Interval = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2Interval);

                // The cap is applied as in Y1Interval, by a recursive call that stops once the
                // interval equals Y2Max.
                if ((this.Y2Interval > this.Y2Max) && (this.Y2Max != null) && (this.Y2Interval != null))
                {
                    this.Y2Interval = this.Y2Max;
                }
            }
        }

        private double? _y2Decimals;
        public double? Y2Decimals
        {
            get { return this._y2Decimals; }

            set
            {
                if (this._y2Decimals == value)
                    return;

                this._y2Decimals = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2Decimals);
            }
        }

        private bool _y2ErrorBars;
        public bool Y2ErrorBars
        {
            get
            {
                return this._y2ErrorBars;
            }

            set
            {
                if (this._y2ErrorBars == value)
                    return;

                this._y2ErrorBars = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2ErrorBars);
            }
        }

        private int _y2IntervalMax;
        public int Y2IntervalMax
        {
            get
            {
                return this._y2IntervalMax;
            }

            set
            {
                if (this._y2IntervalMax == value)
                    return;

                this._y2IntervalMax = value;

                this.RaisePropertyChanged(() => this.Y2IntervalMax);
            }
        }

        /// <summary>
        /// Switches Y2 between auto limits and user limits. Unlike Y1AutoMode, it does not seed
        /// missing user limits, so a limit with no stored user value becomes null in manual mode.
        /// Example: with nothing stored for the current DataName, switching auto off sets Y2Max and
        /// Y2Min to null. The flag's own notification comes after Max and Min.
        /// </summary>
        private bool _y2AutoMode;
        public bool Y2AutoMode
        {
            get
            {
                return this._y2AutoMode;
            }

            set
            {
                if (this._y2AutoMode == value)
                    return;

                this._y2AutoMode = value;

                this._y2Max = this._y2AutoMode ? this.Y2AutoMax : this.UserY2Max;
                this.RaisePropertyChanged(() => this.Y2Max);

                this._y2Min = this._y2AutoMode ? this.Y2AutoMin : this.UserY2Min;
                this.RaisePropertyChanged(() => this.Y2Min);

                this.RaisePropertyChanged(() => this.Y2AutoMode);

                if (this._y2AutoMode)
                {
                    this._y2Interval = null;
                    this.RaisePropertyChanged(() => this.Y2Interval);
                }
            }
        }

        /// <summary>
        /// Counterpart of Y1AutoMax for Y2. Auto mode applies the value; manual mode applies the
        /// user maximum or falls back to the value.
        /// </summary>
        public double Y2AutoMax
        {
            get
            {
                return this._y2AutoMax;
            }

            set
            {
                this._y2AutoMax = value;

                if (this.Y2AutoMode)
                {
                    this.Y2Max = value;
                }
                else
                {
                    if (this.UserY2Max != null)
                    {
                        this.Y2Max = this.UserY2Max;
                    }
                    else
                    {
                        this.Y2Max = value;
                    }
                }

                this.RaisePropertyChanged(() => this.Y2Max);
            }
        }

        /// <summary>
        /// Counterpart of Y1AutoMin for Y2, with the same three cases.
        /// </summary>
        public double Y2AutoMin
        {
            get
            {
                return this._y2AutoMin;
            }

            set
            {
                this._y2AutoMin = value;

                if (this.Y2AutoMode)
                {
                    this.Y2Min = value;
                }
                else
                {
                    if (this.UserY2Min != null)
                    {
                        this.Y2Min = this.UserY2Min;
                    }
                    else
                    {
                        this.Y2Min = value;
                    }
                }

                this.RaisePropertyChanged(() => this.Y2Min);
            }
        }

        private string _y2AxisTitle;
        public string Y2AxisTitle
        {
            get
            {
                return this._y2AxisTitle;
            }

            set
            {
                if (this._y2AxisTitle == value)
                    return;

                this._y2AxisTitle = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y2AxisTitle);
            }
        }

        private bool? _y2ShowMarkers;
        public bool? Y2ShowMarkers
        {
            get
            {
                return this._y2ShowMarkers;
            }

            set
            {
                if (this._y2ShowMarkers == value)
                    return;

                this._y2ShowMarkers = value;

                this.RaisePropertyChanged(() => this.Y2ShowMarkers);
            }
        }

        private bool _y2PointToPoint;
        public bool Y2PointToPoint
        {
            get
            {
                return this._y2PointToPoint;
            }

            set
            {
                if (this._y2PointToPoint == value)
                    return;

                this._y2PointToPoint = value;

                this.RaisePropertyChanged(() => this.Y2PointToPoint);
            }
        }

        /// <summary>
        /// Gated by CanShowY2ZeroLine in the same way as ShowY1ZeroLine; the constructor requests
        /// false.
        /// </summary>
        private bool _showY2ZeroLine;
        public bool ShowY2ZeroLine
        {
            get
            {
                if (!this.CanShowY2ZeroLine)
                {
                    return false;
                }

                return this._showY2ZeroLine;
            }

            set
            {
                if (this._showY2ZeroLine == value)
                    return;

                this._showY2ZeroLine = value;
                this.RaisePropertyChanged(() => this.ShowY2ZeroLine);
            }
        }

        /// <summary>
        /// Raises both notifications because ShowY2ZeroLine reads this flag.
        /// </summary>
        private bool _canShowY2ZeroLine;
        public bool CanShowY2ZeroLine
        {
            get
            {
                return this._canShowY2ZeroLine;
            }

            set
            {
                if (this._canShowY2ZeroLine == value)
                    return;

                this._canShowY2ZeroLine = value;
                this.RaisePropertyChanged(() => this.CanShowY2ZeroLine);
                this.RaisePropertyChanged(() => this.ShowY2ZeroLine);
            }
        }

        /// <summary>
        /// X minimum. In manual mode the value goes into the user slot of whichever scale flag is
        /// set, and the two flags are tested separately. The display string is then regenerated:
        /// 0.005 gives "5.00e-3" and null gives an empty string.
        /// </summary>
        private double? _xMin;
        public double? XMin
        {
            get { return this._xMin; }

            set
            {
                if (this._xMin == value)
                    return;

                this._xMin = value;

                // Null is stored too, so clearing in manual mode erases the saved user minimum for
                // that scale.
                if (this.XAutoMode == false)
                {
                    if (this.UseLinearScale)
                    {
                        this._userXMin = value;
                    }

                    if (this.UseLogScale)
                    {
                        this._userLogXMin = value;
                    }
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMin);

                // _xMinString is written directly because the XMinString setter would parse the
                // formatted text back into XMin.
                this._xMinString = this.GetEString(this.XMin);
                this.RaisePropertyChanged(() => this.XMinString);
            }
        }

        private string _xMinString;
        public string XMinString
        {
            get
            {
                return this._xMinString;
            }

            set
            {
                if (this._xMinString == value)
                    return;

                this._xMinString = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMinString);

                // Writing _xMin directly leaves the entered text as typed; the XMin setter would
                // replace it with GetEString's format.
                this._xMin = Convert.ToDouble(this.XMinString);

                if (this.XAutoMode == false)
                {
                    if (this.UseLinearScale)
                    {
                        this._userXMin = this._xMin;
                    }
                    else
                    {
                        this._userLogXMin = this._xMin;
                    }
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMin);
            }
        }

        /// <summary>
        /// X maximum. It behaves like XMin, except that the user slot is chosen as linear or else
        /// log. The string is regenerated with GetEString, so 12345 gives "1.23e+4".
        /// </summary>
        private double? _xMax;
        public double? XMax
        {
            get { return this._xMax; }

            set
            {
                if (this._xMax == value)
                    return;

                this._xMax = value;

                if (this.XAutoMode == false)
                {
                    if (this.UseLinearScale)
                    {
                        this._userXMax = value;
                    }
                    else
                    {
                        this._userLogXMax = value;
                    }
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMax);

                this._xMaxString = this.GetEString(this.XMax);
                this.RaisePropertyChanged(() => this.XMaxString);
            }
        }

        private string _xMaxString;
        /// <summary>
        /// Text form of XMax, parsed back in the same way as XMinString, with the slot chosen as
        /// linear or else log.
        /// </summary>
        public string XMaxString
        {
            get
            {
                return this._xMaxString;
            }

            set
            {
                if (this._xMaxString == value)
                    return;

                this._xMaxString = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMaxString);

                this._xMax = Convert.ToDouble(this.XMaxString);

                if (this.XAutoMode == false)
                {
                    if (this.UseLinearScale)
                    {
                        this._userXMax = this._xMax;
                    }
                    else
                    {
                        this._userLogXMax = this._xMax;
                    }
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMax);
            }
        }

        /// <summary>
        /// Applies text typed into the X maximum field while the user may still be mid-entry.
        /// Incomplete forms are ignored, and a parse failure is swallowed with XMax unchanged. Only
        /// backing fields are written, so XMaxString keeps the typed text. The new value then
        /// pushes XMin down if the pair would be invalid. Null input is not accepted, since ToUpper
        /// would throw.
        /// </summary>
        public void UpdateXAxisMax(string valurString)
        {
            //Don't update when the user is entering text.
            if (valurString == "." || valurString == "," || valurString == "e" || valurString == "E" || valurString == "-" || valurString == "")
            {
                return;
            }

            // Upper-casing lets one check cover both 'e' and 'E'.
            valurString = valurString.ToUpper();

            // Text whose first E is its last character, such as "1.5E", is an exponent still being
            // typed.
            if (valurString.Contains("E") && valurString.IndexOf('E') == valurString.Length - 1)
            {
                return;
            }

            // Likewise a first '-' at the end, as in "1E-", waits for more digits.
            if (valurString.Contains("-") && valurString.IndexOf('-') == valurString.Length - 1)
            {
                return;
            }

            try
            {
                this._xMax = Convert.ToDouble(valurString);
            }
            catch (Exception)
            {
                return;
            }

            if (this.XAutoMode == false)
            {
                if (this.UseLinearScale)
                {
                    this._userXMax = this._xMax;
                }
                else
                {
                    this._userLogXMax = this._xMax;
                }
            }

            this.RaisePropertyChanged(() => this.XMax);

            // Log scale needs at least a factor of ten. If the maximum is not above ten times the
            // minimum, the minimum becomes a hundredth of the maximum. Example: min 1 and max
            // typed as 5; since 5 <= 10, min becomes 0.05.
            if (this.UseLogScale)
            {
                if (this._xMax <= (this._xMin * 10))
                {
                    this._xMin = this._xMax / 100;

                    // In manual mode the moved minimum is saved to the log user slot too, so
                    // auto-mode switches keep the adjusted pair.
                    if (this.XAutoMode == false)
                    {
                        this._userLogXMin = this._xMin;
                    }

                    this.RaisePropertyChanged(() => this.XMin);
                    this._xMinString = this.GetEString(this.XMin);
                    this.RaisePropertyChanged(() => this.XMinString);
                }
            }
            else
            {
                // Linear scale only needs max above min; otherwise min is set 0.01 below max.
                // Example: min 5 and max typed as 3 make min 2.99. A null _xMin makes both
                // comparisons false, so nothing is adjusted.
                if (this._xMax <= this._xMin)
                {
                    this._xMin = this._xMax - .01;

                    if (this.XAutoMode == false)
                    {
                        this._userXMin = this._xMin;
                    }

                    this.RaisePropertyChanged(() => this.XMin);
                    this._xMinString = this.GetEString(this.XMin);
                    this.RaisePropertyChanged(() => this.XMinString);
                }
            }

            this.UpdateCommands();
        }

        /// <summary>
        /// Same parsing rules as UpdateXAxisMax, for the X minimum. Commands are refreshed before
        /// the range adjustment, not after it, and the adjustment pushes XMax up instead of pushing
        /// XMin down.
        /// </summary>
        public void UpdateXAxisMin(string valurString)
        {
            //Don't update when the user is entering text.
            if (valurString == "." || valurString == "," || valurString == "e" || valurString == "E" || valurString == "-" || valurString == "")
            {
                return;
            }
            valurString = valurString.ToUpper();

            if (valurString.Contains("E") && valurString.IndexOf('E') == valurString.Length - 1)
            {
                return;
            }

            if (valurString.Contains("-") && valurString.IndexOf('-') == valurString.Length - 1)
            {
                return;
            }

            try
            {
                this._xMin = Convert.ToDouble(valurString);
            }
            catch (Exception)
            {
                return;
            }

            if (this.XAutoMode == false)
            {
                if (this.UseLinearScale)
                {
                    this._userXMin = this._xMin;
                }
                else
                {
                    this._userLogXMin = this._xMin;
                }
            }

            this.UpdateCommands();
            this.RaisePropertyChanged(() => this.XMin);

            // Example on log scale: max 15 and min typed as 2; since 2 >= 1.5, max becomes 200, a
            // span of a factor of 100.
            if (this.UseLogScale)
            {
                if (this._xMin >= (this._xMax / 10))
                {
                    this._xMax = this._xMin * 100;

                    // The raised maximum is saved to the log user slot in manual mode, matching
                    // UpdateXAxisMax.
                    if (this.XAutoMode == false)
                    {
                        this._userLogXMax = this._xMax;
                    }

                    this.RaisePropertyChanged(() => this.XMax);
                    this._xMaxString = this.GetEString(this.XMax);
                    this.RaisePropertyChanged(() => this.XMaxString);
                }
            }
            else
            {
                // Example on linear scale: max 5 and min typed as 5 make max 5.01.
                if (this._xMin >= this._xMax)
                {
                    this._xMax = this._xMin + .01;

                    if (this.XAutoMode == false)
                    {
                        this._userXMax = this._xMax;
                    }

                    this.RaisePropertyChanged(() => this.XMax);
                    this._xMaxString = this.GetEString(this.XMax);
                    this.RaisePropertyChanged(() => this.XMaxString);
                }
            }
        }

        /// <summary>
        /// X major step with the same snapping as Y1Major. Afterwards XMinor follows it on a log
        /// axis and is set to 0 on a linear one.
        /// </summary>
        private double? _xMajor;
        public double? XMajor
        {
            get
            {
                return this._xMajor ?? 0.0;
            }

            set
            {
                if (this._xMajor == value)
                    return;

                if (this._xMajor != null)
                {
                    this._xMajor = value < 0.5 ? 0.0 : value;
                }
                else
                {
                    this._xMajor = 0.0;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMajor);

                if (this.XAxisType == NumericScaleMode.Logarithmic10)
                {
                    this.XMinor = this.XMajor;
                }
                else
                {
                    this.XMinor = 0.0;
                }
            }
        }

        /// <summary>
        /// X minor step with the same snapping as the majors, so its first non-null assignment,
        /// including one made from XMajor, stores 0.
        /// </summary>
        private double? _xMinor;
        public double? XMinor
        {
            get
            {
                return this._xMinor ?? 0.0;
            }

            set
            {
                if (this._xMinor == value)
                    return;

                if (this._xMinor != null)
                {
                    this._xMinor = value < 0.5 ? 0.0 : value;
                }
                else
                {
                    this._xMinor = 0.0;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XMinor);
            }
        }

        /// <summary>
        /// Switches X between auto limits and user limits. There is no equality check, so every
        /// assignment, even a repeated true, applies the limits again and regenerates both strings;
        /// SelectedScaleMode's assignment of true therefore always resets the range. Leaving auto
        /// mode seeds each still-null user slot, linear and log, from its auto counterpart.
        /// </summary>
        private bool _xAutoMode;
        public bool XAutoMode
        {
            get
            {
                return this._xAutoMode;
            }

            set
            {
                this._xAutoMode = value;
                this.RaisePropertyChanged(() => this.XAutoMode);

                if (this._xAutoMode == false)
                {
                    if (this._userXMin == null)
                    {
                        this._userXMin = this.XAutoMin;
                    }
                    if (this._userXMax == null)
                    {
                        this._userXMax = this.XAutoMax;
                    }
                    if (this._userLogXMax == null)
                    {
                        this._userLogXMax = this.XAutoLogMax;
                    }
                    if (this._userLogXMin == null)
                    {
                        this._userLogXMin = this.XAutoLogMin;
                    }
                }

                // UseLinearScale picks the pair of slots, and any state with linear off reads the
                // log pair.
                if (this.UseLinearScale)
                {
                    this._xMax = this._xAutoMode ? this.XAutoMax : this._userXMax;
                }
                else
                {
                    this._xMax = this._xAutoMode ? this.XAutoLogMax : this._userLogXMax;
                }

                this.RaisePropertyChanged(() => this.XMax);

                this._xMaxString = this.GetEString(this.XMax);
                this.RaisePropertyChanged(() => this.XMaxString);

                if (this.UseLinearScale)
                {
                    this._xMin = this._xAutoMode ? this.XAutoMin : this._userXMin;
                }
                else
                {
                    this._xMin = this._xAutoMode ? this.XAutoLogMin : this._userLogXMin;
                }

                this.RaisePropertyChanged(() => this.XMin);

                this._xMinString = this.GetEString(this.XMin);
                this.RaisePropertyChanged(() => this.XMinString);
            }
        }

        /// <summary>
        /// Takes the computed linear maximum. It is always stored but applied only while linear
        /// scale is on. A null XMax goes through the XMax setter, which in manual mode also saves
        /// the value as the user maximum. Auto mode then overwrites the backing field. In manual
        /// mode with a limit already set, nothing visible changes.
        /// </summary>
        public double XAutoMax
        {
            get
            {
                return this._xAutoMax;
            }

            set
            {
                this._xAutoMax = value;

                if (this.UseLinearScale)
                {
                    bool changed = false;

                    if (this._xMax == null)
                    {
                        changed = true;
                        this.XMax = value;
                    }
                    if (this.XAutoMode)
                    {
                        changed = true;
                        this._xMax = value;
                    }

                    // XMax is notified whether or not anything changed, but the string is
                    // regenerated only when something did.
                    this.RaisePropertyChanged(() => this.XMax);

                    if (changed)
                    {
                        this._xMaxString = this.GetEString(this.XMax);
                        this.RaisePropertyChanged(() => this.XMaxString);
                    }
                }
            }
        }

        /// <summary>
        /// Linear-minimum counterpart of XAutoMax, with the same null, auto and manual cases.
        /// </summary>
        public double XAutoMin
        {
            get
            {
                return this._xAutoMin;
            }

            set
            {
                this._xAutoMin = value;

                if (this.UseLinearScale)
                {
                    bool changed = false;
                    if (this._xMin == null)
                    {
                        this.XMin = value;
                        changed = true;
                    }
                    if (this.XAutoMode)
                    {
                        this._xMin = value;
                        changed = true;
                    }

                    this.RaisePropertyChanged(() => this.XMin);

                    if (changed)
                    {
                        this._xMinString = this.GetEString(this.XMin);
                        this.RaisePropertyChanged(() => this.XMinString);
                    }
                }
            }
        }

        /// <summary>
        /// Log-scale maximum with the same rules as XAutoMax, but gated on UseLogScale. Linear and
        /// log auto limits can therefore both be assigned without disturbing each other.
        /// </summary>
        public double XAutoLogMax
        {
            get
            {
                return this._xAutoLogMax;
            }

            set
            {
                this._xAutoLogMax = value;

                if (this.UseLogScale)
                {
                    bool changed = false;

                    if (this._xMax == null)
                    {
                        changed = true;
                        this.XMax = value;
                    }
                    if (this.XAutoMode)
                    {
                        changed = true;
                        this._xMax = value;
                    }

                    this.RaisePropertyChanged(() => this.XMax);

                    if (changed)
                    {
                        this._xMaxString = this.GetEString(this.XMax);
                        this.RaisePropertyChanged(() => this.XMaxString);
                    }
                }
            }
        }

        /// <summary>
        /// Log-scale counterpart of XAutoMin.
        /// </summary>
        public double XAutoLogMin
        {
            get
            {
                return this._xAutoLogMin;
            }

            set
            {
                this._xAutoLogMin = value;

                if (this.UseLogScale)
                {
                    bool changed = false;
                    if (this._xMin == null)
                    {
                        this.XMin = value;
                        changed = true;
                    }
                    if (this.XAutoMode)
                    {
                        this._xMin = value;
                        changed = true;
                    }

                    this.RaisePropertyChanged(() => this.XMin);

                    if (changed)
                    {
                        this._xMinString = this.GetEString(this.XMin);
                        this.RaisePropertyChanged(() => this.XMinString);
                    }
                }
            }
        }
        /// <summary>
        /// X interval with a floor of 1. From null, any value under 1 becomes 1.0. From a set
        /// value, anything under 1 clears it to null, and so does null. Example: null then 0.5
        /// gives 1.0, a second 0.5 gives null, and 3 is kept.
        /// </summary>
        private double? _xInterval;
        public double? XInterval
        {
            get { return this._xInterval; }

            set
            {
                if (this._xInterval == value)
                    return;

                if (this._xInterval == null && value < 1.0)
                {
                    this._xInterval = 1.0;
                }
                else
                {
                    this._xInterval = value < 1.0 ? null : value;
                }

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XInterval);
            }
        }

        private double? _xDecimals;
        public double? XDecimals
        {
            get { return this._xDecimals; }

            set
            {
                if (this._xDecimals == value)
                    return;

                this._xDecimals = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XDecimals);
            }
        }

        private bool _xErrorBars;
        public bool XErrorBars
        {
            get
            {
                return this._xErrorBars;
            }

            set
            {
                if (this._xErrorBars == value)
                    return;

                this._xErrorBars = value;

                this.RaisePropertyChanged(() => this.XErrorBars);
            }
        }

        private int _xIntervalMax;
        public int XIntervalMax
        {
            get
            {
                return this._xIntervalMax;
            }

            set
            {
                if (this._xIntervalMax == value)
                    return;

                this._xIntervalMax = value;

                this.RaisePropertyChanged(() => this.XIntervalMax);
            }
        }

        private string _graphTitle;
        public string GraphTitle
        {
            get
            {
                return this._graphTitle;
            }

            set
            {
                if (this._graphTitle == value)
                    return;

                this._graphTitle = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.GraphTitle);
            }
        }

        private bool _showDateInTitle;
        public bool ShowDateInTitle
        {
            get
            {
                return this._showDateInTitle;
            }

            set
            {
                if (this._showDateInTitle == value)
                    return;

                this._showDateInTitle = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.ShowDateInTitle);
            }
        }

        private string _xAxisTitle;
        public string XAxisTitle
        {
            get
            {
                return this._xAxisTitle;
            }

            set
            {
                if (this._xAxisTitle == value)
                    return;

                this._xAxisTitle = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.XAxisTitle);
            }
        }

        private string _y1AxisTitle;
        public string Y1AxisTitle
        {
            get
            {
                return this._y1AxisTitle;
            }

            set
            {
                if (this._y1AxisTitle == value)
                    return;

                this._y1AxisTitle = value;

                this.UpdateCommands();
                this.RaisePropertyChanged(() => this.Y1AxisTitle);
            }
        }

        /// <summary>
        /// X scale type, kept in step with UseLinearScale, UseLogScale and SelectedScaleMode, which
        /// all assign one another. The field is written first, so when UseLogScale or
        /// UseLinearScale assigns XAxisType back, that call meets the equality check and stops. The
        /// SelectedScaleMode step ends by resetting XAutoMode.
        /// </summary>
        private NumericScaleMode _xAxisType;
        public NumericScaleMode XAxisType
        {
            get
            {
                return this._xAxisType;
            }

            set
            {
                if (this._xAxisType == value)
                    return;

                this._xAxisType = value;

                if (value == NumericScaleMode.Logarithmic10)
                {
                    this.XMinor = this.XMajor;
                    this.UseLinearScale = false;
                    this.UseLogScale = true;
                    this.SelectedScaleMode = "Logarithmic";
                }
                else
                {
                    this.UseLinearScale = true;
                    this.UseLogScale = false;
                    this.XMinor = 0.0;
                    this.SelectedScaleMode = "Linear";
                }

                this.RaisePropertyChanged(() => this.XAxisType);
                // The mode is also written to AxisType.ScaleMode after listeners have been
                // notified.
                AxisType.ScaleMode = value;
            }
        }

        /// <summary>
        /// Linear-scale flag. Turning it on sets XAxisType to Linear, which clears UseLogScale;
        /// turning it off changes only this flag. Either way the dose-based auto range is
        /// recomputed. Example: from log, setting true runs XAxisType's cascade: UseLogScale
        /// becomes false, XMinor 0, and SelectedScaleMode "Linear" with an auto reset. The range is
        /// then recomputed once more here.
        /// </summary>
        private bool _useLinearScale;
        public bool UseLinearScale
        {
            get
            {
                return this._useLinearScale;
            }

            set
            {
                if (this._useLinearScale == value)
                {
                    return;
                }

                // Assigned before the XAxisType call, so that call's nested UseLinearScale = true
                // returns at the equality check.
                this._useLinearScale = value;
                if (value)
                {
                    this.XAxisType = NumericScaleMode.Linear;
                }

                this.RaisePropertyChanged(() => this.UseLinearScale);
                this.UpdateDoseAxisRange();
            }
        }

        /// <summary>
        /// Log-scale flag, the mirror of UseLinearScale. The constructor replaces its initial true
        /// with the value that matches XAxisType.
        /// </summary>
        private bool _useLogScale = true;
        public bool UseLogScale
        {
            get
            {
                return this._useLogScale;
            }

            set
            {
                if (this._useLogScale == value)
                {
                    return;
                }

                this._useLogScale = value;

                if (value)
                {
                    this.XAxisType = NumericScaleMode.Logarithmic10;
                }

                this.RaisePropertyChanged(() => this.UseLogScale);
                this.UpdateDoseAxisRange();
            }
        }

        private List<string> _availableScales;
        public List<string> AvailableScaleModes
        {
            get
            {
                return this._availableScales;
            }

            set
            {
                if (this._availableScales == value)
                {
                    return;
                }

                this._availableScales = value;
                this.RaisePropertyChanged(() => this.AvailableScaleModes);
            }
        }

        /// <summary>
        /// Scale chosen by text. "Linear" selects linear, and every other string, including null,
        /// selects log. After notifying, it sets XAutoMode to true, so any scale change made here
        /// shows the auto X range; the user slots themselves are kept.
        /// </summary>
        private string _selectedScaleMode;
        public string SelectedScaleMode
        {
            get
            {
                return this._selectedScaleMode;
            }

            set
            {
                if (this._selectedScaleMode == value)
                {
                    return;
                }

                this._selectedScaleMode = value;

                if (this._selectedScaleMode == "Linear")
                {
                    this.UseLinearScale = true;
                    this.UseLogScale = false;
                }
                else
                {
                    this.UseLinearScale = false;
                    this.UseLogScale = true;
                }

                this.RaisePropertyChanged(() => this.SelectedScaleMode);
                this.RaisePropertyChanged(() => this.XMin);
                this.RaisePropertyChanged(() => this.XMax);

                this.RaisePropertyChanged(() => this.XMinString);
                this.RaisePropertyChanged(() => this.XMaxString);
                this.XAutoMode = true;
            }
        }

        /// <summary>
        /// Dose bounds used by UpdateDoseAxisRange. They are plain properties without notification,
        /// so new values take effect only when the range is next recomputed on a scale change.
        /// </summary>
        public double HighDose { get; set; }
        public double LowDose { get; set; }

        /// <summary>
        /// Derives the X auto limits from the doses. Log: max is HighDose times LogBase and min is
        /// LowDose, so 50 and 2 with base 10 give 2 to 500. Linear: max is HighDose plus 10 percent
        /// and min is 0, so 50 gives 0 to 55. The XAuto setters apply these only when the matching
        /// scale flag is on.
        /// </summary>
        private void UpdateDoseAxisRange()
        {
            if (this.XAxisType == NumericScaleMode.Logarithmic10)
            {
                this.XAutoLogMax = this.HighDose * this.LogBase;
                this.XAutoLogMin = this.LowDose;
            }
            else
            {
                this.XAutoMax = this.HighDose + ((this.HighDose) * .1);
                this.XAutoMin = 0;
            }

        }

        /// <summary>
        /// Multiplier for the log-scale auto maximum; it defaults to 10.
        /// </summary>
        private int _logBase = 10;
        public int LogBase
        {
            get
            {
                return this._logBase;
            }

            set
            {
                if (this._logBase == value)
                {
                    return;
                }

                this._logBase = value;
                this.RaisePropertyChanged(() => this.LogBase);
            }
        }

        private bool _canShowPointToPoint;
        public bool CanShowPointToPoint
        {
            get
            {
                return this._canShowPointToPoint;
            }

            set
            {
                if (this._canShowPointToPoint == value)
                {
                    return;
                }

                this._canShowPointToPoint = value;
                this.RaisePropertyChanged(() => this.CanShowPointToPoint);
            }
        }

        /// <summary>
        /// The value-line flags default to true and are only stored and notified here.
        /// </summary>
        private bool _showXValueLines = true;
        public bool ShowXValueLines
        {
            get
            {
                return this._showXValueLines;
            }

            set
            {
                if (this._showXValueLines != value)
                {
                    this._showXValueLines = value;
                    this.RaisePropertyChanged(() => this.ShowXValueLines);
                }
            }
        }

        private bool _showYValueLines = true;
        public bool ShowYValueLines
        {
            get
            {
                return this._showYValueLines;
            }

            set
            {
                if (this._showYValueLines != value)
                {
                    this._showYValueLines = value;
                    this.RaisePropertyChanged(() => this.ShowYValueLines);
                }
            }
        }

        /// <summary>
        /// Read from ConfigurationService on every access, with no caching and no change
        /// notification.
        /// </summary>
        public double? AxisMin { get => ConfigurationService.Get<double>(ConfigurationSetting.KineticsAreaGraphAxisMin); }
        public double? AxisMax { get => ConfigurationService.Get<double>(ConfigurationSetting.KineticsAreaGraphAxisMax); }

        #endregion

        #region Methods

        /// <summary>
        /// Forces the commands to update their state based on the state of their underlying ViewModel.
        /// </summary>
        public override void UpdateCommands()
        {
            // Every command is dereferenced, so this is valid only between construction and
            // Dispose.
            this.ClearY1Command.OnCanExecuteChanged();
            this.ClearY1MaxCommand.OnCanExecuteChanged();
            this.ClearY1IntervalCommand.OnCanExecuteChanged();

            this.ClearY2Command.OnCanExecuteChanged();
            this.ClearY2MaxCommand.OnCanExecuteChanged();
            this.ClearY2IntervalCommand.OnCanExecuteChanged();

            this.ClearXCommand.OnCanExecuteChanged();
            this.ClearXMaxCommand.OnCanExecuteChanged();
            this.ClearXIntervalCommand.OnCanExecuteChanged();

            this.ShowOptionsDialogCommand.OnCanExecuteChanged();
        }

        #endregion

        #region  Commands

        #region Command - ClearY1Command

        /// <summary>
        /// Gets the ClearY1Command command.
        /// </summary>
        public RelayCommand ClearY1Command { get; private set; }

        /// <summary>
        /// Determines if the ClearY1 command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY1(object arg)
        {
            // Clearing both Y1 limits is always enabled, unlike the Max and Interval clears.
            return true;
        }

        /// <summary>
        /// Details the ClearY1 command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY1(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY1Min;");

                // Through the setters, null is not saved as a user limit in manual mode. The
                // remembered per-DataName values therefore survive and return on the next switch
                // of Y1AutoMode.
                this.Y1Min = null;
                this.Y1Max = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearY1MaxCommand

        /// <summary>
        /// Gets the ClearY1Max command.
        /// </summary>
        public RelayCommand ClearY1MaxCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearY1Max command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY1Max(object arg)
        {
            // Starting from false means a check that throws leaves the command disabled.
            bool canExecute = false;

            try
            {
                // Enabled only while a Y1 maximum is shown; the UpdateCommands call in the Y1Max
                // setter keeps this current.
                canExecute = (this.Y1Max != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearY1Max command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY1Max(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY1Max;");
                // Goes through the setter, so a null max skips the interval clamp and keeps the
                // stored user maximum.
                this.Y1Max = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearY1IntervalCommand

        /// <summary>
        /// Gets the ClearY1Interaval command.
        /// </summary>
        public RelayCommand ClearY1IntervalCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearY1Interval command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY1Interval(object arg)
        {
            bool canExecute = false;

            try
            {
                // Enabled only while a Y1 interval is set.
                canExecute = (this.Y1Interval != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearY1Interaval command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY1Interval(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY1Interval;");

                // A null interval skips the clamp against Y1Max.
                this.Y1Interval = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearY2Command

        /// <summary>
        /// Gets the ClearY2Command command.
        /// </summary>
        public RelayCommand ClearY2Command { get; private set; }

        /// <summary>
        /// Determines if the ClearY2 command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY2(object arg)
        {
            return true;
        }

        /// <summary>
        /// Details the ClearY2 command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY2(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY2Min;");
                // As with Y1, the user limits stored per DataName are kept.
                this.Y2Min = null;
                this.Y2Max = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearY2MaxCommand

        /// <summary>
        /// Gets the ClearY2Max command.
        /// </summary>
        public RelayCommand ClearY2MaxCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearY2Max command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY2Max(object arg)
        {
            bool canExecute = false;

            try
            {
                // Enabled only while a Y2 maximum is shown.
                canExecute = (this.Y2Max != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearY2Max command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY2Max(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY2Max;");

                this.Y2Max = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearY2IntervalCommand

        /// <summary>
        /// Gets the ClearY2Interval command.
        /// </summary>
        public RelayCommand ClearY2IntervalCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearY2Interval command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearY2Interval(object arg)
        {
            bool canExecute = false;

            try
            {
                // Enabled only while a Y2 interval is set.
                canExecute = (this.Y2Interval != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearY2Interval command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearY2Interval(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearY2Interval;");

                this.Y2Interval = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearXCommand

        /// <summary>
        /// Gets the ClearXCommand command.
        /// </summary>
        public RelayCommand ClearXCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearX command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearX(object arg)
        {
            return true;
        }

        /// <summary>
        /// Details the ClearX command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearX(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearXMin;");
                // Unlike the Y clears, this reaches the XMin and XMax setters. In manual mode they
                // store null into the active scale's user slots and set both strings to empty
                // text.
                this.XMin = null;
                this.XMax = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearXMaxCommand

        /// <summary>
        /// Gets the ClearXMax command.
        /// </summary>
        public RelayCommand ClearXMaxCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearXMax command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearXMax(object arg)
        {
            bool canExecute = false;

            try
            {
                // Enabled only while XMax is non-null.
                canExecute = (this.XMax != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearXMax command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearXMax(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearXMax;");

                this.XMax = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Command - ClearXIntervalCommand

        /// <summary>
        /// Gets the ClearXInterval command.
        /// </summary>
        public RelayCommand ClearXIntervalCommand { get; private set; }

        /// <summary>
        /// Determines if the ClearXInterval command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanClearXInterval(object arg)
        {
            bool canExecute = false;

            try
            {
                // Enabled only while XInterval is non-null.
                canExecute = (this.XInterval != null);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ClearXInterval command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteClearXInterval(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearXInterval;");
                // Goes through XInterval's setter, where null clears a set interval.
                this.XInterval = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        /// <summary>
        /// Not gated by CanShowMeasurementBar here, unlike the zero lines; both flags are exposed
        /// separately.
        /// </summary>
        private bool _showMeasurementBar;
        public bool ShowMeasurementBar
        {
            get
            {
                return this._showMeasurementBar;
            }

            set
            {
                if (this._showMeasurementBar == value)
                    return;

                this._showMeasurementBar = value;

                this.RaisePropertyChanged(() => this.ShowMeasurementBar);
            }
        }

        private bool _canShowMeasurementBar = true;
        public bool CanShowMeasurementBar
        {
            get
            {
                return this._canShowMeasurementBar;
            }

            set
            {
                if (this._canShowMeasurementBar == value)
                    return;

                this._canShowMeasurementBar = value;

                this.RaisePropertyChanged(() => this.CanShowMeasurementBar);
            }
        }

        private bool _showInjectionLines;
        public bool ShowInjectionLines
        {
            get
            {
                return this._showInjectionLines;
            }

            set
            {
                if (this._showInjectionLines == value)
                    return;

                this._showInjectionLines = value;

                this.RaisePropertyChanged(() => this.ShowInjectionLines);
            }
        }

        #region - ShowOptionsDialogCommand -

        /// <summary>
        /// Gets the ShowOptionsDialog command.
        /// </summary>
        public RelayCommand ShowOptionsDialogCommand { get; private set; }

        /// <summary>
        /// Determines if the ShowOptionsDialog command can execute on the ViewModel.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual bool CanShowOptionsDialog(object arg)
        {
            // Enabled only when a SecurityService is present and grants Permission.ChartEditor. An
            // exception during the check is logged and leaves the command disabled.
            bool canExecute = false;

            try
            {
                if (this.SecurityService != null)
                {
                    if (this.SecurityService.CanDo(Permission.ChartEditor))
                    {
                        canExecute = true;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return canExecute;
        }

        /// <summary>
        /// Details the ShowOptionsDialog command.
        /// </summary>
        /// <param name="arg">The command parameter.</param>
        public virtual void ExecuteShowOptionsDialog(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteShowOptionsDialog;");

                // Passes this view model, together with ViewType, to the dialog service.
                this.DialogService.LaunchDialog(this.ViewType, this);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// View type handed to DialogService by ExecuteShowOptionsDialog; it is set from outside.
        /// </summary>
        public Type ViewType { get; set; }

        #endregion

        /// <summary>
        /// Y2 options visibility; it defaults to true.
        /// </summary>
        private bool _showY2Oprions = true;

        public bool ShowY2Options
        {
            get { return this._showY2Oprions; }
            set
            {
                if (this._showY2Oprions == value)
                    return;

                this._showY2Oprions = value;

                this.RaisePropertyChanged(() => this.ShowY2Options);
            }
        }

        /// <summary>
        /// Formats an X limit for display. Null gives "". Zero and values from 0.01 up to but not
        /// including 10000 use two fixed decimals, so 150 gives "150.00". All other values use
        /// two-decimal scientific notation with the exponent's padding zeros removed. Every
        /// negative value takes the scientific branch, since it is below 0.01.
        /// </summary>
        private string GetEString(double? dValue)
        {
            string eString = "";

            if (dValue == null)
            {
                return eString;
            }
            else
            {
                double d = (double)dValue;

                if ((d < .01 && d != 0) || d >= 10000)
                {
                    // Invariant "e2" always writes a signed three-digit exponent: 12345 gives
                    // "1.23e+004" and 0.005 gives "5.00e-003".
                    eString = d.ToString("e2", CultureInfo.InvariantCulture);
                    string[] strPiece = eString.Split('e');
                    string valueTrimZero = strPiece[1];
                    // Strips the leading sign and zeros but keeps one character, so "-003" becomes
                    // "3" and "+000" becomes "0".
                    while ((valueTrimZero.StartsWith("0") ||
                        valueTrimZero.StartsWith("-") ||
                        valueTrimZero.StartsWith("+"))
                        && valueTrimZero.Length > 1)
                    {
                        valueTrimZero = valueTrimZero.Substring(1);

                    }
                    // A zero exponent drops the suffix, so -5 gives "-5.00". Otherwise the sign is
                    // restored from the untrimmed exponent, giving "1.23e+4" or "5.00e-3".
                    if (valueTrimZero == "0")
                        eString = strPiece[0];
                    else if (strPiece[1].StartsWith("-"))
                        eString = strPiece[0] + "e-" + valueTrimZero;
                    else if (strPiece[1].StartsWith("+"))
                        eString = strPiece[0] + "e+" + valueTrimZero;
                    else
                        eString = strPiece[0] + "e" + valueTrimZero;
                }
                else
                {
                    // Fixed two decimals in the invariant culture, so 0 gives "0.00".
                    eString = d.ToString("F2", CultureInfo.InvariantCulture);
                }
            }
            return eString;
        }

        #endregion
    }
}
