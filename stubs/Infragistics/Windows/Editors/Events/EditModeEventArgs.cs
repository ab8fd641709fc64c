// Stand-in for the Infragistics WPF control set: arguments of the editors' edit mode events (Infragistics.Windows.Editors.Events).
using System.Windows;

namespace Infragistics.Windows.Editors.Events
{
    /// <summary>Raised before an editor enters edit mode.</summary>
    public class EditModeStartingEventArgs : RoutedEventArgs
    {
    }

    public class EditModeStartedEventArgs : RoutedEventArgs
    {
    }

    public class EditModeEndedEventArgs : RoutedEventArgs
    {
    }
}
