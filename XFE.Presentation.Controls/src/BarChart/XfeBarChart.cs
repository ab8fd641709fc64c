// Plain stand-in for the bar-chart control that the first commit names and doesn't hold: it draws one bar a visible well from its bar-chart value and exports that drawing; axes and labels are not drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Controls.LineChart;

namespace MIRONO.Presentation.Controls.BarChart
{
    public class XfeBarChart : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(XfeBarChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public XfeBarChart()
        {
            SetBinding(ItemsSourceProperty, new Binding("BarChartData"));
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            List<IXfeBarChartData> bars = ItemsSource == null ? new List<IXfeBarChartData>() : ItemsSource.OfType<IXfeBarChartData>().Where(b => b.IsVisible && b.BarChartData != null).ToList();
            if (bars.Count == 0) return;
            double max = bars.Max(b => b.BarChartData.Data2), min = System.Math.Min(0, bars.Min(b => b.BarChartData.Data2));
            double range = max > min ? max - min : 1, width = RenderSize.Width / bars.Count;
            for (int i = 0; i < bars.Count; i++)
            {
                double top = (max - System.Math.Max(bars[i].BarChartData.Data2, 0)) / range * RenderSize.Height;
                double bottom = (max - System.Math.Min(bars[i].BarChartData.Data2, 0)) / range * RenderSize.Height;
                drawingContext.DrawRectangle(new SolidColorBrush(XfeLineChart.ToColor(bars[i].GroupColor)), bars[i].IsSelected ? new Pen(Brushes.Black, 2) : null,
                    new Rect(i * width + width * 0.1, top, width * 0.8, System.Math.Max(bottom - top, 0)));
            }
        }

        /// <summary>
        /// Builds a detached chart over the view model's bar-chart data and renders it to a 96 DPI bitmap.
        /// </summary>
        public static BitmapSource Export(object viewModel, int width, int height)
        {
            var chart = new XfeBarChart { DataContext = viewModel, Width = width, Height = height };
            chart.Measure(new Size(width, height));
            chart.Arrange(new Rect(new Size(width, height)));
            chart.UpdateLayout();
            return XfeHelper.GetBitmapImageOfUserControl(chart, 96, 96);
        }
    }
}
