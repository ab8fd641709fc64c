/*
 * Backs the licenses options page, covering two features: a discovery feature reached through the
 * automation service and a compliance (audit trail) feature reached through the compliance
 * service. Initialize reads the stored settings and the license file paths into dependency
 * properties. The browse commands let the user pick and validate a license file, and remember its
 * path in private fields. SaveChanges then licenses the features from those paths, asks for
 * confirmation, writes the settings and restarts the application when a setting changed. Every
 * dependency property shares one change callback, which marks the page dirty only once the
 * initialized flag is set, so values loaded by Initialize, CancelChanges or SetDefaults do not
 * count as user edits.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Windows;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// License Options ViewModel
    /// </summary>
    [Export(typeof (IXfeOptionsPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("6")]
    public class LicenseOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
    {
        /// <summary>
        /// Full path of the compliance license file picked by the browse command. It is empty after
        /// a rejected pick or a failed licensing attempt. SaveChanges treats a non-empty value as a
        /// request to license the compliance feature with that file.
        /// </summary>
        private string _complianceLicenseFilePath;
        /// <summary>
        /// Full path of the discovery license file picked by the browse command. On a successful
        /// pick, the browse step also copies the file into the application data folder. SaveChanges
        /// treats a non-empty value as a request to license the discovery feature.
        /// </summary>
        private string _discoveryLicenseFilePath;

        #region Constructor

        /// <exclude/>
        public LicenseOptionsViewModel()
        {
            // Both browse commands are wired here, and their can-execute checks always return
            // true, so the buttons stay clickable whenever the page is shown.
            BrowseComplianceLicenseFileCommand = new RelayCommand(DoBrowseComplianceLicenseFile,
                CanBrowseComplianceLicenseFile);
            BrowseDiscoveryLicenseFileCommand = new RelayCommand(DoBrowseDiscoveryLicenseFile,
                CanBrowseDiscoveryLicenseFile);
        }
        #endregion

        #region Commands


        /// <exclude/>
        public RelayCommand BrowseDiscoveryLicenseFileCommand { get; }

        /// <exclude/>
        private bool CanBrowseDiscoveryLicenseFile(object arg)
        {
            return true;
        }

        /// <exclude/>
        public RelayCommand BrowseComplianceLicenseFileCommand { get; }

        /// <exclude/>
        private bool CanBrowseComplianceLicenseFile(object arg)
        {
            return true;
        }

      #endregion

      /// <exclude/>
      [Import]
        protected IXFEServiceProxy ServiceProxy
        {
          // The proxy is resolved lazily from the service locator on first read and cached. The
          // import setter can also supply it directly.
          get
          {
              try
              {
                  return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
              }
              catch (Exception ex)
              {
                  // A failed resolution is only traced, and null is returned. The field stays
                  // null, so the next read tries the lookup again.
                  TraceHelper.WriteWarning("ServiceProxy; Exception While obtaining service proxy:" + ex.Message);
                  return null;
              }
          }
          set { _serviceProxy = value; }
        }

        /// <summary>
        /// Picks a file and validates it against the automation service's feature. On success it
        /// copies the file into the application data folder, stores the copy's path in
        /// configuration and turns UseEnhancedViews on. Licensing itself happens later, in
        /// SaveChanges.
        /// </summary>
        private void DoBrowseDiscoveryLicenseFile(object obj)
        {
            _discoveryLicenseFilePath = BrowseLicenseFileForFeature(
                ((ILicenseUsage)AutomationService).FeatureName, ((ILicenseUsage)AutomationService).LicensedProductName);

            // The browse helper returns an empty string for a cancelled, missing or invalid file,
            // never null, so this length check skips every failed pick.
            if (_discoveryLicenseFilePath.Length > 0)
            {
                DiscoveryLicenseFileName = Path.GetFileName(_discoveryLicenseFilePath);
                // The target is built by plain string concatenation, so the configured data path
                // must end with a separator. For example, "D:\Data\" plus "disc.lic" gives
                // "D:\Data\disc.lic".
                string fullPath = ConfigurationService.Get<string>(ConfigurationSetting.ApplicationDataPath) + DiscoveryLicenseFileName;

                // File.Copy without the overwrite flag throws when the destination already exists,
                // so an older copy of the same name is removed first.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                File.Copy(_discoveryLicenseFilePath, fullPath);
                // The setting named LicenseDirectory receives the copied file's full path. The
                // value is then read back so the bound DiscoveryLicenseDirectory shows exactly
                // what was stored.
                ConfigurationService.Set(ConfigurationSetting.LicenseDirectory, fullPath.ToString(CultureInfo.InvariantCulture),"");
                DiscoveryLicenseDirectory = ConfigurationService.Get<string>(ConfigurationSetting.LicenseDirectory);
                // Turning the feature on raises the shared change callback, which marks the page
                // dirty and enables Save. SaveChanges then sees the non-empty path and licenses
                // the feature.
                UseEnhancedViews = true;
            }
        }

        /// <summary>
        /// Unlike the discovery browse, this only records the path and the file name; nothing is
        /// copied. Setting the name also updates HasComplianceLicenseFile and, once initialized,
        /// marks the page dirty.
        /// </summary>
        private void DoBrowseComplianceLicenseFile(object obj)
        {
            _complianceLicenseFilePath = BrowseLicenseFileForFeature(
                ((ILicenseUsage)ComplianceService).FeatureName,
                ((ILicenseUsage)ComplianceService).LicensedProductName);

            if (_complianceLicenseFilePath.Length > 0)
            {
                ComplianceLicenseFileName = Path.GetFileName(_complianceLicenseFilePath);                
            }
        }

        /// <summary>
        /// Shows the wait cursor and an open-file dialog, then validates the chosen file for the
        /// given feature. A result of zero from the validator means valid, and the path is
        /// returned. An existing but invalid file gets a warning carrying the validator's error
        /// code. A non-empty name whose file cannot be found gets an error. An empty or null name,
        /// as from a cancelled dialog, produces no message. Every failure returns an empty string.
        /// </summary>
        private string BrowseLicenseFileForFeature(string featureName, string userFriendlyName)
        {
            WaitCursor.Show();

            const string filter = "All files|*.*";
            var filename = DialogService.GetOpenFileName("Open License file", filter, "", true);

            // The error code is only filled in by the validator and is shown only in the warning
            // text.
            int errorCode = 0;
            if (File.Exists(filename))
            {
                if (LicenseHelper.ValidateLicenseFile(featureName, filename, out errorCode) == 0)
                    return filename;

                DialogService.ShowWarning(
                    String.Format("{0} License Error", userFriendlyName),
                    String.Format(
                        "No valid {0} license was found in the selected file. Reference error code {1}.",
                        userFriendlyName, errorCode), "Ok");
                
            }
            else if (!string.IsNullOrEmpty(filename))
            {
                DialogService.ShowError("License File Error", "Unable to read file " + filename + ". Please save the license file in a different location and try to open again.");
            }
            // Callers test Length on the result, so failures must return an empty string rather
            // than null.
            return string.Empty;
        }

        #region Dependency Properties
        /// <summary>
        /// Dependency Property UseAuditTrailProperty
        /// </summary>
        public static readonly DependencyProperty useAuditTrailProperty =
            DependencyProperty.Register("UseAuditTrail", typeof (bool), typeof (LicenseOptionsViewModel),
                                        new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Dependency Property DiscoveryLicenseActiveProperty
        /// </summary>
        public static readonly DependencyProperty discoveryLicenseActiveProperty =
              DependencyProperty.Register("DiscoveryLicenseActive", typeof(bool), typeof(LicenseOptionsViewModel),
                                          new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Dependency Property ComplianceLicenseActiveProperty
        /// </summary>
        public static readonly DependencyProperty complianceLicenseActiveProperty =
              DependencyProperty.Register("ComplianceLicenseActive", typeof(bool), typeof(LicenseOptionsViewModel),
                                          new PropertyMetadata(false, OnPropertyValueChanged));
        /// <summary>
        /// Dependency Property UseEnhancedViewsProperty
        /// </summary>
         public static readonly DependencyProperty useEnhancedViewsProperty=
             DependencyProperty.Register("UseEnhancedViews", typeof(bool), typeof(LicenseOptionsViewModel),
                                         new PropertyMetadata(false, OnPropertyValueChanged));
        /// <summary>
        /// Dependency Property UseEnhancedViews2Property
        /// </summary>
         public static readonly DependencyProperty useEnhancedViews2Property =
             DependencyProperty.Register("UseEnhancedViews2", typeof(bool), typeof(LicenseOptionsViewModel),
                                         new PropertyMetadata(false, OnPropertyValueChanged));

         /// <summary>
        /// Dependency Property DaysLeft
        /// </summary>
         public static readonly DependencyProperty daysLeftProperty =
               DependencyProperty.Register("DaysLeft", typeof(string), typeof(LicenseOptionsViewModel),
                                           new PropertyMetadata("Days left: 30",OnPropertyValueChanged));
         /// <summary>
         /// Dependency Property DiscoveryLicenseFileName
         /// </summary>
         public static readonly DependencyProperty discoveryLicenseFileNameProperty = 
             DependencyProperty.Register("DiscoveryLicenseFileName", typeof(string), typeof(LicenseOptionsViewModel),
                                    new PropertyMetadata("", OnPropertyValueChanged));
         /// <summary>
         /// Dependency Property DiscoveryLicenseDirectory
         /// </summary>
          public static readonly DependencyProperty discoveryLicenseDirectoryProperty =
                 DependencyProperty.Register("DiscoveryLicenseDirectory", typeof(string), typeof(LicenseOptionsViewModel),
                                        new PropertyMetadata("", OnPropertyValueChanged));

         /// <summary>
         /// Dependency Property HasDiscoveryLicenseFile
         /// </summary>
         public static readonly DependencyProperty hasDiscoveryLicenceFileProperty =
             DependencyProperty.Register("HasDiscoveryLicenseFile", typeof(bool), typeof(LicenseOptionsViewModel),
                         new PropertyMetadata(false, OnPropertyValueChanged));

        /// <summary>
        /// Dependency Property ComplianceLicenseFileName
        /// </summary>
        public static readonly DependencyProperty complianceLicenseFileNameProperty =
            DependencyProperty.Register("ComplianceLicenseFileName", typeof(string), typeof(LicenseOptionsViewModel),
                                   new PropertyMetadata("", OnPropertyValueChanged));

        /// <summary>
        /// Dependency Property HasComplianceLicenseFile
        /// </summary>
        public static readonly DependencyProperty hasComplianceLicenceFileProperty =
            DependencyProperty.Register("HasComplianceLicenseFile", typeof(bool), typeof(LicenseOptionsViewModel),
                        new PropertyMetadata(false, OnPropertyValueChanged));


        #endregion

        #region Public Properties
        /// <summary>
        /// This is used to enable or disable compliance licensing controls.  Compliance licensing is not
        /// available if the OpenLab Shared Services are not installed.
        /// </summary>
        public bool IsComplianceEnabled
        {
            // This is a plain field-backed property, not a dependency property. Changing it raises
            // PropertyChanged for the view but never marks the page dirty.
            get { return _isComplianceEnabled; }
            set
            {
                _isComplianceEnabled = value;
                RaisePropertyChanged(() => IsComplianceEnabled);
            }
        }

        /// <summary>
        /// Property UseAuditTrail
        /// </summary>
        public bool UseAuditTrail
        {
            // Mirrors the ComplianceActive setting. Initialize loads it, and SaveChanges writes it
            // back after any licensing prompts.
            get { return (bool) GetValue(useAuditTrailProperty); }
            set { SetValue(useAuditTrailProperty, value); }
        }

        /// <summary>
        /// Property DiscoveryLicenseActive
        /// </summary>
        public bool DiscoveryLicenseActive
        {
            // Initialize sets this to true only when UseEnhancedViews2 is on and a discovery
            // license file was found. SaveChanges also sets it after a successful activation.
            get { return (bool)GetValue(discoveryLicenseActiveProperty); }
            set { SetValue(discoveryLicenseActiveProperty, value); }
        }

        /// <summary>
        /// Property ComplianceLicenseActive
        /// </summary>
        public bool ComplianceLicenseActive
        {
            get { return (bool)GetValue(complianceLicenseActiveProperty); }
            set { SetValue(complianceLicenseActiveProperty, value); }
        }
        /// <summary>
        /// Property UseEnhancedViews
        /// </summary>
        public bool UseEnhancedViews
        {
            get { return (bool)GetValue(useEnhancedViewsProperty); }
            set
            {
                SetValue(useEnhancedViewsProperty, value);
            }
        }
        /// <summary>
        /// Property UseEnhancedViews2
        /// </summary>
        public bool UseEnhancedViews2
        {
            // Setting this to true also refreshes the demo countdown text; setting it to false
            // leaves DaysLeft as it was.
            get { return (bool)GetValue(useEnhancedViews2Property); }
            set
            {
                SetValue(useEnhancedViews2Property, value);
                if (value)
                {
                    ILicenseUsage auto = AutomationService as ILicenseUsage;
                    // The starting 30 is overwritten by the out argument of ValidateDemo. For
                    // example, if it reports 12, DaysLeft becomes "Days left: 12".
                    int daysLeft = 30;
                    LicenseHelper.ValidateDemo(auto.FeatureName, out daysLeft);
                    string txt = "Days left: " + daysLeft.ToString();
                    DaysLeft = txt;
                }
            }
        }

        /// <summary>
        /// Property DaysLeft
        /// </summary>
        public string DaysLeft
        {
            // Keeps the registered default "Days left: 30" until a demo check replaces it.
            get { return (string)GetValue(daysLeftProperty); }
            set
            {
                SetValue(daysLeftProperty, value);
            }
        }
        /// <summary>
        /// Property DiscoveryLicenseFileName
        /// </summary>
        public string DiscoveryLicenseFileName
        {
            get { return (string)GetValue(discoveryLicenseFileNameProperty); }
            set
            {
                SetValue(discoveryLicenseFileNameProperty, value);                 

                // HasDiscoveryLicenseFile follows the name: "" gives false and any non-empty name
                // gives true. Callers pass "" rather than null because Length is read here.
                if (value.Length > 0)
                    HasDiscoveryLicenseFile = true;
                else
                    HasDiscoveryLicenseFile = false;
            }
        }
        /// <summary>
        /// Property DiscoveryLicenseDirectory
        /// </summary>
        public string DiscoveryLicenseDirectory
        {
            // Holds the LicenseDirectory setting. The discovery browse fills that setting with the
            // copied file's full path.
            get { return (string)GetValue(discoveryLicenseDirectoryProperty); }
            set
            {
                SetValue(discoveryLicenseDirectoryProperty, value);
            }
        }

        /// <summary>
        /// Property HasDiscoveryLicenseFile
        /// </summary>
        public bool HasDiscoveryLicenseFile
        {
            get { return (bool)GetValue(hasDiscoveryLicenceFileProperty); }
            set
            {
                SetValue(hasDiscoveryLicenceFileProperty, value);
            }
        }

        /// <summary>
        /// Property ComplianceFeatureName
        /// </summary>
        public string ComplianceFeatureName
        {
            get
            {
                string instrumentName = "";
                // Picks one controller name for the two 96 instrument types, another for the two
                // 48 types, and a third for every other type.
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96P)
                    instrumentName = "XF Pro Controller";
                else if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48P)
                    instrumentName = "XF Flex Controller";
                else
                    instrumentName = "XFe Controller";

                // On the device, the instrument-specific name is used; otherwise a fixed name is
                // used. In both cases the suffix is appended, so an XF96P instrument on the device
                // yields the same text as XF96.
                return (XfeSettings.IsRunningOnDevice ? instrumentName : "Wave Pro") + " Networked Workstation License";
            }
        }

        /// <summary>
        /// Property LicenseMessage
        /// </summary>
        public string LicenseMessage
        {
            get
            {
                // The instrument-specific controller name is appended, followed by a period, using
                // the same three-way split as ComplianceFeatureName.
                string message = "If you have purchased an XF Discovery License, navigate to the license file using the button below to activate XF Discovery features for this installation of the ";

                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96P)
                    message = message + "XF Pro Controller" + ".";
                else if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48P)
                    message = message + "XF Flex Controller" + ".";
                else
                    message = message + "XFe Controller" + ".";

                return message;
            }
        }

        /// <summary>
        /// Property LicenseMessage2
        /// </summary>
        public string LicenseMessage2
        {
            get
            {
                string message = "";

                // Builds a whole sentence per instrument group, with the same grouping as above.
                // Any other type falls to the last branch.
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF96P)
                    message = "If you have purchased an " + "XF Pro Controller"
                        + " Network Workstation License, navigate to the license file using the button below to activate " 
                        + "XF Pro Controller"
                        + " Network Workstation features for this installation of the " + "XF Pro Analyzer" + ".";
                else if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XF48P)
                    message = "If you have purchased an " + "XF Flex Controller"
                        + " Network Workstation License, navigate to the license file using the button below to activate " 
                        + "XF Flux Controller"
                        + " Network Workstation features for this installation of the "
                        + "XF Flux Analyzer" + ".";
                else
                    message = "If you have purchased an " + "XFe Controller"
                        + " Network Workstation License, navigate to the license file using the button below to activate " 
                        + "XFe Controller"
                        + " Network Workstation features for this installation of the "
                        + "XFe Analyzer" + ".";

                return message;
            }
        }

        /// <summary>
        /// Property ComplianceFeatureDescription
        /// </summary>
        public string ComplianceFeatureDescription
        {
            get
            {
                // Derived from ComplianceFeatureName on every read, so it follows the current
                // instrument type and platform.
                return "Use the " + ComplianceFeatureName;
            }
        }


        /// <summary>
        /// Property ComplianceLicenseFileName
        /// </summary>
        public string ComplianceLicenseFileName
        {
            get { return (string) GetValue(complianceLicenseFileNameProperty); }
            set
            {
                SetValue(complianceLicenseFileNameProperty, value);

                // Same pairing as the discovery file name: HasComplianceLicenseFile is true
                // exactly when the name is non-empty.
                if (value.Length > 0)
                    HasComplianceLicenseFile = true;
                else
                    HasComplianceLicenseFile = false;
            }
        }

        /// <summary>
        /// Property HasComplianceLicenseFile
        /// </summary>
        public bool HasComplianceLicenseFile
        {
            get { return (bool) GetValue(hasComplianceLicenceFileProperty); }
            set { SetValue(hasComplianceLicenceFileProperty, value); }
        }
        #endregion

        #region IXfeOptionsPart implementation

        /// <summary>
        /// The stored selection. The Selected getter masks it while automation is running.
        /// </summary>
        private bool _selected;
        /// <summary>
        /// Backing field for IsComplianceEnabled. Initialize sets it on every call.
        /// </summary>
        private bool _isComplianceEnabled;
        /// <summary>
        /// Cache for ServiceProxy. It stays null while resolution keeps failing.
        /// </summary>
        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// Property Selected
        /// </summary>
        public bool Selected
        {
            get
            {
                // While the automation service is running, the page reports itself as not selected
                // whatever was stored. The stored value is reported again once the run ends.
                if (AutomationService.IsRunning)
                    return false;
                return _selected;
            }
            set
            {
                    _selected = value;
            }
        }

        /// <summary>
        /// Property Enabled
        /// </summary>
        public bool Enabled
        {
            // The page is disabled exactly while the automation service is running, matching the
            // Selected and Icon getters.
            get { return !AutomationService.IsRunning; }
        }
        /// <summary>
        /// Property Header
        /// </summary>
        public string Header
        {
            get
            {
                return "Licenses";
            }
        }
        /// <exclude/>
        public string Header2
        {
            get
            {
                return "";
            }
        }
        /// <exclude/>
        public override bool IsHidden
        {
            get
            {
                // The page is hidden whenever the application is not running on the device.
                return !XfeSettings.IsRunningOnDevice;
            }
        }

        /// <summary>
        /// Property HasSecondHeaderLine
        /// </summary>
        public bool HasSecondHeaderLine
        {
            get { return false; }
        }
        /// <summary>
        /// Property Icon
        /// </summary>
        public string Icon
        {
            get
            {
                // The "D_" icon variant is shown while automation is running, when the page is
                // disabled.
                if (AutomationService.IsRunning)
                    return "D_License_Icon_48px";
                else
                    return "License_Icon_48px";
            }
        }

        /// <exclude/>
        public bool IsRunningOnDevice
        {
            get
            {
                return XfeSettings.IsRunningOnDevice;
            }
        }
        /// <exclude/>
        public void Load()
        {
            // Only clears the dirty flag; the actual values come from Initialize.
            IsDirty = false;
        }

        /// <exclude/>
        public override void Initialize()
        {
            // The base initialization runs first. Everything that reads configuration sits inside
            // the null check, and the initialized flag is set only there, so without a
            // configuration service later changes never mark the page dirty.
            base.Initialize();

            if (ConfigurationService != null)
            {
                UseAuditTrail = ConfigurationService.Get<bool>(ConfigurationSetting.ComplianceActive);
                // Assigning UseEnhancedViews2 from this value also runs its setter, which
                // refreshes DaysLeft when the value is true.
                UseEnhancedViews = ConfigurationService.Get<bool>(ConfigurationSetting.UseEnhancedViews);
                // also set UseEnhancedViews2 correspondingly
                UseEnhancedViews2 = UseEnhancedViews;
                ILicenseUsage auto = AutomationService as ILicenseUsage;
                // The license path comes from the helper for the automation feature. When no file
                // exists there, the name is set to "", which also clears HasDiscoveryLicenseFile.
                string licPath = LicenseHelper.GetLicensePath(auto.FeatureName);

                if(!File.Exists(licPath))
                {
                    DiscoveryLicenseFileName = "";
                }
                else
                {
                    DiscoveryLicenseFileName = Path.GetFileName(licPath);
                }

                DiscoveryLicenseDirectory = ConfigurationService.Get<string>(ConfigurationSetting.LicenseDirectory);

                // The demo countdown is recalculated only when the feature is on and the helper
                // returned an empty path string. A path that exists as a string but has no file on
                // disk does not qualify.
                if (UseEnhancedViews2 && licPath.Length==0)
                {
                    int daysLeft = 30;
                    LicenseHelper.ValidateDemo(auto.FeatureName,out daysLeft);
                    string txt = "Days left: " + daysLeft.ToString();
                    DaysLeft = txt;
                }

                // The discovery license counts as active only when the feature is on and a license
                // file name was found.
                if (UseEnhancedViews2 && DiscoveryLicenseFileName.Length > 0)
                {
                    DiscoveryLicenseActive = true;
                }
                else
                {
                    DiscoveryLicenseActive = false;
                }

                // The compliance service's feature goes through the same lookup: a missing file
                // gives an empty name and clears HasComplianceLicenseFile.
                string licPath2 = LicenseHelper.GetLicensePath(((ILicenseUsage)ComplianceService).FeatureName);

                if (!File.Exists(licPath2))
                {
                    ComplianceLicenseFileName = "";
                }
                else
                {
                    ComplianceLicenseFileName = Path.GetFileName(licPath2);
                }
                // The compliance license is active only when the audit trail is on and its license
                // file exists.
                if (UseAuditTrail && ComplianceLicenseFileName.Length > 0)
                {
                    ComplianceLicenseActive = true;
                }
                else
                {
                    ComplianceLicenseActive = false;
                }
                // The flag is raised last, so none of the assignments above marked the page dirty
                // through the shared change callback.
                initialized = true;
            }

            // Computed outside the configuration check, so it is refreshed on every Initialize. It
            // is true when an installation date is found for the named package.
            IsComplianceEnabled = XfeHelper.GetInstallationDate("Agilent OpenLab Shared Services") != null;
        }

        /// <summary>
        /// One static callback serves every dependency property. It ignores changes until the
        /// instance is initialized, then sets IsDirty once and refreshes command state so Save and
        /// Cancel re-evaluate their can-execute checks.
        /// </summary>
        private static void OnPropertyValueChanged(DependencyObject o,
                                                   DependencyPropertyChangedEventArgs e)
        {
            //guard against notifications before initilization is complete.
            var me = o as LicenseOptionsViewModel;

            if (me.initialized == false)
                return;

            if (!me.IsDirty)
                me.IsDirty = true;

            me.UpdateCommands();
        }

        /// <exclude/>
        public override void SaveChanges()
        {
            // Handles the compliance feature first and then, on the device only, the discovery
            // feature. It then writes both settings and restarts the application when either flag
            // differs from its stored value or when an activation demands a restart.
            base.SaveChanges();

            ILicenseUsage auto = AutomationService as ILicenseUsage;
            ILicenseUsage ca    = ComplianceService as ILicenseUsage;

            // The stored values are read before anything changes. They decide whether each feature
            // is being turned on or off, and the final comparison uses them to detect changes.
            bool oAuditTrail = ConfigurationService.Get<bool>(ConfigurationSetting.ComplianceActive);
            bool oShowEnhancedViews = ConfigurationService.Get<bool>(ConfigurationSetting.UseEnhancedViews);
            // Set to true when a restart is needed even though the saved flag may not differ from
            // its stored value.
            bool bShouldStop = false;//false -> don't restart

            //If the audit trail license is not already enabled, ask user to enable
            if (UseAuditTrail || !string.IsNullOrEmpty(_complianceLicenseFilePath))
            {
                if (IsRunningOnDevice)
                {
                    #region OnDevice
                    if (!string.IsNullOrEmpty(_complianceLicenseFilePath))
                    {
                        // On the device, the feature is licensed from the picked file. Success
                        // turns the audit trail on. Failure shows an error, forgets the path and
                        // turns the audit trail off.
                        if (LicenseHelper.LicenseFeatureWithFile(ca.FeatureName, _complianceLicenseFilePath))
                        {
                            TraceHelper.WriteInfo("SaveChanges; Feature " + ca.FeatureName +
                                                  " activated with license file " +
                                                  _complianceLicenseFilePath);
                            UseAuditTrail = true;
                        }
                        else
                        {
                            DialogService.ShowError("License file error",
                                                    "Unable to license " + ca.LicensedProductName + " with "
                                                    + _complianceLicenseFilePath +
                                                    ". Please contact Agilent Technical Support for assistance.");
                            _complianceLicenseFilePath = string.Empty;
                            UseAuditTrail = false;
                        }
                    }
                    else if (oAuditTrail == false) //not already enabled, but requested
                    {
                        // The audit trail was requested without a file and was not enabled before.
                        DialogService.ShowError("License file missing",
                                                "Use Select License File to browse to the " 
                                                + ca.LicensedProductName + " license file.");
                        // This early return skips the discovery handling and the settings write,
                        // and it leaves IsDirty set, so the user can pick a file and save again.
                        return; //don't restart
                    }
                    #endregion
                }
                else
                {//PC
                    if (oAuditTrail == false) //need to enable
                    {
                        // On a PC, no file is needed: the answer to the restart question becomes
                        // the new flag. "No" leaves it false, so no change is detected and there
                        // is no restart.
                        UseAuditTrail = DialogService.Question("Activate Feature", "Activate " + ca.LicensedProductName +
                                         "? This will require " + XfeHelper.GetApplicationTitle() +
                                         " to restart.", "Yes", "No");
                    }
                }
            }
            else if(oAuditTrail==true)
            { //just an unlicense on both platforms
                // Turning the feature off: "Yes" clears the flag, which then differs from the
                // stored true and triggers a restart. "No" keeps it on.
                UseAuditTrail = !DialogService.Question("Deactivate Feature", "Deactivate " + ca.LicensedProductName +
                                         "? This will require " + XfeHelper.GetApplicationTitle() +
                                         " to restart.", "Yes", "No");
            }

            // The discovery feature is handled only on the device; on a PC, UseEnhancedViews is
            // saved unchanged.
            if (IsRunningOnDevice)
            {
                #region OnDevice
                if ((UseEnhancedViews || !string.IsNullOrEmpty(_discoveryLicenseFilePath)) )
                {
                    #region Need to License
                    if (!string.IsNullOrEmpty(_discoveryLicenseFilePath))
                    {
                        // After the file is licensed, the restart question decides the flag:
                        // "Restart" keeps it on and "Cancel" turns it off.
                        if (LicenseHelper.LicenseFeatureWithFile(auto.FeatureName, _discoveryLicenseFilePath))
                        {
                            UseEnhancedViews = DialogService.Question("Activate License",
                                "Activate " + _discoveryLicenseFilePath +
                                "? This will require " + XfeHelper.GetApplicationTitle() + " to restart.", "Restart",
                                "Cancel");

                            if (UseEnhancedViews)
                            {
                                // This combined path is used only in the trace message below.
                                string newFile = DiscoveryLicenseDirectory + DiscoveryLicenseFileName;
                                TraceHelper.WriteInfo("SaveChanges; Feature " + auto.FeatureName +
                                                      " activated with license file " +
                                                      newFile);
                                if (UseEnhancedViews2)
                                {
                                    string tmpFile = LicenseHelper.GetLicensePath(auto.FeatureName);
                                    DiscoveryLicenseFileName = Path.GetFileName(tmpFile);
                                    DiscoveryLicenseActive = true;
                                }
                                //also set this correspondingly
                                UseEnhancedViews2 = UseEnhancedViews;
                                // Forces a restart even when the feature was already on in
                                // configuration, because in that case the stored-versus-new
                                // comparison would see no difference.
                                bShouldStop = true;
                                if (Path.GetPathRoot(_discoveryLicenseFilePath) == "C:\\")
                                {
                                    File.Delete(_discoveryLicenseFilePath);
                                }
                                //restart required for change
                            }
                        }
                        else
                        {
                            // When licensing with the file fails, the path is forgotten. The
                            // feature stays on if the compliance license is licensed or in demo;
                            // otherwise the user is offered a demo.
                            DialogService.ShowError("License file",
                                                    "Unable to license " + auto.LicensedProductName + " with "
                                                    + _discoveryLicenseFilePath + ".");
                            _discoveryLicenseFilePath = string.Empty;
                            UseEnhancedViews = (ca.License.IsLicensed || ca.License.IsDemo ||
                                LicenseHelper.AskDemo(auto.FeatureName, auto.LicensedProductName, DialogService));
                        }
                    }
                    else if (oShowEnhancedViews == false && UseEnhancedViews) //request to enable, but don't have license file
                    {
                        //ask for demo
                        UseEnhancedViews = LicenseHelper.AskDemo(auto.FeatureName, auto.LicensedProductName, DialogService);
                        //also set this correspondingly
                        UseEnhancedViews2 = UseEnhancedViews;
                        //restart required so don't need to set bShouldStop equals true
                    }
                    #endregion
                }
                else if (oShowEnhancedViews ==true )//request to disable
                {
                    // "Restart" turns the feature off; "Cancel" keeps it on.
                    UseEnhancedViews = !DialogService.Question("Deactivate Feature",
                                                                    "Deactivate " + auto.LicensedProductName +
                                 "? This will require " + XfeHelper.GetApplicationTitle() +
                                 " to restart.", "Restart", "Cancel");
                    // UseEnhancedViews2 still holds the old value here, so a mismatch means the
                    // user confirmed the change, and a restart is then forced.
                    if(UseEnhancedViews2 != UseEnhancedViews) //delay this setting till just before restart
                    {
                        //also set this correspondingly
                        UseEnhancedViews2 = UseEnhancedViews;
                        bShouldStop = true;
                    }
                }
                #endregion
            }//end-on-device

            //Save all options
            ConfigurationService.Set(ConfigurationSetting.ComplianceActive, UseAuditTrail.ToString(CultureInfo.InvariantCulture),"");
            // The flags are stored as invariant strings "True" or "False", the same keys that
            // Initialize reads back.
            ConfigurationService.Set(ConfigurationSetting.UseEnhancedViews, UseEnhancedViews.ToString(CultureInfo.InvariantCulture), "");
          
            // The dirty flag is cleared before a possible restart, so the page reads as saved
            // either way.
            IsDirty = false;

            // Exclusive-or detects a changed flag. For example, a stored audit trail of false and
            // a new value of true gives true, so a new process of the entry assembly is started
            // and the current application shuts down.
            if ((UseAuditTrail ^ oAuditTrail) || (UseEnhancedViews ^ oShowEnhancedViews) || bShouldStop)
            {
                ProcessHelper.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }

            // Reached only when no restart was triggered; it refreshes Save and Cancel now that
            // IsDirty is false.
            UpdateCommands();
        }

        /// <exclude/>
        public override bool CanSave(object arg)
        {
            // Save is offered only when there are unsaved edits and the base class allows saving.
            if((IsDirty) && base.CanSave(arg)) return true;

            return false;
        }
        /// <exclude/>
        public override bool CanCancel(object arg)
        {
            // Cancel likewise needs unsaved edits in addition to the base check.
            if (base.CanCancel(arg) && IsDirty)
                return true;

            return false;
        }
        /// <exclude/>
        public override bool CanDefault(object arg)
        {
            // The defaults command is always unavailable from this page, although SetDefaults
            // itself can still run.
            return false;
        }


        /// <exclude/>
        public override void CancelChanges()
        {
            base.CancelChanges();

            // The flag is cleared before reloading so that restoring the stored values does not
            // mark the page dirty again.
            initialized = false;
            Initialize();
            IsDirty = false;
            UpdateCommands();
        }

        /// <exclude/>
        public override void SetDefaults()
        {
            // Resets both settings to their configured defaults and deletes both feature license
            // files. It then reloads the page from the result, so the file names come back empty.
            // Without a configuration service, only a message is shown.
            if (ConfigurationService != null)
            {
                base.SetDefaults();
                ConfigurationService.Set(ConfigurationSetting.ComplianceActive, ConfigurationService.GetDefault(ConfigurationSetting.ComplianceActive), "");
                ConfigurationService.Set(ConfigurationSetting.UseEnhancedViews, ConfigurationService.GetDefault(ConfigurationSetting.UseEnhancedViews), "");
                // The flag is cleared before the reload so the restored values are not counted as
                // edits.
                initialized = false;
                //regardless of platform, remove license files
                string licPath = LicenseHelper.GetLicensePath(((ILicenseUsage)AutomationService).FeatureName);
                string licPath2 = LicenseHelper.GetLicensePath(((ILicenseUsage)ComplianceService).FeatureName);

                if (File.Exists(licPath))
                {
                    //Always Delete License File
                    File.Delete(licPath);
                }
                if (File.Exists(licPath2))
                {
                    //Always Delete License File
                    File.Delete(licPath2);
                }

                // Initialize runs after the deletions, so it finds no license files, clears the
                // file names and marks both licenses inactive.
                Initialize();
                IsDirty = false;
                UpdateCommands();
            }
            else
            {
                // Nothing is reset or deleted on this path.
                DialogService.ShowMessage("Unable to Set the Defaults", "OK");
            }
        }

        #endregion
    }
}
