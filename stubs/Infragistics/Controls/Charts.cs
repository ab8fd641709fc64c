// Stand-in for the Infragistics WPF control set: chart legend, scatter line series and axis scale mode (Infragistics.Controls.Charts).
using System.Windows.Controls;

namespace Infragistics.Controls.Charts
{
    /// <summary>How values are spread along a numeric axis.</summary>
    public enum NumericScaleMode
    {
        Linear,
        Logarithmic,
        Logarithmic10,
    }

    /// <summary>A chart legend: a list of the entries placed in it.</summary>
    public class Legend : ItemsControl
    {
    }

    /// <summary>A scatter series drawn as a line through its points; views hold a list of them.</summary>
    public class ScatterLineSeries
    {
    }
}
