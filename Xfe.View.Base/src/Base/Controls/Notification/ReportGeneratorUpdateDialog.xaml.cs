/*
 * Code-behind for a WPF dialog window that selects every entry in its report selection list once
 * the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace Xfe.View.Base.Controls.Notification
{
	/// <summary>
	/// Interaction logic for ReportGeneratorUpdateDialog.xaml
	/// </summary>
	public partial class ReportGeneratorUpdateDialog : Window
	{
		public ReportGeneratorUpdateDialog()
		{
			InitializeComponent();
			// This runs on Loaded, so every item in the list starts out selected when the dialog
			// first appears.
			this.Loaded += (x, y) => { ReportSelectionsListView.SelectAll(); };
		}

		private void UpdateSelectionsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}
	}
}
