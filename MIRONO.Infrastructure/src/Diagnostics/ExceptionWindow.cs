/*
 * Shows an exception in a modal dialog: a short headline above a read-only text box holding the
 * full exception text from ExceptionHelper. ShowMessage is the entry point; it builds the form,
 * fills both controls and blocks until the user closes it. Menu items and Ctrl+Alt shortcuts then
 * act on the text box contents, copying, saving or emailing them, or appending the loaded module
 * list. Other actions write a dump file or open the application folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using MIRONO.Infrastructure.Properties;
using System.Windows.Forms;

namespace MIRONO.Infrastructure.Diagnostics
{
    partial class ExceptionWindow
    {
        #region constructors...

        /// <summary>
        /// Private, so instances come from ShowMessage inside the class.
        /// </summary>
        private ExceptionWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region methods...

        void Button1Click( object sender, EventArgs e )
        {
            Close( );
        }

        public static void ShowMessage( Exception ex )
        {
            ExceptionWindow dlg = new ExceptionWindow( ) { _currentException = ex };
            string message = ExceptionHelper.GetMessageText( ex );
            string friendlyMessage = ex.Message;

            // A value stored in the exception's Data under the user message tag replaces
            // ex.Message as the headline.
            if( ex.Data.Contains( ExceptionHelper.usermessageTag ) )
                friendlyMessage = ex.Data[ ExceptionHelper.usermessageTag ].ToString( );

            dlg._friendlyMessage.Text = friendlyMessage;
            dlg._textBox1.Text = message;
            // Blocks the caller until the dialog is closed.
            dlg.ShowDialog( );
        }
     
        void CopyButtonClick( object sender, EventArgs e )
        {
            Clipboard.SetText( _textBox1.Text );
        }

        private void ExceptionWindowKeyUp( object sender, KeyEventArgs e )
        {
            // Both Alt and Control must be held, and other keys are ignored: Ctrl+Alt+D writes a
            // dump, Ctrl+Alt+F opens the startup folder, Ctrl+Alt+M appends module info. The
            // handler is attached to both the form and the text box.
            if( e.Alt && e.Control )
            {
                switch( e.KeyCode )
                {
                    case Keys.D:
                        CreateDumpFile();
                        break;
                    case Keys.F:
                        Process.Start(Application.StartupPath);
                        break;
                    case Keys.M:
                        LogModuleInfo();
                        break;
                }
            }
        }

        /// <summary>
        /// Append loaded module info to error text.
        /// </summary>
        private void LogModuleInfo()
        {
            // Appends rather than replaces, so each call adds another copy of the module list.
            _textBox1.Text += ExceptionHelper.GetModules();
        }

        /// <summary>
        /// Save text file to file system.
        /// </summary>
        void SaveAsToolStripMenuItemClick( object sender, EventArgs e )
        {
            // Nothing is written unless the user confirms; File.WriteAllText replaces an existing
            // file.
            if ( DialogResult.OK == _saveFileDialog1.ShowDialog( this ) )
            {
                File.WriteAllText( _saveFileDialog1.FileName, _textBox1.Text );
            }
        }

        /// <summary>
        /// Add modules menu item to retrieve loaded module info;
        /// </summary>
        void IncludeModulesToolStripMenuItemClick( object sender, EventArgs e )
        {
            LogModuleInfo();
        }

        void CreateDumpFileToolStripMenuItemClick( object sender, EventArgs e )
        {
            CreateDumpFile();
        }

        /// <summary>
        /// Static, so the save dialog has no owner window. CreatePrompt asks before creating a new
        /// file, and ".dmp" is added when the user types no extension.
        /// </summary>
        private static void CreateDumpFile()
        {
            SaveFileDialog dialog = new SaveFileDialog()
                                        {
                                            DefaultExt = ".dmp",
                                            AddExtension = true,
                                            AutoUpgradeEnabled = true,
                                            CheckPathExists = true,
                                            CreatePrompt = true,
                                        };

            if ( dialog.ShowDialog ( ) == DialogResult.OK )
            {
                ExceptionHelper.CreateDumpFile( dialog.FileName );
            }
        }

        private void EmailMiClick(object sender, EventArgs e)
        {
            try 
            {
                Cursor = Cursors.WaitCursor;
                // Tracing is stopped while its log file is attached to the mail and restarted
                // afterwards; an exception skips the restart.
                TraceHelper.Stop();
                var supportEmail= ProgramSettings.GetSetting( "SupportEmail" );

                // With no SupportEmail setting nothing is sent and no thank-you appears.
                if( !string.IsNullOrWhiteSpace( supportEmail ) )
                {
                    SendMail.Send( ProgramSettings.GetSetting( "ExceptionTo", 
                                   supportEmail),
                                   string.Format("MiroNo Error Message From {0}", SystemInformation.UserName), 
                                   _textBox1.Text, 
                                   TraceHelper.LogFileName );
                    MessageBox.Show( Resources.ExceptionWindow_EmailMiClick_Thank_You);
                }
                TraceHelper.Initialize();
            }
            catch ( Exception exception )
            {
                ExceptionHelper.HandleException ( exception );
            }
            finally
            {
                // Runs even when sending fails, so the wait cursor never stays.
                Cursor = DefaultCursor;
            }
        }

        #endregion
    }
}
