/*
 * A modal window where the user picks one or more export formats (ASYR, XLSX, PZFX) and a
 * destination (USB, network). The flags are plain properties that the XAML checkboxes bind to
 * two-way, with the window as its own data context. Checkbox handlers and drive added/removed
 * events, received from a Prism event aggregator resolved lazily from the service locator, turn OK
 * on only when at least one format and one destination are selected. The drive handler also
 * enables or clears destinations as drives appear or vanish, and swaps the negative button's
 * visibility. The OK and negative buttons set DialogResult, and the caller reads the flags after
 * ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Events;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System.IO;

namespace Xfe.Services.Dialog
{
    /// <summary>
    /// Interaction logic for FormatSelection.xaml
    /// </summary>
    public partial class FormatSelection
    {
        /// <summary>
        /// Backing fields for the format and ASYR-enabled flags. The bindings and handlers reach
        /// them only through the properties below.
        /// </summary>
        private bool _ASYRSelected = false;
        private bool _XLSXSelected = false;
        private bool _PZFXSelected = false;
        private bool _ASYREnabled = false;

        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Mirrors DialogResult for code that reads it after Close. It stays null until one of the
        /// two buttons is clicked.
        /// </summary>
        public bool? Result;

        public FormatSelection(string title, string description, string iconName,
            bool isPositiveButtonVisible, string positiveButtonLabel,
            bool isNegativeButtonVisible, string negativeButtonLabel, bool ASYRIsEnabled = false, bool showUSB = false, bool showNetwork = false)
        {
            InitializeComponent();

            DlgTitle.Text = title;
            Description.Text = description;

            // Hidden rather than Collapsed, so an invisible button keeps its layout space.
            OkButton.Visibility = isPositiveButtonVisible ? Visibility.Visible : Visibility.Hidden;
            OkButton.Content = positiveButtonLabel;

            NegativeButton.Visibility = isNegativeButtonVisible ? Visibility.Visible : Visibility.Hidden;
            NegativeButton.Content = negativeButtonLabel;

            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // When ASYR is not enabled it starts selected, so a format already counts as chosen.
            // When it is enabled, every format starts unselected and the user must tick one.
            if (ASYRIsEnabled == false)
            {
                ASYRSelected = true;
            }
            else
            {
                ASYRSelected = false;
            }

            XLSXSelected = false;
            PZFXSelected = false;
            ASYREnabled = ASYRIsEnabled;

            Description2.Text = "Select location for files.";

            USBEnabled = true;
            NetwrokEnabled = true;
            UsbAndNetworkOptions.Visibility = Visibility.Visible;

            // The caller's flags decide the final values, replacing the true assigned just above.
            USBEnabled = showUSB;
            NetwrokEnabled = showNetwork;

            // OK starts disabled. It is enabled only by a checkbox handler or a drive event; a
            // forced ASYR with a preselected destination enables it through the bindings below.
            OkButton.IsEnabled = false;
            // Each destination that is offered also starts selected.
            USBSelected = showUSB;
            NetwrokSelected = showNetwork;

            // The window is its own binding source, so the XAML checkboxes bind straight to the
            // properties above. The properties raise no change notification, so this is set only
            // once they hold their starting values. The IsChecked bindings are two-way, so user
            // clicks write back into the properties the handlers test.
            DataContext = this;

            // Both drive events go to the same handler, which tells them apart by EventType.
            EventAggregator.GetEvent<LogicalDriveAdded>().Subscribe(LogicalDriveAddedHandler);
            EventAggregator.GetEvent<LogicalDriveRemoved>().Subscribe(LogicalDriveAddedHandler);
        }

        /// <summary>
        /// Removes both subscriptions when the finalizer runs.
        /// </summary>
        ~FormatSelection()
        {
            EventAggregator.GetEvent<LogicalDriveAdded>().Unsubscribe(LogicalDriveAddedHandler);
            EventAggregator.GetEvent<LogicalDriveRemoved>().Unsubscribe(LogicalDriveAddedHandler);
        }

        /// <summary>
        /// Resolved on first use and cached. The constructor's Subscribe calls are that first use.
        /// </summary>
        protected IEventAggregator EventAggregator => _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());

        private void LogicalDriveAddedHandler(XfeDriveEventArgs e)
        {
            // The handler touches controls, so when a drive event arrives off the UI thread it
            // re-queues itself on the dispatcher without waiting.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => LogicalDriveAddedHandler(e)));
                return;
            }

            // Update our checkboxes for detected drives.
            if (e.EventType == DriveEventType.Added)
            {
                if (e.DriveType == DriveType.Removable)
                {
                    USBSelection.IsEnabled = true;
                    USBEnabled = true;
                }
                else if (e.DriveType == DriveType.Network)
                {
                    NetworkSelection.IsEnabled = true;
                    NetwrokEnabled = true;
                }
            }
            else if (e.EventType == DriveEventType.Removed)
            {
                if (e.DriveType == DriveType.Removable)
                {
                    USBSelection.IsEnabled = false;
                    USBEnabled = false;
                    USBSelected = false;
                    USBSelection.IsChecked = false;
                }
                else if (e.DriveType == DriveType.Network)
                {
                    NetworkSelection.IsEnabled = false;
                    NetwrokEnabled = false;
                    NetwrokSelected = false;
                    NetworkSelection.IsChecked = false;
                }
            }

            // As in the checkbox handlers, OK is enabled only when a format and a destination are
            // both selected, and then the negative button is hidden. Until then, the user can only
            // leave through the negative button.
            if ((ASYRSelected || XLSXSelected || PZFXSelected) && (USBSelected || NetwrokSelected))
            {
                NegativeButton.Visibility = Visibility.Hidden;
                OkButton.IsEnabled = true;
                NegativeButton.IsEnabled = false;
            }
            else
            {
                // Example: with XLSX and USB selected, removing the USB drive clears USBSelected.
                // With no network destination, OK turns off and the negative button comes back.
                NegativeButton.Visibility = Visibility.Visible;
                OkButton.IsEnabled = false;
                NegativeButton.IsEnabled = true;
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog ends the dialog.
            // GetFileFormat reads the flags only when the result is true.
            Result = true;
            DialogResult = Result;
            Close();
        }

        private void NegativeButton_OnClick(object sender, RoutedEventArgs e)
        {
            Result = false;
            DialogResult = Result;
            Close();
        }

        /// <summary>
        /// Kept in step with its checkbox by the two-way binding, and read by
        /// DialogService.GetFileFormat after the dialog closes.
        /// </summary>
        public bool ASYRSelected
        {
            get
            {
                return _ASYRSelected;
            }
            set
            {
                _ASYRSelected = value;
            }
        }

        public bool ASYREnabled
        {
            get
            {
                return _ASYREnabled;
            }
            set
            {
                _ASYREnabled = value;
            }
        }

        public bool XLSXSelected
        {
            get
            {
                return _XLSXSelected;
            }
            set
            {
                _XLSXSelected = value;
            }
        }

        public bool PZFXSelected
        {
            get
            {
                return _PZFXSelected;
            }
            set
            {
                _PZFXSelected = value;
            }
        }

        /// <summary>
        /// Destination flags, bound the same way. The drive handler also clears a Selected flag
        /// when its drive is removed.
        /// </summary>
        public bool USBSelected { get; set; }

        public bool NetwrokSelected { get; set; }

        public bool USBEnabled { get; set; }

        public bool NetwrokEnabled { get; set; }

        public bool CanExport { get; set; }

        /// <summary>
        /// A destination being checked turns OK on only if some format is already selected. The
        /// checkbox handlers never touch the negative button.
        /// </summary>
        private void USBSelection_Checked(object sender, RoutedEventArgs e)
        {
            if (ASYRSelected || XLSXSelected || PZFXSelected)
            {
                OkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A destination being unchecked turns OK off only when the other destination is also off;
        /// otherwise OK is left as it was.
        /// </summary>
        private void USBSelection_Unchecked(object sender, RoutedEventArgs e)
        {
            if (NetwrokSelected == false)
            {
                OkButton.IsEnabled = false;
            }
        }

        private void NetworkSelection_Unchecked(object sender, RoutedEventArgs e)
        {
            if (USBSelected == false)
            {
                OkButton.IsEnabled = false;
            }
        }

        private void NetworkSelection_Checked(object sender, RoutedEventArgs e)
        {
            if (ASYRSelected || XLSXSelected || PZFXSelected)
            {
                OkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A format being checked turns OK on only if some destination is selected. Example: with
        /// USB on, checking XLSX enables OK.
        /// </summary>
        private void ASYRXSelection_Checked(object sender, RoutedEventArgs e)
        {
            if (NetwrokSelected || USBSelected)
            {
                OkButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A format being unchecked turns OK off when neither of the other two formats is selected.
        /// Destinations are not checked, since OK needs a format either way.
        /// </summary>
        private void ASYRXSelection_Unchecked(object sender, RoutedEventArgs e)
        {
            if (XLSXSelected == false && PZFXSelected == false)
            {
                OkButton.IsEnabled = false;
            }
        }

        private void XLSXSelection_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ASYRSelected == false && PZFXSelected == false)
            {
                OkButton.IsEnabled = false;
            }
        }

        private void XLSXSelection_Checked(object sender, RoutedEventArgs e)
        {
            if (NetwrokSelected || USBSelected)
            {
                OkButton.IsEnabled = true;
            }
        }

        private void PXFXSelection_Checked(object sender, RoutedEventArgs e)
        {
            if (NetwrokSelected || USBSelected)
            {
                OkButton.IsEnabled = true;
            }
        }

        private void PXFXSelection_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ASYRSelected == false && XLSXSelected == false)
            {
                OkButton.IsEnabled = false;
            }
        }
    }
}
