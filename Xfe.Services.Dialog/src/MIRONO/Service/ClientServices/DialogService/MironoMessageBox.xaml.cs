/*
 * A configurable modal message box with a title, a text, an optional icon, up to three buttons and
 * a close button, plus static helpers that show it and report the choice. The constructor maps an
 * icon name to an application drawing resource and decides which buttons are visible. The click
 * handlers record the choice in Result and Cancelled and then close the window. After ShowDialog
 * returns, the helpers read those fields. Most helpers drop the icon unless the process name
 * starts with "MIRONO". Helpers that catch exceptions pass them to ExceptionHelper and return a
 * fixed fallback value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Service.ClientServices.DialogService
{
    /// <summary>
    /// Interaction logic for MironoMessageBox.xaml
    /// </summary>
    public partial class MironoMessageBox
    {
        /// <summary>
        /// Result is true from the positive button and false from the negative button. It stays
        /// null after Cancel or the close button, and Cancelled is true only in those two cases.
        /// </summary>
        public bool? Result;
        public bool? Cancelled;
        /// <summary>
        /// The property is registered with a null default and an empty change callback; the
        /// constructor picks the icon from its iconName argument, not from this property.
        /// </summary>
        public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register("IconName", typeof(string), typeof(MironoMessageBox), new PropertyMetadata(null, IconNamePropertyChanged));

        public MironoMessageBox(string title, string description, string iconName, bool isPositiveButtonVisible, string positiveButtonLabel, bool isNegativeButtonVisible, string negativeButtonLabel, bool isCancelButtonVisible = false, string cancelButtonLabel = "", bool CloseButtonVisible = true)
        {
            InitializeComponent();

            DlgTitle.Text = title;
            Description.Text = description;

            DrawingImage di = null;
            // An empty string, null, "Statement" or any unknown name leaves di null. A missing
            // resource key also leaves it null, because TryFindResource returns null. In every
            // such case the icon is collapsed. "Info" also hides the close button.
            switch (iconName)
            {
                case "Statement":
                    di = null;
                    break;
                case "Warning":
                    di = (DrawingImage)Application.Current.TryFindResource("Yellow_Exclamation_In_Yellow_Triangle");
                    break;
                case "Error":
                    di = (DrawingImage)Application.Current.TryFindResource("Red_X_In_Red_Octogon");
                    break;
                case "Question":
                    di = (DrawingImage)Application.Current.TryFindResource("Dark_Question_In_Dark_Circle");
                    break;
                case "Success":
                    di = (DrawingImage)Application.Current.TryFindResource("Green_Check_In_Green_Circle");
                    break;
                case "Info":
                    di = (DrawingImage)Application.Current.TryFindResource("Dark_I_In_Dark_Circle");
                    CloseButtonVisible = false;
                    break;
            }

            if (di != null)
            {
                DlgIcon.Source = di;
            }
            else
            {
                DlgIcon.Visibility = Visibility.Collapsed;
            }

            OkButton.Visibility = isPositiveButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Content = positiveButtonLabel;
            // OkButton2 gets the same label because it replaces OkButton when the positive button
            // is the only one shown.
            OkButton2.Content = positiveButtonLabel;

            NegativeButton.Visibility = isNegativeButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            NegativeButton.Content = negativeButtonLabel;

            CancelButton.Visibility = isCancelButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Content = cancelButtonLabel;

            if (isCancelButtonVisible)
            {
                if (OkButton.Visibility != Visibility.Visible || NegativeButton.Visibility != Visibility.Visible)
                {
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.Content = cancelButtonLabel;
                }
            }

            if (!CloseButtonVisible)
            {
                // Hidden rather than Collapsed, so the close button keeps its layout space.
                closeWindowButton.Visibility = Visibility.Hidden;
            }

            // For example, OkCancel with an empty cancel label passes positive true, negative
            // false and cancel false, so OkButton2 is shown instead of OkButton; ShowError and
            // ShowErrors take the same path.
            if (isPositiveButtonVisible && !isNegativeButtonVisible && !isCancelButtonVisible)
            {
                OkButton.Visibility = Visibility.Collapsed;
                OkButton2.Visibility = Visibility.Visible;
            }
            // This only sets a default owner; helpers that use an object initializer or assign
            // Owner afterwards replace it with their own argument.
            if (System.Windows.Application.Current == null || Application.Current.MainWindow == null)
            {
                Owner = null;
            }
            else
            {
                Owner = Application.Current.MainWindow;
            }
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public string IconName
        {
            get { return (string)GetValue(IconNameProperty); }
            set { this.SetValue(IconNameProperty, "Yellow_Exclamation_In_Yellow_Triangle"); }
        }

        private static void IconNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The negative button is always hidden and the cancel button shows only for a non-empty
        /// label. The result is true for the positive button and null after cancel or close. It is
        /// false only when an exception was handled.
        /// </summary>
        public static bool? OkCancel(Window owner, string title, string body, string positiveButtonLabel, string cancelButtonLabel)
        {
            try
            {
                // The initializer runs after the constructor, so the owner passed in here replaces
                // the main-window default.
                MironoMessageBox mb = new MironoMessageBox(title, body, "", true, positiveButtonLabel, false, "No", !String.IsNullOrEmpty(cancelButtonLabel), cancelButtonLabel) { Owner = owner };
                mb.ShowDialog();
                return mb.Result;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }

        /// <summary>
        /// cancelled is written only after ShowDialog returns. If an exception is handled, it keeps
        /// the caller's value and the method returns null.
        /// </summary>
        public static bool? Question(Window owner, string title, string body, string positiveButtonLabel, string negativeButtonLabel, string cancelButtonLabel, ref bool? cancelled)
        {
            try
            {
                string pName = Process.GetCurrentProcess().ProcessName;
                string icon = "Question";
                // Icons appear only when the process name starts with "MIRONO".
                if (!pName.StartsWith("MIRONO"))
                    icon = "";

                MironoMessageBox mb = new MironoMessageBox(title, body, icon, true, positiveButtonLabel, true, negativeButtonLabel, !String.IsNullOrEmpty(cancelButtonLabel), cancelButtonLabel);
                mb.Owner = owner;
                mb.ShowDialog();
                cancelled = mb.Cancelled;
                return mb.Result;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return null;
        }

        public static bool? WarningQuestion(Window owner, string title, string body, string positiveButtonLabel, string negativeButtonLabel, string cancelButtonLabel)
        {
            try
            {
                string pName = Process.GetCurrentProcess().ProcessName;
                string icon = "Warning";
                if (!pName.StartsWith("MIRONO"))
                    icon = "";

                // The final false hides the close button, so the dialog can be left only through
                // its visible buttons.
                MironoMessageBox mb = new MironoMessageBox(title, body, icon, true, positiveButtonLabel, true, negativeButtonLabel, !String.IsNullOrEmpty(cancelButtonLabel), cancelButtonLabel, false);

                //when this method is called from a modeless window, change the the way the owner is assigned to avoid an Exception
                try
                {
                    mb.Owner = owner;
                }
                catch (InvalidOperationException)
                {
                    // EnsureHandle creates the owner's native handle without showing the owner,
                    // and the assignment is tried once more; a second failure reaches the outer
                    // catch.
                    new WindowInteropHelper(owner).EnsureHandle();
                    mb.Owner = owner;
                }

                mb.ShowDialog();
                return mb.Result;
            }
            catch (Exception exception)
            {
                // The title and body are logged before the exception is handled, so the failed
                // dialog can be identified in the trace.
                TraceHelper.WriteError("WarningQuestion; Exception while displaying dialog " + title + " with text '" + body + "': " + exception.Message);
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }


        /// <summary>
        /// Same flow as WarningQuestion but with the "Info" icon, for which the constructor also
        /// hides the close button.
        /// </summary>
        public static bool? InfoQuestion(Window owner, string title, string body, string positiveButtonLabel, string negativeButtonLabel, string cancelButtonLabel)
        {
            try
            {
                string pName = Process.GetCurrentProcess().ProcessName;
                string icon = "Info";
                if (!pName.StartsWith("MIRONO"))
                    icon = "";

                MironoMessageBox mb = new MironoMessageBox(title, body, icon, true, positiveButtonLabel, true, negativeButtonLabel, !String.IsNullOrEmpty(cancelButtonLabel), cancelButtonLabel, false);

                //when this method is called from a modeless window, change the the way the owner is assigned to avoid an Exception
                try
                {
                    mb.Owner = owner;
                }
                catch (InvalidOperationException)
                {
                    new WindowInteropHelper(owner).EnsureHandle();
                    mb.Owner = owner;
                }

                mb.ShowDialog();
                return mb.Result;
            }
            catch (Exception exception)
            {
                TraceHelper.WriteError("InfoQuestion; Exception while displaying dialog " + title + " with text '" + body + "': " + exception.Message);
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }



        public static void Statement(Window owner, string title, string body, string positiveButtonLabel = "Ok", string iconName = "Statement")
        {
            try
            {
                bool isPositiveButtonVisible = true;
                // An empty label hides the only button, leaving the close button to dismiss the
                // box unless the icon is "Info". A null label throws here and goes to
                // ExceptionHelper, so no box is shown.
                if (positiveButtonLabel.Length == 0) isPositiveButtonVisible = false;

                string pName = Process.GetCurrentProcess().ProcessName;
                string icon = iconName;
                if (!pName.StartsWith("MIRONO"))
                    icon = "";

                MironoMessageBox mb = new MironoMessageBox(title, body, icon, isPositiveButtonVisible, positiveButtonLabel, false, "No", false) { Owner = owner };
                mb.ShowDialog();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// There is no try/catch, so any exception reaches the caller. The "Error" icon is used
        /// whatever the process name. The nested initializers hide the description text and show
        /// the errors in the list instead.
        /// </summary>
        public static void ShowErrors(Window owner, string title, IEnumerable<string> errors)
        {
            var mb = new MironoMessageBox(title, string.Empty, "Error", true, "OK", false, "No") { Description = { Visibility = Visibility.Collapsed }, lbErrors = { Visibility = Visibility.Visible, ItemsSource = errors }, Owner = owner };
            mb.ShowDialog();
        }

        /// <summary>
        /// Like ShowErrors, exceptions are not caught here; unlike it, the icon is dropped outside
        /// a "MIRONO" process.
        /// </summary>
        public static void ShowError(Window owner, string title, string error)
        {
            string pName = Process.GetCurrentProcess().ProcessName;
            string icon = "Error";
            if (!pName.StartsWith("MIRONO"))
                icon = "";

            var mb = new MironoMessageBox(title, error, icon, true, "OK", false, "No") { Owner = owner };

            mb.ShowDialog();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Result mirrors DialogResult so the static helpers can read the choice after
            // ShowDialog.
            DialogResult = Result = true;
            Cancelled = false;
            Close();
        }

        private void NegativeButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = Result = false;
            Cancelled = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Result is not set here, so it stays null; DialogResult false makes ShowDialog itself
            // return false.
            DialogResult = false;
            Cancelled = true;
            Close();
        }

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            // Neither DialogResult nor Result is set, so ShowDialog returns false and Result stays
            // null.
            Cancelled = true;
            Close();
        }
    }
}
