/*
 * Builds print previews and snapshots from WPF content for a MEF-composed report service. The
 * three PreviewReport overloads for visuals each wrap the visual in one embedded-visual section of
 * an Infragistics Report, apply orientation, pagination and header or footer settings, and pass
 * the report to a shared viewer. GetSinglePageReportVisual renders an element into a bitmap and
 * places it, with optional header and footer elements, in a laid-out SinglePageReport. The
 * byte-array overload hands a PDF to a print preview, and CreateNBQCPDFReport builds and saves a
 * PDF from QC results. WellData and SummaryData are plain row holders that pair a target and
 * actual value with a ResultType.
 */
using Infragistics.Windows.Reporting;
using System;
using System.Linq;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using System.Windows;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using MIRONO.Service.ClientServices.ReportService.Reports;
namespace FendaVan
{
    /// <summary>
    /// One row with a numeric target and actual; the constructor stores the values as given, with
    /// no checks.
    /// </summary>
    public class WellData
    {
        public string Name { get; set; }
        public double Target { get; set; }
        public double Actual { get; set; }
        public PdfReportGenerator.ResultType Result { get; set; }

        public WellData(string name, double target, double actual, PdfReportGenerator.ResultType result)
        {
            Name = name;
            Target = target;
            Actual = actual;
            Result = result;
        }
    }

    /// <summary>
    /// Unlike WellData, target and actual are strings here, so any number formatting is done before
    /// construction.
    /// </summary>
    public class SummaryData
    {
        public string Metric { get; set; }
        public string Target { get; set; }
        public string Actual { get; set; }
        public PdfReportGenerator.ResultType Result { get; set; }

        public SummaryData(string metric, string target, string actual, PdfReportGenerator.ResultType result)
        {
            Metric = metric;
            Target = target;
            Actual = actual;
            Result = result;
        }
    }

