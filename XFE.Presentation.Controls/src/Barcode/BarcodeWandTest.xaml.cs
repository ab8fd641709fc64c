/*
 * Provides a WPF window exported through MEF as IBarcodeWandTest, created fresh for each import,
 * which always reports that it must not close automatically.
 */
namespace MIRONO.Presentation.Controls.Barcode
{
	using System.Windows;
	using System.ComponentModel.Composition;
	using MIRONO.Infrastructure.Interfaces;

	[Export(typeof(IBarcodeWandTest))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public partial class BarcodeWandTest : Window, IBarcodeWandTest
	{
		public BarcodeWandTest()
		{
			// Loads the window's XAML markup; its controls do not exist until this runs.
			this.InitializeComponent();
		}

		public bool DoNotCloseWindowAutomatically
		{
			get
			{
				return true;
			}
		}
	}
}
