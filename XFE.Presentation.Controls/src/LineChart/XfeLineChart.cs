// Plain stand-in for the line-chart control that the first commit names and doesn't hold: it draws each enabled series as a line and exports that drawing; axes, markers and options are not drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Controls.LineChart
{
    /// <summary>
    /// Implements IDisposable only to release its data bindings, which detaches the chart from the
    /// view model it was bound to.
    /// </summary>
    public class XfeLineChart : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty PrimarySeriesProperty = DependencyProperty.Register("PrimarySeries", typeof(IEnumerable), typeof(XfeLineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SecondarySeriesProperty = DependencyProperty.Register("SecondarySeries", typeof(IEnumerable), typeof(XfeLineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// These default bindings resolve against the inherited DataContext by fixed paths; Export
        /// replaces them with caller-supplied paths and a direct Source.
        /// </summary>
        public XfeLineChart()
        {
            SetBinding(PrimarySeriesProperty, new Binding("LineChartPrimarySeries"));
            SetBinding(SecondarySeriesProperty, new Binding("LineChartSecondarySeries"));
        }

        /// <summary>
        /// Registered with AffectsRender, so replacing the collection redraws the chart; changes
        /// made inside the same collection are not observed here.
        /// </summary>
        public IEnumerable PrimarySeries
        {
            get { return (IEnumerable)GetValue(PrimarySeriesProperty); }
            set { SetValue(PrimarySeriesProperty, value); }
        }

        public IEnumerable SecondarySeries
        {
            get { return (IEnumerable)GetValue(SecondarySeriesProperty); }
            set { SetValue(SecondarySeriesProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            // Primary and secondary series are scaled independently and each fills the whole
            // control, so the two sets act like separate y axes over one background.
            DrawSeries(drawingContext, PrimarySeries);
            DrawSeries(drawingContext, SecondarySeries);
        }

        private void DrawSeries(DrawingContext drawingContext, IEnumerable series)
        {
            // Only items that implement IXfeLineChartSeries, are enabled and have data are drawn;
            // other items and a null collection draw nothing.
            List<IXfeLineChartSeries> lines = series == null ? new List<IXfeLineChartSeries>() : series.OfType<IXfeLineChartSeries>().Where(s => s.IsEnabled && s.Data != null).ToList();
            List<DataPoint> points = lines.SelectMany(s => s.Data).Where(p => p.Valid).ToList();
            if (points.Count == 0) return;
            // Data1 is the x value and Data2 the y value; the bounds span every valid point of
            // every drawn line in this set.
            double minX = points.Min(p => p.Data1), maxX = points.Max(p => p.Data1);
            double minY = points.Min(p => p.Data2), maxY = points.Max(p => p.Data2);
            // Normalises into the control as the dose-response chart does: e.g. Data1 from 10 to
            // 30 on a 400-wide control puts 20 at x 200. Y is flipped, and a zero-width range is
            // centred.
            Func<DataPoint, Point> place = p => new Point(
                maxX > minX ? (p.Data1 - minX) / (maxX - minX) * RenderSize.Width : RenderSize.Width / 2,
                maxY > minY ? (maxY - p.Data2) / (maxY - minY) * RenderSize.Height : RenderSize.Height / 2);
            foreach (IXfeLineChartSeries line in lines)
            {
                var pen = new Pen(new SolidColorBrush(ToColor(line.GroupColor)), line.IsSelected ? 3 : 1.5);
                // Invalid points are skipped and the rest are sorted by Data1, so a line with
                // fewer than two valid points draws nothing.
                DataPoint[] data = line.Data.Where(p => p.Valid).OrderBy(p => p.Data1).ToArray();
                for (int i = 1; i < data.Length; i++)
                    drawingContext.DrawLine(pen, place(data[i - 1]), place(data[i]));
            }
        }

        /// <summary>
        /// Four or more bytes are read as alpha, red, green, blue, and exactly three as opaque red,
        /// green, blue; e.g. {128, 255, 0, 0} gives half-transparent red. A null or shorter array
        /// gives black. The dose-response chart uses this too.
        /// </summary>
        internal static Color ToColor(byte[] color)
        {
            if (color == null || color.Length < 3) return Colors.Black;
            return color.Length >= 4 ? Color.FromArgb(color[0], color[1], color[2], color[3]) : Color.FromRgb(color[0], color[1], color[2]);
        }

        public void Dispose()
        {
            BindingOperations.ClearAllBindings(this);
        }

        /// <summary>
        /// Builds a detached chart over the view model's series, named by binding path, and renders it to a 96 DPI bitmap.
        /// </summary>
        public static BitmapSource Export(object viewModel, int width, int height, string primarySeries, string secondarySeries,
            string settings, string y1ValueMarkers, string y2ValueMarkers, string verticalLines, string useGroupMarkers)
        {
            var chart = new XfeLineChart { DataContext = viewModel, Width = width, Height = height };
            chart.SetBinding(PrimarySeriesProperty, new Binding(primarySeries) { Source = viewModel, Mode = BindingMode.OneWay });
            // An empty secondary path must clear the constructor's default binding; otherwise the
            // chart would still pull LineChartSecondarySeries from the DataContext.
            if (string.IsNullOrEmpty(secondarySeries))
                BindingOperations.ClearBinding(chart, SecondarySeriesProperty);
            else
                chart.SetBinding(SecondarySeriesProperty, new Binding(secondarySeries) { Source = viewModel, Mode = BindingMode.OneWay });
            // Layout is forced on the detached chart so that RenderSize equals the requested size
            // before the chart is rendered to the bitmap.
            chart.Measure(new Size(width, height));
            chart.Arrange(new Rect(new Size(width, height)));
            chart.UpdateLayout();
            return XfeHelper.GetBitmapImageOfUserControl(chart, 96, 96);
        }
    }
}
