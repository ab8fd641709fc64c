/*
 * Drives the login window: the login command, enabled only while the security service grants the
 * login permission, copies the text of the box passed as the command argument into a SecureString
 * and asks the user manager to log in. A failure increments the attempt counter behind LoginFailed
 * and FailedLoginAttempt; a success resets the counter and user name, clears the box, publishes a
 * logon event and closes the window given to SetWindow. The same event, received through the
 * subscription made in InitializeEvents and dropped in Dispose, sets IsLoggedOn. Cancel ends the
 * process.
 */
using System;
using System.ComponentModel.Composition;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.Properties;

namespace MIRONO.Presentation.Shell.ViewModel 
{
    [Export(typeof (LoginViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LoginViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Number of failed logins since the last successful one; zero means no failure is shown.
        /// </summary>
        private int _loginAttempt;

        public LoginViewModel()
        {
            // CanLogin is the enable predicate for the login command; the UserName setter asks the
            // command to query it again.
            this.LoginCommand = new RelayCommand(this.ExecuteLogin, this.CanLogin);
            this.CancelCommand = new RelayCommand(this.ExecuteCancel, this.CanCancel);
            this.UserName = string.Empty;

            Name = Resources.LoginViewModel_Name_XF_e__Login;
        }

        /// <summary>
        /// Held so a successful login can close the window; while null, a login succeeds without
        /// closing anything.
        /// </summary>
        private Window _loginWindow;
        public void SetWindow(Window loginWindow)
        {
            _loginWindow = loginWindow;
        }

        [Import]
        public IXfeFileManager FileManager { get; set; }

        protected override void InitializeEvents() 
        {
            this.EventAggregator.GetEvent<LoginPresentationEvent>().Subscribe(OnLoginEvent);

            base.InitializeEvents();
        }

        public void OnLoginEvent(LoginEvent loginEvent) 
        {
            // Any event other than Logon clears the flag, though the getter may still report
            // logged on.
            this.IsLoggedOn = loginEvent == LoginEvent.Logon;
        }

        public override void Dispose()
        {
            try
            {
                // Any exception from unsubscribing or from base disposal is passed to
                // ExceptionHelper instead of escaping Dispose.
                this.EventAggregator.GetEvent<LoginPresentationEvent>().Unsubscribe(OnLoginEvent);
                base.Dispose();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private string _userName;
        public string UserName 
        {
            get { return _userName; }
            set
            {
                // Equal values return early, so no change notification or command re-query
                // happens.
                if (_userName == value)
                {
                    return;
                }

                _userName = value;
                RaisePropertyChanged(() => UserName);
                LoginCommand.OnCanExecuteChanged();
            }
        }

        private bool _isloggedOn;
        public bool IsLoggedOn 
        {
            // True when the flag is set, when not running on a device, or when the user manager
            // reports a login, so setting the flag to false alone does not make this false.
            get
            {
                // if the application is not running on a device then the user doesn't login
                return _isloggedOn || !XfeSettings.IsRunningOnDevice || UserManager.IsLoggedIn; 
            }
            set
            {
                _isloggedOn = value;
                RaisePropertyChanged(() => IsLoggedOn);
            }
        }

        public bool LoginFailed 
        {
            get { return this.LoginAttempt > 0; }
        }

        /// <summary>
        /// Notifies LoginFailed and FailedLoginAttempt instead of itself, since those are the bound
        /// values derived from it; after two failures LoginFailed is true and the text ends with 2.
        /// </summary>
        private int LoginAttempt
        {
            get
            {
                return this._loginAttempt;
            }
            set
            {
                _loginAttempt = value;
                RaisePropertyChanged(() => LoginFailed);
                RaisePropertyChanged(() => FailedLoginAttempt);
            }
        }

        public string FailedLoginAttempt
        {
            get
            {
                return string.Format("Need text about failed logins. Attempt {0}", this.LoginAttempt); 
            }
        }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand LoginCommand { get; private set; }

        public bool CanLogin(object arg)
        {
            bool result = false;
            try
            {
                // A missing security service, a denied Permission.Login or an exception from the
                // check all leave the command disabled.
                if( SecurityService != null && SecurityService.CanDo(Permission.Login) )
                {
                    result = true;
                }
            }
            catch(Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
            return result;
        }

        public void ExecuteLogin(object arg)
        {
            // Thrown outside the try, so this reaches the caller rather than
            // ExceptionHelper.ShowException.
            if (UserManager == null)
            {
                throw new InvalidOperationException("Unable to login because a user manager has yet to be established.");
            }

            try
            {
                TraceHelper.WriteInfo("ExecuteLogin");
                // The command parameter must be a TextBox; any other argument makes the command do
                // nothing.
                var passwordBox = arg as TextBox;
                if (passwordBox != null)
                {
                    var secureString = new SecureString();
                    foreach (var character in passwordBox.Text.ToCharArray())
                    {
                        secureString.AppendChar(character);
                    }

                    if (!UserManager.Login(this.UserName, secureString))
                    {
                        // Only the counter changes on failure; user name and box keep their
                        // contents for another try.
                        this.LoginAttempt++;
                    } 
                    else 
                    {
                        this.LoginAttempt = 0;
                        this.UserName = string.Empty;
                        passwordBox.Clear();
                        // Other subscribers, including this instance through its InitializeEvents
                        // subscription, are told of the logon.
                        this.EventAggregator.GetEvent<LoginPresentationEvent>().Publish(LoginEvent.Logon);
                        this.IsLoggedOn = true;

                        if (this._loginWindow != null)
                        {
                            this._loginWindow.Close();
                        }
                    } 
                }
            }
            catch (Exception ex)
            {
                // Exceptions during the attempt are shown to the user, not rethrown.
                ExceptionHelper.ShowException(ex);
            }
        }
        
        public bool CanCancel(object arg)
        {
            return true;
        }

        public void ExecuteCancel(object arg)
        {
            // Ends the whole process with exit code 0, not just this window.
            Environment.Exit(0);
        }
    }
}
