/*
 * Opens a centered, maximized welcome window whose data context is a new view model. The
 * constructor fills the view model's tabs and passes it this window, and the start button begins
 * checked.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Shell.View
{
    /// <summary>
    /// Interaction logic for FirstUsageWelcomeView.xaml
    /// </summary>
    public partial class FirstUsageWelcomeView 
    {
        private int _previousTabIndex;

        public FirstUsageWelcomeView()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowState = WindowState.Maximized;

            var model = new FirstUsageWelcomeViewModel();
            model.FillTab();
            DataContext = model;
            model.SetWindow(this);
            StartButton.IsChecked = true;
        }
    }
}
