/*
 * Renders the protocol summary control to a bitmap by building a fresh instance bound to a given
 * view model and passing it to the shared summary image renderer.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MIRONO.Infrastructure.Diagnostics;

namespace Mirono.View.Base.View.Summary
{
	/// <summary>
	/// Protocol Summary UserControl
	/// </summary>
	public partial class AssayProtocolSummaryView : UserControl
	{
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization",
		                                                 "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteInfo(System.String,System.Object[])")]
		public static BitmapSource Export(object viewModel,
		                                  int width,
		                                  int height)
		{
			TraceHelper.WriteInfo("Export; Exporting Protocol Summary {0}x{1}", width, height);
			// A new instance per call takes the view model as its data context, so no displayed
			// control is reused.
			return SummaryViewImage.Render(new AssayProtocolSummaryView {DataContext = viewModel}, width, height);
		}

		public AssayProtocolSummaryView()
		{
			InitializeComponent();
		}
	}
}
