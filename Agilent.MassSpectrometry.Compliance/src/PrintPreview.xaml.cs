using System.Windows;

namespace Agilent.MassSpectrometry.Compliance
{
   /// <summary>
   /// Shows a report's pages; printing is done from the preview.
   /// </summary>
   public partial class PrintPreview : Window
   {
      public PrintPreview()
      {
         InitializeComponent();
      }
   }
}
