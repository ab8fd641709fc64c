// Plain stand-in for the dose-response chart control that the first commit names and doesn't hold: it draws each compound's response against its dose at the view model's selected measurement (log dose on a logarithmic axis) and exports that drawing; axes, markers and error bars are not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Infragistics.Controls.Charts;
using MIRONO.Client.Domain.Assay.Curve;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.ChartOptions;

namespace MIRONO.Presentation.Controls.LineChart
{
    /// <summary>
    /// Draws everything itself in OnRender instead of composing child elements, so all drawing
    /// happens in one pass over the selected measurement's points.
    /// </summary>
    public class XfeDoseResponseChart : FrameworkElement
    {
        /// <summary>
        /// Registered with AffectsRender, so a new measurement number, including one pushed by the
        /// Export binding, schedules a fresh OnRender; the default 0 selects the measurement whose
        /// number is 0.
        /// </summary>
        public static readonly DependencyProperty MeasurementNumberProperty = DependencyProperty.Register("MeasurementNumber", typeof(int), typeof(XfeDoseResponseChart),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(IKineticChartOptionsViewModelBase), typeof(XfeDoseResponseChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// A plain property, not a dependency property, so assigning it does not invalidate the
        /// drawing; set it before the chart is laid out or rendered.
        /// </summary>
        public IEnumerable<DoseResponseMeasurement> Measurements { get; set; }

        public int MeasurementNumber
        {
            get { return (int)GetValue(MeasurementNumberProperty); }
            set { SetValue(MeasurementNumberProperty, value); }
        }

        public IKineticChartOptionsViewModelBase Settings
        {
            get { return (IKineticChartOptionsViewModelBase)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            // With no measurements, or none matching MeasurementNumber, only the white background
            // above is drawn.
            DoseResponseMeasurement measurement = Measurements == null ? null : Measurements.FirstOrDefault(m => m.MeasurementNumber == MeasurementNumber);
            if (measurement == null) return;
            // Every scale mode except Linear uses a log dose axis; a null Settings falls back to a
            // linear one.
            bool log = Settings != null && Settings.XAxisType != NumericScaleMode.Linear;
            Func<DoseDataPoint, double> x = p => log ? Math.Log10(p.Dose) : p.Dose;
            // Bounds come from all compounds together, so every curve shares one scale. In log
            // mode, zero and negative doses are dropped because Log10 would give negative infinity
            // or NaN.
            List<DoseDataPoint> points = measurement.CompoundDataSet.SelectMany(c => c.DoseResponseData).Where(p => !log || p.Dose > 0).ToList();
            if (points.Count == 0) return;
            double minX = points.Min(x), maxX = points.Max(x), minY = points.Min(p => p.RateValue), maxY = points.Max(p => p.RateValue);
            // Maps a point into the control, with y flipped because screen y grows downward; e.g.
            // RateValue from 0 to 10 on a 200-high control puts 10 at y 0 and 5 at y 100. A flat
            // range is centred.
            Func<DoseDataPoint, Point> place = p => new Point(
                maxX > minX ? (x(p) - minX) / (maxX - minX) * RenderSize.Width : RenderSize.Width / 2,
                maxY > minY ? (maxY - p.RateValue) / (maxY - minY) * RenderSize.Height : RenderSize.Height / 2);
            foreach (CompoundData compound in measurement.CompoundDataSet)
            {
                var brush = new SolidColorBrush(XfeLineChart.ToColor(compound.CompoundColor));
                // The selected compound is stroked at double width so it stands out.
                var pen = new Pen(brush, compound.IsSelected ? 3 : 1.5);
                // Sorting by dose makes each segment join neighbouring doses rather than following
                // input order.
                DoseDataPoint[] data = compound.DoseResponseData.Where(p => !log || p.Dose > 0).OrderBy(p => p.Dose).ToArray();
                for (int i = 0; i < data.Length; i++)
                {
                    drawingContext.DrawEllipse(brush, null, place(data[i]), 3, 3);
                    // Each point gets a radius-3 dot and a segment back to the previous point, so
                    // a compound with one point shows only a dot.
                    if (i > 0) drawingContext.DrawLine(pen, place(data[i - 1]), place(data[i]));
                }
            }
        }

        /// <summary>
        /// Builds a detached chart over the given measurements, showing the view model's selected measurement with its dose settings (named by binding path), and renders it to a 96 DPI bitmap.
        /// </summary>
        public static BitmapSource Export(object viewModel, int width, int height, IEnumerable<DoseResponseMeasurement> measurements, string settings, string y1ValueMarkers)
        {
            var chart = new XfeDoseResponseChart { DataContext = viewModel, Width = width, Height = height, Measurements = measurements };
            // SelectedMeasurementNumber is a fixed path on the view model, while the settings
            // object comes from the path the caller supplies.
            chart.SetBinding(MeasurementNumberProperty, new Binding("SelectedMeasurementNumber") { Source = viewModel, Mode = BindingMode.OneWay });
            chart.SetBinding(SettingsProperty, new Binding(settings) { Source = viewModel, Mode = BindingMode.OneWay });
            // Measure, Arrange and UpdateLayout give the detached chart a RenderSize of width by
            // height; without them RenderSize stays zero and nothing is scaled into the drawing
            // area.
            chart.Measure(new Size(width, height));
            chart.Arrange(new Rect(new Size(width, height)));
            chart.UpdateLayout();
            return XfeHelper.GetBitmapImageOfUserControl(chart, 96, 96);
        }
    }
}
