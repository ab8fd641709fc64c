/*
 * Minimal confirmation window: it binds to itself, and its always-enabled, lazily created print
 * command only sets DialogResult to true, which closes the modal window.
 */
using System.Windows;

namespace Agilent.MassSpectrometry.Compliance
{
   public partial class PrintDialog : Window
   {
      public PrintDialog()
      {
         InitializeComponent();
         DataContext = this;
      }

      AuditCommand m_printCommand;
      public AuditCommand PrintCommand
      {
         get
         {
            if (m_printCommand == null)
            {
               m_printCommand = new AuditCommand(ExecutePrint, CanExecutePrint);
            }
            return m_printCommand;
         }
      }

      bool CanExecutePrint(object obj)
      {
         return true;
      }

      void ExecutePrint(object obj)
      {
         DialogResult = true;
      }
   }
}
