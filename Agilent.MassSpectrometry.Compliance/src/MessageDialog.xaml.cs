using System.Windows;

namespace Agilent.MassSpectrometry.Compliance
{
   /// <summary>
   /// Shows a message under a title until OK closes it.
   /// </summary>
   public partial class MessageDialog : Window
   {
      public MessageDialog(string message, string title)
      {
         InitializeComponent();
         TxtMessage.Text = message;
         Title = title;
      }
   }
}
