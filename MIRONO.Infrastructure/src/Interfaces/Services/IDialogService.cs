namespace MIRONO.Infrastructure.Interfaces.Services
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>
    /// Central entry point for file pickers, message boxes and view dialogs, so view models never
    /// build windows directly.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Display a save file name dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="filter"></param>
        /// <param name="fileName"></param>
        /// <param name="allowOverwrite"></param>
        /// <returns></returns>
        string GetSaveFileName(string title, string filter, string fileName = "", bool allowOverwrite = true);

        /// <summary>
        /// The message is optional and defaults to empty, so a title alone is enough to call it.
        /// </summary>
        string InputBox(string title, string message = "");

        string GetInputDialog(string message = "");

        /// <summary>
        /// Display an open file dialog
        /// </summary>
        /// <param name="title">String to display at the top of window manager.</param>
        /// <param name="filter">String to filter the files based on the extention </param>
        /// <param name="startingDir"> string to indicate the initial directory </param>
        /// <returns></returns>
        string GetOpenFileName(string title, string filter, string startingDir="", bool SetLed=true);

        /// <summary>
        /// Display an folder selection dialog
        /// </summary>
        /// <returns></returns>
        string GetFolder(bool SetLed=true);

        /// <summary>
        /// Show a message box with an icon
        /// </summary>
        /// <param name="caption">Message caption</param>
        /// <param name="message">Message</param>
        /// <param name="icon">Icon</param>
        /// <returns></returns>
        MessageBoxResult Show(string caption, string message, MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None);

        /// <summary>
        /// Show a message box with a 'information' icon
        /// </summary>
        /// <param name="caption">Message caption</param>
        /// <param name="message">Message</param>
        /// <param name="icon">Icon</param>
        /// <returns></returns>

        MessageBoxResult ShowOnDesktop(string caption, string message, MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information);
        
        /// <summary>
        /// Returns a bool where Show returns a MessageBoxResult, for callers that only need to know
        /// whether OK was chosen.
        /// </summary>
        bool ShowOkCancel(string caption, string message);

        void ShowMessage(string message, string positiveButtonLabel = "OK");

        /// <summary>
        /// Show a message box minus its buttons
        /// </summary>
        /// <param name="message">Message</param>
        /// <returns></returns>
        void ShowSuccess(string caption, string message, string positiveButtonLabel = "OK");

        /// <summary>
        /// Show a message box with a 'caution' icon
        /// </summary>
        /// <param name="title">Message title</param>
        /// <param name="message">Message</param>
        /// <param name="positiveButtonLabel">Positive button text</param>
        void ShowWarning(string title, string message, string positiveButtonLabel = "Ok");

        /// <summary>
        /// Show a message box with a 'information' icon
        /// </summary>
        /// <param name="title">Message title</param>
        /// <param name="message">Message</param>
        /// <param name="positiveButtonLabel">Positive button text</param>
        void ShowInformation(string title, string message, string positiveButtonLabel = "Ok");

        /// <summary>
        /// Show an error message box with the specified list of errors
        /// </summary>
        /// <param name="title">Message title</param>
        /// <param name="errors">Message</param>
        void ShowErrors(string title, IEnumerable<string> errors);

        /// <summary>
        /// Single-message counterpart of ShowErrors.
        /// </summary>
        void ShowError(string title, string error);

        /// <summary>
        /// Show a message box with a 'question' icon
        /// </summary>
        /// <param name="title">Message title</param>
        /// <param name="message">Message</param>
        /// <param name="positiveButtonLabel">Positive button text</param>
        /// <param name="negativeButtonLabel">Negative button text</param>

        bool Question(string caption, string message, string positiveButtonLabel = "Yes", string negativeButtonLabel = "No");

        /// <summary>
        /// Three-way answer returned as a MessageDialogResult, although only two button labels can
        /// be set.
        /// </summary>
        MessageDialogResult YesNoCancelQuestion(string caption, string message, string positiveButtonLabel = "Yes", string negativeButtonLabel = "No");
        /// <summary>
        /// WarningQuestion and InfoQuestion take the same SetLed flag as the file pickers, default
        /// true.
        /// </summary>
        bool WarningQuestion(string caption, string message, string positiveButtonLabel = "Yes", string negativeButtonLabel = "No", bool SetLed = true);

        bool InfoQuestion(string caption, string message, string positiveButtonLabel = "Yes", string negativeButtonLabel = "No", bool SetLed = true);

        bool? Question(string caption, string message, string positiveButtonLabel, string negativeButtonLabel, string cancelButtonLabel);

        /// <summary>
        /// Display a dialog view for <paramref name="dataContext"/>
        /// </summary>
        /// <typeparam name="T">Dialog view type</typeparam>
        /// <param name="dataContext">DataContext to associate with view</param>
        /// <param name="owner">Owner of the created dialog</param>
        /// <returns>Dialog result</returns>
        bool? LaunchDialog<T>(object dataContext, Window owner = null);

        /// <summary>
        /// Same signature as LaunchDialog&lt;T&gt;; a separate entry point for dialogs launched in
        /// the background.
        /// </summary>
        bool? LaunchDialogBackground<T>(object dataContext, Window owner = null);

        /// <summary>
        /// Display a dialog view for <paramref name="dataContext"/>
        /// </summary>
        /// <param name="viewType">Dialog view type</param>
        /// <param name="dataContext">DataContext to associate with view</param>
        /// <param name="owner">Owner of the created dialog</param>
        /// <returns>Dialog result</returns>
        bool? LaunchDialog(Type viewType, object dataContext, Window owner = null);

        /// <summary>
        /// Display a non-modal dialog view for <paramref name="dataContext"/>
        /// </summary>
        /// <typeparam name="T">Dialog view type</typeparam>
        /// <param name="dataContext">DataContext to associate with view</param>
        /// <param name="owner">Owner of the created dialog</param>
        void ShowDialog<T>(object dataContext, Window owner = null);

        /// <summary>
        /// Display a widget popup view for <paramref name="dataContext"/>
        /// </summary>
        /// <typeparam name="T">Popup view type</typeparam>
        /// <param name="dataContext">DataContext to associate with view</param>
        /// <param name="target">Dialog target location</param>
        /// <param name="isModal">True if dialog is modal, false if not</param>
        void ShowWidgetPopup<T>(object dataContext, FrameworkElement target, bool isModal = false);

        /// <summary>
        /// Display pop-up dialog at specified position
        /// </summary>
        /// <typeparam name="T">Dialog view type</typeparam>
        /// <param name="dataContext">DataContext to associate with view</param>
        /// <param name="target">Dialog target location</param>
        /// <param name="position">Specifies how the dialog is positioned</param>
        /// <param name="horizontalOffset">Horizontal offset between position and target</param>
        /// <param name="verticalOffset">Vertical offset between position and target</param>
        /// <param name="isModal">True if dialog is modal, false if not</param>

        void ShowPositionedDialog<T>(object dataContext, FrameworkElement target, DialogPosition position = DialogPosition.TopLeft, double horizontalOffset = 0, double verticalOffset = 0, bool isModal = false);

        /// <summary>
        /// Counterpart of ShowWidgetPopup&lt;T&gt;, found by view type alone.
        /// </summary>
        void CloseWidgetPopup<T>();

        /// <summary>
        /// Close the specified dialog if it is open
        /// Note: Close() can be called on a modal dialog
        /// </summary>
        /// <typeparam name="T">Dialog view type</typeparam>
        /// <param name="owner">Optional owner of the dialog</param>
        /// <returns>True if dialog is closed; false otherwise</returns>
        bool CloseDialog<T>(Window owner = null);

        /// <summary>
        /// Closes every open message box window, not one named type.
        /// </summary>
        void CloseMessageBoxWindows();

        /// <summary>
        /// Selection of file type to save the current Data
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="yesLabel"></param>
        /// <param name="noLabel"></param>
        /// <returns>Return an array of bool values, if the value is true then the format is checked</returns>
        /// <config name="ASYREnabled">Boolean value to check if the ASYR Format should be displayed, true: display, false: don't display. </config>
        bool[] GetFileFormat(string caption, string message, string yesLabel, string noLabel, bool ASYREnabled = false, bool showUSB = false, bool showNetwork = false);
    }
}
