// Written for the build: the group summary view that the analysis summary (026) exports as an image; the same form as AssayProtocolSummaryView.
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MIRONO.Infrastructure.Diagnostics;

namespace Mirono.View.Base.View.Summary
{
	/// <summary>
	/// Group Summary UserControl
	/// </summary>
	public partial class AssayPrintGroupSummary : UserControl
	{
		/// <summary>
		/// Lays the view out over the view model at width by height and returns it as an image.
		/// </summary>
		public static BitmapSource Export(object viewModel,
		                                  int width,
		                                  int height)
		{
			TraceHelper.WriteInfo("Export; Exporting Group Summary {0}x{1}", width, height);
			return SummaryViewImage.Render(new AssayPrintGroupSummary {DataContext = viewModel}, width, height);
		}

		public AssayPrintGroupSummary()
		{
			InitializeComponent();
		}
	}
}