    /// <summary>
    /// The Shared creation policy makes a MEF container supply a single instance; the class has no
    /// fields, so calls share no state.
    /// </summary>
    [Export(typeof(IReportService))]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public class ReportService : IReportService
    {

        #region	Constructors


        public ReportService()
        {

        }

        #endregion

		#region PreviewReport
		/// <summary>
		/// Generates and displays report given the specified visual.
		/// </summary>
		/// <param name="sourceVisual"></param>
		/// <param name="landscape"></param>
		/// <param name="header"></param>
		/// <param name="footer"></param>
		public void PreviewReport(FrameworkElement sourceVisual, bool landscape = false, FrameworkElement header = null, FrameworkElement footer = null)
        {


            // Every failure while building or showing the report goes to
            // ExceptionHelper.ShowException and is not rethrown, so callers get no error signal.
            try
            {


                // Create a new instance of the report class. 
                Report report = new Report();

                // Set the horizontal pagination mode for the report. The horizontal pagination 
                // mode determines how a report is split horizontally if it exceeds the width of 
                // the page.

                //Settings the HorizontalPagination mode to none prevents grid from printing in wrong order
                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.None;
                // Orientation is set only for landscape; otherwise the Report's own default is
                // kept.
                if (landscape)
                {
                    report.ReportSettings.PageOrientation = PageOrientation.Landscape;
                }

                // Create a report section based on an embedded visual i.e. the Grid. 
                // This allows you to export any arbitrary visual object. 
                // Any visual that you can create, you can export with Infragistics  
                // WPF Reports. 
                var section = new EmbeddedVisualReportSection(sourceVisual);

                // Add the section to the report section collection. 
                report.Sections.Add(section);


                // Page templates come from the shared ReportStyle.xaml dictionary, which is loaded
                // again on every call; the "as" casts leave a template null if its key is missing
                // or is not a DataTemplate.
                var resourceDictionary = new ResourceDictionary()
                {
                    Source = new Uri("/MIRONO.Presentation.Styles;component/ReportStyle.xaml", UriKind.RelativeOrAbsolute)
                };

                report.PageHeaderTemplate = resourceDictionary["PagePresenterHeaderTemplate"] as DataTemplate;
                report.PageFooterTemplate = resourceDictionary["PagePresenterFooterTemplate"] as DataTemplate;

                MIRONO.Service.ReportService.InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }

        }
        /// <summary>
        /// Templates are applied only when supplied, and this overload also sets RepeatType.Page,
        /// which the FrameworkElement overload does not.
        /// </summary>
        public void PreviewReport(Visual grid, bool landscape = false, DataTemplate header = null, DataTemplate footer = null)
        {
            try
            {

                Report report = new Report();
                var section = new EmbeddedVisualReportSection(grid);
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

                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.None;
                report.ReportSettings.RepeatType = RepeatType.Page;

                MIRONO.Service.ReportService.InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// This overload has no default values, so all four arguments must be given, which also
        /// keeps calls from matching the DataTemplate overload.
        /// </summary>
        public void PreviewReport(Visual grid, bool landscape, string header, string footer)
        {
            try
            {

                Report report = new Report();
                var section = new EmbeddedVisualReportSection(grid);
                report.Sections.Add(section);


                // Null, empty or whitespace-only text leaves the page header unset; otherwise a
                // line break is appended, so "Run 5" becomes "Run 5" followed by
                // Environment.NewLine.
                if (!string.IsNullOrWhiteSpace(header))
                {
                    report.PageHeader = header + Environment.NewLine;
                }

                if (!string.IsNullOrWhiteSpace(footer))
                {
                    report.PageFooter = footer + Environment.NewLine;
                }


                if (landscape)
                {
                    report.ReportSettings.PageOrientation = PageOrientation.Landscape;
                }

                report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.None;
                report.ReportSettings.RepeatType = RepeatType.Page;

                MIRONO.Service.ReportService.InfragisticsReportViewer.ShowReport(report);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }
        /// <summary>
        /// The report is 1.25 times the source's width; for an 800 by 600 element this gives a 1000
        /// by 600 report and bitmap. A visual that has not been laid out has ActualWidth and
        /// ActualHeight of 0, so it must be measured and shown first.
        /// </summary>
        public Visual GetSinglePageReportVisual(FrameworkElement sourceVisual, FrameworkElement header = null, FrameworkElement footer = null)
        {
            double width = sourceVisual.ActualWidth * 1.25; ;
            double height = sourceVisual.ActualHeight;

            var report = new SinglePageReport() { Width = width };


            try
            {


                // capture the chart as an image snapshot 
                var bounds = VisualTreeHelper.GetDescendantBounds(sourceVisual);
                // The casts truncate, so 800.6 * 1.25 = 1000.75 becomes 1000 pixels at 96 DPI.
                var snapshot = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);

                var drawingVisual = new DrawingVisual();
                // The element is drawn through a VisualBrush at the origin rather than rendered
                // directly, which keeps its layout offset out of the bitmap; it is sized to its
                // descendant bounds, so anything beyond the bitmap is cut off.
                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    var visualBrush = new VisualBrush(sourceVisual);
                    drawingContext.DrawRectangle(visualBrush, null, new Rect(new System.Windows.Point(), bounds.Size));
                }
                snapshot.Render(drawingVisual);

                // set the chart as the source of the image in the 
                // single chart report 
                report.body.Source = snapshot;
            }
            catch (Exception ex)
            {
                // A failed snapshot goes to HandleException, and the method goes on, so a report
                // is still returned, with its body image unset.
                ExceptionHelper.HandleException(ex);
            }


            report.body.Width = width;
            report.body.Height = height;
            // The body is given the bitmap's exact size, so UniformToFill fills it without
            // cropping.
            report.body.Stretch = Stretch.UniformToFill;
            if (header != null)
            {
                report.header.Child = header;
            }

            if (footer != null)
            {
                // The empty Invoke at Loaded priority blocks until the footer's dispatcher has run
                // pending work of higher priority, so the footer's pending layout is processed
                // before it is placed.
                footer.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => { }));
                report.footer.Child = footer;
            }


            // Measuring with unbounded space and then arranging at the desired size gives the
            // report, which is not in any window, a real layout and size before it is returned.
            report.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            report.Arrange(new Rect(report.DesiredSize));

            return report;
        }

        #endregion


        #region PreviewReport
        /// <summary>
        /// Displays the specified pdf document.
        /// </summary>
        /// <param name="doc"></param>
        public void PreviewReport(byte[] doc)
        {
            // Load failures are shown through ExceptionHelper and not rethrown.
            try
            {
                Xfe.Services.Report.PrintPreview.LoadDocument(doc);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Generates a pdf report for the specified results and saves it.
        /// </summary>
        /// <param name="results"></param>
        /// <param name="instrumentGuid"></param>
        public void CreateNBQCPDFReport(INBDataQCTestResult results, Guid instrumentGuid)
        {
            // BuildReport runs before SaveToPdf, and no exception is caught here, so unlike the
            // preview methods, failures reach the caller.
            PdfReportGenerator generator = new PdfReportGenerator(results, instrumentGuid);
            generator.BuildReport();
            generator.SaveToPdf();
        }

        #endregion
    }
}
