// Stand-in for the Infragistics WPF control set: the floating tool window that hosts pop-up tools such as the field chooser.
using System.Windows;

namespace Infragistics.Windows.Controls
{
    public class ToolWindow : Window
    {
        public ToolWindow()
        {
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
        }
    }
}
