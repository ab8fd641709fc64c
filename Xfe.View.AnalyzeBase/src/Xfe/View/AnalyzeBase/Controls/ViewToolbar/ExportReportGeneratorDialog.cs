using System.Windows;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.AnalyzeBase.Controls.ViewToolbar
{
    /// <summary>
    /// The report export dialog of the toolbar: shows the report generators of the analysis (its
    /// template is in ViewModelTemplates.xaml); picking one exports, and the dialog closes when the
    /// view model asks.
    /// </summary>
    public class ExportReportGeneratorDialog : Window
    {
        public ExportReportGeneratorDialog(AnalyzeBaseViewModel analyze)
        {
            var viewModel = new ExportReportGeneratorViewModel(analyze);
            viewModel.ClosingRequest += (sender, e) => Close();
            Title = "Export";
            SizeToContent = SizeToContent.WidthAndHeight;
            DataContext = viewModel;
            Content = viewModel;
        }
    }
}
