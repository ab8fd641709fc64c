using System.Windows;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using System.Windows.Controls;

namespace MIRONO.Widgets.StatusWidget.View
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IControllerMustBeRebootedView))]
    public partial class ControllerMustBeRebootedView : Window, IControllerMustBeRebootedView
    {
        public ControllerMustBeRebootedView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Flag to specify if a view supports explicitly notifying the user of completion of some
        /// workflow path (done/abort/success/failure etc) that the view should not close automatically
        /// but rather remain until the user acknowledges it by clicking a "Done" button. Used 
        /// to designate acknowledgement of success or failure views, which should stay until
        /// the user sees it and dismisses it
        /// </summary>
        public bool DoNotCloseWindowAutomatically => true;

        /// <summary>
        /// Wired to RebootOptions in XAML. Every selection change calls the view model's apply
        /// command at once.
        /// </summary>
        private void RemindOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the call while DataContext is null or of another type, for example if the
            // selection changes before the view model is attached.
            if (this.DataContext is MIRONO.Widgets.StatusWidget.ViewModel.ControllerMustBeRebootedViewModel)
            {
                ((MIRONO.Widgets.StatusWidget.ViewModel.ControllerMustBeRebootedViewModel)this.DataContext).ExecuteApplyCommand(null);
            }

        }
    }
}
