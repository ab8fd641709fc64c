/*
 * Code-behind for the page that GetSinglePageReportVisual fills with header, body image and
 * footer.
 */
using System.Windows.Controls;

namespace MIRONO.Service.ClientServices.ReportService.Reports
{
    /// <summary>
    /// Interaction logic for SinglePageReport.xaml
    /// </summary>
    public partial class SinglePageReport : Page
    {
        public SinglePageReport()
        {
            this.InitializeComponent();
        }
    }
}
