/*
 * Lets the user pick an export folder and file name, prefilled with the Documents folder and a
 * default PDF name, and closes with a true DialogResult once the name holds no invalid file-name
 * characters. The window is its own DataContext, so the XAML binds to its two lazily created
 * commands. Text changes in either box re-raise CanExecuteChanged, so the export command is
 * enabled only while both boxes are non-blank.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Security.Principal;

namespace Agilent.MassSpectrometry.Compliance
{
   public partial class ExportDialog : Window
   {
      AuditCommand m_saveExportCommand;
      public ExportDialog()
      {
         InitializeComponent();
         TxtFolder.Text = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
         TxtFileName.Text = "AuditTrail.pdf";
         DataContext = this;
      }

      /// <summary>
      /// Created on first access and then reused, so CanExecuteChanged reaches the controls already
      /// bound to this instance.
      /// </summary>
      public AuditCommand ExportCommand
      {
         get
         {
            if (m_saveExportCommand == null)
            {
               m_saveExportCommand = new AuditCommand(ExecuteExport, CanExecuteExport);
            }
            return m_saveExportCommand;
         }
      }

      bool CanExecuteExport(object obj)
      {
         return !(string.IsNullOrWhiteSpace(TxtFolder.Text)) && !string.IsNullOrWhiteSpace(TxtFileName.Text);
      }

      void ExecuteExport(object obj)
      {
         if (string.IsNullOrWhiteSpace(TxtFolder.Text) || string.IsNullOrWhiteSpace(TxtFileName.Text))
         {
            new MessageDialog(ATVResource.Str_Specify_Export, ATVResource.Title_Export) { Owner = this }.ShowDialog();
         }

         // Checks each character against the platform's invalid file-name set, so a name such as
         // "Audit:Trail.pdf" is rejected and the dialog stays open.
         if (TxtFileName.Text.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
         {
            new MessageDialog(ATVResource.Str_File_Name_Invalid,
                              ATVResource.Title_Invalid) { Owner = this }.ShowDialog();
            return;
         }
         // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
         DialogResult = true;
      }

      AuditCommand m_selectFolderCommand;
      public AuditCommand SelectFolderCommand
      {
         get
         {
            if (m_selectFolderCommand == null)
            {
               m_selectFolderCommand = new AuditCommand(ExecuteSelectFolder, CanExecuteSelectFolder);
            }
            return m_selectFolderCommand;
         }
      }

      bool CanExecuteSelectFolder(object obj)
      {
         return true;
      }

      /// <summary>
      /// Selects a folder.
      /// </summary>
      /// <param name="obj">The object.</param>
      void ExecuteSelectFolder(object obj)
      {
         var handle = new System.Windows.Interop.WindowInteropHelper(this);

         // Wraps the WPF window handle so the WinForms folder browser can take this window as its
         // owner and stay modal to it.
         var owner = new System.Windows.Forms.NativeWindow();
         owner.AssignHandle(handle.Handle);

         var folderDlg = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = true, SelectedPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) };

         if (folderDlg.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
         {
            TxtFolder.Text = folderDlg.SelectedPath;
         }
      }

      private void TxtBoxes_TextChanged(object sender, TextChangedEventArgs e)
      {
         // The field is null until ExportCommand has been read, and in that case nothing is bound
         // to it yet.
         if (m_saveExportCommand != null)
            m_saveExportCommand.RaiseCanExecuteChanged();
      }
   }
}
