/*
 * Backs a password prompt: a matching entry publishes EnableQCEvent and closes the prompt's
 * window, and any other entry shows an error and clears the field. The view binds to Password and
 * ValidatePasswordCommand. CloseWindow finds the window through the application's main window
 * instead of keeping a reference to it.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// Exported through MEF as IEnterPassword with a shared creation policy, so importers in one
    /// container get the same instance.
    /// </summary>
    [Export(typeof(IEnterPassword))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportOrderMap("0")]
    public class EnterPasswordViewModel : ViewModelBase, IEnterPassword
    {
        private string _password;

        public EnterPasswordViewModel()
        {
            Name = "Enter Password";

            // CanValidatePassword returns true, so the command stays enabled even when Password is
            // empty or null.
            this.ValidatePasswordCommand = new RelayCommand(this.ExecuteValidatePassword, this.CanValidatePassword);
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                RaisePropertyChanged(() => this.Password);
            }
        }

        #region IMironoOptionsPart Members
        public string Icon
        {
            get { return "QC_Assay_Icon_48px"; }
        }
        #endregion

        #region ValidatePassword Command
        public RelayCommand ValidatePasswordCommand { get; private set; }

        public bool CanValidatePassword(Object arg)
        {
            return true;
        }
        public void ExecuteValidatePassword(Object arg)
        {
            if(this.Password == "SERVICE_PASSWORD_PLACEHOLDER")
            {
                EventAggregator.GetEvent<EnableQCEvent>().Publish(1);
                this.CloseWindow();
            }
            else
            {
                this.DialogService.ShowError("Invalid Password", "The entered pasword is not recognized.");
                // Setting Password to an empty string raises the change notification, so a bound
                // input field is cleared after the error.
                this.Password = "";
            }
        }

        public void CloseWindow()
        {
            foreach (System.Windows.Window window in System.Windows.Application.Current.MainWindow.OwnedWindows)
            {
                // Closes the active owned window, or the only one when exactly one exists, and
                // break stops after one close; with several owned windows and none active, nothing
                // closes.
                if (window.IsActive || System.Windows.Application.Current.MainWindow.OwnedWindows.Count == 1)
                {
                    window.Close();
                    break;
                }
            }
        }
        #endregion
    }
}
