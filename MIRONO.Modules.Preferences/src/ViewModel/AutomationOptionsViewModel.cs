/*
 * Backs the Automation options page, keeping the results directory, service switch, SSL switch and
 * certificate thumbprint as dependency properties that the view binds to. Initialize copies the
 * stored settings into these properties, SaveChanges writes them back and then starts or stops
 * AutomationService, and CancelChanges and SetDefaults reload them through Initialize. The shared
 * initialized flag decides whether the change callback marks the page dirty, so values loaded from
 * configuration leave IsDirty false while later user edits set it. Save and Cancel are only
 * enabled while IsDirty is true, and a successful save publishes a SystemStatusChangeEvent
 * carrying the final service state.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls;


namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// Exported through MEF as an options part, and NonShared gives every importer its own instance
    /// with its own dirty state.
    /// </summary>
    [Export(typeof(IXfeOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("5")]
    public class AutomationOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
    {
        #region DependencyProperties
        /// <summary>
        /// Every property here registers OnPropertyValueChanged, so any change made after
        /// initialization marks the page dirty and refreshes the commands.
        /// </summary>
        public static readonly DependencyProperty AutomationResultsDirectoryProperty =
           DependencyProperty.Register("AutomationResultsDirectory", typeof(string),
           typeof(AutomationOptionsViewModel), new PropertyMetadata(string.Empty, OnPropertyValueChanged));

        public string AutomationResultsDirectory
        {
            get
            {
                return (string)GetValue(AutomationResultsDirectoryProperty);
            }
            set
            {
                SetValue(AutomationResultsDirectoryProperty, value);
            }
        }

        public static readonly DependencyProperty useAutomationServiceProperty =
            DependencyProperty.Register("UseAutomationService", typeof(bool),
            typeof(AutomationOptionsViewModel), new PropertyMetadata(false, OnPropertyValueChanged));
        private bool _useAutomation;

        public bool UseAutomationService
        {
            get
            {
                return (bool)GetValue(useAutomationServiceProperty);
            }
            set
            {
                // SetValue runs the change callback when the value differs.
                _useAutomation = value;
                SetValue(useAutomationServiceProperty, value);
            }
        }

        public static readonly DependencyProperty certificateThumbprintProperty =
            DependencyProperty.Register("CertificateThumbprint", typeof(string),
            typeof(AutomationOptionsViewModel), new PropertyMetadata(string.Empty, OnPropertyValueChanged));

        public string CertificateThumbprint
        {
            get
            {
                return (string)GetValue(certificateThumbprintProperty);
            }
            set
            {
                SetValue(certificateThumbprintProperty, value);
            }
        }

        public static readonly DependencyProperty useAutomationSSLProperty =
            DependencyProperty.Register("UseAutomationSSL", typeof(bool),
            typeof(AutomationOptionsViewModel), new PropertyMetadata(false, OnPropertyValueChanged));

        public bool UseAutomationSSL
        {
            get
            {
                return (bool)GetValue(useAutomationSSLProperty);
            }
            set
            {
                SetValue(useAutomationSSLProperty, value);
            }
        }

        #endregion
        /// <summary>
        /// The controller name is lowercased before comparing, so "ControllerXFE_24P" also matches
        /// and hides the page for that controller.
        /// </summary>
        public override bool IsHidden { get { return XfeSettings.ControllerName.ToLower() == "controllerxfe_24p" || XfeSettings.ControllerName.ToLower() == "controllerxfe_24ph"; } }
        public RelayCommand BrowseFolderCommand { get; private set; }
        /// <summary>
        /// Always true, so the browse command is never disabled by its own check.
        /// </summary>
        public bool CanBrowseFolder(object arg)
        {
            return true;
        }

        /// <summary>
        /// The command parameter names the property to fill. A null parameter returns before any
        /// dialog opens. A blank or cancelled dialog result, or a parameter other than
        /// "AutomationResultsDirectory", leaves the directory unchanged.
        /// </summary>
        public void ExecuteBrowseFolder(object arg)
        {
            if (arg == null)
                return;
            var result = DialogService.GetFolder(true);
            if (!string.IsNullOrWhiteSpace(result) && arg.ToString() == "AutomationResultsDirectory")
            {
                AutomationResultsDirectory = result;
            }

        }

        /// <summary>
        /// Save is offered only when there are unsaved edits and the base class also allows saving.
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
        /// Cancel follows the same rule as Save: there must be edits to discard.
        /// </summary>
        public override bool CanCancel(object arg)
        {

            if (base.CanCancel(arg) && IsDirty)
            {
                return true;
            }
            return false;
        }

        private bool _selected = false;
        public bool Selected
        {
            get
            {
                // While there are no unsaved changes, a read of Selected refreshes
                // AutomationResultsDirectory from the stored path or with "OpenLab ECM" when that
                // storage is in use; this refresh does not mark the page dirty.
                if (!IsDirty)
                {
                    // The previous flag is restored instead of forcing true, so a page that was
                    // never initialized stays uninitialized after this refresh.
                    var wasInitialized = initialized;
                    initialized = false;
                    if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseOpenLabECM))
                    {
                        AutomationResultsDirectory = ConfigurationService.Get<string>(ConfigurationSetting.ResourcePath);
                    } else
                    {
                        AutomationResultsDirectory = "OpenLab ECM";
                    }
                    initialized = wasInitialized;
                }
                // While the service is running the page always reports itself as selected,
                // whatever was last assigned to Selected.
                if (AutomationService.IsRunning)
                {
                    return true;
                }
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
                return true;
            }
        }

        /// <summary>
        /// Header, Icon and Enabled are constants, but SaveChanges still raises change
        /// notifications for them so bound views re-read them.
        /// </summary>
        public string Header
        {
            get
            {
                return "Automation";
            }

        }
        public string Header2
        {
            get
            {
                return "";
            }

        }
        public bool HasSecondHeaderLine
        {
            get
            {
                return false;
            }

        }

        public string Icon
        {
            get
            {
                return "Automation_Icon_48px";
            }
        }


        #region Constructor
        public AutomationOptionsViewModel()
        {
            BrowseFolderCommand = new RelayCommand(ExecuteBrowseFolder, CanBrowseFolder);
            // This only sets the backing field and does not read configuration.
            Selected = false;
        }
        #endregion

        #region Override Methods
        /// <summary>
        /// When ConfigurationService is null nothing is loaded and initialized is left unchanged.
        /// Otherwise initialized is set only after all four assignments, so loading them does not
        /// mark the page dirty.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (ConfigurationService != null)
            {
                AutomationResultsDirectory = ConfigurationService.Get<string>(ConfigurationSetting.ResourcePath);
                UseAutomationService = ConfigurationService.Get<bool>(ConfigurationSetting.UseAutomationService);
                UseAutomationSSL = ConfigurationService.Get<bool>(ConfigurationSetting.UseAutomationSSL);
                CertificateThumbprint = ConfigurationService.Get<string>(ConfigurationSetting.AutomationCertificateThumbprint);
                initialized = true;
            }
        }

        public void Load()
        {
            // An unlicensed service always loads as switched off. IsDirty is reset afterwards
            // because this assignment can dirty an already initialized page.
            UseAutomationService = ConfigurationService.Get<bool>(ConfigurationSetting.UseAutomationService) && IsLicensed;
            IsDirty = false;
        }
        public override void UpdateCommands()
        {
            base.UpdateCommands();
        }

        /// <summary>
        /// Settings are written first and the service is acted on afterwards. If the service cannot
        /// start, the stored flag is overwritten with False again. Booleans are stored with the
        /// invariant culture, so they are saved as "True" or "False".
        /// </summary>
        public override void SaveChanges()
        {
            base.SaveChanges();

            if (ConfigurationService != null)
            {
                // When OpenLab ECM storage is in use, the directory property holds the display
                // text "OpenLab ECM" set by the Selected getter, so it is not written over
                // ResourcePath.
                if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseOpenLabECM))
                    ConfigurationService.Set(ConfigurationSetting.ResourcePath, AutomationResultsDirectory, "");
                ConfigurationService.Set(ConfigurationSetting.UseAutomationService, UseAutomationService.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.Set(ConfigurationSetting.UseAutomationSSL, UseAutomationSSL.ToString(CultureInfo.InvariantCulture), "");
                ConfigurationService.Set(ConfigurationSetting.AutomationCertificateThumbprint, CertificateThumbprint, "");
                if (UseAutomationService)
                {
                    // Starting the service is attempted only for an administrator. Otherwise the
                    // user is warned and the switch is turned off.
                    if (!XfeHelper.IsAdministrator())
                    {

                        DialogService.ShowWarning("Automation Service", "Unable to start the Automation Service. You need to run as administrator.", "OK");
                        // Turning the switch off here runs the change callback and can mark the
                        // page dirty again. The IsDirty reset below clears that.
                        UseAutomationService = false;
                        ConfigurationService.Set(ConfigurationSetting.UseAutomationService, UseAutomationService.ToString(CultureInfo.InvariantCulture), "");


                    }
                    else if (!AutomationService.Start())
                    {
                        DialogService.ShowWarning("Automation Service", "Unable to start the Automation Service. Changing thumbprints or Enable SSL requires a restart of the controller.", "OK");
                        UseAutomationService = false;
                        ConfigurationService.Set(ConfigurationSetting.UseAutomationService, UseAutomationService.ToString(CultureInfo.InvariantCulture), "");

                    }
                }
                else
                {
                    // When the switch is off, Stop is called on every save, even if nothing about
                    // the service changed.
                    AutomationService.Stop();
                }
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
                RaisePropertyChanged(() => Header);
                // The published value comes after any revert above, so a failed start is announced
                // as "False".
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AutomationModeChange, UseAutomationService.ToString(), ""));
                // Cleared only after the revert assignments, so the page ends clean even when the
                // start failed.
                IsDirty = false;
                UpdateCommands();
            }
            else
            {
                DialogService.ShowMessage("Unable to save changes", "OK");
            }


        }

        public override void CancelChanges()
        {
            base.CancelChanges();
            // Clearing the flag first lets Initialize reload the stored values without the
            // callback marking the page dirty. Initialize then sets the flag back to true.
            initialized = false;
            Initialize();
            IsDirty = false;
            UpdateCommands();
        }

        /// <summary>
        /// Defaults are written straight into configuration and take effect at once, not as pending
        /// edits. The properties are then reloaded from the new stored values.
        /// </summary>
        public override void SetDefaults()
        {
            if (ConfigurationService != null)
            {
                base.SetDefaults();
                ConfigurationService.Set(ConfigurationSetting.ResourcePath, ConfigurationService.GetDefault(ConfigurationSetting.ResourcePath), "");
                ConfigurationService.Set(ConfigurationSetting.UseAutomationService, ConfigurationService.GetDefault(ConfigurationSetting.UseAutomationService), "");
                ConfigurationService.Set(ConfigurationSetting.UseAutomationSSL, ConfigurationService.GetDefault(ConfigurationSetting.UseAutomationSSL), "");
                ConfigurationService.Set(ConfigurationSetting.AutomationCertificateThumbprint, ConfigurationService.GetDefault(ConfigurationSetting.AutomationCertificateThumbprint), "");

                initialized = false;
                Initialize();
                IsDirty = false;
                UpdateCommands();

            }
            else
            {
                DialogService.ShowMessage("Unable to Set the Defaults", "OK");
            }
        }
        #endregion
        /// <summary>
        /// This method is here to enable handling of DependencyProperty changes.
        /// </summary>
        /// <param name="e">Args</param>
        public override void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnXfeOptionsViewModelBasePropertyChanged(e);
        }

        /// <summary>
        /// The static callback hides the base class's callback of the same name. Before
        /// initialization, changes are ignored. After it, the first change sets IsDirty and every
        /// change refreshes the commands.
        /// </summary>
        private static new void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = o as AutomationOptionsViewModel;
            if (viewModel.initialized)
            {
                if (viewModel.IsDirty != true)
                {
                    viewModel.IsDirty = true;
                }
                viewModel.UpdateCommands();
            }

        }

        /// <summary>
        /// The directory field can be edited only when OpenLab ECM storage is not in use and the
        /// automation license is valid.
        /// </summary>
        public bool IsAutomationResultsDirectoryEnabled
        {
            get
            {

                return (!ConfigurationService.Get<bool>(ConfigurationSetting.UseOpenLabECM) && IsLicensed);
            }
        }

        public bool IsLicensed
        {
            get
            {
                // AutomationService is cast to ILicenseUsage. A null License counts as unlicensed
                // through the ?? fallback.
                return (((ILicenseUsage)AutomationService).License?.IsLicensed ?? false);
            }
        }
    }
}
