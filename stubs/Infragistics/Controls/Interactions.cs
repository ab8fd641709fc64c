// Stand-in for the Infragistics WPF control set: the busy indicator (Infragistics.Controls.Interactions).
using System.Windows.Controls;

namespace Infragistics.Controls.Interactions
{
    /// <summary>Hosts content over which a busy state can be shown.</summary>
    public class XamBusyIndicator : ContentControl
    {
    }
}
