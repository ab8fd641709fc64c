// Written for the build: the general summary view that the analysis summary (026) exports as an image; the same form as AssayProtocolSummaryView.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;

namespace Mirono.View.Base.View.Summary
{
	/// <summary>
	/// General Summary UserControl
	/// </summary>
	public partial class AssayGeneralSummaryView : UserControl
	{
		/// <summary>
		/// Lays the view out over the view model at width by height and returns it as an image.
		/// </summary>
		public static BitmapSource Export(object viewModel,
		                                  int width,
		                                  int height)
		{
			TraceHelper.WriteInfo("Export; Exporting General Summary {0}x{1}", width, height);
			var dispatcherDone = new AutoResetEvent(false);

			var userControl = new AssayGeneralSummaryView {DataContext = viewModel};
			userControl.Dispatcher.Invoke(DispatcherPriority.Render,
			                              new Action(() => dispatcherDone.Set()));
			dispatcherDone.WaitOne(2500);
			userControl.Measure(new Size(width, height));
			userControl.Arrange(new Rect(0, 0, width, height));
			userControl.UpdateLayout();
			return XfeHelper.GetBitmapImageOfUserControl(userControl, 96, 96);
		}

		public AssayGeneralSummaryView()
		{
			InitializeComponent();
		}
	}
}
