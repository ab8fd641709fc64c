/*
 * Code-behind for a legend user control: callers can make its measurement section and second line
 * visible, and can capture the whole control as a bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Controls.GroupList
{
    /// <summary>
    /// Interaction logic for GroupLegend.xaml
    /// </summary>
    public partial class GroupLegend : UserControl
    {
        public GroupLegend()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This only sets Visible; nothing in this class hides the section again.
        /// </summary>
        public void ShowMeasurements()
        {
            MeasurementControl.Visibility = Visibility.Visible;
        }

        public void ShowSecondLine()
        {
            SecondLine.Visibility = Visibility.Visible;
        }

        public BitmapSource Export()
        {
            return XfeHelper.GetBitmapImageOfUserControl(this, 96, 96);
        }
    }
}
