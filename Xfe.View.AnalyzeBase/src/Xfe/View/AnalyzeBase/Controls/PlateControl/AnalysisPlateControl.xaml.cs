/*
 * Hosts a plate view whose popup grid is resized to fit the plate's well count, and exposes two
 * rate-data collections for binding. The three dependency properties are registered once in the
 * static constructor. Only the well-count callback acts, setting PopupPlateGrid's size from the
 * new count.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MIRONO.Client.Domain.Controls;

namespace Xfe.View.AnalyzeBase.Controls.PlateControl
{
    /// <summary>
    /// Interaction logic for AnalysisPlateControl.xaml
    /// </summary>
    public partial class AnalysisPlateControl : UserControl
    {
        public static DependencyProperty WellRateDataProperty;
        public static DependencyProperty GroupRateDataProperty;
        public static DependencyProperty WellCountProperty;
        public AnalysisPlateControl()
        {
            this.InitializeComponent();
        }
        static AnalysisPlateControl()
        {
            // WellCount defaults to 0, and the callback runs only when the value changes, so
            // PopupPlateGrid keeps its XAML size until a count other than 0 is set.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(0, WellCountPropertyChanged);
            WellCountProperty = DependencyProperty.Register("WellCount", typeof(int), typeof(AnalysisPlateControl), metadata);

            // Both collection properties default to null, so readers of WellRateData and
            // GroupRateData must allow for an unset value.
            metadata = new FrameworkPropertyMetadata(null, WellRateDataPropertyChanged);
            WellRateDataProperty = DependencyProperty.Register("WellRateData", typeof(ObservableCollection<IChartGroup>), typeof(AnalysisPlateControl), metadata);

            metadata = new FrameworkPropertyMetadata(null, GroupRateDataPropertyChanged);
            GroupRateDataProperty = DependencyProperty.Register("GroupRateData", typeof(ObservableCollection<IChartGroup>), typeof(AnalysisPlateControl), metadata);
        }

        public ObservableCollection<IChartGroup> WellRateData
        {
            get { return (ObservableCollection<IChartGroup>)GetValue(WellRateDataProperty); }
            set { SetValue(WellRateDataProperty, value); }
        }
        /// <summary>
        /// Changing WellRateData performs no extra work here; the value is only stored for
        /// bindings.
        /// </summary>
        private static void WellRateDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public ObservableCollection<IChartGroup> GroupRateData
        {
            get { return (ObservableCollection<IChartGroup>)GetValue(GroupRateDataProperty); }
            set { SetValue(GroupRateDataProperty, value); }
        }
        private static void GroupRateDataPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public int WellCount
        {
            get { return (int)GetValue(WellCountProperty); }
            set { SetValue(WellCountProperty, value); }
        }
        /// <summary>
        /// The count is read back through the WellCount property, which already holds the new value
        /// when this runs.
        /// </summary>
        private static void WellCountPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnalysisPlateControl plateControl = (AnalysisPlateControl)d;
            var wellCount = plateControl.WellCount;
            // For example, 8 wells gives a tall, narrow 500 by 175 grid and 24 wells gives 300 by
            // 400. Any other count, including 0 or 96, falls to the 500 by 650 default.
            switch (wellCount)
            {
                case 8:
                    plateControl.PopupPlateGrid.Height = 500;
                    plateControl.PopupPlateGrid.Width = 175;
                    break;
                case 24:
                    plateControl.PopupPlateGrid.Height = 300;
                    plateControl.PopupPlateGrid.Width = 400;
                    break;
                default:
                    plateControl.PopupPlateGrid.Height = 500;
                    plateControl.PopupPlateGrid.Width = 650;
                    break;
            }
        }
    }
}
