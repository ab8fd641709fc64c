/*
 * Shows the login window centred on screen, creating its own LoginViewModel as data context and
 * handing it this window so the view model can close it after a successful login.
 */
using System.ComponentModel.Composition;
using MIRONO.Presentation.Shell.ViewModel;
using System.Windows;

namespace MIRONO.Presentation.Shell.View
{
    [Export]
    public partial class LoginView : Window
    {
        public LoginView()
        {
            this.InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            LoginViewModel viewModel = new LoginViewModel();
            this.DataContext = viewModel;
            viewModel.SetWindow(this);
        }
    }
}
