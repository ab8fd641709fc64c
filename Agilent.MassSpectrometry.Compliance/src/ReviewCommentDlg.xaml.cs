/*
 * Collects a non-blank review comment. The OK command is enabled only while the text box holds
 * non-whitespace text, and each text change re-raises CanExecuteChanged so the button tracks that.
 * Comment exposes the raw text box contents, which can be read after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Agilent.MassSpectrometry.Compliance
{
   public partial class ReviewCommentDlg : Window
   {
      public ReviewCommentDlg()
      {
         InitializeComponent();
         DataContext = this;
      }

      public string Comment
      {
         get { return TxtReviewComment.Text; }
      }

      AuditCommand m_okCommand;
      public AuditCommand OkReviewCommand
      {
         get
         {
            if (m_okCommand == null)
            {
               m_okCommand = new AuditCommand(ExecuteOk, CanExecuteOk);
            }
            return m_okCommand;
         }
      }

      bool CanExecuteOk(object obj)
      {
         return !string.IsNullOrWhiteSpace(TxtReviewComment.Text);
      }

      void ExecuteOk(object obj)
      {
         // Repeats the CanExecute check for direct invocations and warns instead of closing.
         if (string.IsNullOrWhiteSpace(TxtReviewComment.Text))
         {
            new MessageDialog(ATVResource.Str_Enter_Comment, ATVResource.Title_Comment) { Owner = this }.ShowDialog();
            return;
         }
         this.DialogResult = true;
      }

      private void TxtReviewComment_TextChanged(object sender, TextChangedEventArgs e)
      {
         OkReviewCommand.RaiseCanExecuteChanged();
      }
   }
}
