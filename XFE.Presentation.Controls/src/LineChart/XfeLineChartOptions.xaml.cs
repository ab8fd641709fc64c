using System.Windows;

namespace MIRONO.Presentation.Controls.LineChart
{
    /// <summary>
    /// The options dialog of a line chart: its DataContext is the chart's options, which the
    /// bindings edit in place.
    /// </summary>
    public partial class XfeLineChartOptions : Window
    {
        public XfeLineChartOptions()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
