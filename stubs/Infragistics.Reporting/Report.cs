// Stand-in for the Infragistics WPF reporting set (Infragistics.Windows.Reporting): a report of visuals laid out on pages, previewed or exported as XPS.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps.Packaging;

namespace Infragistics.Windows.Reporting
{
    /// <summary>How content wider than a page is handled.</summary>
    public enum HorizontalPaginationMode
    {
        /// <summary>Content past the page's right edge is cut off.</summary>
        None,

        /// <summary>Content is split across further pages to the right.</summary>
        Mosaic,

        /// <summary>Content is shrunk to fit the page width.</summary>
        Scale,
    }

    public enum PageOrientation
    {
        Portrait,
        Landscape,
    }

    /// <summary>On which pages the page header and footer appear.</summary>
    public enum RepeatType
    {
        /// <summary>The header on every page, the footer on the last.</summary>
        PageHeader,

        /// <summary>Header and footer on every page.</summary>
        Page,

        /// <summary>Header and footer on every page.</summary>
        AllPages,
    }

    public enum OutputFormat
    {
        XPS,
    }

    public class ReportSettings
    {
        public HorizontalPaginationMode HorizontalPaginationMode { get; set; }

        public PageOrientation PageOrientation { get; set; }

        /// <summary>Unset: the header on the first page and the footer on the last.</summary>
        public RepeatType? RepeatType { get; set; }

        public Thickness Margin { get; set; } = new Thickness(48);
    }

    /// <summary>A part of a report.</summary>
    public abstract class ReportSection
    {
        internal abstract Visual Visual { get; }
    }

    /// <summary>A section that prints an existing visual, over as many pages as it needs.</summary>
    public class EmbeddedVisualReportSection : ReportSection
    {
        private readonly Visual _visual;

        public EmbeddedVisualReportSection(Visual visual)
        {
            _visual = visual ?? throw new ArgumentNullException(nameof(visual));
        }

        internal override Visual Visual
        {
            get { return _visual; }
        }
    }

    /// <summary>Sections printed one after another on letter-size pages, with an optional page header and footer.</summary>
    public class Report
    {
        private const double PageWidth = 8.5 * 96;
        private const double PageHeight = 11 * 96;

        public ReportSettings ReportSettings { get; } = new ReportSettings();

        public Collection<ReportSection> Sections { get; } = new Collection<ReportSection>();

        public object PageHeader { get; set; }

        public DataTemplate PageHeaderTemplate { get; set; }

        public object PageFooter { get; set; }

        public DataTemplate PageFooterTemplate { get; set; }

        public void Export(OutputFormat format, Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var document = CreateDocument();
            using (var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                var xps = new XpsDocument(package);
                XpsDocument.CreateXpsDocumentWriter(xps).Write(document);
                xps.Close();
            }
            stream.Flush();
        }

        internal FixedDocument CreateDocument()
        {
            bool landscape = ReportSettings.PageOrientation == PageOrientation.Landscape;
            var pageSize = landscape ? new Size(PageHeight, PageWidth) : new Size(PageWidth, PageHeight);
            var margin = ReportSettings.Margin;
            var area = new Size(Math.Max(1, pageSize.Width - margin.Left - margin.Right), Math.Max(1, pageSize.Height - margin.Top - margin.Bottom));
            double headerHeight = Measure(PageHeader, PageHeaderTemplate, area.Width);
            double footerHeight = Measure(PageFooter, PageFooterTemplate, area.Width);
            var body = new Size(area.Width, Math.Max(1, area.Height - headerHeight - footerHeight));

            var slices = Sections.SelectMany(s => Slice(s.Visual, body)).ToList();
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = pageSize;
            for (int i = 0; i < slices.Count; i++)
            {
                bool first = i == 0, last = i == slices.Count - 1;
                var repeat = ReportSettings.RepeatType;
                bool header = first || repeat.HasValue;
                bool footer = last || repeat == RepeatType.Page || repeat == RepeatType.AllPages;

                var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };
                var layout = new DockPanel { Width = area.Width, Height = area.Height, LastChildFill = true };
                FixedPage.SetLeft(layout, margin.Left);
                FixedPage.SetTop(layout, margin.Top);
                if (header && (PageHeader != null || PageHeaderTemplate != null))
                    layout.Children.Add(Docked(new ContentPresenter { Content = PageHeader, ContentTemplate = PageHeaderTemplate }, Dock.Top));
                if (footer && (PageFooter != null || PageFooterTemplate != null))
                    layout.Children.Add(Docked(new ContentPresenter { Content = PageFooter, ContentTemplate = PageFooterTemplate }, Dock.Bottom));
                layout.Children.Add(new Canvas { ClipToBounds = true, Children = { slices[i] } });
                page.Children.Add(layout);
                page.Measure(pageSize);
                page.Arrange(new Rect(pageSize));

                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }
            return document;
        }

        private static UIElement Docked(UIElement element, Dock dock)
        {
            DockPanel.SetDock(element, dock);
            return element;
        }

        private static double Measure(object content, DataTemplate template, double width)
        {
            if (content == null && template == null)
                return 0;
            var presenter = new ContentPresenter { Content = content, ContentTemplate = template };
            presenter.Measure(new Size(width, double.PositiveInfinity));
            return presenter.DesiredSize.Height;
        }

        /// <summary>Pieces of the visual, each the size of the page body, in reading order.</summary>
        private System.Collections.Generic.IEnumerable<Rectangle> Slice(Visual visual, Size body)
        {
            var size = SizeOf(visual);
            if (size.Width <= 0 || size.Height <= 0)
                yield break;
            var mode = ReportSettings.HorizontalPaginationMode;
            double scale = mode == HorizontalPaginationMode.Scale ? Math.Min(1, body.Width / size.Width) : 1;
            double sliceWidth = body.Width / scale, sliceHeight = body.Height / scale;
            int columns = mode == HorizontalPaginationMode.Mosaic ? (int)Math.Ceiling(size.Width / sliceWidth) : 1;
            int rows = (int)Math.Ceiling(size.Height / sliceHeight);
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var viewbox = new Rect(c * sliceWidth, r * sliceHeight, sliceWidth, sliceHeight);
                    yield return new Rectangle
                    {
                        Width = body.Width,
                        Height = body.Height,
                        Fill = new VisualBrush(visual)
                        {
                            Viewbox = viewbox,
                            ViewboxUnits = BrushMappingMode.Absolute,
                            Stretch = Stretch.Fill,
                            AlignmentX = AlignmentX.Left,
                            AlignmentY = AlignmentY.Top,
                        },
                    };
                }
            }
        }

        private static Size SizeOf(Visual visual)
        {
            if (visual is UIElement element)
            {
                if (element.RenderSize.Width <= 0 || element.RenderSize.Height <= 0 || PresentationSource.FromVisual(element) == null)
                {
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    element.Arrange(new Rect(element.DesiredSize));
                    element.UpdateLayout();
                }
                return element.RenderSize;
            }
            return VisualTreeHelper.GetDescendantBounds(visual).Size;
        }
    }

    /// <summary>Shows a report's pages in a document viewer.</summary>
    public class XamReportPreview : ContentControl
    {
        /// <summary>Lays the report out on pages and shows them; the pages are built at once, whatever the flags ask.</summary>
        public void GeneratePreview(Report report, bool generateInBackground, bool showProgress)
        {
            if (report == null)
                throw new ArgumentNullException(nameof(report));
            Content = new DocumentViewer { Document = report.CreateDocument() };
        }
    }
}
