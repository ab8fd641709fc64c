/*
 * Code-behind for the application options screen that prompts on unload to save or discard a dirty
 * view model. It has no Loaded step. Instead, it refreshes the view model each time the control
 * becomes visible.
 */
using System.Windows;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;

namespace MIRONO.Modules.Preferences.View
{
    /// <summary>
    /// Interaction logic for ApplicationOptionsView.xaml
    /// </summary>
    public partial class ApplicationOptionsView
    {
        public ApplicationOptionsView()
        {
            InitializeComponent();

            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // A null DataContext is tolerated below, but one of another type makes this cast
            // throw.
            var vm = (ApplicationOptionsViewModel)DataContext;

            if (vm != null && vm.IsDirty)
            {
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();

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

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = (ApplicationOptionsViewModel)DataContext;

            // The refresh is skipped when the control is being hidden, when no view model is set,
            // or when edits are pending. For example, turning visible with IsDirty false calls
            // Refresh, while IsDirty true keeps the current values.
            if (vm == null || vm.IsDirty || !(bool)e.NewValue)
            {
                return;
            }

            vm.Refresh();
        }
    }
}
