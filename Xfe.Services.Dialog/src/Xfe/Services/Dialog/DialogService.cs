/*
 * Provides the application's dialog service: file pickers, message and question boxes, and windows
 * resolved from the service locator by type. Several message methods first check whether the
 * caller is on the WPF UI thread. If not, they queue a call to themselves on the dispatcher and
 * block on a ManualResetEvent until that call finishes, so a background caller gets the same
 * outcome as a UI-thread caller. Window launchers resolve a view and give it a data context and an
 * owner, which defaults to the main window. They attach keyboard and mouse handlers and show the
 * view modally or not. GetFileFormat reads the user's export choices back from the FormatSelection
 * window.
 */
using System;
using System.IO;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Windows.Input;

namespace Xfe.Services.Dialog
{
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using MIRONO.Infrastructure.Diagnostics;
    using CommonServiceLocator;
    using System.Runtime.InteropServices;
    using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
    using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
    using DialogResult = System.Windows.Forms.DialogResult;
    using MIRONO.Infrastructure;
    using System.Collections.Generic;

    /// <summary>
    /// Exported through MEF as the IDialogService implementation. The Shared creation policy gives
    /// one instance per container, so every importer shares this object and its event handler
    /// methods.
    /// </summary>
    [Export(typeof(IDialogService)), PartCreationPolicy(CreationPolicy.Shared)]
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Win32 values: the message for a left-button press in a window's non-client area, and the
        /// hit-test code for the title bar.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// P/Invoke declarations for the user32 functions SendMessage and ReleaseCapture.
        /// </summary>
        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// Returns the chosen path, or null if the user cancels. An Application is created when
        /// none exists, so Application.Current and its dispatcher can be used below even from a
        /// host that never started WPF.
        /// </summary>
        public string GetSaveFileName(string title, string filter, string fileName = "", bool allowOverwrite = true)
        {
            string val = "";

            if (Application.Current == null) new Application();

            // Off the UI thread, the dialog is queued at Input priority. The captured local val
            // carries the result back across threads, and the event signals that it has been
            // written.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (System.Windows.Forms.MethodInvoker)delegate ()
            {
                val = GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
                mre.Set();
            });

                // Waits with no timeout, so this thread resumes only after the UI thread has shown
                // and closed the dialog.
                mre.WaitOne();

