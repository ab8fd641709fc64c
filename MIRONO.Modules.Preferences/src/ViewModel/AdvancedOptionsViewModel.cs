/*
 * Backs the "Advanced" options page, which holds the SMTP settings for email notifications (sender
 * address and password, server, port, SSL), a recipient list and an audit-trail flag. Initialize
 * reads these from ConfigurationService, decrypting the stored password and splitting recipients
 * on ';', and sets initialized only at the end. After that, any edit to a dependency property goes
 * through OnPropertyValueChanged, which marks the page dirty and refreshes the commands.
 * SaveChanges writes the values back and announces the new recipient list; CancelChanges and
 * SetDefaults clear initialized and rerun Initialize, so reloading never counts as an edit.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Security;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// Exported through MEF as an options part; NonShared gives every import its own instance, so
    /// each options page keeps its own edit state.
    /// </summary>
    [Export(typeof(IXfeOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public class AdvancedOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
    {
        /// <summary>
        /// Backing value for Selected; the getter still reports false while automation is running,
        /// whatever is stored here.
        /// </summary>
        bool _selected = false;

        #region DEPENDENCY PROPERTIES

        /// <summary>
        /// All six scalar properties share OnPropertyValueChanged, so any change made after
        /// initialization marks the page dirty.
        /// </summary>
        public static readonly DependencyProperty fromAddressProperty =
           DependencyProperty.Register("FromAddress", typeof(string), typeof(AdvancedOptionsViewModel),
           new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertyValueChanged)));

        public static readonly DependencyProperty senderPasswordProperty =
            DependencyProperty.Register("SenderPassword", typeof(string), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertyValueChanged)));

        public static readonly DependencyProperty serverAddressProperty =
            DependencyProperty.Register("ServerAddress", typeof(string), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertyValueChanged)));

        /// <summary>
        /// Defaults to 0, which fails the Port &gt; 0 check in CanTestEmailSettings until a real
        /// port is loaded or typed.
        /// </summary>
        public static readonly DependencyProperty portNumberPropery =
            DependencyProperty.Register("Port", typeof(int), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(0, new PropertyChangedCallback(OnPropertyValueChanged)));

        public static readonly DependencyProperty useSSLProperty =
            DependencyProperty.Register("UseSSL", typeof(bool), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(false, new PropertyChangedCallback(OnPropertyValueChanged)));

        public static readonly DependencyProperty useAuditTrailProperty =
            DependencyProperty.Register("UseAuditTrail", typeof(bool), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(false, new PropertyChangedCallback(OnPropertyValueChanged)));


        /// <summary>
        /// WPF shares a metadata default across all instances, so the constructor assigns each
        /// instance its own collection. The callback fires only when the collection object is
        /// replaced, not on Add or RemoveAt, which is why the add and remove handlers set IsDirty
        /// themselves.
        /// </summary>
        public static readonly DependencyProperty recipientsProperty =
            DependencyProperty.Register("Recipients", typeof(ObservableCollection<string>), typeof(AdvancedOptionsViewModel),
            new PropertyMetadata(new ObservableCollection<string>(), new PropertyChangedCallback(OnSelectedRecipientsItemValueChanged)));

        public string FromAddress
        {
            get { return (string)GetValue(fromAddressProperty); }
            set { SetValue(fromAddressProperty, value); }
        }

        public string SenderPassword
        {
            get { return (string)GetValue(senderPasswordProperty); }
            set { SetValue(senderPasswordProperty, value); }
        }

        public string ServerAddress
        {
            get { return (string)GetValue(serverAddressProperty); }
            set { SetValue(serverAddressProperty, value); }
        }

        public int Port
        {
            get { return (int)GetValue(portNumberPropery); }
            set
            {
                SetValue(portNumberPropery, value);
            }
        }

        public bool UseSSL
        {
            get { return (bool)GetValue(useSSLProperty); }
            set { SetValue(useSSLProperty, value); }
        }

        public bool UseAuditTrail
        {
            get { return (bool)GetValue(useAuditTrailProperty); }
            set { SetValue(useAuditTrailProperty, value); }
        }

        private string emailAddressToAdd = string.Empty;
        public string EmailAddressToAdd
        {
            get { return emailAddressToAdd; }
            set
            {
                emailAddressToAdd = value;
                RaisePropertyChanged(() => EmailAddressToAdd);
                // Re-evaluates CanAddRecipient on each keystroke, so the Add button turns on once
                // the typed text becomes a valid address.
                AddRecipientCommand.OnCanExecuteChanged();
            }
        }

        private string selectedEmailAddressItem = string.Empty;
        public string SelectedEmailAddressItem
        {
            get { return selectedEmailAddressItem; }
            set
            {
                selectedEmailAddressItem = value;
                RaisePropertyChanged(() => SelectedEmailAddressItem);
                // Only refreshes the Remove button; the removal itself uses the index passed as
                // the command argument, not this value.
                RemoveRecipientCommand.OnCanExecuteChanged();
            }
        }

        public ObservableCollection<string> Recipients
        {
            get { return (ObservableCollection<string>)GetValue(recipientsProperty); }
            private set { SetValue(recipientsProperty, value); }
        }

        [Import(typeof(IXfeComplianceService))]
        protected IXfeComplianceService ComplianceService { get; set; }

        #endregion


        public override bool IsHidden
        {
            get { return false; }
        }

        #region COMMAND PROPERTIES

        public RelayCommand AddRecipientCommand { get; private set; }

        public bool CanAddRecipient(object arg)
        {
            // Validates the lowercase form, which is the same form ExecuteAddRecipient stores.
            return RegexHelper.IsValidEmailAddress(EmailAddressToAdd.ToLower());
        }

        public void ExecuteAddRecipient(object arg)
        {
            string emailAddressToAdd = this.EmailAddressToAdd.ToLower();

            if (!string.IsNullOrEmpty(emailAddressToAdd))
            {
                if (!this.Recipients.Contains(emailAddressToAdd))
                {
                    Recipients.Add(emailAddressToAdd);

                    // Set here because adding to the collection does not raise the dependency
                    // property callback.
                    if (!IsDirty)
                    {
                        IsDirty = true;
                    }

                    // Clearing the text goes through the setter, which disables Add again until a
                    // new valid address is typed.
                    EmailAddressToAdd = "";
                    UpdateCommands();
                }
            }
        }

        public RelayCommand RemoveRecipientCommand { get; private set; }

        /// <summary>
        /// The argument is the selected list index from the view; -1, the usual "no selection"
        /// index, keeps Remove disabled.
        /// </summary>
        public bool CanRemoveRecipient(object arg)
        {
            bool canRemove = false;
            if (arg != null)
            {
                int selectedIndex = -1;
                int.TryParse(arg.ToString(), out selectedIndex);
                if (selectedIndex > -1)
                {
                    return true;
                }
            }
            return canRemove;
        }

        public void ExecuteRemoveRecipient(object arg)
        {
            if (arg == null)
            {
                return;
            }

            int selectedIndex = -1;
            int.TryParse(arg.ToString(), out selectedIndex);

            // Removes by position, so the argument must be a valid index into Recipients.
            Recipients.RemoveAt(selectedIndex);

            // If we are initializing skip setting the dirty flag.
            if (initialized)
            {
                // RemoveAt does not raise the dependency property callback, so the dirty flag and
                // commands are updated here.
                IsDirty = true;
                UpdateCommands();
            }
        }

        public RelayCommand TestEmailSettingsCommand { get; private set; }

        public bool CanTestEmailSettings(object arg)
        {
            // Only the sender, server and port are checked; the password and SSL flag can be
            // anything, and a wrong value only shows up when sending fails.
            return RegexHelper.IsValidEmailAddress(FromAddress) &&
                !string.IsNullOrWhiteSpace(ServerAddress) &&
                Port > 0;
        }

        public void ExecuteTestEmailSettings(object arg)
        {
            #region COLLECT EMAIL ADDRESS

            TestEmailSettingsViewModel testEmailSettingsViewModel = new TestEmailSettingsViewModel();

            // A dialog collects the destination address; if it is cancelled or closed,
            // GetValueOrDefault turns the null or false result into false and nothing is sent.
            if (this.DialogService.LaunchDialog<ITestEmailSettingsView>(testEmailSettingsViewModel, null).GetValueOrDefault())
            {
                #endregion

                #region SEND EMAIL TEST MESSAGE

                try
                {
                    using (MailMessage msg = new MailMessage())
                    {
                        const string caption = "XFE";
                        // Uses the values currently on the page, not the saved configuration, so
                        // settings can be tried before saving.
                        msg.From = new MailAddress(FromAddress, caption);

                        msg.To.Add(testEmailSettingsViewModel.ToAddress);

                        msg.Subject = "Test Message from Wave Software";

                        msg.Body = "This is an automatically generated message from Wave to confirm the email settings are functioning so you will receive emails about your assays from your XFe. " +
                            "If you are reading this, you are all set! Please do not reply to this message. ";

                        SmtpClient smtp = new SmtpClient();

                        smtp.UseDefaultCredentials = false;
                        smtp.Host = ServerAddress;
                        // The sender address doubles as the SMTP user name.
                        smtp.Credentials = new NetworkCredential(FromAddress, SenderPassword); //username, password
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtp.EnableSsl = UseSSL;

                        smtp.Port = Port;
                        // Closes the pooled connection after one second idle, so a later test uses
                        // the current host, port and SSL values on a new connection.
                        smtp.ServicePoint.MaxIdleTime = 1000;

                        // Sends synchronously; the calling thread waits until the server accepts
                        // the message or the send fails.
                        smtp.Send(msg);
                        this.DialogService.ShowMessage("An email has been sent to the given address. Please verify whether you have received it or not.", "OK");
                    }
                }
                catch (Exception)
                {
                    // Every failure, including a badly formatted destination address or a
                    // connection, SSL or authentication error, ends in this one message.
                    this.DialogService.ShowError("Unable to send mail", "Please recheck your settings.");
                    return;
                }

                #endregion
            }
        }

        public RelayCommand BrowseFolderCommand { get; private set; }

        public bool CanBrowseFolder(object arg)
        {
            return true;
        }

        /// <summary>
        /// Needs a non-null argument before opening the folder browser.
        /// </summary>
        public void ExecuteBrowseFolder(object arg)
        {
            if (arg == null)
            {
                return;
            }

            // Launches a folder browser to allow user to select a folder
            // to return as the data recipient.
            DialogService.GetFolder(true);
        }

        /// <summary>
        /// Save is offered only when there are unsaved edits and the base class also allows it.
        /// </summary>
        public override bool CanSave(object arg)
        {
            if (IsDirty && base.CanSave(arg))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cancel follows the same rule: with nothing changed, there is nothing to revert.
        /// </summary>
        public override bool CanCancel(object arg)
        {
            if (base.CanCancel(arg))
            {
                if (IsDirty)
                    return true;
            }
            return false;
        }

        #endregion

        #region XfeOptionsView Members
        public bool Selected
        {
            get
            {
                // While automation runs, the page cannot be shown as selected.
                if (AutomationService.IsRunning)
                    return false;
                return _selected;
            }
            set
            {
                _selected = value;
            }
        }

        public bool Enabled
        {
            get
            {
                // Turns false while automation runs; OnSystemStatusChanged raises the change when
                // an assay completes.
                return (!AutomationService.IsRunning);
            }
        }

        public string Header
        {
            get { return "Advanced"; }
        }

        public string Header2
        {
            get { return ""; }
        }

        public bool HasSecondHeaderLine
        {
            get { return false; }
        }

        public string Icon
        {
            get
            {
                // Returns the disabled icon name while automation is running.
                if (AutomationService.IsRunning)
                    return "D_Advanced_Icon_48px";
                return "Advanced_Icon_48px";
            }
        }
        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// The commands are created before Recipients is assigned, because
        /// OnSelectedRecipientsItemValueChanged uses RemoveRecipientCommand once the page is
        /// initialized.
        /// </summary>
        public AdvancedOptionsViewModel()
        {
            BrowseFolderCommand = new RelayCommand(ExecuteBrowseFolder, CanBrowseFolder);
            AddRecipientCommand = new RelayCommand(ExecuteAddRecipient, CanAddRecipient);
            RemoveRecipientCommand = new RelayCommand(ExecuteRemoveRecipient, CanRemoveRecipient);
            TestEmailSettingsCommand = new RelayCommand(ExecuteTestEmailSettings, CanTestEmailSettings);
            Recipients = new ObservableCollection<string>();
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
            Selected = false;
        }

        /// <summary>
        /// Any exception thrown by the base class during disposal is swallowed, so disposing this
        /// page never throws.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();

            }
            catch (Exception)
            {
            }
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // Only assay completion triggers a refresh, so Icon, Enabled and Header are re-read
            // after an automated run ends.
            if (systemStatusChange.Status == SystemStatusChangeEventType.AssayComplete)
            {
                this.RaisePropertyChanged(() => this.Icon);
                this.RaisePropertyChanged(() => this.Enabled);
                this.RaisePropertyChanged(() => this.Header);
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            // Cleared first, so an empty stored recipient string leaves the list empty rather than
            // keeping entries from before.
            this.Recipients.Clear();

            if (ConfigurationService != null)
            {
                FromAddress = ConfigurationService.Get<string>(ConfigurationSetting.EmailAddress);

                //Decrypting the password that is saved in the configuration file.
                string encryptedPassword = ConfigurationService.Get<string>(ConfigurationSetting.SenderPassword);
                // An empty stored value gives an empty password without calling Decrypt; this
                // pairs with SaveChanges, which always stores the encrypted form.
                SenderPassword = string.IsNullOrEmpty(encryptedPassword) ? string.Empty : RijndaelSecurity.Decrypt(encryptedPassword);


                string recipients = ConfigurationService.Get<string>(ConfigurationSetting.RecipientEmailAddresses);

                if (recipients.Length > 0)
                {
                    Recipients = new ObservableCollection<string>(recipients.Split(';').ToList());
                }

                ServerAddress = ConfigurationService.Get<string>(ConfigurationSetting.ServerAddress);
                Port = ConfigurationService.Get<int>(ConfigurationSetting.PortNumber);
                UseSSL = ConfigurationService.Get<bool>(ConfigurationSetting.UseSecureSocketLayer);
                UseAuditTrail = ConfigurationService.Get<bool>(ConfigurationSetting.UseAuditTrailForAssay);
                // Set last, so the assignments above do not mark the page dirty; if
                // ConfigurationService is null, the flag is left as it was.
                initialized = true;
            }
        }

        public void Load()
        {
            // Sets the page to unchanged when it is shown.
            IsDirty = false;
        }

        public override void UpdateCommands()
        {
            // Adds the page's own three commands to the refresh the base class does, so their
            // buttons re-check CanExecute.
            base.UpdateCommands();
            this.AddRecipientCommand.OnCanExecuteChanged();
            this.RemoveRecipientCommand.OnCanExecuteChanged();
            this.TestEmailSettingsCommand.OnCanExecuteChanged();
        }

        public override void SaveChanges()
        {
            base.SaveChanges();
            if (ConfigurationService != null)
            {
                ConfigurationService.Set(ConfigurationSetting.EmailAddress, FromAddress, "");

                string recipients = string.Empty;

                foreach (string recipient in Recipients)
                {
                    recipients += recipient + ";";
                }

                recipients = recipients.TrimEnd(new char[] { ' ', ';' });
                ConfigurationService.Set(ConfigurationSetting.RecipientEmailAddresses, recipients, "");

                // Encrypting the sender password before saving in the configuration file.
                string senderPasswordEncrypted = RijndaelSecurity.Encrypt(SenderPassword);
                ConfigurationService.Set(ConfigurationSetting.SenderPassword, senderPasswordEncrypted, "");


                ConfigurationService.Set(ConfigurationSetting.ServerAddress, ServerAddress, "");
                // Numbers and flags are written with the invariant culture, so the stored text is
                // the same whatever the user's regional settings.
                ConfigurationService.Set(ConfigurationSetting.PortNumber, Port.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.Set(ConfigurationSetting.UseSecureSocketLayer, UseSSL.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.Set(ConfigurationSetting.UseAuditTrailForAssay, UseAuditTrail.ToString(CultureInfo.InvariantCulture), "");

                // Tells subscribers that the stored recipient list may have changed, since the
                // other settings are already written at this point.
                EventAggregator.GetEvent<EmailRecipientListUpdatedEvent>().Publish(DateTime.Now);

                // Cleared only after every value is written; if ConfigurationService is null, the
                // edits stay dirty and a message is shown instead.
                IsDirty = false;
                UpdateCommands();
            }
            else
            {
                this.DialogService.ShowMessage("Unable to save changes", "OK");
            }
        }

        public override void CancelChanges()
        {
            base.CancelChanges();
            // Turning the flag off first keeps the values reloaded by Initialize from being
            // counted as edits; Initialize turns it back on.
            this.initialized = false;
            Initialize(); //This will bring in whatever is in the configuration file at the time of this call.
            IsDirty = false;
            UpdateCommands();
        }

        public override void SetDefaults()
        {
            // Unlike Save, this writes the defaults straight into configuration and then reloads
            // the page from it, so any unsaved edits on the page are lost.
            if (ConfigurationService != null)
            {
                base.SetDefaults();

                ConfigurationService.Set(ConfigurationSetting.EmailAddress, ConfigurationService.GetDefault(ConfigurationSetting.EmailAddress), "");
                ConfigurationService.Set(ConfigurationSetting.RecipientEmailAddresses, ConfigurationService.GetDefault(ConfigurationSetting.RecipientEmailAddresses), "");
                ConfigurationService.Set(ConfigurationSetting.SenderPassword, ConfigurationService.GetDefault(ConfigurationSetting.SenderPassword), "");
                ConfigurationService.Set(ConfigurationSetting.ServerAddress, ConfigurationService.GetDefault(ConfigurationSetting.ServerAddress), "");
                ConfigurationService.Set(ConfigurationSetting.PortNumber, ConfigurationService.GetDefault(ConfigurationSetting.PortNumber), "");
                ConfigurationService.Set(ConfigurationSetting.UseSecureSocketLayer, ConfigurationService.GetDefault(ConfigurationSetting.UseSecureSocketLayer), "");
                ConfigurationService.Set(ConfigurationSetting.UseAuditTrailForAssay, ConfigurationService.GetDefault(ConfigurationSetting.UseAuditTrailForAssay), "");

                // Published because the recipient list in configuration has just been reset.
                EventAggregator.GetEvent<EmailRecipientListUpdatedEvent>().Publish(DateTime.Now);

                // Same reload order as CancelChanges, so loading the defaults does not mark the
                // page dirty.
                this.initialized = false;
                Initialize();
                IsDirty = false;
                UpdateCommands();
            }
            else
            {
                this.DialogService.ShowMessage("Unable to Set the Defaults", "OK");
            }
        }

        public override void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only passes the change on to the base class; it adds no handling of its own.
            base.OnXfeOptionsViewModelBasePropertyChanged(e);
        }
        #endregion

        #region DEPENDENCY PROPERTIES METHODS
        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            AdvancedOptionsViewModel viewModel = o as AdvancedOptionsViewModel;
            // Changes made before Initialize finishes, such as the loading itself, are ignored;
            // after that, any edit marks the page dirty and refreshes the Save, Cancel and page
            // commands.
            if (viewModel.initialized)
            {
                if (!viewModel.IsDirty)
                {
                    viewModel.IsDirty = true;
                }
                viewModel.UpdateCommands();
            }
        }

        private static void OnSelectedRecipientsItemValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            AdvancedOptionsViewModel viewModel = o as AdvancedOptionsViewModel;
            // Runs only when the Recipients collection object is replaced after initialization, as
            // in Initialize when rerun by Cancel or SetDefaults, so the Remove button re-checks
            // its state.
            if (viewModel.initialized)
            {
                viewModel.RemoveRecipientCommand.OnCanExecuteChanged();
            }
        }
        #endregion
    }
}
