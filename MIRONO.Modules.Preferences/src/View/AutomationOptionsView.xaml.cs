/*
 * Code-behind for the automation options screen. It calls the view model's Load each time the
 * control is loaded. On unload, if the view model is dirty, it asks the user through the dialog
 * service whether to save or cancel the changes.
 */
using System.Windows;
using System.Windows.Controls;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;

namespace MIRONO.Modules.Preferences.View
{
    /// <summary>
    /// Interaction logic for AutomationOptionsView.xaml
    /// </summary>
    public partial class AutomationOptionsView : UserControl
    {

        public AutomationOptionsView()
        {
            InitializeComponent();
            this.Unloaded += new RoutedEventHandler(OnUnloaded);
            this.Loaded += new RoutedEventHandler(OnLoaded);
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Null leaves nothing to save, while a DataContext of another type throws here.
            var vm = (AutomationOptionsViewModel)DataContext;

            if (vm != null && vm.IsDirty)
            {
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();

                // Yes saves the changes and No reverts them, so either answer settles the pending
                // edits before the view is gone.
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

        /// <summary>
        /// Unlike OnUnloaded, this handler has no null check, so DataContext has to be set before
        /// Loaded fires.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ((AutomationOptionsViewModel)DataContext).Load();
        }
    }
}
