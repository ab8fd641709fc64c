/*
 * Shows file and folder pickers, input prompts, message boxes and WPF windows resolved from the
 * service locator, through one shared instance exported as the dialog service. Every message-box
 * method first checks whether the caller is on the application's dispatcher thread. If it is not,
 * the method sends a call to itself onto the dispatcher and blocks the caller until that call
 * returns, so the box is shown on the dispatcher's thread. Around each prompt the instrument
 * status LED is switched to amber and then restored, but only on a device connected through a
 * service proxy that is looked up lazily, and the imported compliance service writes audit trail
 * entries. Windows opened through the LaunchDialog and ShowDialog methods get Alt+F4 suppression
 * and drag-to-move handlers before they are shown.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Xfe.Services.Dialog;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Service.ClientServices.DialogService;
using Application = System.Windows.Application;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace XfeDialogService
{
    /// <summary>
    /// A Mef exported dialog service so several dialogs can be opened at the same time
    /// Dialogs can be any class in any assembly
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDialogService))]
    public class DialogService : IDialogService
    {
        /// <summary>Windows Message</summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        /// <summary>Windows Message</summary>
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// import the SendMessage
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// import the ReleaseCapture
        /// </summary>
        /// <returns></returns>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// Cached proxy used by the LED helpers. It stays null until the first successful lookup or
        /// until a value is assigned through the property setter.
        /// </summary>
        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// Gets or sets the Compliance Service
        /// </summary>
        [Import]
        private IXfeComplianceService ComplianceService { get; set; }

        /// <summary>
        /// Get Service Proxy
        /// </summary>
        protected IXFEServiceProxy ServiceProxy
        {
            // Assigning replaces the cached proxy, so later reads return this value without asking
            // the service locator.
            set { _serviceProxy = value; }
            // The getter resolves the proxy at most once per successful lookup. After a failed
            // lookup the field is still null, so the next read tries the locator again.
            get
            {
                // The locator can throw when no proxy is registered. The exception is kept inside
                // the getter, and callers see null instead.
                try
                {
                    // The null-coalescing assignment stores the located instance in the field, so
                    // only the first read with an empty cache pays for the lookup.
                    return (_serviceProxy) ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
                }
                catch (Exception exe)
                {
                    // A warning is written on every read whose lookup fails, because nothing is
                    // cached after a failure.
                    TraceHelper.WriteWarning("ServiceProxy; While obtaining service proxy:" + exe.Message);
                    // Both LED helpers check for this null and skip their work, so a missing proxy
                    // only suppresses the LED changes.
                    return null;
                }
            }
        }

        /// <summary>
        /// make the LED Amber if it is a device else do nothing.
        /// </summary>
        private void InstrumentStatusAmberLED_ON()
        {
            // On anything but a device the method returns before touching the proxy, so no LED
            // command or audit entry is produced.
            if (!XfeSettings.IsRunningOnDevice)
                return;

            // Each use of ServiceProxy goes through the getter. When the lookup fails, this check
            // ends the method quietly.
            if (ServiceProxy == null) return;
            // When the proxy exists but no instrument is connected, the LED is left alone and no
            // audit entry is written.
            if (!ServiceProxy.IsConnectedToInstrument) return;
            ServiceProxy.SetInstrumentStatusLEDToAmber(true);
            // The audit entry is written only after the LED command has been sent. The
            // null-conditional call skips it when no audit trail provider is available.
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("Instrument Status LED is amber", "");
        }

        /// <summary>
        /// if not device do nothing, if device restore LED status
        /// </summary>
        private void RestoresInstrumentStatusLED()
        {
            // Uses the same three guards as InstrumentStatusAmberLED_ON, so a restore is attempted
            // only in the situations where amber could have been set.
            if (!XfeSettings.IsRunningOnDevice)
                return;

            if (ServiceProxy == null) return;
            if (!ServiceProxy.IsConnectedToInstrument) return;
            // Every prompt in this class calls this once after its matching amber call, so the
            // pairs nest cleanly. Recursive re-prompts also restore before they call amber again.
            ServiceProxy.RestoreInstrumentStatusLED(true);
            // Writes the matching audit record for the restore. It is skipped under the same
            // conditions as the amber entry.
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("Instrument Status LED is reset", "");
        }

        /// <summary>
        /// Displays a Save File Name dialog, returns the selected file name if found or empty string if not
        /// </summary>
        public string GetSaveFileName(string title, string filter, string fileName = "",
            bool allowOverwrite = true)
        {
            // The lambda below captures this local and writes it on the dispatcher thread. The
            // waiting thread reads it only after the event is signalled.
            var ret = "";
            // Constructing an Application makes it Application.Current, so the dispatcher checks
            // that follow have an object to work with even in a host that has not started WPF.
            if (Application.Current == null)
                new Application();

            // CheckAccess is false when the calling thread is not the one that owns the
            // application's dispatcher. The dialog must then be shown on that thread.
            if (!Application.Current.CheckAccess())
            {
                // Signalled by the queued work once the result has been written. It is the only
                // thing that keeps this thread waiting.
                var mre = new ManualResetEvent(false);

                // BeginInvoke queues the work at Input priority and returns at once, so the
                // WaitOne below is what makes this call synchronous for the caller.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    ret = GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
                    // Set runs after ret is assigned, so the released thread sees the final file
                    // name.
                    mre.Set();
                }));
                // Blocks the worker thread until the dispatcher thread has closed the save dialog
                // and stored its answer.
                mre.WaitOne();

                return ret;
            }
            else
            {
                // The caller already owns the dispatcher, so the dialog is shown directly on this
                // thread.
                return GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
            }
        }

        /// <summary>
        /// Shows the save dialog, checks the chosen extension and, on a rejected extension, shows
        /// an error and starts over by calling itself. It returns null when the dialog is not
        /// confirmed with OK.
        /// </summary>
        private string GetSaveFileNamePrivate(string title, string filter, string fileName = "",
            bool allowOverwrite = true)
        {
            // Stays null unless the dialog is confirmed and the extension checks pass.
            string path = null;
            // Splits the suggested name into a starting folder and a bare file name. For example,
            // "C:\Data\Run 1.asyd" gives the directory "C:\Data" and the name "Run 1.asyd".
            var directory = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetDirectoryName(fileName);
            // The bare name is cleaned by GetSafeFileName before it is placed in the dialog, so
            // characters the file system refuses never reach the FileName box.
            var filename = string.IsNullOrWhiteSpace(fileName) ? "" : GetSafeFileName(Path.GetFileName(fileName));
            //make Amber  LED
            InstrumentStatusAmberLED_ON();
            // OverwritePrompt follows allowOverwrite. AddExtension lets the dialog append the
            // filter's extension when the user types a name without one.
            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                OverwritePrompt = allowOverwrite,
                Filter = filter,
                Title = title,
                AddExtension = true,
                InitialDirectory = directory,
                FileName = filename
            };
            // Any result other than OK (Cancel included) skips validation and leaves path null.
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                path = saveFileDialog.FileName;

                // GetExtension returns the extension with its leading dot, such as ".asyd", or an
                // empty string when the name has none.
                string extenstion = Path.GetExtension(path);

                // Provide validation for file extension
                string filterForAsyd = "Assay Design|*.asyd";
                // This check applies only when the filter text equals "Assay Design|*.asyd" under
                // a case-sensitive comparison. The extension comparison ignores case, so
                // "Run.ASYD" passes.
                if (!string.IsNullOrEmpty(filter) &&
                    string.Compare(filter, filterForAsyd) == 0 && //works only for asyd extension
                    string.Compare(extenstion, ".asyd", StringComparison.OrdinalIgnoreCase) != 0
                )
                {
                    // Tells the user the only accepted extension, then falls through to the
                    // restore and re-prompt below.
                    System.Windows.MessageBox.Show(
                        string.Format("The required file extention is '{0}'. Please use the correct extension or remove the extension and the system will add the correct extension.",
                            ".asyd"), "Save Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        // The LED is restored before the recursive call because that call sets
                        // amber again. Two rejected names followed by an accepted one therefore
                        // give three amber and three restore calls.
                        RestoresInstrumentStatusLED();
                        // The dialog is reopened with the original suggestion and filter, not with
                        // the rejected name, and the inner call's result becomes this call's
                        // result.
                        return GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
                }
 
                // Provide validation for the other supported file extensions
                else if (
                    string.Compare(extenstion, ".asyd", StringComparison.OrdinalIgnoreCase) != 0 && //asyd
                    string.Compare(extenstion, ".asyr", StringComparison.OrdinalIgnoreCase) != 0 && //asyr
                    string.Compare(extenstion, ".xflr", StringComparison.OrdinalIgnoreCase) != 0 && //xflr
                    string.Compare(extenstion, ".asyt", StringComparison.OrdinalIgnoreCase) != 0 && //asyt
                    string.Compare(extenstion, ".xlsx", StringComparison.OrdinalIgnoreCase) != 0 && //xlsx
                    string.Compare(extenstion, ".png", StringComparison.OrdinalIgnoreCase) != 0 && //png
                    string.Compare(extenstion, ".zip", StringComparison.OrdinalIgnoreCase) != 0
                )
                {
                    // Any extension outside the seven listed ones is rejected, whatever the
                    // filter. For example, "notes.txt" is refused, while "Plot.PNG" is accepted
                    // because case is ignored.
                    System.Windows.MessageBox.Show(
                        string.Format("The required file extention is wrong. Please use the correct extension or remove the extension and the system will add the correct extension.",
                            ".asyd"), "Save Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Uses the same restore-then-retry pairing as the asyd branch, so the LED
                    // state stays balanced across every retry level.
                    RestoresInstrumentStatusLED();
                    // The retry starts again from the caller's original arguments, and only the
                    // innermost accepted answer or cancel reaches the caller.
                    return GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
                }
            }
            // Reached on Cancel or when an accepted name is confirmed. Both cases end the amber
            // period begun at the top of this call.
            RestoresInstrumentStatusLED();
            return path;
        }

        /// <summary>
        /// Makes a suggested name usable in the save dialog. For example, "a:b..asyd" becomes
        /// "a-b..asyd" and then "a-b.asyd".
        /// </summary>
        private string GetSafeFileName(string suggestedFileName)
        {
            // Aggregate folds over every character that the platform reports as invalid in file
            // names, replacing each one with a hyphen.
            suggestedFileName = Path.GetInvalidFileNameChars().Aggregate(suggestedFileName, (current, c) => current.Replace(c, '-'));
            // A double dot is replaced by a single one after the invalid characters are gone.
            return suggestedFileName.Replace("..", ".");
        }

        /// <summary>
        /// Shows the SaveAsDialog prompt with the LED amber while it is open, and returns the text
        /// it gives back.
        /// </summary>
        public string InputBox(string title, string message = "")
        {
            // Stays empty when the prompt throws, so callers cannot tell a failure apart from an
            // empty answer.
            string str = string.Empty;
            try
            {
                // Amber is set before the prompt opens, and restored after it returns normally.
                InstrumentStatusAmberLED_ON();
                str = SaveAsDialog.ShowDialogEx();
                RestoresInstrumentStatusLED();

            }
            catch (Exception exc)
            {
                // The exception is passed to the shared handler and not rethrown, so the method
                // still returns str.
                ExceptionHelper.HandleException(exc);
            }
            return str;
        }


        /// <summary>
        /// Works like InputBox but with XfeInputDialog, and it does not change the LED.
        /// </summary>
        public string GetInputDialog(string message = "")
        {
            string str = string.Empty;
            try
            {
                // Whatever the dialog returns is passed straight back. Any exception leaves the
                // empty default.
                str = XfeInputDialog.ShowDialogEx();

            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            return str;
        }
        /// <summary>
        /// Displays an Open File dialog, returns the selected file name if found or null if not
        /// </summary>
        public  string GetOpenFileName(string title, string filter, string startingDir = "",
            bool SetLED = true)
        {
            // Stays null unless the dialog is confirmed with OK.
            string path = null;
            //Amber LED
            if (SetLED)
                InstrumentStatusAmberLED_ON();
            // Multiselect is off, so FileName holds exactly one path when OK is pressed.
            OpenFileDialog saveFileDialog = new OpenFileDialog()
            {
                Multiselect = false,
                Filter = filter,
                Title = title
            };
            // A blank or whitespace starting directory leaves InitialDirectory unset, so the
            // dialog picks its own default location.
            if (!string.IsNullOrWhiteSpace(startingDir))
                saveFileDialog.InitialDirectory = startingDir;
            // ShowDialog blocks until the user closes the dialog.
            var result = saveFileDialog.ShowDialog();
            // OK takes the chosen path, Cancel sets null explicitly, and any other result also
            // leaves the initial null.
            if (result == DialogResult.OK)
                path = saveFileDialog.FileName;
            else if (result == DialogResult.Cancel)
                path = null;

            // Restores only when SetLED caused amber to be set, so a caller that manages the LED
            // itself sees no change.
            if (SetLED)
                RestoresInstrumentStatusLED();
            // Returns the full path, or null when nothing was chosen.
            return path;
        }

        /// <summary>
        /// Dialog to select a folder name, gives the opportunity to create folder, and if so the folder name is returned.  
        /// </summary>
        public string GetFolder(bool SetLed = true)
        {
            // Returns an empty string, not null, when the folder dialog is cancelled.
            string path = string.Empty;
            // The dialog is created before amber is set, so the LED changes only around ShowDialog
            // itself.
            FolderSelectDialog folderDialog = new FolderSelectDialog();
            if (SetLed)
                InstrumentStatusAmberLED_ON();
            // A true result from this dialog means a folder was confirmed.
            if (folderDialog.ShowDialog())
            {
                path = folderDialog.FileName;

                // Makes sure the returned path ends with a backslash. "D:\Export" becomes
                // "D:\Export\", while "D:\" is returned unchanged.
                if (folderDialog.FileName[folderDialog.FileName.Length - 1] != '\\')
                {
                    path = folderDialog.FileName + '\\';
                }
             }

            // Pairs with the amber call above under the same SetLed flag.
            if (SetLed)
                RestoresInstrumentStatusLED();
            return path;
        }

        /// <summary>
        /// Show the xfe message box for INFO in message, title and single button OK
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="messageBoxButton"></param>
        /// <param name="icon"></param>
        /// <returns></returns>
        public MessageBoxResult Show(string caption, string message,
            MessageBoxButton messageBoxButton = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.Asterisk)
        {
         
            // When there is no Application or no dispatcher, the condition is false, and the box
            // is shown on the calling thread.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Holds the result as an int so it can be written inside the lambda and cast back
                // afterwards.
                int result = 0;
                // Dispatcher.Invoke already waits for the action to finish, so the event is set
                // before WaitOne runs and the wait returns at once.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // The call to itself runs on the dispatcher thread, where the check fails and
                    // the display branch runs. It always passes OK and Asterisk.
                    result = (int)Show(caption,message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    mre.Set();
                }));
                // Returns immediately here because Invoke has already completed the queued action.
                mre.WaitOne();

                // The int is cast back to MessageBoxResult, which is Yes from the display branch.
                return (MessageBoxResult)result;
            }

            // Amber is set before the owner window is looked up and the box opens, and it is
            // restored once the box closes.
            InstrumentStatusAmberLED_ON();
            // The statement box is owned by the window from GetATopWindow, with an "Ok" button and
            // the "Statement" style.
            MironoMessageBox.Statement(GetATopWindow(), caption, message, "Ok", "Statement");
            RestoresInstrumentStatusLED();

            // This branch always returns Yes, whichever button values were passed in.
            return MessageBoxResult.Yes;

        }
        /// <summary>
        /// Show the xfe message box for INFO in message, title and single button OK (this Message box is shown on 5383Desktop)
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="messageBoxButton"></param>
        /// <param name="icon"></param>
        /// <returns></returns>
        public MessageBoxResult ShowOnDesktop(string caption, string message,
            MessageBoxButton messageBoxButton = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.Asterisk)
        {

            // Marshals to the dispatcher thread in the same way as Show.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Holds the result across the lambda as an int.
                int result = 0;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // The call to itself on the dispatcher thread falls through to the display
                    // branch below.
                    result = (int)ShowOnDesktop(caption, message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    mre.Set();
                }));
                mre.WaitOne();

                // The value is Yes, as returned by the display branch.
                return (MessageBoxResult)result;
            }

            // Amber, display and restore happen in the same order as in Show, with the same
            // statement box arguments.
            InstrumentStatusAmberLED_ON();
            MironoMessageBox.Statement(GetATopWindow(), caption, message, "Ok", "Statement");
            RestoresInstrumentStatusLED();

            // Returns Yes after the box closes, as Show does.
            return MessageBoxResult.Yes;

        }

        /// <summary>
        /// Show the message box is shown with message and single button
        /// </summary>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        public void ShowMessage(string message, string positiveButtonLabel = "OK")
        {

            // Marshals to the dispatcher thread when called from elsewhere and returns nothing.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Signalled by the call to itself once the box has closed.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // The call to itself runs on the dispatcher thread and reaches the display
                    // code below.
                    ShowMessage(message, positiveButtonLabel);
                    mre.Set();
                }));
                // Invoke has already waited, so this returns at once.
                mre.WaitOne();

                return;
            }

            // The LED stays amber exactly as long as the box is open.
            InstrumentStatusAmberLED_ON();
            // The caption is empty, so only the message and the single button label appear, in the
            // "Statement" style.
            MironoMessageBox.Statement(GetATopWindow(), "", message, positiveButtonLabel, "Statement");
            RestoresInstrumentStatusLED();

        }

        /// <summary>
        /// Show the xfe message box for Success in message, title and single button OK
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        public void ShowSuccess(string caption, string message, string positiveButtonLabel = "OK")
        {

            // Marshals to the dispatcher thread in the same way as the other message methods.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Signalled once the call to itself on the dispatcher thread has finished.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                 {
                     // Reaches the display branch on the dispatcher thread with the same
                     // arguments.
                     ShowSuccess(caption, message, positiveButtonLabel);
                     mre.Set();
                 }));
                // Returns at once because Invoke has already waited.
                mre.WaitOne();

                return;
            }

            // Amber before the box opens, restored after it closes.
            InstrumentStatusAmberLED_ON();
            // Uses the "Success" style name with the caller's button label. No audit entry is
            // written for success boxes.
            MironoMessageBox.Statement(GetATopWindow(), caption, message, positiveButtonLabel,"Success");
            RestoresInstrumentStatusLED();
        }

        /// <summary>
        /// Show the xfe message box  for warning in title, message and single button OK 
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        public void ShowWarning(string title, string message, string positiveButtonLabel = "Ok")
        {
            // message box
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Signalled by the call to itself once the warning has been acknowledged.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Runs on the dispatcher thread, so the audit entry is also written from
                    // there.
                    ShowWarning(title, message, positiveButtonLabel);
                    mre.Set();
                }));
                // Returns at once after Invoke.
                mre.WaitOne();

                return;
            }

            // The LED is amber while the warning box is open.
            InstrumentStatusAmberLED_ON();
            // The box returns only when the user closes it, which is the acknowledgement the audit
            // entry records.
            MironoMessageBox.Statement(GetATopWindow(), title, message, positiveButtonLabel, "Warning");
            // The title is appended to the entry text and the message is stored as its detail. The
            // LED is restored only after the entry is written.
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("User acknowledged warning dialog " + title, message);
            RestoresInstrumentStatusLED();

        }

        /// <summary>
        /// Show the xfe message box  for information in title, message and single button OK 
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        public void ShowInformation(string title, string message, string positiveButtonLabel = "Ok")
        {
            // message box
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Signalled by the call to itself on the dispatcher thread.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Runs the display branch on the dispatcher thread.
                    ShowInformation(title, message, positiveButtonLabel);
                    mre.Set();
                }));
                // Returns at once after Invoke.
                mre.WaitOne();

                return;
            }

            // Amber for as long as the information box is open.
            InstrumentStatusAmberLED_ON();
            // Shows the box in the "Info" style.
            MironoMessageBox.Statement(GetATopWindow(), title, message, positiveButtonLabel, "Info");
            // An audit entry is written after the box closes, with the title in its text and the
            // message as detail.
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("User acknowledged warning dialog " + title, message);
            RestoresInstrumentStatusLED();

        }

        /// <summary>
        /// Show the xfe message box  for error in title, and error with single button OK.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="error"></param>
        public void ShowError(string title, string error)
        {
            // message box
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Signalled by the call to itself once the error box has closed.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Shows the error on the dispatcher thread.
                    ShowError(title, error);
                    mre.Set();
                }));
                // Returns at once after Invoke.
                mre.WaitOne();

                return;
            }
            //amber LED
            InstrumentStatusAmberLED_ON();
            // The error box gets the shared owner window, and the error text is shown as given.
            MironoMessageBox.ShowError(GetATopWindow(), title, error);
            // Records that the error was acknowledged, with the title in the text and the error as
            // detail, before the LED is restored.
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("User acknowledged error dialog " + title, error);
            RestoresInstrumentStatusLED();

        }

        public void ShowErrors(string title, IEnumerable<string> errors)
        {
            // message box
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // This method queues with BeginInvoke, unlike the Invoke-based methods around it,
                // so this event is what blocks the caller.
                var mre = new ManualResetEvent(false);

                // The queued call to itself runs later on the dispatcher thread, and the worker
                // waits for it below.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    ShowErrors(title, errors);
                    mre.Set();
                }));
                // Blocks the worker thread until the error list box has closed and the audit entry
                // is written.
                mre.WaitOne();

                return;
            }

            // Amber is set around the multi-error box, as for a single error.
            InstrumentStatusAmberLED_ON();
            // The error sequence is enumerated here for display and again below for the audit
            // text.
            MironoMessageBox.ShowErrors(GetATopWindow(), title, errors);
            // All errors are joined into one comma-separated detail string. For example, ["A",
            // "B"] is stored as "A,B".
            ComplianceService.Get<IProvideAuditTrail>()
                ?.AddAuditTrailEntry("User acknowledged error dialog " + title, string.Join(",", errors));
            RestoresInstrumentStatusLED();

        }
        /// <summary>
        /// Show the xfe message box with OK and Cancel buttons and wait for a user response.
        /// Returns true if OK was pressed.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool ShowOkCancel(string caption, string message)
        {
            // message box
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Defaults to false, so the worker sees Cancel unless the dispatcher thread stores
                // true.
                bool result = false;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // The dispatcher thread's answer is written into the captured local.
                    result = ShowOkCancel(caption, message);
                    mre.Set();
                }));
                // Returns at once because Invoke has already waited.
                mre.WaitOne();

                return result;
            }
            InstrumentStatusAmberLED_ON();
            // The box returns a nullable answer. True means OK was pressed.
            var retLogged = MironoMessageBox.OkCancel(GetATopWindow(), caption, message, "OK", "Cancel");
            RestoresInstrumentStatusLED();
            // A null answer counts as Cancel.
            return retLogged ?? false;
        }

        /// <summary>
        /// Show the xfe message box  for Question in caption, and message with tow button, positiveButtonLabel and negativeButtonLabel .
        /// and returns bool.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        /// <param name="negativeButtonLabel"></param>
        /// <returns></returns>
        public bool Question(string caption, string message,
       string positiveButtonLabel = "Yes", string negativeButtonLabel = "No")
        {


            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Defaults to false on the worker thread until the call to itself writes the
                // answer.
                bool retValue = false;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Calls the four-argument overload, which returns bool, and stores the answer
                    // for the waiting thread.
                    retValue = Question(caption, message, positiveButtonLabel, negativeButtonLabel);
                    mre.Set();
                }));
                mre.WaitOne();

                return retValue;
            }

            //amber LED
            InstrumentStatusAmberLED_ON();
            // Filled in by the message box through ref, so a cancel can be told apart from the
            // main yes/no answer.
            bool? cancelPressed = null;
            // The third button label is empty, so this overload asks a plain two-way question.
            var retLogged = MironoMessageBox.Question(GetATopWindow(), caption, message, positiveButtonLabel, negativeButtonLabel, "",
                ref cancelPressed);
            RestoresInstrumentStatusLED();
            // A reported cancel wins over the answer. If both cancel and the answer are true, the
            // result is false.
            if (cancelPressed != null && (bool)cancelPressed)
                return false;
            // Only an explicit true becomes true. Null and false both give false.
            if (retLogged != null && (bool)retLogged)
                return true;
            else
                return false;

        }
        /// <summary>
        /// Show the Yes | No | Cancel message box
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        /// <param name="negativeButtonLabel"></param>
        /// <returns></returns>
        public MessageDialogResult YesNoCancelQuestion(string caption, string message,
       string positiveButtonLabel = "Yes", string negativeButtonLabel = "No")
        {
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Negative is the worker thread's default until the dispatcher thread stores its
                // answer.
                MessageDialogResult retValue = MessageDialogResult.Negative;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Calls itself on the dispatcher thread with the same labels.
                    retValue = YesNoCancelQuestion(caption, message, positiveButtonLabel, negativeButtonLabel);
                    mre.Set();
                }));
                mre.WaitOne();

                return retValue;
            }

            //amber LED
            InstrumentStatusAmberLED_ON();
            // Set through ref when the question box reports a cancel.
            bool? cancelPressed = null;
            // The third label is empty, so any cancel comes from the box's own reporting rather
            // than from a labelled third button.
            var retLogged = MironoMessageBox.Question(GetATopWindow(), caption, message, positiveButtonLabel, negativeButtonLabel, "",
                ref cancelPressed);
            RestoresInstrumentStatusLED();
            // A reported cancel maps to Cancel before the answer is looked at.
            if (cancelPressed != null && (bool)cancelPressed)
                return MessageDialogResult.Cancel;

            // True maps to Affirmative, and false or null maps to Negative.
            return retLogged != null && (bool)retLogged ? MessageDialogResult.Affirmative : MessageDialogResult.Negative;
        }

        /// <summary>
        /// Show the Message Box dialog with a warning image
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        /// <param name="negativeButtonLabel"></param>
        /// <param name="SetLed"></param>
        /// <returns></returns>
        public bool WarningQuestion(string caption, string message,
       string positiveButtonLabel = "Yes", string negativeButtonLabel = "No", bool SetLed = true)
        {


            // Marshals to the dispatcher thread like the other question methods. SetLed is carried
            // across unchanged.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // False is returned to the worker thread unless the dispatcher thread stores true.
                bool retValue = false;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // SetLed is passed on, so a caller that opts out of LED changes is respected
                    // on either thread.
                    retValue = WarningQuestion(caption, message, positiveButtonLabel, negativeButtonLabel, SetLed);
                    mre.Set();
                }));
                mre.WaitOne();

                return retValue;
            }

            //amber LED

            if (SetLed)
                InstrumentStatusAmberLED_ON();
            // Uses the warning-style two-button question with an empty third label.
            var retLogged = MironoMessageBox.WarningQuestion(GetATopWindow(), caption, message, positiveButtonLabel, negativeButtonLabel, "");
            // Restores only when amber was set, pairing with the check above.
            if(SetLed) RestoresInstrumentStatusLED();
            // A null answer counts as the negative choice.
            return retLogged ?? false;



        }

        /// <summary>
        /// Show the Message Box dialog with an information image
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        /// <param name="negativeButtonLabel"></param>
        /// <param name="SetLed"></param>
        /// <returns></returns>
        public bool InfoQuestion(string caption, string message,
      string positiveButtonLabel = "Yes", string negativeButtonLabel = "No", bool SetLed = true)
        {


            // Marshals to the dispatcher thread in the same way as WarningQuestion.
            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Defaults to false for the worker thread.
                bool retValue = false;
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Calls itself with SetLed so the LED choice carries across threads.
                    retValue = InfoQuestion(caption, message, positiveButtonLabel, negativeButtonLabel, SetLed);
                    mre.Set();
                }));
                mre.WaitOne();

                return retValue;
            }

            //amber LED
            if (SetLed)
                InstrumentStatusAmberLED_ON();
            // Uses the information-style two-button question with an empty third label.
            var retLogged = MironoMessageBox.InfoQuestion(GetATopWindow(), caption, message, positiveButtonLabel, negativeButtonLabel, "");
            // Pairs with the amber call only when SetLed is true.
            if (SetLed) 
                RestoresInstrumentStatusLED();
            // A null answer is treated as the negative choice.
            return retLogged ?? false;



        }
        /// <summary>
        /// Show the xfe message box for question in caption, message and with three buttons positiveButtonLabel,
        /// negativeButtonLabel, cancelButtonLabel and returns bool?.
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="positiveButtonLabel"></param>
        /// <param name="negativeButtonLabel"></param>
        /// <param name="cancelButtonLabel"></param>
        /// <returns></returns>
        public bool? Question(string caption, string message,
            string positiveButtonLabel = "Yes", string negativeButtonLabel = "No", string cancelButtonLabel = "Cancel")
        {

            if (Application.Current != null && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // From a worker thread the three-state answer is passed on as the UI thread gives it.
                bool? result = false;
                // Signalled once the dispatcher thread has stored the three-state answer.
                var mre = new ManualResetEvent(false);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Passing five strings selects this nullable overload again, not the bool one.
                    result = Question(caption, message, positiveButtonLabel, negativeButtonLabel, cancelButtonLabel);
                    mre.Set();
                }));
                // Returns at once because Invoke has already waited.
                mre.WaitOne();

                return result;
            }
            // Amber while the three-button question is open.
            InstrumentStatusAmberLED_ON();
            bool? cancelPressed = null;
            // cancelPressed is filled by the box but not used afterwards. Only ret reaches the
            // caller.
            var ret = MironoMessageBox.Question(GetATopWindow(), caption, message, positiveButtonLabel, negativeButtonLabel, cancelButtonLabel, ref cancelPressed);
            // The LED is restored before the answer is returned.
            RestoresInstrumentStatusLED();
            // Cancel or X leaves ret null, so callers can tell cancel apart from No.
            return ret;

        }

        /// <summary>
        /// Single Method for launch all dialogs ussing Prism Hack from Services.
        /// </summary>
        public bool? LaunchDialog<T>(object dataContext, Window owner = null)
        {
            // Stays null when the resolved object is not a Window or when an exception is caught.
            bool? ret = null;
            try
            {
                // The instance of T is resolved on the calling thread. Nothing is shown when the
                // locator returns something other than a Window.
                if(ServiceLocator.Current.GetInstance<T>() is Window win)
                {
                    
                    // Invoke runs the setup and ShowDialog on the dispatcher thread and does not
                    // return until the window has closed.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                    {
                        // The data context is applied before the window opens, so its bindings
                        // resolve against the caller's object.
                        win.DataContext = dataContext;
                        // Without an owner, the main window is used. That owner is also what
                        // CenterOwner centers on.
                        win.Owner = owner ?? Application.Current.MainWindow;
                        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        // The Alt+F4 filter and the drag handlers are attached before the window
                        // is shown.
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                        win.MouseMove += OnWinMouseMove;
                        win.MouseUp += OnMouseUp;
                        // ShowDialog blocks until the window closes and returns the window's
                        // DialogResult, which is null when none was set.
                        ret = win.ShowDialog();
                    }));
                }
            }
            catch(Exception exc)
            {
                // Resolution and display errors are reported through the helper. The method then
                // returns whatever ret held.
                ExceptionHelper.ShowException(exc);
            }

            return ret;
        }

        /// <summary>
        /// Single Method for launch all dialogs ussing Prism Hack from Services. Non Modal dialog. Back ground window show
        /// </summary>
        public void ShowDialog<T>(object dataContext, Window owner = null)
        {
            try
            {
                // The window is resolved from the locator in the same way as LaunchDialog, and
                // nothing is shown for a non-Window result.
                if (ServiceLocator.Current.GetInstance<T>() is Window win)
                {

                    // The setup runs synchronously on the dispatcher thread, but Show does not
                    // wait for the window to close.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                    {
                        win.DataContext = dataContext;
                        win.Owner = owner ?? Application.Current.MainWindow;
                        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                        win.MouseMove += OnWinMouseMove;
                        win.MouseUp += OnMouseUp;
                        // The window is shown without a modal loop, so this method returns while
                        // the window stays open.
                        win.Show();
                    }));
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }
        }

        /// <summary>
        /// Single Method for launch all dialogs ussing Prism Hack from Services. Launch a dialog on thread without showing the background
        /// </summary>
        public bool? LaunchDialogBackground<T>(object dataContext, Window owner = null)
        {
            // Holds the value returned to the caller.
            bool? ret = null;
            try
            {
                // The window is resolved on the calling thread before the work is queued.
                if (ServiceLocator.Current.GetInstance<T>() is Window win)
                {

                    // BeginInvoke only queues the setup, so the method returns without waiting for
                    // the window to open or close.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        win.DataContext = dataContext;
                        win.Owner = owner ?? Application.Current.MainWindow;
                        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                        win.MouseMove += OnWinMouseMove;
                        win.MouseUp += OnMouseUp;
                        // The dialog result is assigned when the queued window closes, which
                        // happens after this method has already returned ret.
                        ret = win.ShowDialog();
                    }));
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }

            return ret;
        }

        /// <summary>
        /// Single Method for launch all dialogs ussing Prism Hack from Services.
        /// </summary>
        public bool? LaunchDialog(System.Type view, object dataContext, Window owner = null)
        {
            // Stays null unless a Window is resolved and shown.
            bool? ret = null;
            try
            {
                // Resolves by the runtime Type instead of a generic argument, for callers that
                // only know the view type at run time.
                if (ServiceLocator.Current.GetInstance(view) is Window win)
                {
                    // Runs the same setup and modal display as the generic LaunchDialog,
                    // synchronously on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(() =>
                    {
                        win.DataContext = dataContext;
                        win.Owner = owner ?? Application.Current.MainWindow;
                        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                        win.MouseMove += OnWinMouseMove;
                        win.MouseUp += OnMouseUp;
                        // Returns the window's DialogResult once it closes.
                        ret = win.ShowDialog();
                    }));
                }
            }
            catch (Exception exc)
            {
                // Reported through the same helper as the generic version.
                ExceptionHelper.ShowException(exc);
            }

            return ret;
        }

        /// <summary>
        /// Close Dialog - can pass null to owner and it will close the app.MainWIndow
        /// </summary>
        public bool CloseDialog<T>(Window owner = null)
        {
            // Closes every open window of type T, first among the owner's windows and then among
            // all application windows.
            try
            { 
                // With no owner given, the application's main window is searched.
                var own = owner ?? Application.Current.MainWindow;
                // Walking from the end means a window dropping out of the owned set after Close
                // does not shift the indices still to be visited.
                for (var i = own.OwnedWindows.Count - 1; i >= 0; i--)
                {
                    // The collection is read again on each pass, so it reflects windows already
                    // closed.
                    var win = own.OwnedWindows[i];
                    if (win is T)
                    {
                        win.Close();
                    }
                }
                // The second pass also reaches windows of type T that have another owner or no
                // owner.
                foreach (Window w in Application.Current.Windows)
                {
                    if (w is T)
                    {
                        w.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures such as a missing main window go to the handler instead of propagating.
                ExceptionHelper.HandleException(exc);
            }

            // Returns true even when an exception was handled.
            return true;
        }

        #region BackgroundWindow

  

        /// <summary>
        /// Suppresses closing the window with Alt+F4
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void win_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //Supress close on Alt+F4
            if (e.SystemKey == Key.F4)
                e.Handled = true;
        }
        #endregion

        #region Shared

        /// <summary>
        /// Gets a top window to own the Wpf message boxes, creating a hidden one when there is no main window.
        /// </summary>
        /// <returns></returns>
        private Window GetATopWindow()
        {
            // Prefers the main window as owner and falls back to a new minimized topmost window
            // that has no taskbar entry.
            Window window = null;

            // With no Application at all, only the hidden fallback window can be used.
            if (Application.Current == null)
                window = new Window() { WindowState = WindowState.Minimized, ShowInTaskbar = false, Topmost = true };
            else
                window =
                    Application.Current.MainWindow ??
                    new Window() { WindowState = WindowState.Minimized, ShowInTaskbar = false, Topmost = true };

            // EnsureHandle creates the native window handle without showing the window, so the
            // message box has a real owner handle.
            try
            {
                // We neeed it to on top of whatever is on and above
                new WindowInteropHelper(window).EnsureHandle();
            }
            catch (InvalidOperationException)
            {
            }
            // An InvalidOperationException from creating the handle is swallowed, and the window
            // is returned anyway.
            return window;
        }

        #endregion

        #region Widget Window 

        /// <summary>
        /// Shows the positioned dialog using target and  offset  used for tooltips
        /// </summary>
        public void ShowPositionedDialog<T>(object dataContext,
            System.Windows.FrameworkElement target, DialogPosition position = DialogPosition.LeftOfTarget,
            double horizontalOffset = 0, double verticalOffset = 0, bool isModal = false)
        {
            // Places a window next to a target element, or centers it on the main window, then
            // shows it as modal or modeless.
            try
            {
                Window win = null;
                // An already open window of type T is reused, so calling again repositions it
                // instead of opening a second copy.
                if (Application.Current.Windows.OfType<T>().Count() > 0)
                    win = Application.Current.Windows.OfType<T>().First() as Window;
                else
                    win = ServiceLocator.Current.GetInstance<T>() as Window;

                // Nothing happens when T resolves to something that is not a Window.
                if (win != null)
                {
                    // The position branches that read coordinates need a target, so a null target
                    // falls back to centering.
                    if (target == null)
                    {
                        position = DialogPosition.Middle;
                    }
                    // The owner is always the main window here, whatever the target belongs to.
                    win.Owner = System.Windows.Application.Current.MainWindow;
                    // A minimized owner is maximized and shown first, so the positioned window
                    // appears over a visible main window.
                    if (win.Owner.WindowState == WindowState.Minimized)
                    {
                        win.Owner.WindowState = WindowState.Maximized;
                        win.Owner.Show();
                    }

                    // Bindings see the new data context before the window is placed and shown.
                    win.DataContext = dataContext;

                    // Left and Top are set by hand for the target-relative positions. The centered
                    // cases use WindowStartupLocation instead.
                    switch (position)
                    {
                        case DialogPosition.LeftOfTarget:
                            {
                                // PointToScreen gives the screen position of the target's top-left
                                // corner.
                                System.Windows.Point locationFromScreen = target.PointToScreen(new System.Windows.Point(0, 0));
                                // Puts the window's right edge at the target's left edge, then
                                // adds the offsets. For example, target at (500, 200), window
                                // width 300 and offset 16 give Left 216 and Top 200.
                                win.Left = (locationFromScreen.X - win.Width) + horizontalOffset;
                                win.Top = (locationFromScreen.Y) + verticalOffset;
                            }
                            break;
                        // Centers on the owner, which is also the case chosen when the target is
                        // null.
                        case DialogPosition.Middle:
                            //show in the middle of the owner
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            break;

                        // Uses the same horizontal rule as LeftOfTarget but moves the window down
                        // to the target's bottom edge.
                        case DialogPosition.BottomLeft:
                            {
                                //Get location
                                System.Windows.Point locationFromScreen = target.PointToScreen(new System.Windows.Point(0, 0));                               
                                //Set windows location right below the target.
                                win.Left = (locationFromScreen.X - win.Width) + horizontalOffset;
                                // For example, target Y 200 and ActualHeight 40 give Top 240
                                // before the vertical offset is added.
                                win.Top = (locationFromScreen.Y + target.ActualHeight) + verticalOffset;
                            }
                            break;
                        // This case centers on the owner in the same way as Middle.
                        case DialogPosition.MidleTop:
                            //show in the middle of the owner
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            break;
                            

                        // Sets no position, so the window opens wherever its own settings place
                        // it.
                        case DialogPosition.MiddleRight:
                            break;
                    }

                    // The drag handlers are attached for every positioned window, modal or not.
                    win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                    win.MouseMove += OnWinMouseMove;
                    win.MouseUp += OnMouseUp;

                    // Only modal windows get the Alt+F4 filter and Topmost. Modeless ones are
                    // shown as they are.
                    if (isModal)
                    {
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        win.Topmost = true;
                        // ShowDialog blocks this call until the modal window closes.
                        win.ShowDialog();
                    }
                    else
                        win.Show();

                   
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }

        }

        /// <summary>
        /// Attached with the drag handler to every launched window. It takes no action.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            
        }

        /// <summary>
        /// Attached to every launched window together with the drag handler. It takes no action.
        /// </summary>
        private void OnWinMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
           
        }

        /// <summary>
        /// Lets the user move a borderless dialog by pressing the left button anywhere the event
        /// reaches the window.
        /// </summary>
        private void OnWinMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only acts when the sender is a Window.
                if(sender is Window win)
                {
                    // DragMove runs its own loop until the button is released, and it throws
                    // InvalidOperationException if the left button is not down.
                    win.DragMove();
                    // Marking the event handled stops it from being routed further.
                    e.Handled = true;
                }


            }
            catch (Exception exc)
            {
                // A failed drag is passed to the handler instead of escaping the input event.
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Shows the widget popup.
        /// </summary>
        public void ShowWidgetPopup<T>(object dataContext,
            System.Windows.FrameworkElement target, bool isModal = false)
        {
            try
            {
                // This test matches only when T is exactly the IMessageBoxWindow interface, not a
                // class that implements it.
                if(typeof(T) == typeof(IMessageBoxWindow))
                {
                    // Open message box windows are closed first, so only the new popup remains.
                    this.CloseMessageBoxWindows();
                }
                // Always places the popup to the left of the target, shifted 16 units to the
                // right, with no vertical offset.
                this.ShowPositionedDialog<T>(dataContext, target, DialogPosition.LeftOfTarget, 16, 0, isModal);
            }
            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }
        }

        /// <summary>
        /// Close Widget Popup
        /// </summary>
        public void CloseWidgetPopup<T>()
        {
            try
            {
                // The same exact-type test as ShowWidgetPopup decides between closing all message
                // box windows and closing windows of type T.
                if (typeof(T) == typeof(IMessageBoxWindow))
                {
                    this.CloseMessageBoxWindows();
                }
                else
                {
                    // Uses the main window as owner, because no owner is passed.
                    CloseDialog<T>();
                }
            }
            catch(Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }

        }

        /// <summary>
        /// Close Message Box Windows
        /// </summary>
        public void CloseMessageBoxWindows()
        {
            // Only windows owned by the main window are considered.
            var own = Application.Current.MainWindow;
            // Without a main window there is nothing to search, so the method returns.
            if (own == null)
                return;

            // Counts down so that closing a window does not shift the indices still to be visited.
            for (var i = own.OwnedWindows.Count - 1; i >= 0; i--)
            {
                // Matches any owned window whose class implements IMessageBoxWindow.
                if (own.OwnedWindows[i] is IMessageBoxWindow)
                {
                    var win = own.OwnedWindows[i];
                    win?.Close();
                }
            }
        }

        /// <summary>get the file format
        /// 
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="yesLabel"></param>
        /// <param name="noLAbel"></param>
        /// <returns></returns>
        public bool[] GetFileFormat(string caption, string message,
        string yesLabel, string noLAbel, bool ASYREnabled = false, bool showUSB = false, bool showNetwrok = false)
        {
            // The flags are ASYR, XLSX, PZFX, USB and Network; all stay false unless OK is pressed.
            bool[] ret = new bool[5];

            // Uses the "question" style. The second button is enabled only when noLAbel is
            // non-empty, and the remaining flags are passed straight to the selection window.
            FormatSelection selection = new FormatSelection(caption, message, "question", true, yesLabel,
                !string.IsNullOrEmpty(noLAbel), noLAbel, ASYREnabled, showUSB, showNetwrok);
            //Set status LED to Amber while the message is shown
            InstrumentStatusAmberLED_ON();
            // Only an explicit true result copies the selections. Cancel or a null result leaves
            // all five flags false.
            if (selection.ShowDialog() == true)
            {
                ret[0] = selection.ASYRSelected;
                ret[1] = selection.XLSXSelected;
                ret[2] = selection.PZFXSelected;
                ret[3] = selection.USBSelected;
                ret[4] = selection.NetwrokSelected;
            }
            //restore status LED mode  
            RestoresInstrumentStatusLED();
            // The array always has five entries, in the fixed order set by the assignments above.
            return ret;
        }
        #endregion
    }
}
