using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    using System.ComponentModel.Composition;

    /// <summary>
    /// ViewModel class encapsulating the ApplicationView.
    /// </summary>
    [Export(typeof(IXfeOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMapAttribute("1")]
    public class ApplicationOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
    {
        /// <summary>
        /// Region manager object imported through MEF
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// File manager object imported through MEF
        /// </summary>
        [Import]
        public IXfeFileManager FileManager { get; set; }

        #region Atmospheric Pressure

        /// <summary>
        /// The atmospheric pressure dependency property.
        /// </summary>
        public static readonly DependencyProperty AtmosphericPressureProperty = DependencyProperty.Register(
            "AtmosphericPressure",
            typeof(decimal),
            typeof(ApplicationOptionsViewModel),
            new PropertyMetadata(OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets atmospheric pressure.
        /// </summary>
        public decimal AtmosphericPressure
        {
            // Stored as decimal for the editor. It is cast to double when pushed to the service
            // proxy on save, and read back from the proxy's double value on the device.
            get { return (decimal)this.GetValue(AtmosphericPressureProperty); }
            set { this.SetValue(AtmosphericPressureProperty, value); }
        }
        #endregion

        #region Hide LEAP Option
        /// <summary>
        /// The hide LEAP option dependency property.
        /// </summary>
        public static readonly DependencyProperty HideLEAPProperty = DependencyProperty.Register(
            "HideLEAP",
            typeof(bool),
            typeof(ApplicationOptionsViewModel),
            new PropertyMetadata(OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets a value indicating whether the LEAP option is hidden.
        /// </summary>
        public bool HideLEAP
        {
            // Reset to false on every reload. When true at save time, it forces the LEAP selection
            // off before the report style is written.
            get { return (bool)this.GetValue(HideLEAPProperty); }
            set { this.SetValue(HideLEAPProperty, value); }
        }
        #endregion

        #region Atmospheric Pressure Min
        /// <summary>
        /// Atmospheric pressure min property.
        /// </summary>
        public static readonly DependencyProperty AtmosphericPressureMinProperty = DependencyProperty.Register(
            "AtmosphericPressureMin",
            typeof(double),
            typeof(ApplicationOptionsViewModel),
            new PropertyMetadata(OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets atmospheric pressure minimum.
        /// </summary>
        public double AtmosphericPressureMin
        {
            // The lower bound is loaded from configuration on each reload and reset to its
            // configured default by SetDefaults.
            get { return (double)this.GetValue(AtmosphericPressureMinProperty); }
            set { this.SetValue(AtmosphericPressureMinProperty, value); }
        }
        #endregion

        #region Atmospheric Pressure Max
        /// <summary>
        /// Atmospheric pressure max property.
        /// </summary>
        public static readonly DependencyProperty AtmosphericPressureMaxProperty = DependencyProperty.Register(
            "AtmosphericPressureMax",
            typeof(double),
            typeof(ApplicationOptionsViewModel),
            new PropertyMetadata(OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets atmospheric pressure maximum.
        /// </summary>
        public double AtmosphericPressureMax
        {
            get { return (double)this.GetValue(AtmosphericPressureMaxProperty); }
            set { this.SetValue(AtmosphericPressureMaxProperty, value); }
        }
        #endregion

        /// <summary>
        /// BrowseFolderCommand property.
        /// </summary>
        public RelayCommand BrowseFolderCommand { get; private set; }

        #region TemplateDirectory

        /// <summary>
        /// TemplateDirectory property.
        /// </summary>
        public static readonly DependencyProperty TemplateDirectoryProperty =
            DependencyProperty.Register(
                "TemplateDirectory", 
                typeof(string), 
                typeof(ApplicationOptionsViewModel), 
                new PropertyMetadata("", OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets template directory.
        /// </summary>
        public string TemplateDirectory
        {
            // Changes made after initialization mark the page dirty through the shared property
            // callback. This includes changes made by the folder browser.
            get { return (string)this.GetValue(TemplateDirectoryProperty); }
            set { this.SetValue(TemplateDirectoryProperty, value); }
        }
        #endregion

        #region Catalog Directory

        /// <summary>
        /// CatalogDirectory property.
        /// </summary>
        public static DependencyProperty CatalogDirectoryProperty =
            DependencyProperty.Register(
                "CatalogDirectory",
                typeof(string),
                typeof(ApplicationOptionsViewModel),
                new PropertyMetadata(string.Empty, OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets catalog directory.
        /// </summary>
        public string CatalogDirectory
        {
            get { return (string)this.GetValue(CatalogDirectoryProperty); }
            set { this.SetValue(CatalogDirectoryProperty, value); }
        }
        #endregion

        #region ShowWhatsNew

        /// <summary>
        /// ShowWhatsNew property.
        /// </summary>
        public static DependencyProperty ShowWhatsNewProperty =
          DependencyProperty.Register(
              "ShowWhatsNew",
              typeof(bool),
              typeof(ApplicationOptionsViewModel),
              new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets a value indicating whether the what's new information is shown.
        /// </summary>
        public bool ShowWhatsNew
        {
            get { return (bool)this.GetValue(ShowWhatsNewProperty); }
            set { this.SetValue(ShowWhatsNewProperty, value); }
        }
        #endregion

        #region DownloadSoftwareUpdates

        /// <summary>
        /// DownloadSoftwareUpdates property.
        /// </summary>
        public static DependencyProperty DownloadSoftwareUpdatesProperty =
          DependencyProperty.Register(
              "DownloadSoftwareUpdates",
              typeof(bool),
              typeof(ApplicationOptionsViewModel),
              new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets a value indicating whether software updates are downloaded.
        /// </summary>
        public bool DownloadSoftwareUpdates
        {
            get { return (bool)this.GetValue(DownloadSoftwareUpdatesProperty); }
            set { this.SetValue(DownloadSoftwareUpdatesProperty, value); }
        }
        #endregion

        #region DownloadContentUpdates

        /// <summary>
        /// DownloadContentUpdates property.
        /// </summary>
        public static DependencyProperty DownloadContentUpdatesProperty =
          DependencyProperty.Register(
              "DownloadContentUpdates",
              typeof(bool),
              typeof(ApplicationOptionsViewModel),
              new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets a value indicating whether content updates are downloaded.
        /// </summary>
        public bool DownloadContentUpdates
        {
            get { return (bool)this.GetValue(DownloadContentUpdatesProperty); }
            set { this.SetValue(DownloadContentUpdatesProperty, value); }
        }
        #endregion

        /// <summary>
        /// Gets open tabs.
        /// </summary>
        public int OpenTabs
        {
            get
            {
                int countViews = 0;
                // Returns 0 when there is no region manager, no region collection, or no main
                // region registered yet.
                if (this.RegionManager != null && this.RegionManager.Regions != null)
                {
                    if (this.RegionManager.Regions.ContainsRegionWithName(Regions.MainRegion.ToString()))
                    {
                        countViews = this.RegionManager.Regions[Regions.MainRegion.ToString()].Views.Count();
                    }
                }

                return countViews;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is PER Option selected
        /// </summary>
        public bool IsPerSelected
        {
            get
            {
                return this._isperselected;
            }

            set
            {
                // The early return keeps a repeated assignment from raising change notification or
                // marking the page dirty.
                if (this._isperselected == value)
                {
                    return;
                }

                this._isperselected = value;
                this.RaisePropertyChanged(() => this.IsPerSelected);

                // Values assigned while the page is still loading leave IsDirty unchanged. Only a
                // change after initialization counts as a user edit.
                if (!this.IsDirty)
                {
                    if (this.initialized)
                    {
                        this.IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is LEAP Option selected
        /// </summary>
        public bool IsLEAPSelected
        {
            get
            {
                return this._isleapselected;
            }

            set
            {
                if (this._isleapselected == value)
                {
                    return;
                }

                this._isleapselected = value;
                this.RaisePropertyChanged(() => this.IsLEAPSelected);

                if (!this.IsDirty)
                {
                    if (this.initialized)
                    {
                        this.IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is AKOS Option selected
        /// </summary>
        public bool IsAKOSSelected
        {
            get
            {
                return this._isakosselected;
            }

            set
            {
                if (this._isakosselected == value)
                {
                    return;
                }

                this._isakosselected = value;
                this.RaisePropertyChanged(() => this.IsAKOSSelected);

                if (!this.IsDirty)
                {
                    if (this.initialized)
                    {
                        this.IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Using to define whether the running device or standalone(Foundation)
        /// </summary>
        public bool IsRunningOnDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Using to hide the inputs of Atmospheric Pressure.
        /// </summary>
        public bool IsAtmosphericVisible
        {
            get
            {
                // The pressure inputs show only on a device and only when the numeric keyboard
                // setting is off. SaveChanges pushes the pressure to the proxy under the same
                // condition.
                return XfeSettings.IsRunningOnDevice &&
                       !this.ConfigurationService.Get<bool>(ConfigurationSetting.UseNumericKeyboard);
            }
        }

        /// <summary>
        /// Gets or sets the Icon property. This property returns the source Uri of the icon
        /// for this part of the application. This provides the default image of the icon.
        /// </summary>
        public string Icon
        {
            get
            {
                // The icon key changes while automation runs. OnSystemStatusChanged raises a
                // notification so the view picks up the new key.
                if (this.AutomationService.IsRunning)
                {
                    return "D_General_Icon_48px";
                }
                else
                {
                    return "General_Icon_48px";
                }
            }
        }

        #region DatabaseFile

        /// <summary>
        /// The DatabaseFile dependency property.
        /// </summary>
        public static readonly DependencyProperty DatabaseFileProperty = DependencyProperty.Register(
            "DatabaseFile",
            typeof(string),
            typeof(ApplicationOptionsViewModel),
            new PropertyMetadata(string.Empty, OnPropertyValueChanged));

        /// <summary>
        /// Gets or sets the Cyclone Database File.
        /// </summary>
        public string DatabaseFile
        {
            get { return (string)this.GetValue(DatabaseFileProperty); }
            set { this.SetValue(DatabaseFileProperty, value); }
        }
        #endregion
        /// <summary>
        /// Verify Continue
        /// </summary>
        /// <returns></returns>
        private bool VerifyContinue()
        {
            var messageBoxResult = this.DialogService.Show(
                                    "Change Calculation Method",
                                    "Are you sure you want to change the O₂/OCR Calculation Method? This will close and reopen all your currently open asyr assay files with the updated calculated data.",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Exclamation);

            // Only an explicit Yes continues. No, or closing the dialog, returns false.
            if (messageBoxResult == MessageBoxResult.Yes)
            {                
                 return true;               
            }

            return false;
        }

        /// <summary>
        /// Stores the setting for the selected O2 calculation method.
        /// </summary>
        /// <param name="method">The selected calculation method.</param>
        private void ChangeAlgorithm(O2CalculationMethod method)
        {
            // LEAPReportStyle is stored inverted relative to IsLEAPSelected. True means the Akos
            // method, matching Initialize, which sets IsLEAPSelected to the negation of this
            // setting.
            if (method == O2CalculationMethod.Akos)
            {
                this.ConfigurationService.Set(ConfigurationSetting.LEAPReportStyle, true.ToString(), string.Empty);
                return;
            }

            this.ConfigurationService.Set(ConfigurationSetting.LEAPReportStyle, false.ToString(), string.Empty);
        }

        private bool _isperselected = true;
        private bool _isleapselected = true;
        private bool _isakosselected = false;

        /// <summary>
        /// Initializes a new instance of the ApplicationViewModel class.
        /// MEF will cause the constructor to be fired automatically when a part based on
        /// this ViewModel is requested for the first time
        /// </summary>
        public ApplicationOptionsViewModel()
        {
            this.BrowseFolderCommand = new RelayCommand(
                this.ExecuteBrowseFolder,
                this.CanBrowseFolder);

            this.BrowseFileCommand = new RelayCommand(
                this.ExecuteBrowseFile,
                this.CanBrowseFile);
            // Configuration is read here, at construction, so the database path is filled in
            // before Initialize runs.
            this.DatabaseFile = this.ConfigurationService.Get<string>(
                ConfigurationSetting.LastCloneDatabasePath);

            // Subscribe to ConfigurationChangedEvent
            this.EventAggregator.GetEvent<ConfigurationChangedEvent>().Subscribe(HandleConfigurationChange);
            // An automation state change refreshes Icon, Enabled and Header, because all three
            // depend on AutomationService.IsRunning.
            this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(this.OnSystemStatusChanged);
            // A pressure change reported elsewhere only flags the page dirty. It does not reload
            // AtmosphericPressure.
            this.EventAggregator.GetEvent<AtmosphericPressureChangedEvent>().Subscribe(this.HandleAtmosphericPressureChange);
        }

        /// <summary>
        /// Using IDispose.
        /// </summary>
        public override void Dispose()
        {
            // Any exception thrown by the base disposal is swallowed, so disposing this page never
            // throws.
            try
            {
                base.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// System Status change.
        /// </summary>
        /// <param name="systemStatusChange">System StatusChange.</param>
        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            if (systemStatusChange.Status == SystemStatusChangeEventType.AutomationModeChange)
            {
                this.RaisePropertyChanged(() => this.Icon);
                this.RaisePropertyChanged(() => this.Enabled);
                this.RaisePropertyChanged(() => this.Header);
            }
        }

        /// <summary>
        /// Receives notification when the Settings changed.
        /// </summary>
        /// <param name="dateTime">A DateTime associated with the event.</param>
        private void HandleConfigurationChange(DateTime dateTime)
        {
            // The reload is queued at background priority on the UI dispatcher. Dependency
            // properties can then be set even when the event arrives on another thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Settings might have been updated (e.g when an .asyr file is loaded), we refresh the view
                TraceHelper.WriteInfo("HandleConfigurationChange; " + this.GetType().Name + " processing configuration update.");
                // DoInitialize assigns the values while initialized is already true, so the
                // property callbacks mark the page dirty. Clearing IsDirty afterwards is what
                // keeps a reload from looking like an edit.
                this.DoInitialize();
                this.IsDirty = false;
            }));
        }

        /// <summary>
        /// Receives notification when the atmospheric pressure changed.
        /// </summary>
        /// <param name="dateTime">A DateTime associated with the event.</param>
        private void HandleAtmosphericPressureChange(DateTime dateTime)
        {
            this.IsDirty = true;
        }

        #region BrowseFileCommand

        /// <summary>
        /// Gets the BrowseFileCommand property. This property returns an RelayCommand that exposes
        /// the CanBrowseFile action.  This exposed object is to be used with WPF commands.
        /// </summary>
        public RelayCommand BrowseFileCommand { get; private set; }

        /// <summary>
        /// Determines if the BrowseFileCommand action can be executed.
        /// </summary>
        /// <param name="arg">The argument object the action.</param>
        /// <returns>True if the action can be executed, otherwise false.</returns>
        public bool CanBrowseFile(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the BrowseFileCommand.
        /// </summary>
        /// <param name="arg">The argument object.</param>
        public void ExecuteBrowseFile(object arg)
        {
            // The argument is the starting location handed to the dialog. A null argument opens no
            // dialog.
            if (arg == null)
            {
                return;
            }

            var filter = "Image DataBase Files(*.db)|*.db";
            var newFile = this.DialogService.GetOpenFileName(
                "Open DataBase File",
                filter,
                (string)arg,
                true);

            // When the dialog returns nothing or only whitespace, the current path is kept and the
            // dirty flag is left alone.
            if (!string.IsNullOrWhiteSpace(newFile))
            {
                this.DatabaseFile = newFile;
                this.IsDirty = true;
            }
        }
        #endregion

        #region BrowseFolderCommand

        /// <summary>
        /// Determines if the BrowseFolderCommand action can execute.
        /// </summary>
        /// <param name="arg">An object associated with the action.</param>
        /// <returns>True if the action can be executed, otherwise false.</returns>
        public bool CanBrowseFolder(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the BrowseFolderCommand.
        /// </summary>
        /// <param name="arg">An object associated with the action.</param>
        public void ExecuteBrowseFolder(object arg)
        {
            // The argument names the target property. A null argument opens no dialog.
            if (arg == null)
            {
                return;
            }

            /* show the open folder dialog box and get StorageFolder. */
            string folder = this.DialogService.GetFolder(true);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Only the names "TemplateDirectory" and "CatalogDirectory" are acted on. Any
                // other argument discards the chosen folder.
                if (arg.ToString() == "TemplateDirectory")
                {
                    this.TemplateDirectory = folder;
                }
                else if (arg.ToString() == "CatalogDirectory")
                {
                    this.CatalogDirectory = folder;
                }
            }
        }
        #endregion

        /// <summary>
        /// Determine if apply settings can be executed.
        /// </summary>
        /// <param name="arg">The command arguments.</param>
        /// <returns>True for can be executed otherwise false.</returns>
        public override bool CanSave(object arg)
        {
            // Is the whole thing valid before we check if it is dirty?
            if (this.IsDirty && base.CanSave(arg))
            {
                // Save is offered only when there are unsaved edits and the base validation also
                // passes.
                return true;
            }

            return false;
        }

        public override bool CanCancel(object arg)
        {
            // Cancel is likewise offered only while there are unsaved edits.
            if (base.CanCancel(arg) && IsDirty)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set all settings to their default values.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704", Justification = "In this case the spelling matches the UI."), SuppressMessage("Microsoft.Globalization", "CA1305", Justification = "In this case, this doesn't need to be localized, because it is just going to be passing back to the configuration service."), SuppressMessage("Microsoft.Globalization", "CA1304", Justification = "In this case, this doesn't need to be localized, because it is just going to be passing back to the configuration service.")]
        public override void SetDefaults()
        {
            if (this.ConfigurationService != null)
            {
                // The base defaults are applied first. The settings below then overwrite this
                // page's keys with their configured defaults.
                base.SetDefaults();

                this.ConfigurationService.Set(ConfigurationSetting.AtmPressureMin, this.ConfigurationService.GetDefault(ConfigurationSetting.AtmPressureMin), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.AtmPressureMax, this.ConfigurationService.GetDefault(ConfigurationSetting.AtmPressureMax), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.TemplateDirectory, this.ConfigurationService.GetDefault(ConfigurationSetting.TemplateDirectory), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.PathToCatalog, this.ConfigurationService.GetDefault(ConfigurationSetting.PathToCatalog), string.Empty);

                if (XfeSettings.IsRunningOnDevice)
                {
                    // The defaults are written in the invariant culture, so they are parsed in it
                    // too. On a device the default pressure goes to the proxy rather than to a
                    // configuration key.
                    ServiceLocator.Current.GetInstance<IXFEServiceProxy>().DefaultAtmPressure =
                        Double.Parse(this.ConfigurationService.GetDefault(ConfigurationSetting.AtmosphericPressure), CultureInfo.InvariantCulture);
                    // The device and standalone builds keep separate What's New keys. DoInitialize
                    // and SaveChanges pick the same key by the same test.
                    this.ConfigurationService.Set(ConfigurationSetting.HideWhatsNewOnDevice, this.ConfigurationService.GetDefault(ConfigurationSetting.HideWhatsNewOnDevice), string.Empty);
                }
                else
                {
                    this.ConfigurationService.Set(ConfigurationSetting.HideWhatsNew, this.ConfigurationService.GetDefault(ConfigurationSetting.HideWhatsNew), string.Empty);
                }

                this.ConfigurationService.Set(ConfigurationSetting.PERReportStyle, this.ConfigurationService.GetDefault(ConfigurationSetting.PERReportStyle), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.LEAPReportStyle, this.ConfigurationService.GetDefault(ConfigurationSetting.LEAPReportStyle), string.Empty);

                this.ConfigurationService.Set(ConfigurationSetting.DownloadSoftwareUpdates, this.ConfigurationService.GetDefault(ConfigurationSetting.DownloadSoftwareUpdates), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.LastCloneDatabasePath, this.ConfigurationService.GetDefault(ConfigurationSetting.LastCloneDatabasePath), string.Empty);
                // Clearing initialized forces Initialize to reload every field from the defaults
                // just written. Without it, Initialize would skip the reload.
                this.initialized = false;
                this.Initialize();
                // The reload sets properties after initialized is true again, so the page is
                // cleared explicitly to end up clean.
                this.IsDirty = false;
                this.UpdateCommands();
            }
            else
            {
                this.DialogService.ShowMessage("Unable to Set Default", "OK");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // The page is disabled for as long as automation runs.
                return !this.AutomationService.IsRunning;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether selected.
        /// </summary>
        public bool Selected
        {
            get
            {
                // Reports unselected while automation runs, regardless of the stored value. The
                // stored value returns once automation stops.
                if (this.AutomationService.IsRunning)
                {
                    return false;
                }

                return this._selected;
            }

            set
            {
                this._selected = value;
            }
        }

        /// <summary>
        /// Gets Header property.
        /// </summary>
        public string Header
        {
            get { return "General" ; }
        }

        /// <summary>
        /// Gets second header property.
        /// </summary>
        public string Header2
        {
            get { return ""; }
        }

        /// <summary>
        /// Gets a value indicating whether header second line property.
        /// </summary>
        public bool HasSecondHeaderLine
        {
            get { return false; }
        }

        /// <summary>
        /// Variable to determined whether selected.
        /// </summary>
        private bool _selected;

        /// <summary>
        /// Initialize the settings on the view.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (this.ConfigurationService != null)
            {
                // The reload runs only once per initialization cycle. SetDefaults and
                // CancelChanges clear initialized to force it again.
                if (!this.initialized)
                {
                    this.DoInitialize();
                    // The order matters. DoInitialize sets IsPerSelected to true. LEAP and AKOS
                    // are kept mutually exclusive here, with AKOS as the negation of LEAP. Only
                    // after that is initialized set, so none of these assignments marks the page
                    // dirty on the first load.
                    this.DatabaseFile = this.ConfigurationService.Get<string>(ConfigurationSetting.LastCloneDatabasePath);
                    this.IsPerSelected = true;
                    // An absent or false LEAPReportStyle setting selects LEAP.
                    this.IsLEAPSelected = !this.ConfigurationService.Get<bool>(ConfigurationSetting.LEAPReportStyle);
                    this.IsAKOSSelected = !this.IsLEAPSelected;
                    this.initialized = true;
                }
            }
        }

        /// <summary>
        /// Refresh the the settings on the view.
        /// </summary>
        public void Refresh()
        {
            this.DoInitialize();
        }

        /// <summary>
        /// Do any necessary initialization.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1806", Justification = "We really want to do this, just ignoring the exception.")]
        private void DoInitialize()
        {
            try
            {
                if (XfeSettings.IsRunningOnDevice)
                {
                    // If the proxy cannot be resolved or the call fails, the catch below falls
                    // back to the configured pressure.
                    this.AtmosphericPressure = (decimal)ServiceLocator.Current.GetInstance<IXFEServiceProxy>().DefaultAtmPressure;
                }
                else
                {
                    this.AtmosphericPressure = this.ConfigurationService.Get<decimal>(ConfigurationSetting.AtmosphericPressure);
                }
            }
            catch (Exception)
            {
                this.AtmosphericPressure = this.ConfigurationService.Get<decimal>(ConfigurationSetting.AtmosphericPressure);
            }

            this.AtmosphericPressureMin = this.ConfigurationService.Get<double>(ConfigurationSetting.AtmPressureMin);
            this.AtmosphericPressureMax = this.ConfigurationService.Get<double>(ConfigurationSetting.AtmPressureMax);

            this.TemplateDirectory = this.ConfigurationService.Get<string>(
                ConfigurationSetting.TemplateDirectory);
            this.CatalogDirectory = this.ConfigurationService.Get<string>(
                ConfigurationSetting.PathToCatalog);

            // What's New is stored inverted: a stored true means the information is not shown.
            // SaveChanges writes the negation back.
            this.ShowWhatsNew = !this.ConfigurationService.Get<bool>(XfeSettings.IsRunningOnDevice ? ConfigurationSetting.HideWhatsNewOnDevice : ConfigurationSetting.HideWhatsNew);
            this.DownloadSoftwareUpdates = this.ConfigurationService.Get<bool>(ConfigurationSetting.DownloadSoftwareUpdates);
            this.DownloadContentUpdates = this.ConfigurationService.Get<bool>(ConfigurationSetting.DownloadContentUpdates);            
            this.DatabaseFile = this.ConfigurationService.Get<string>(ConfigurationSetting.LastCloneDatabasePath);
            // HideLEAP is never read from configuration, so every reload resets it to false.
            this.HideLEAP = false;
            // PER is always selected after a reload. SaveChanges therefore normally writes "False"
            // to PERReportStyle, because that key is stored inverted.
            this.IsPerSelected = true;
        }

        /// <summary>
        /// Update the commands.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            // BrowseFileCommand is not refreshed here. Its CanExecute always returns true.
            this.BrowseFolderCommand.OnCanExecuteChanged();
        }

		/// <summary>
		/// Save any changes that have been made.
		/// </summary>
		public override void SaveChanges()
		{
			if (this.ConfigurationService != null)
			{
                // call base first to ensure proper ordering
                base.SaveChanges();

                // always set our "Hide LEAP" option so it will take affect after
                // since the asyr configuration service may cause us to load a new
                // asyr file after this, which is why we set this first
                if (this.HideLEAP)
                {
                    // This must happen before LEAPReportStyle is written below, so that a hidden
                    // LEAP is persisted as the Akos style ("True").
                    this.IsLEAPSelected = false;
                }

                if (this.IsAtmosphericVisible)
                {
                    // The cast from decimal to double happens on the way to the proxy. The
                    // pressure is pushed only when its inputs are visible, so on other setups it
                    // is not saved at all.
                    ServiceLocator.Current.GetInstance<IXFEServiceProxy>().DefaultAtmPressure = (double)this.AtmosphericPressure;
                }

                this.ConfigurationService.Set(ConfigurationSetting.TemplateDirectory, this.TemplateDirectory, string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.PathToCatalog, this.CatalogDirectory, string.Empty);

			    this.ConfigurationService.Set(XfeSettings.IsRunningOnDevice ? ConfigurationSetting.HideWhatsNewOnDevice : ConfigurationSetting.HideWhatsNew, (!this.ShowWhatsNew).ToString(), string.Empty);
                // The report style flags are persisted as the negation of their selections, which
                // mirrors how Initialize reads them.
                this.ConfigurationService.Set(ConfigurationSetting.PERReportStyle, (!this.IsPerSelected).ToString(), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.LEAPReportStyle, (!this.IsLEAPSelected).ToString(), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.DownloadSoftwareUpdates, (this.DownloadSoftwareUpdates).ToString(), string.Empty);
                this.ConfigurationService.Set(ConfigurationSetting.DownloadContentUpdates, (this.DownloadContentUpdates).ToString(), string.Empty);
                // An empty path leaves the database service's current file unchanged. The
                // configuration key below is still written either way.
                if (!string.IsNullOrEmpty(this.DatabaseFile))
                {
                    this.CycloneDatabaseConfigurationService.PathToDatabaseFile = this.DatabaseFile;

                }

                this.ConfigurationService.Set(ConfigurationSetting.LastCloneDatabasePath,
                    this.DatabaseFile.ToString(CultureInfo.InvariantCulture), string.Empty);
                // The dirty flag is cleared only after every write has been issued.
                this.IsDirty = false;
                this.UpdateCommands();
			}
			else
			{
			    this.DialogService.ShowMessage("Unable to save changes", "OK");
			}
		}

		/// <summary>
		/// Reset the value back to their initial values.
		/// </summary>
		public override void CancelChanges()
		{
			base.CancelChanges();

		    // Clearing initialized makes Initialize reload all fields from configuration, which
		    // discards unsaved edits.
		    this.initialized = false;
            this.Initialize();
            // The reload marks the page dirty through the property callbacks, so it is cleared
            // explicitly afterwards.
            this.IsDirty = false;
			this.UpdateCommands();
		}

		/// <summary>
		/// On property changed.
		/// </summary>
		/// <param name="e">A DependencyPropertyChangedEventArgs.</param>
		public override void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// A generic Property changed.
		/// </summary>
		/// <param name="o">The dependency object.</param>
		/// <param name="e">A DependencyPropertyChangedEventArgs.</param>
        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ApplicationOptionsViewModel vm = o as ApplicationOptionsViewModel;
            // Shared by every dependency property on this page. Changes made before
            // initialization, such as defaults or values from the constructor, leave the page
            // clean.
            if (vm.initialized)
            {
                if (!vm.IsDirty)
                {
                    vm.IsDirty = true;
                }

                // The commands are refreshed on every change after initialization, so Save and
                // Cancel re-evaluate against IsDirty.
                vm.UpdateCommands();
            }
		 }


		/// <summary>
		/// Check for valid buffer values.
		/// </summary>
		/// <param name="value">Value to check.</param>
		/// <returns>True if a valid value, otherwise false.</returns>
        public static bool IsValidBufferValue(object value)
        {
            // The cast throws InvalidCastException when the value is not a boxed decimal. Any
            // decimal is accepted.
            decimal inputValue = (decimal)value;

            return true;
        }
    }
}
