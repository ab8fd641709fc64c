using System.Windows;
using System.Windows.Media;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Builds report previews from WPF visuals or rendered documents.
    /// </summary>
    public interface IReportService
    {
        // This is an onscreen preview
        void PreviewReport(FrameworkElement sourceVisual, bool landscape = false, FrameworkElement header = null, FrameworkElement footer = null);

        /// <summary>
        /// This overload takes templates for the header and footer rather than ready elements.
        /// </summary>
        void PreviewReport(Visual grid, bool landscape = false, DataTemplate header = null, DataTemplate footer = null);

        void PreviewReport(Visual grid, bool landscape, string headerText, string footerText);


        /// <summary>
        /// Previews a document already rendered to bytes.
        /// </summary>
        void PreviewReport(byte[] doc);

        // Entire thing is on single page
        Visual GetSinglePageReportVisual(FrameworkElement sourceVisual, FrameworkElement header = null, FrameworkElement footer = null);

        // this is a full document on multiple pages
        void CreateNBQCPDFReport(INBDataQCTestResult results, System.Guid instrumentGuid);
    }
}
