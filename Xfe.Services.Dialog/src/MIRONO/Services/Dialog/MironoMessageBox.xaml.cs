/*
 * A modal message box window: the constructor picks an icon from a keyword and chooses which
 * buttons show, and the static helpers build one with fixed options and show it with ShowDialog. A
 * click handler stores the outcome in Result and closes the window, and the question helpers then
 * return Result. Owner is set in the constructor so that the window is centred on the main window.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Dialog;

namespace Mirono.Services.Dialog
{
    /// <summary>
    /// Interaction logic for MironoMessageBox.xaml
    /// </summary>
    public partial class MironoMessageBox
    {
        public MironoMessageBox(string title, string description, string iconName,
                             bool isPositiveButtonVisible, string positiveButtonLabel, bool isNegativeButtonVisible,
                             string negativeButtonLabel, bool isCancelButtonVisible = false,
                             string cancelButtonLabel = "", bool CloseButtonVisible = true)
        {
            InitializeComponent();

            // Title
            DlgTitle.Text = title;

            // Description
            Description.Text = description;

            // Icon
            DrawingImage icon = null;
            // A keyword that matches no case leaves icon null. TryFindResource returns null for a
            // missing key, while a resource of another type makes the cast throw.
            switch (iconName)
            {
                case "Statement":
                    icon = null;
                    break;
                case "Warning":
                    icon = (DrawingImage)Application.Current.TryFindResource(
                        "Yellow_Exclamation_In_Yellow_Triangle");
                    break;
                case "Error":
                    icon = (DrawingImage)Application.Current.TryFindResource("Red_X_In_Red_Octogon");
                    break;
                case "Question":
                    icon = (DrawingImage)Application.Current.TryFindResource("Dark_Question_In_Dark_Circle");
                    break;
                case "Success":
                    icon = (DrawingImage)Application.Current.TryFindResource("Green_Check_In_Green_Circle");
                    break;
            }

            // A null icon comes from "Statement", an unmatched keyword or a missing resource.
            // Collapsing the image keeps it from taking up layout space.
            if (icon != null)
            {
                DlgIcon.Source = icon;
            }
            else
            {
                DlgIcon.Visibility = Visibility.Collapsed;
            }

            OkButton.Visibility = isPositiveButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Content = positiveButtonLabel;
            // OkButton2 gets the same label because it stands in for OkButton when the positive
            // button is the only one shown.
            OkButton2.Content = positiveButtonLabel;

            NegativeButton.Visibility = isNegativeButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            NegativeButton.Content = negativeButtonLabel;

            if (isCancelButtonVisible)
            {
                // With both Ok and Negative showing, cancel goes to the second slot. For example,
                // Question with a cancel label uses CancelButton2.
                if (OkButton.Visibility == Visibility.Visible && NegativeButton.Visibility == Visibility.Visible)
                {
                    CancelButton2.Visibility = Visibility.Visible;
                    CancelButton2.Content = cancelButtonLabel;
                }
                else
                {
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.Content = cancelButtonLabel;
                }
            }

            if (CloseButtonVisible == false)
            {
                // Hidden still keeps the button's layout space, unlike Collapsed.
                closeWindowButton.Visibility = Visibility.Hidden;
            }

            // A lone positive button is swapped for OkButton2. For example, Statement with "Ok"
            // and ShowErrors both end up here.
            if (isPositiveButtonVisible && isNegativeButtonVisible == false && isCancelButtonVisible == false)
            {
                OkButton.Visibility = Visibility.Collapsed;
                OkButton2.Visibility = Visibility.Visible;
            }

            // CenterOwner on the next line relies on this Owner being set.
            Owner = Application.Current.MainWindow;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public string IconName
        {
            get => (string)GetValue(IconNameProperty);
            set => SetValue(IconNameProperty, value);
        }

        public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register("IconName",
            typeof(string), typeof(MironoMessageBox), new UIPropertyMetadata(string.Empty, IconNamePropertyChanged));

        private static void IconNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Returns true for the positive button and false for the negative one. It returns null
        /// when the dialog is closed by cancel or the close button, because neither sets Result. An
        /// empty or null cancel label means no cancel button. An exception is handled and gives
        /// false.
        /// </summary>
        public static bool? Question(string title, string body, string positiveButtonLabel,
                                                string negativeButtonLabel, string cancelButtonLabel)
        {
            try
            {
                MironoMessageBox messageBox = new MironoMessageBox(title, body, "Question",
                    true, positiveButtonLabel,
                    true, negativeButtonLabel,
                    string.IsNullOrEmpty(cancelButtonLabel) == false, cancelButtonLabel);

                messageBox.ShowDialog();

                return messageBox.Result;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return false;
        }

        /// <summary>
        /// Works like Question, but with the warning icon and with the title-bar close button
        /// hidden.
        /// </summary>
        public static bool? WarningQuestion(string title, string body, string positiveButtonLabel,
                                         string negativeButtonLabel, string cancelButtonLabel)
        {
            try
            {
                MironoMessageBox messageBox = new MironoMessageBox(title, body, "Warning",
                    true, positiveButtonLabel,
                    true, negativeButtonLabel,
                    string.IsNullOrEmpty(cancelButtonLabel) == false, cancelButtonLabel,
                    false);

                messageBox.ShowDialog();

                return messageBox.Result;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return false;
        }

        public static void Statement(string title, string body, string positiveButtonLabel = "Ok",
            string iconName = "Statement")
        {
            try
            {
                bool showPositiveButton = true;

                // An empty label hides the positive button too. The negative and cancel buttons
                // are always off here.
                if (positiveButtonLabel.Length == 0)
                    showPositiveButton = false;

                MironoMessageBox messageBox = new MironoMessageBox(title, body, iconName,
                    showPositiveButton, positiveButtonLabel,
                    false, "No",
                    false, "",
                    false);
                messageBox.ShowDialog();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Hides the description text and binds the errors to the list instead. Unlike the helpers
        /// above, it has no try/catch.
        /// </summary>
        public static void ShowErrors(string title, IEnumerable<string> errors)
        {
            var messageBox = new MironoMessageBox(title, string.Empty, "Error", true, "OK", false,
                "No", false, "")
            {
                Description = { Visibility = Visibility.Collapsed },
                lbErrors = { Visibility = Visibility.Visible, ItemsSource = errors }
            };

            messageBox.ShowDialog();
        }

        /// <summary>
        /// No positive or negative button is shown, so the dialog is dismissed through the close
        /// button, which stays visible by default.
        /// </summary>
        public static void ShowError(string title, string error)
        {
            var messageBox = new MironoMessageBox(title, error, "Error", false, "OK", false,
                "No", false, "");
            messageBox.ShowDialog();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog ends the modal loop, and
            // Result keeps the same value for the helpers to read.
            Result = DialogResult = true;
            Close();
        }

        private void NegativeButton_OnClick(object sender, RoutedEventArgs e)
        {
            Result = DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Result is left untouched here, so Question and WarningQuestion return null after
            // cancel.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Stays null unless the positive or negative button was clicked.
        /// </summary>
        public bool? Result;

        private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
        {
            // No result is set, so ShowDialog returns false and Result stays null.
            Close();
        }
    }
}
