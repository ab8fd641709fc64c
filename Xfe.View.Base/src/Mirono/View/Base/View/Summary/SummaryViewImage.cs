using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MIRONO.Infrastructure.Helpers;

namespace Mirono.View.Base.View.Summary
{
	/// <summary>
	/// The image of a summary view that the analysis summary (026) exports: the view is laid out
	/// over its view model at the size given and drawn at 96 dpi.
	/// </summary>
	internal static class SummaryViewImage
	{
		public static BitmapSource Render(UserControl userControl, int width, int height)
		{
			var dispatcherDone = new AutoResetEvent(false);
			userControl.Dispatcher.Invoke(DispatcherPriority.Render,
			                              new Action(() => dispatcherDone.Set()));
			dispatcherDone.WaitOne(2500);
			userControl.Measure(new Size(width, height));
			userControl.Arrange(new Rect(0, 0, width, height));
			userControl.UpdateLayout();
			return XfeHelper.GetBitmapImageOfUserControl(userControl, 96, 96);
		}
	}
}
