using Infragistics.Controls.Charts;

namespace MIRONO.Presentation.Controls.LineChart
{
    /// <summary>
    /// The scale mode of the kinetic chart's X axis, set by the chart options and read by the axis
    /// label converters.
    /// </summary>
    public static class AxisType
    {
        public static NumericScaleMode ScaleMode { get; set; }
    }
}
