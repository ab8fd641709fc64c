/*
 * Code-behind for the advanced options screen that drives its view model's lifecycle. Loading the
 * control asks the view model to load its data. Unloading it, when the view model reports unsaved
 * changes, asks the user through the dialog service whether to save or discard them. A handler
 * also removes the currently selected recipient email by its position in the recipient list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;

namespace MIRONO.Modules.Preferences.View
{
    /// <summary>
    /// Interaction logic for AdvancedOptionsView.xaml
    /// </summary>
    public partial class AdvancedOptionsView : UserControl
    {

        public AdvancedOptionsView()
        {
            InitializeComponent();

            // Both handlers read DataContext when they run, so the view model must already be
            // assigned by the time the control loads.
            this.Unloaded += new RoutedEventHandler(OnUnloaded);
            this.Loaded += new RoutedEventHandler(OnLoaded);
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // A null DataContext passes this cast and is skipped below, but a view model of
            // another type throws InvalidCastException.
            var vm = (AdvancedOptionsViewModel)DataContext;

            if (vm != null && vm.IsDirty)
            {
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();

                // A Yes answer commits the edits through SaveChanges, and any other answer reverts
                // them through CancelChanges, so the view model never stays dirty after the
                // prompt.
                if (dialogService.Question("Save", "Select Yes to save your changes or No to cancel your changes.", "Yes", "No"))
                {
                    vm.SaveChanges();
                }
                else
                {
                    vm.CancelChanges();
                }
            }
        }

        private void DeleteRecipientEmail(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as AdvancedOptionsViewModel;

            if (viewModel != null)
            {
                // IndexOf gives -1 when the selected address is null or not in Recipients, and
                // that value is passed on unchanged.
                viewModel.ExecuteRemoveRecipient(viewModel.Recipients.IndexOf(viewModel.SelectedEmailAddressItem));
            }
        }

        /// <summary>
        /// WPF can raise Loaded more than once for the same control, and each time Load runs again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ((AdvancedOptionsViewModel)DataContext).Load();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