                return val;
            }
            
            return GetSaveFileNamePrivate(title, filter, fileName, allowOverwrite);
        }

        /// <summary>
        /// Splits fileName into an initial folder and a cleaned name that prefill the dialog, and
        /// leaves both blank when fileName is empty or whitespace. Example: @"C:\out\run?1..csv"
        /// gives the folder C:\out and the name run?1..csv, which GetSafeFileName turns into
        /// run-1..csv and then run-1.csv.
        /// </summary>
        private string GetSaveFileNamePrivate(string title, string filter, string fileName = "", bool allowOverwrite = true)
        {
            string filePath = null;
            string dir = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetDirectoryName(fileName);
            string name = string.IsNullOrWhiteSpace(fileName) ? "" : GetSafeFileName(Path.GetFileName(fileName));

            // With AddExtension off, the returned path is exactly what the user typed or picked.
            // allowOverwrite is passed straight to OverwritePrompt.
            SaveFileDialog dlg = new SaveFileDialog
            {
                OverwritePrompt = allowOverwrite,
                Filter = filter,
                Title = title,
                AddExtension = false,
                InitialDirectory = dir,
                FileName = name
            };

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                filePath = dlg.FileName;
            }

            return filePath;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '-', then turns each
        /// non-overlapping ".." into "." in a single pass, so "...." becomes "..".
        /// </summary>
        private string GetSafeFileName(string suggestedFileName)
        {
            suggestedFileName = Path.GetInvalidFileNameChars().Aggregate(suggestedFileName, (current, c) => current.Replace(c, '-'));
            return suggestedFileName.Replace("..", ".");
        }

        public string InputBox(string title, string message = "")
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs the dialog on the calling thread with no dispatcher hop, unlike GetSaveFileName.
        /// Returns the one selected path, or null on cancel. A blank startingDir leaves the dialog
        /// at its own default folder.
        /// </summary>
        public string GetOpenFileName(string title, string filter, string startingDir = "")
        {
            string val = null;

            OpenFileDialog dlg = new OpenFileDialog
            {
                Multiselect = false,
                Filter = filter,
                Title = title
            };

            if (!string.IsNullOrWhiteSpace(startingDir))
            {
                dlg.InitialDirectory = startingDir;
            }

            if( dlg.ShowDialog() == DialogResult.OK )
            {
                val = dlg.FileName;
            }

            return val;
        }

        public string GetFolder()
        {
            throw new NotImplementedException();
        }

        public MessageBoxResult Show(string caption, string message, MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Asterisk)
        {
            XfeMessageBox.Statement(caption, message, "Ok");
            return MessageBoxResult.Yes;
        }

        public MessageBoxResult ShowOnDesktop(string caption, string message, MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Asterisk)
        {
            XfeMessageBox.Statement(caption, message, "Ok");
            return MessageBoxResult.Yes;
        }

        public void ShowMessage(string message, string positiveButtonLabel = "OK")
        {
            // Same hop as GetSaveFileName, but the queued delegate calls this method again. On the
            // UI thread CheckAccess is then true, so that second call shows the box, and the
            // waiting first call returns once the event is set. The box is shown with an empty
            // caption.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                ShowMessage(message, positiveButtonLabel);
                mre.Set();
            });

                mre.WaitOne();

                return;
            }
            //Ticket DRA 6086 LIS
            XfeMessageBox.Statement("", message, positiveButtonLabel);
        }

        public void ShowWarning(string title, string message, string positiveButtonLabel = "Ok")
        {
            // Same re-entry pattern as ShowMessage: the UI-thread call shows the statement box and
            // releases the waiting caller.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                ShowWarning(title, message, positiveButtonLabel);
                mre.Set();
            });

                mre.WaitOne();

                return;
            }

            XfeMessageBox.Statement(title, message, positiveButtonLabel, "Warning");
        }

        public void ShowErrors(string title, IEnumerable<string> errors)
        {
            // Same re-entry pattern as ShowMessage, passing the whole errors sequence on to
            // XfeMessageBox.ShowErrors.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                ShowErrors(title, errors);
                mre.Set();
            });

                mre.WaitOne();

                return;
            }

            XfeMessageBox.ShowErrors(title, errors);
        }

        public void ShowError(string title, string error)
        {
            // Same re-entry pattern as ShowMessage, for a single error string.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                ShowError(title, error);
                mre.Set();
            });

                mre.WaitOne();

                return;
            }

            XfeMessageBox.ShowError(title, error);
        }

        public void ShowSuccess(string caption, string message, string positiveButtonLabel = "OK")
        {
            // Same re-entry pattern as ShowMessage; only the fourth Statement argument differs.
            if (!Application.Current.CheckAccess())
            {
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                ShowSuccess(caption, message, positiveButtonLabel);
                mre.Set();
            });

                mre.WaitOne();

                return;
            }

            XfeMessageBox.Statement(caption, message, positiveButtonLabel, "Success");
        }

        public bool ShowOkCancel(string caption, string message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs on the calling thread with no dispatcher check. GetValueOrDefault turns a null
        /// answer into false.
        /// </summary>
        public bool Question(string caption, string message, string positiveButtonLabel = "", string negativeButtonLabel = "")
        {
            return XfeMessageBox.Question(caption, message, positiveButtonLabel, negativeButtonLabel).GetValueOrDefault();
        }

        public bool WarningQuestion(string caption, string message, string positiveButtonLabel = "", string negativeButtonLabel = "")
        {
            // Like ShowMessage, except that the re-entered call's answer is stored in retValue
            // before the event is set. The waiting thread therefore reads a finished value after
            // WaitOne.
            if (!Application.Current.CheckAccess())
            {
                bool retValue = false;
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            (Action)delegate ()
            {
                retValue = WarningQuestion(caption, message, positiveButtonLabel, negativeButtonLabel);
                mre.Set();
            });

                mre.WaitOne();

                return retValue;
            }

            return XfeMessageBox.WarningQuestion(caption, message, positiveButtonLabel, negativeButtonLabel).GetValueOrDefault();
        }

        /// <summary>
        /// Three-way form that returns the nullable answer unchanged, so callers can tell null
        /// apart from true and false.
        /// </summary>
        public bool? Question(string caption, string message, string positiveButtonLabel, string negativeButtonLabel, string cancelButtonLabel)
        {
            return XfeMessageBox.Question(caption, message, positiveButtonLabel, negativeButtonLabel, cancelButtonLabel);
        }

        /// <summary>
        /// Both assay prompts use the two-button Question with empty button labels. A null answer
        /// counts as false, the same as a negative one.
        /// </summary>
        public bool CancelAssay()
        {
            return this.Question("Cancel Assay", "Are you sure you want to cancel the Assay?");
        }

        public bool PauseAssay()
        {
            return this.Question("Pause Assay", "Are you sure you want to pause the Assay? The Assay will be paused after the completion of the current measurement cycle.");
        }

        /// <summary>
        /// Resolves T from the service locator. If the instance is not a Window, nothing is shown
        /// and null is returned. ShowDialog blocks until the window closes and its DialogResult
        /// becomes the return value. Any exception goes to ExceptionHelper.ShowException and also
        /// yields null.
        /// </summary>
        public bool? LaunchDialog<T>(object dataContext, Window owner = null)
        {
            bool? val = null;

            try
            {
                Window win = ServiceLocator.Current.GetInstance<T>() as Window;

                if (win != null)
                {
                    win.DataContext = dataContext;
                    win.Owner = owner ?? Application.Current.MainWindow;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    //NH-2038
                    // Prevent ALT-F4 from closing the confirm. NH-2038
                    win.PreviewKeyDown += win_PreviewKeyDown;

                    val = win.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }

            return val;
        }

        /// <summary>
        /// Non-modal counterpart of LaunchDialog&lt;T&gt;. Show returns at once, and this method
        /// reports nothing about how the window later closes.
        /// </summary>
        public void ShowDialog<T>(object dataContext, Window owner = null)
        {
            try
            {
                Window win = ServiceLocator.Current.GetInstance<T>() as Window;

                if (win != null)
                {
                    win.DataContext = dataContext;
                    win.Owner = owner ?? Application.Current.MainWindow;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    //NH-2038
                    // Prevent ALT-F4 from closing the confirm. NH-2038
                    win.PreviewKeyDown += win_PreviewKeyDown;
                    win.Show();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Resolves the window on the calling thread but queues its setup and ShowDialog on the
        /// dispatcher. The method returns without waiting for that delegate, which assigns ret only
        /// when it runs. The mouse handlers let the user drag the window from any point.
        /// </summary>
        public bool? LaunchDialogBackground<T>(object dataContext, Window owner = null)
        {
            bool? ret = null;

            try
            {
                var win = ServiceLocator.Current.GetInstance<T>() as Window;

                if (win != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                        (System.Windows.Forms.MethodInvoker)delegate ()
                        {
                            win.DataContext = dataContext;
                            win.Owner = owner ?? Application.Current.MainWindow;
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                            //NH-2038
                            // Prevent ALT-F4 from closing the confirm. NH-2038
                            win.PreviewKeyDown += win_PreviewKeyDown;
                            win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                            win.MouseMove += OnWinMouseMove;
                            win.MouseUp += OnMouseUp;
                            ret = win.ShowDialog();
                        }
                    );
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowException(e);
            }

            return ret;
        }

        /// <summary>
        /// Same as LaunchDialog&lt;T&gt;, except that the view type is chosen at run time.
        /// </summary>
        public bool? LaunchDialog(Type view, object dataContext, Window owner = null)
        {
            bool? val = null;

            try
            {
                var win = ServiceLocator.Current.GetInstance(view) as Window;

                if (win != null)
                {
                    win.DataContext = dataContext;
                    win.Owner = owner ?? Application.Current.MainWindow;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    //NH-2038
                    // Prevent ALT-F4 from closing the confirm. NH-2038
                    win.PreviewKeyDown += win_PreviewKeyDown;

                    val = win.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }

            return val;
        }

        /// <summary>
        /// Closes every window of type T, first among the owner's owned windows (the owner defaults
        /// to the main window) and then among all application windows, because some popups are not
        /// owned by the window that opened them. Exceptions go to HandleException, and true is
        /// returned either way.
        /// </summary>
        public bool CloseDialog<T>(Window owner = null)
        {
            try
            {
                // The owned-window loop runs from the last index down. A window that Close removes
                // from OwnedWindows therefore does not shift the indexes still to be visited.
                Window win = owner ?? Application.Current.MainWindow;

                // Custom windows implemented with CompositeWindow simply Hide() rather than Close(),
                // leaving window.OwnedWindows empty of such Windows.

                // Close() custom widget popup windows
                for (int idx = win.OwnedWindows.Count - 1; idx >= 0; idx--)
                {
                    var w = win.OwnedWindows[idx];
                    if (w is T)
                    {
                        w.Close();
                    }
                }

                // Close() custom widget popup windows which are NOT the owned Window of the instigating window
                // e.g. Android Barcode Scan Dialog won't be owned by the AppliedTests window.
                foreach (Window w in Application.Current.Windows)
                {
                    if (w is T)
                    {
                        w.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return true;
        }

        /// <summary>
        /// Alt combinations arrive with Key set to System and the real key in SystemKey, so only
        /// Alt+F4 is swallowed here. A plain F4 passes through.
        /// </summary>
        void win_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// <para>XR-6420 Popups need to be placed in different positions, widget popups need to be located based on the button that launched them, so the user can see some relationship between them.</para>
        /// <para>default isModal false - Topmost false</para>
        /// </summary>
        /// <typeparam name="T">The view type.</typeparam>
        /// <param name="dataContext">The view model.</param>
        /// <param name="target">The target framework element. (E.g. this will be the calling button)</param>
        /// <param name="position">Position (AboveTarget, BelowTarget, etc.)</param>
        /// <param name="horizontalOffset">The left offset in pixels</param>
        /// <param name="verticalOffset">Distance from the placement rectangle in the vertical direction</param>
        /// <param name="isModal">Determines whether a popup should be displayed as a modal dialog</param>
        public void ShowPositionedDialog<T>(object dataContext, FrameworkElement target,
                DialogPosition position = DialogPosition.AboveTarget,
                double horizontalOffset = 0.0, double verticalOffset = 0.0, bool isModal = false)
        {
            try
            {
                // Kludge:
                // A WidgetPopupWindow View can only exist once (typeof(T) only called once in the Composite tree)
                // In USBWaterfallView.NotifyConfirmResult, we are trying to reactivate a hidden window. Would this
                // be better to Close() rather than hide?
                Window win = null;
                // Reuses any window of type T still listed in Application.Current.Windows,
                // including a hidden one, so it keeps its state. Only when there is none is a new
                // instance resolved.
                if(Application.Current.Windows.OfType<T>().Count() > 0)
                {
                    win = Application.Current.Windows.OfType<T>().First() as Window;
                }
                else
                {
                    win = ServiceLocator.Current.GetInstance<T>() as Window;
                }

                if (win != null)
                {
                    // The target-based cases read the target's screen position, so a call without
                    // a target is centred on the owner instead.
                    if (target == null)
                        position = DialogPosition.CenterMonitor;

                    // The owner is always the main window here, whichever element launched the
                    // popup.
                    win.Owner = Application.Current.MainWindow;

                    // ANZ-70 Handles Maximizing the Main window if it was minimized.
                    // Work around for popups showing up in the Main window minimization
                    // without this change.
                    if (win.Owner.WindowState == WindowState.Minimized)
                    {
                        win.Owner.WindowState = WindowState.Maximized;
                        win.Owner.Show();
                    }

                    win.DataContext = dataContext;
                    switch (position)
                    {
                        case DialogPosition.AboveTarget:
                            // This is the screen position of the target's top-left corner. The
                            // window's right edge lines up with the target's left edge, and its
                            // top with the target's top. Example: a target at (500, 300), a width
                            // of 200 and zero offsets give Left 300 and Top 300.
                            Point aboveTarget = target.PointToScreen(new Point(0, 0));
                            win.Left = aboveTarget.X - win.Width + horizontalOffset;
                            win.Top = aboveTarget.Y + verticalOffset;
                            break;
                        case DialogPosition.CenterMonitor:
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            break;
                        case DialogPosition.BelowTarget:
                            // Same horizontal rule, but the window's top sits at the target's
                            // bottom edge. Example: a target at (500, 300) that is 40 high gives
                            // Top 340.
                            Point belowTarget = target.PointToScreen(new Point(0, 0));
                            win.Left = belowTarget.X - win.Width + horizontalOffset;
                            win.Top = belowTarget.Y + target.ActualHeight + verticalOffset;
                            break;
                        // NextToTarget is handled the same way as CenterMonitor. None leaves Left
                        // and Top as the window already has them.
                        case DialogPosition.NextToTarget:
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            break;
                        case DialogPosition.None:
                            break;
                    }

                    // Lets the popup be dragged by pressing the left button anywhere on it.
                    win.MouseLeftButtonDown += OnWinMouseLeftButtonDown;
                    win.MouseMove += OnWinMouseMove;
                    win.MouseUp += OnMouseUp;

                    // A modal popup blocks here until it closes. A non-modal one returns at once
                    // and is neither made topmost nor protected from Alt+F4.
                    if (isModal)
                    {
                        //NH-2038
                        // Prevent ALT-F4 from closing the confirm. NH-2038
                        win.PreviewKeyDown += win_PreviewKeyDown;
                        //ANZ-1289
                        // use Topmost property to ensure the dialog will show on top of the app
                        win.Topmost = true;
                        win.ShowDialog();
                    }
                    else
                        win.Show();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnWinMouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// DragMove moves the window with the mouse while the left button stays down, and it throws
        /// if the button is not pressed. Exceptions are handled here so they do not escape the
        /// event.
        /// </summary>
        private void OnWinMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Window popup = sender as Window;

                if (popup != null)
                {
                    popup.DragMove();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public void ShowWidgetPopup<T>(object dataContext, FrameworkElement target, bool isModal = false)
        {
            throw new NotImplementedException();
        }

        public void CloseWidgetPopup<T>()
        {
            throw new NotImplementedException();
        }

        public void CloseMessageBoxWindows()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shows FormatSelection modally. Only if it closes with true does this return five flags,
        /// in the order ASYR, XLSX, PZFX, USB, Netwrok. Any other close returns null instead of an
        /// array.
        /// </summary>
        public bool [] GetFileFormat(string caption, string message, string yesLabel, string noLabel, bool ASYREnabled = false, bool showUSB = false, bool showNetwrok = false)
        {
            bool[] val = new bool[5];

            // An empty noLabel hides the negative button. noLabel must not be null, because its
            // Length is read.
            bool NoLabelEnabled = true;
            if (noLabel.Length == 0) NoLabelEnabled = false;

            var win = new FormatSelection(caption, message, "question", true, yesLabel, NoLabelEnabled, noLabel, ASYREnabled, showUSB, showNetwrok);

            bool? check = win.ShowDialog();

            if (check == true)
            {
                val[0] = win.ASYRSelected;
                val[1] = win.XLSXSelected;
                val[2] = win.PZFXSelected;
                val[3] = win.USBSelected;
                val[4] = win.NetwrokSelected;
                return val;
            }
            return null;
        }
    }
}
