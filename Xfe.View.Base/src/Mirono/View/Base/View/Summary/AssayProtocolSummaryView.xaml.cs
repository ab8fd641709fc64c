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
			var dispatcherDone = new AutoResetEvent(false);

			var userControl =
				new AssayProtocolSummaryView {DataContext = viewModel};                                //load UserControl
			// Queuing an action at Render priority lets pending data-binding and layout work on
			// this dispatcher run first, so the bound view model is applied before the control is
			// measured.
			userControl.Dispatcher.Invoke(DispatcherPriority.Render,
			                              new Action(() => dispatcherDone.Set()));                //Wait until finished rendering.
			// Waits at most 2.5 seconds; the export carries on whether or not the signal arrived.
			dispatcherDone.WaitOne(2500);
			// The control is laid out at the size asked for, as the other summary views are.
			userControl.Measure(
				new Size(width, height));        //set the user controls size to the requested size.
			userControl.Arrange(new Rect(0, 0, width, height));                 //size the content again to the requested size.
			// Forces layout to complete now, because an offscreen control never gets a layout pass
			// from a window.
			userControl.UpdateLayout();
			// Drawn at 96 dpi, the output is width by height pixels.
			return
				XfeHelper.GetBitmapImageOfUserControl(userControl,
				                                      96,   //dpi across
				                                      96);	//dpi down
		}

		public AssayProtocolSummaryView()
		{
			InitializeComponent();
		}
	}
}
