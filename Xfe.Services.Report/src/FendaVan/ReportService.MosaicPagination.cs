/*
 * Builds report previews from WPF content and shows each one in a new window. Three PreviewReport
 * overloads wrap a visual in a single Infragistics report section, set Mosaic horizontal
 * pagination, optional landscape orientation and page header/footer, then pass the report to
 * InfragisticsReportViewer. GetSinglePageReportVisual instead snapshots an element into a bitmap
 * and lays it out on a SinglePageReport page with optional header and footer. The byte-array
 * overload passes DOCX data to PrintPreview. Errors are caught in each method and passed to
 * ExceptionHelper rather than thrown to the caller.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Xfe.Services.Report;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Service.ReportService;
using MIRONO.Service.ClientServices.ReportService.Reports;
using Infragistics.Windows.Reporting;

namespace FendaVan
{
    /// <summary>
    /// The shared creation policy gives every import from one MEF container the same instance; the
    /// class has no fields, so nothing carries over between calls.
    /// </summary>
    [Export(typeof(IReportService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ReportService : IReportService
    {
        #region Constructors ---------------------------------------------------

        public ReportService()
        {

        }

        #endregion Constructors

        #region Public Methods -------------------------------------------------

        /// <summary>
        /// Page header and footer templates come from the styles assembly's ReportStyle.xaml by
        /// key, not from the header and footer arguments.
        /// </summary>
        public void PreviewReport(FrameworkElement sourceVisual, bool landscape = false, FrameworkElement header = null, FrameworkElement footer = null)
        {
            try
            {
                Report report = new Report();
                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Mosaic;
                if (landscape)
                {
                    report.ReportSettings.PageOrientation = PageOrientation.Landscape;
                }

                EmbeddedVisualReportSection section = new EmbeddedVisualReportSection(sourceVisual);
                report.Sections.Add(section);
                ResourceDictionary resource = new ResourceDictionary() { Source = new Uri("/XFE.Presentation.Styles;component/ReportStyle.xaml", UriKind.RelativeOrAbsolute) };
                // The "as" cast leaves the template null when the key is missing or holds
                // something other than a DataTemplate, so the page has no header.
                report.PageHeaderTemplate = resource["PagePresenterHeaderTemplate"] as DataTemplate;
                report.PageFooterTemplate = resource["PagePresenterFooterTemplate"] as DataTemplate;
                InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Caller-supplied templates replace the report's defaults only when they are non-null.
        /// </summary>
        public void PreviewReport(Visual grid, bool landscape = false, DataTemplate header = null, DataTemplate footer = null)
        {
            try
            {
                Report report = new Report();

                EmbeddedVisualReportSection section = new EmbeddedVisualReportSection(grid);

                report.Sections.Add(section);

                if (header != null)
                {
                    report.PageHeaderTemplate = header;
                }

                if (footer != null)
                {
                    report.PageFooterTemplate = footer;
                }

                if (landscape)
                {
                    report.ReportSettings.PageOrientation = PageOrientation.Landscape;
                }

                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Mosaic;

                report.ReportSettings.RepeatType = RepeatType.PageHeader;

                InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Text is used as the header or footer only when it has visible characters. The appended
        /// newline puts a line break after the text on the page.
        /// </summary>
        public void PreviewReport(Visual grid, bool landscape, string header, string footer)
        {
            try
            {
                Report report = new Report();

                EmbeddedVisualReportSection section = new EmbeddedVisualReportSection(grid);

                report.Sections.Add(section);

                if (!String.IsNullOrWhiteSpace(header))
                    report.PageHeader = header + Environment.NewLine;

                if (!String.IsNullOrWhiteSpace(footer))
                    report.PageFooter = footer + Environment.NewLine;

                if (landscape)
                {
                    report.ReportSettings.PageOrientation = PageOrientation.Landscape;
                }

                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Mosaic;

                report.ReportSettings.RepeatType = RepeatType.PageHeader;

                InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Returns a measured and arranged page holding a bitmap snapshot of the element, not the
        /// live element itself.
        /// </summary>
        public Visual GetSinglePageReportVisual(FrameworkElement sourceVisual, FrameworkElement header = null, FrameworkElement footer = null)
        {
            // The width is widened by a quarter and the height is kept. For example, an 800x600
            // element gives a 1000x600 canvas, and at 96 DPI one pixel equals one
            // device-independent unit.
            double targetWidth = sourceVisual.ActualWidth * 1.25;
            double targetHeight = sourceVisual.ActualHeight;
            
            SinglePageReport page = new SinglePageReport();
            page.Width = targetWidth;
         
            try
            {
                Rect visualSize = VisualTreeHelper.GetDescendantBounds(sourceVisual);

                // The (int) casts drop fractions. An element that hasn't been laid out has a size
                // of 0, which RenderTargetBitmap rejects. The handler below then lets the page
                // come back without a body image.
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int) targetWidth, (int) targetHeight, 96d, 96d, PixelFormats.Pbgra32);
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext ctx = drawingVisual.RenderOpen())
                {
                    VisualBrush visualBrush = new VisualBrush(sourceVisual);
                    // The brush is drawn at the element's descendant bounds, so in the 1000x600
                    // example an 800-wide element leaves the right 200 pixels empty.
                    ctx.DrawRectangle(visualBrush, null, new Rect(new Point(0, 0), visualSize.Size));
                }

                renderTargetBitmap.Render(drawingVisual);

                page.body.Source = renderTargetBitmap;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            // The body is sized to the bitmap's own dimensions, so UniformToFill shows the image
            // at its rendered size.
            page.body.Width = targetWidth;
            page.body.Height = targetHeight;
            page.body.Stretch = Stretch.UniformToFill;
            
            if (header != null)
            {
                page.header.Child = header;
            }

            if (footer != null)
            {
                // Invoking an empty action at Loaded priority makes the footer's dispatcher run
                // its queued work at that priority and above before the footer is placed on the
                // page.
                footer.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => { }));
                page.footer.Child = footer;
            }

            // Measuring with unlimited space and then arranging at the desired size lays the page
            // out even though it isn't in a window.
            page.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            page.Arrange(new Rect(page.DesiredSize));
            return page;
        }

        /// <summary>
        /// The bytes must be a DOCX document, which PrintPreview imports.
        /// </summary>
        public void PreviewReport(byte[] doc)
        {
            try
            {
                PrintPreview.LoadDocument(doc);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion
    }
}
