/*
 * Window that previews an Infragistics report. ShowReport creates a fresh window on each call,
 * generates the preview and shows it non-modally, so the caller returns right away.
 */
using System.Windows;
using Infragistics.Windows.Reporting;

namespace MIRONO.Service.ReportService
{
    /// <summary>
    /// Interaction logic for InfragisticsReportViewer.xaml
    /// </summary>
    public partial class InfragisticsReportViewer : Window
    {
        public InfragisticsReportViewer()
        {
            InitializeComponent();
        }

        public static void ShowReport(Report report)
        {
            InfragisticsReportViewer viewer = new InfragisticsReportViewer();
            viewer.xamReportPreview.GeneratePreview(report, false, true);
            viewer.Show();
        }
    }
}
