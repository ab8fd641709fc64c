using System;
using System.Windows;
using System.Windows.Controls;

namespace InjectionTest
{
    /// <summary>
    /// Asks the operator, from the utility, which of the selected ports (A to D) injected properly:
    /// one check box per selected port, then OK. Result holds one entry per port, true for a port
    /// checked as injected. The test runs on its own thread, so the window is shown modally on the
    /// program's UI thread; without one, no port is confirmed.
    /// </summary>
    public class ConfirmationDlg
    {
        private readonly bool[] _selected;

        public ConfirmationDlg(bool portA, bool portB, bool portC, bool portD)
        {
            _selected = new[] { portA, portB, portC, portD };
            Result = new bool[4];
        }

        public bool[] Result { get; private set; }

        public bool? ShowDialog()
        {
            if (Application.Current == null)
                return false;
            return Application.Current.Dispatcher.Invoke(new Func<bool?>(Show));
        }

        private bool? Show()
        {
            var window = new Window
            {
                Title = "Injection Check",
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Check the ports that were injected properly.", Margin = new Thickness(0, 0, 0, 8) });
            var ports = new CheckBox[4];
            for (int i = 0; i < 4; i++)
            {
                ports[i] = new CheckBox { Content = "Port " + (char)('A' + i), Margin = new Thickness(0, 2, 0, 2) };
                if (_selected[i])
                    panel.Children.Add(ports[i]);
            }
            // OK closes the dialog, as a cancel button does; the check boxes are read once it is closed.
            panel.Children.Add(new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right });
            window.Content = panel;
            window.ShowDialog();
            for (int i = 0; i < 4; i++)
                Result[i] = _selected[i] && ports[i].IsChecked == true;
            return true;
        }
    }
}
