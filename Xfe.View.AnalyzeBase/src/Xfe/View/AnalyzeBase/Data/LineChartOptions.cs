/*
 * Copies a chart options view model's axis settings into a plain object of nullable values, which
 * can then be saved and read back, plus two lists of per-type user axis limits. The settings
 * constructor chains to the parameterless one first, so both user lists exist before AddUserDatas
 * adds to them. User limits arrive as two dictionaries keyed by measured value type name. Each key
 * of the minimum dictionary becomes one entry, and its maximum is matched by the same key.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.ChartOptions;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved line chart axis options, read back by LoadLineChartOptions.
    /// </summary>
    public class LineChartOptions
    {
        /// <summary>
        /// Both user lists start empty rather than null, so callers can add to them or loop over
        /// them without a null check.
        /// </summary>
        public LineChartOptions()
        {
            UserY1Datas = new List<UserYData>();
            UserY2Datas = new List<UserYData>();
        }

        /// <summary>
        /// The chained this() has to run first: AddUserDatas calls Add on UserY1Datas and
        /// UserY2Datas and would fail on null lists.
        /// </summary>
        public LineChartOptions(IKineticChartOptionsViewModelBase settings) : this()
        {
            GraphTitle = settings.GraphTitle;
            Y1Decimals = settings.Y1Decimals;
            Y1ErrorBars = settings.Y1ErrorBars;
            Y1Interval = settings.Y1Interval;
            Y1Major = settings.Y1Major;
            Y1AutoMode = settings.Y1AutoMode;
            Y1ShowMarkers = settings.Y1ShowMarkers;
            Y1PointToPoint = settings.Y1PointToPoint;
            // The Y1 zero-line flag is kept under ShowZeroLine, not under a Y1-prefixed name,
            // while the Y2 flag keeps its prefix; readers must use these names as they stand.
            ShowZeroLine = settings.ShowY1ZeroLine;
            Y1Max = settings.Y1Max;
            Y1Min = settings.Y1Min;

            Y2Decimals = settings.Y2Decimals;
            Y2ErrorBars = settings.Y2ErrorBars;
            Y2Interval = settings.Y2Interval;
            Y2Major = settings.Y2Major;
            Y2AutoMode = settings.Y2AutoMode;
            Y2ShowMarkers = settings.Y2ShowMarkers;
            Y2PointToPoint = settings.Y2PointToPoint;
            ShowY2ZeroLine = settings.ShowY2ZeroLine;
            Y2Max = settings.Y2Max;
            Y2Min = settings.Y2Min;

            XDecimals = settings.XDecimals;
            XErrorBars = settings.XErrorBars;
            XInterval = settings.XInterval;
            XMajor = settings.XMajor;
            XMax = settings.XMax;
            XMin = settings.XMin;

            ShowQuadrantLabels = settings.ShowQuadrantLabels;

            AddUserDatas(UserY1Datas, settings.UserY1MinValues, settings.UserY1MaxValues);
            AddUserDatas(UserY2Datas, settings.UserY2MinValues, settings.UserY2MaxValues);
        }

        /// <summary>
        /// One entry per measured value type with a user minimum; its maximum is looked up by name.
        /// </summary>
        static void AddUserDatas(List<UserYData> datas, Dictionary<string, double?> mins, Dictionary<string, double?> maxs)
        {
            // With no minimum dictionary nothing is added, even when maximums exist, so a type
            // that has only a maximum is not kept.
            if (mins == null) return;
            foreach (var min in mins)
            {
                double? max = null;
                // Example: mins {OCR: 10} and maxs {OCR: 200, ECAR: 5} give one entry, OCR with
                // limits 10 to 200; ECAR has no minimum key and is left out. A type with no
                // maximum key gets a null YMax.
                if (maxs != null && maxs.ContainsKey(min.Key)) max = maxs[min.Key];
                datas.Add(new UserYData { Name = min.Key, YMin = min.Value, YMax = max });
            }
        }

        public string GraphTitle { get; set; }

        public double? Y1Decimals { get; set; }
        public bool? Y1ErrorBars { get; set; }
        public double? Y1Interval { get; set; }
        public double? Y1Major { get; set; }
        public bool? Y1AutoMode { get; set; }
        public bool? Y1ShowMarkers { get; set; }
        public bool? Y1PointToPoint { get; set; }
        public bool ShowZeroLine { get; set; }
        public double? Y1Max { get; set; }
        public double? Y1Min { get; set; }

        public double? Y2Decimals { get; set; }
        public bool? Y2ErrorBars { get; set; }
        public double? Y2Interval { get; set; }
        public double? Y2Major { get; set; }
        public bool? Y2AutoMode { get; set; }
        public bool? Y2ShowMarkers { get; set; }
        public bool? Y2PointToPoint { get; set; }
        public bool ShowY2ZeroLine { get; set; }
        public double? Y2Max { get; set; }
        public double? Y2Min { get; set; }

        public double? XDecimals { get; set; }
        public bool XErrorBars { get; set; }
        public double? XInterval { get; set; }
        public double? XMajor { get; set; }
        public double? XMax { get; set; }
        public double? XMin { get; set; }

        public bool ShowQuadrantLabels { get; set; }

        /// <summary>
        /// One entry per measured value type that had a user minimum, in the minimum dictionary's
        /// enumeration order.
        /// </summary>
        public List<UserYData> UserY1Datas { get; set; }
        public List<UserYData> UserY2Datas { get; set; }
    }

    /// <summary>
    /// The user's axis limits for one measured value type.
    /// </summary>
    public class UserYData
    {
        public string Name { get; set; }
        /// <summary>
        /// Null when the user set no limit for that side.
        /// </summary>
        public double? YMin { get; set; }
        public double? YMax { get; set; }
    }
}
