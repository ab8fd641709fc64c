/*
 * Keeps the application's settings as rows of name, value, description and a text modified flag in
 * a DataSet that is saved as XML in the data directory, and exports itself through MEF as the
 * shared IConfigurationService. The constructor loads the file, first renaming two older setting
 * names in its text, and arms a file watcher whose events restart a 500 ms one-shot timer; when
 * the timer fires, the file is reloaded and a ConfigurationChangedEvent is published. When MEF has
 * set the imports, defaults are gathered from the imported configuration parts and from this
 * class, missing settings are written, and then either defaults are fixed up or a compliance login
 * subscription is made. Every Set writes the whole table back to disk under a static lock, with
 * the watcher paused so that write does not trigger a reload. Instrument configuration calls are
 * passed on to the settings provider obtained from the compliance service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Data;

namespace XfeConfigurationService
{
    /// <summary>
    /// The Shared creation policy makes the container give every importer the same instance, so
    /// each container has one in-memory table and one file watcher.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IConfigurationService))]
    public class ConfigurationService : IConfigurationService, IPartImportsSatisfiedNotification
    {
        #region Private Variables

        // Constants
        private const string DatabaseName = "\\configuration.dat";

        // Fields

        private readonly Xfe.Services.Configuration.XfeConfiguration _data;
        /// <summary>
        /// Holds the default value and description for each setting name. LoadDefaults fills it,
        /// first from the parts and then from this class, so it stays null until OnImportsSatisfied
        /// has run. AddDefault uses Dictionary.Add, so a name added twice throws ArgumentException.
        /// </summary>
        private Dictionary<string, ConfigDefault> _defaults;

        #endregion

        #region Imports and Exports
        /// <summary>
        /// An enumerable collection of all the configuration services.
        /// </summary>
        [ImportMany(typeof(IConfigurationServicePart))]
        public IEnumerable<IConfigurationServicePart> ConfigurationParts
        {
            // The property has only a setter, which MEF uses to hand over every exported
            // IConfigurationServicePart. LoadDefaults and FixDefaults iterate the backing field
            // below.
            set { configurationParts = value; }
        }

        private IEnumerable<IConfigurationServicePart> configurationParts;

        /// <summary>
        /// Source of the IProvideSettings provider behind the instrument configuration members.
        /// </summary>
        [Import] private IXfeComplianceService ComplianceService { get; set; }
        /// <summary>
        /// Used only by OnImportsSatisfied to subscribe to the compliance connection event. The
        /// timer handler resolves its own aggregator through ServiceLocator.
        /// </summary>
        [Import] private IEventAggregator EventAggregator { get; set; }
        #endregion

        #region Private Fields

        /// <summary>
        /// Static, so every instance shares this one lock. Get, Set and the timer-driven reload all
        /// take it. Monitor locks are reentrant, so Set can call Get and AddEntryToAuditTrail on
        /// the same thread while holding it.
        /// </summary>
        private static readonly object LockObj = new object();
        /// <summary>
        /// Watches the data directory for changes to the configuration file. It is configured and
        /// started at the end of the constructor.
        /// </summary>
        private FileSystemWatcher _fsw = new FileSystemWatcher();
        /// <summary>
        /// Debounce timer, made one-shot in the constructor. Each file event restarts it, so a
        /// burst of events leads to a single reload 500 ms after the last event.
        /// </summary>
        private readonly Timer _reloadcounter = new Timer(500);

        #endregion

        #region Construction
        /// <summary>
        /// Runs before MEF sets the imports, so it uses no imported member. An exception from
        /// creating the directory, migrating names or reading the XML goes to ExceptionHelper, and
        /// construction still goes on to set up the watcher and the timer.
        /// </summary>
        public ConfigurationService()
        {
            // Create a new DataSet object
            _data = new Xfe.Services.Configuration.XfeConfiguration();

            try
            {
                // If the database directory does not exist, create it
                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }

                // If the database file exists, open it and load it into the DataSet
                if (File.Exists(DatabeseFileName))
                {
                    // Migrates the two setting names by plain text replacement over the whole
                    // file, so the text is changed wherever it occurs. Only the name changes; the
                    // stored number stays exactly as written.
                    var contents = File.ReadAllText(DatabeseFileName);
                    if (contents.Contains("InjectionOpenTimeInSeconds") || contents.Contains("InjectionTimeoutInSeconds"))
                    {
                        contents = ReplaceNameInString(contents, "InjectionOpenTimeInSeconds", "InjectionOpenTimeInMilliseconds");
                        contents = ReplaceNameInString(contents, "InjectionTimeoutInSeconds", "InjectionTimeoutInMilliseconds");
                        // The file is rewritten before ReadXml so that the disk and memory hold
                        // the same names. The watcher is not yet raising events at this point, so
                        // this write causes no reload.
                        File.WriteAllText(DatabeseFileName, contents);
                    }
                    _data.ReadXml(DatabeseFileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            // The filter is the bare file name, while DatabaseName carries a leading backslash
            // because it is appended to the directory. Changed and Created share one handler, so a
            // file that is replaced by delete and create also triggers a reload. Events are
            // enabled last, after Path and Filter are set.
            _fsw.Path = DataDirectory;
            _fsw.IncludeSubdirectories = false;
            _fsw.Changed += _fsw_Changed;
            _fsw.Created += _fsw_Changed;
            _fsw.Filter = "configuration.dat";
            _fsw.EnableRaisingEvents = true;

            // With AutoReset false, each Start gives exactly one Elapsed event.
            _reloadcounter.AutoReset = false;
            _reloadcounter.Elapsed += ReloadcounterOnElapsed;
        }

        /// <summary>
        /// Replaces every occurrence, leftmost first, by splitting the string at IndexOf and
        /// joining the two sides around newString. For example, replacing X with Y in "aXbX" gives
        /// "aYbX" on the first pass and "aYbY" on the second. newString must not contain
        /// stringToReplace, or the loop keeps finding it.
        /// </summary>
        private string ReplaceNameInString(string fullString, string stringToReplace, string newString)
        {
            var returnString = fullString;
            while (returnString.Contains(stringToReplace))
            {
                var index = returnString.IndexOf(stringToReplace);
                var partialLeft = returnString.Substring(0, index);
                // The length argument is everything after the match: with a length of 20, index 5
                // and a match of 4, the right part is 11 characters starting at position 9.
                var partialRight = returnString.Substring(index + stringToReplace.Length, returnString.Length - index - stringToReplace.Length);
                returnString = partialLeft + newString + partialRight;
            }
            return returnString;
        }

        #endregion


        #region "Properties"

        private string DatabeseFileName
        {
            get
            {
                return DataDirectory + DatabaseName;
            }
        }

        /// <summary>
        /// Computed again on every access. When the current process name equals the utility process
        /// name, each "Desktop" in the XfeSettings path becomes "Controller". For example,
        /// ...\Desktop\Data becomes ...\Controller\Data, so the utility reads the controller's data
        /// folder.
        /// </summary>
        private string DataDirectory
        {
            get
            {
                var processName = Process.GetCurrentProcess().ProcessName;
                var utilityMode = false;
                if (processName == "XFe_Utility")
                    utilityMode = true;
                
                var dataDir = XfeSettings.DataDirectory;
                if (utilityMode && dataDir.Contains("Desktop"))
                    dataDir = dataDir.Replace("Desktop", "Controller");
                return dataDir;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. Reload and the publish both
        /// run inside LockObj, so no Get or Set sees the table while it is cleared and merged.
        /// Listeners receive DateTime.Now as the payload.
        /// </summary>
        private void ReloadcounterOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (LockObj)
            {
                Reload();
                var eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
                if (eventAggregator != null)
                {
                    eventAggregator.GetEvent<ConfigurationChangedEvent>().Publish(DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Stopping and then starting resets the 500 ms countdown. With events at 0, 100 and 300
        /// ms, the reload runs once at 800 ms.
        /// </summary>
        private void _fsw_Changed(object sender, FileSystemEventArgs e)
        {

            _reloadcounter.Stop();
            _reloadcounter.Start();
        }
        #endregion
        #region Public Interface Implementation

        /// <summary>
        /// The enum value's name is the key stored in the SettingName column.
        /// </summary>
        public T Get<T>(ConfigurationSetting setting)
        {
            return Get<T>(setting.ToString());
        }

        /// <summary>
        /// Builds a filter by putting the name in single quotes. If the lookup throws, the
        /// exception goes to ExceptionHelper with the setting name and val stays null before the
        /// cast. Initialize treats a null string from here as a missing setting.
        /// </summary>
        public T Get<T>(string setting)
        {
            lock (LockObj)
            {
                object val = null;
                try
                {
                    val = _data.GlobalDefaults.GetValue<T>("SettingValue", string.Format("SettingName='{0}'", setting));
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex, "Setting: " + setting);
                }
                return (T)val;
            }
        }

        /// <summary>
        /// Reads the text SettingModified column through the same quoted-name filter. string.Format
        /// turns the enum into its name.
        /// </summary>
        public bool IsSettingModified(ConfigurationSetting setting)
        {
            return _data.GlobalDefaults.GetValue<bool>("SettingModified", string.Format("SettingName='{0}'", setting));
        }

        /// <summary>
        /// Evaluated on each access, so it always reflects the provider the compliance service
        /// returns at that moment.
        /// </summary>
        public IXfeConfigurationData InstrumentConfigurationData => ComplianceService.Get<IProvideSettings>().Data;

        /// <summary>
        /// When the compliance service returns no provider, the null-conditional call makes this a
        /// no-op.
        /// </summary>
        public void SaveInstrumentConfigurationData()
        {
            var provider = ComplianceService.Get<IProvideSettings>();
            provider?.SaveConfigurationData();
        }

        public void ReloadInstrumentConfigurationData()
        {
            var provider = ComplianceService.Get<IProvideSettings>();
            provider?.Load();
        }

        /// <summary>
        /// Catches exceptions around the four-argument Set, which already handles its own. Its
        /// description defaults to "", and Set writes that over the stored description.
        /// </summary>
        public void Set(ConfigurationSetting setting, string settingValue, string description = "")
        {
            try
            {
                Set(setting.ToString(), settingValue, description, true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex, string.Format("Setting: {0}, Value: {1}", setting, settingValue));
            }
        }

        /// <summary>
        /// Always passes setModified true, so any change made through this overload or the enum
        /// overload flags the setting as modified.
        /// </summary>
        public void Set(string setting, string settingValue, string description = "")
        {
            Set(setting, settingValue, description, true);
        }

        /// <summary>
        /// Inserts or updates one row, logs value changes to the audit trail, then writes the whole
        /// table to the XML file. All of this happens under LockObj, with the watcher paused during
        /// the write.
        /// </summary>
        public void Set(string setting, string settingValue, string description, bool setModified)
        {
            try
            {
                lock (LockObj)
                {
                    var row = _data.GlobalDefaults.GetRow("SettingName='{0}'", setting);
                    if (row == null)
                    {
                        // A new row stores the flag as the text "true" or "false", and its audit
                        // entry shows an empty previous value.
                        var settingmodified = setModified ? "true" : "false";
                        _data.GlobalDefaults.AddGlobalDefaultsRow(setting, settingValue, description, settingmodified);
                        AddEntryToAuditTrail("Options", setting, "", settingValue ?? string.Empty);
                    }
                    else
                    {
                        // Values are compared as strings, so the audit entry and the modified flag
                        // change only when the text differs. setModified false never clears a flag
                        // that is already "true".
                        if ((string)row["SettingValue"] != settingValue)
                        {
                            AddEntryToAuditTrail("Options", setting, row["SettingValue"].ToString(),
                                settingValue ?? string.Empty);
                            // Null is stored as an empty string. For example, setting "12" to null
                            // stores "" and logs "12" to "".
                            row["SettingValue"] = settingValue ?? string.Empty;
                            if (setModified)
                            {
                                row["SettingModified"] = "true";
                            }
                        }
                        // The description is overwritten even when the value is unchanged, so
                        // passing "" blanks a stored description.
                        row["SettingDescription"] = description;
                    }
                    // Commits the row changes so the DataSet carries no pending edits when it is
                    // serialised.
                    _data.AcceptChanges();
                    // Pausing the watcher keeps this process's own write from starting the reload
                    // timer. The finally block turns it back on even when the write or an earlier
                    // step throws.
                    _fsw.EnableRaisingEvents = false;
                    _data.WriteXml(DatabeseFileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex, string.Format("Setting: {0}, Value: {1}", setting, settingValue));
            }
            finally
            {
                _fsw.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Applies the same "Desktop" to "Controller" substitution as DataDirectory, this time to
        /// XfeSettings.ApplicationDataFolder, when running in the utility process.
        /// </summary>
        private static string ApplicationDataFolder   // Make the findings easier - should be the same for all applications - XF5, XF-Plus, and XFp
        {
            get
            {
                string parentProcessName = Process.GetCurrentProcess().ProcessName;
                bool utilityMode = false;
                if (parentProcessName == "XFe_Utility")
                    utilityMode = true;
                string appFolder = XfeSettings.ApplicationDataFolder;
                if (utilityMode && appFolder.Contains("Desktop"))
                    appFolder = appFolder.Replace("Desktop", "Controller");
                return appFolder;
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, with the parts going first. Because AddDefault
        /// throws on duplicates, a part that adds a name this method also adds makes LoadDefaults,
        /// and so OnImportsSatisfied, throw. Several defaults also create their folder on disk when
        /// it is missing.
        /// </summary>
        private void LoadDefaults()
        {
            _defaults = new Dictionary<string, ConfigDefault>();
            foreach (var configurationPart in configurationParts)
            {
                configurationPart.LoadDefaults(_defaults);
            }

            // bool.ToString gives "True" or "False", matching the capitalisation of the other
            // boolean defaults.
            AddDefault(ConfigurationSetting.UseVirtualKeyboard, XfeSettings.UseVirtualKeyboard.ToString(), "Turn on our custom on screen keyboard");
            AddDefault(ConfigurationSetting.CalibrationScanTimeOut, "12", "Time to calibrate the instrument - 12 mins is the deafult");
            // The list is separated by semicolons, and each entry is a symbol and a name separated
            // by a pipe.
            AddDefault(ConfigurationSetting.PrimaryConcUnit, "mM|Millimolar;µM|Micromolar;nM|Nanomolar;pM|Picomolar;µg/ml|Micro Gram / Mililiter", string.Empty);
            AddDefault(ConfigurationSetting.ConversionFactors, string.Empty, string.Empty);   // this is a saved settings per assay type
            AddDefault(ConfigurationSetting.MaxRecentAssayDesigns, "3", "The number of items in the recent assay design list");
            AddDefault(ConfigurationSetting.MaxRecentResults, "50", "The number of items in the recent result list");
            AddDefault(ConfigurationSetting.MaxRecentMicroplates, "10", "The number of items in the recent places list");
            AddDefault(ConfigurationSetting.PressureAtSeaLevel, "760", "Atmospheric pressure in mmHg at sea level");
            AddDefault(ConfigurationSetting.AtmosphericPressure, "760", "Atmospheric pressure in mmHg: the instrument's default, which new runs take");
            AddDefault(ConfigurationSetting.PressureAtFiftyThousandFeet, "83", "Atmospheric pressure in mmHg at 50,000 ft");
            AddDefault(ConfigurationSetting.PressureAtNegativeFiveThousandFeet, "908", "Atmospheric pressure in mmHg at -5,000 ft");
            AddDefault(ConfigurationSetting.MinBufferCapacity, "0", "The minimum allowed buffer capacity");
            AddDefault(ConfigurationSetting.BufferCapacity, "0.0", "The buffer capacity used as part of the PPR calculation");
            AddDefault(ConfigurationSetting.IgnorePPR, "True", string.Empty);
            AddDefault(ConfigurationSetting.MaxBufferCapacity, "1", "The maximum allowed buffer capacity");
            AddDefault(ConfigurationSetting.ResultSortMode, "0", "Sort mode for the results");
            AddDefault(ConfigurationSetting.TemplateSortMode, "0", "Sort mode for the templates");
            AddDefault(ConfigurationSetting.RecordCommandsFlag, "False", "record the commands in a file");
            AddDefault(ConfigurationSetting.HideWhatsNew, "True", "Do not display Whats New doc at startup");
            AddDefault(ConfigurationSetting.HideWhatsNewForUsers, "True", "Do not display Whats New doc at startup");
            AddDefault(ConfigurationSetting.UseAutomationSSL, "False", "Use automation SSL");
            AddDefault(ConfigurationSetting.CertificationThumbPrint, "", "Certification Thumb print");
            AddDefault(ConfigurationSetting.PathToStartupAssayDesign, "", string.Empty);
            AddDefault(ConfigurationSetting.TemplateViewSortMode, "0", "Sort mode for the view templates");
            AddDefault(ConfigurationSetting.MinBufferFactor, "0", "The minimum allowed buffer factor");
            AddDefault(ConfigurationSetting.BufferFactor, "0.0", "The buffer factor used as part of the PER calculation");
            AddDefault(ConfigurationSetting.IgnorePER, "True", string.Empty);
            AddDefault(ConfigurationSetting.MaxBufferFactor, "10", "The maximum allowed buffer factor");
            AddDefault(ConfigurationSetting.TrayTargetTemperature, "37", "Tray target temperature in degree centegrade");
            AddDefault(ConfigurationSetting.TrayTargetTemperatureMin, "16", "Minimum tray target temperature in degree centegrade");
            AddDefault(ConfigurationSetting.TrayTargetTemperatureMax, "42", "Maximum tray target temperature in degree centegrade");
            AddDefault(ConfigurationSetting.TrayTargetTemperatureDrift, "0.4", "Target temperature drift");

            AddDefault(ConfigurationSetting.TrayTargetTemperatureDriftMin, "0.2", "Target temperature drift Min");
            AddDefault(ConfigurationSetting.TrayTargetTemperatureDriftMax, "9.9", "Target temperature drift Max");

            AddDefault(ConfigurationSetting.UseMetricSystem, "False", string.Empty);
            AddDefault(ConfigurationSetting.DisableManifoldTargetTempDrift, "True", string.Empty);
            AddDefault(ConfigurationSetting.ManifoldTargetTemperatureDrift, "2.0", "Manifold Target temperature drift");
            AddDefault(ConfigurationSetting.CellCountFactorXFe96, "3.99", "XFe 96 whole well cell count factor");
            AddDefault(ConfigurationSetting.CellCountFactorXFe24, "2.85", "XFe 24 whole well cell count factor");
            AddDefault(ConfigurationSetting.CellCountFactorOther, "1000", "Default cell count scale factor");
            AddDefault(ConfigurationSetting.FixDefaultsVersion1, "True", string.Empty);
            AddDefault(ConfigurationSetting.FixDefaultsVersion2, "True", string.Empty);
            AddDefault(ConfigurationSetting.BannersAgreedTo, "0", string.Empty);
            AddDefault(ConfigurationSetting.FirstLoginTime, "5", string.Empty);
            AddDefault(ConfigurationSetting.LastHomeDirectory, "", "Last home directory selected by the operator");
            AddDefault(ConfigurationSetting.CalPH, "7.4", "The pH used during calibration");
            AddDefault(ConfigurationSetting.OptimizeReadNumber, "true", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForCalibratePointsXFp, "3", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForCalibratePointsMini, "2", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForScanPointsXFp, "2", string.Empty);
            AddDefault(ConfigurationSetting.DeltaReadsForCalibrateOptimization, "2", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForScanPointsXFe, "3", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForCalibrateXFe, "0", string.Empty);
            AddDefault(ConfigurationSetting.NumberOfReadsForScanXFe, "3", string.Empty);

            AddDefault(ConfigurationSetting.AutoDownloadUpdates, "True", "Enables automatic download of software updates");
            AddDefault(ConfigurationSetting.AutoDownloadWaveContent, "True", "Enables automatic download of Wave content");
            AddDefault(ConfigurationSetting.LogonName, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.LogonVerified, "False", string.Empty);

            // The parent of the application data folder holds the user folders. For example, if
            // the application data folder is D:\Data\App, the assays default becomes
            // D:\Data\Assays\. FullName has no trailing separator, so these subfolder names start
            // with one.
            var xfpappfolder = new DirectoryInfo(ApplicationDataFolder).Parent.FullName;  // allow us to flex between 32bit and 64bit and development folders
            // this used to be ProgramData - unwound it so the 'Agilent' suffix is removed because it can cause confusion.
            AddDefault(ConfigurationSetting.PathToAssaySaveFolder, xfpappfolder + @"\Assays\", string.Empty);
            // LoadDefaults runs before Initialize, so on a first start this setting has no row
            // yet. Initialize treats a null from Get as missing, and Directory.Exists returns
            // false for null, so the default folder is created.
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToAssaySaveFolder)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\Assays\");
            }
            AddDefault(ConfigurationSetting.PathToQCReadsSaveFolder, xfpappfolder + @"\QCAssays\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToQCReadsSaveFolder)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\QCAssays\");    // PathToQCReadsSaveFolder
            }
            // The file service, the home screen and the content service read the templates folder under these names.
            foreach (var templatesSetting in new[] { ConfigurationSetting.PathToTemplates, ConfigurationSetting.TemplatesDirectory, ConfigurationSetting.AssayTemplateFolder })
            {
                AddDefault(templatesSetting, xfpappfolder + @"\Templates\", string.Empty);
            }
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToTemplates)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\Templates\");
            }
            // A fixed absolute path, not derived from the application or data folder.
            AddDefault(ConfigurationSetting.PathToLicense, @"C:\Subscribenet\Discovery License\", string.Empty);    // instrument config doesn't exist yet
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToLicense)))
            {
                Directory.CreateDirectory(@"C:\Subscribenet\Discovery License\");
            }
            AddDefault(ConfigurationSetting.LastAssayToSendToMini, @"", string.Empty);    // instrument config doesn't exist yet
            AddDefault(ConfigurationSetting.PathToReportFolder, xfpappfolder + @"\Reports\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToReportFolder)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\Reports\");
            }
            // The content packages (export and report templates) live in the content folder the content service uses.
            foreach (var contentSetting in new[] { ConfigurationSetting.ContentRootAbsolutePath, ConfigurationSetting.CustomerCDROutputPathRoot, ConfigurationSetting.ContentPackageStorageLocation, ConfigurationSetting.ReportGeneratorContentRootPath, ConfigurationSetting.ReportGeneratorFolder, ConfigurationSetting.Client_Config_ReportGenerator_Directory })
            {
                AddDefault(contentSetting, XfeSettings.ContentDirectory, string.Empty);
            }
            // Created unconditionally; Directory.CreateDirectory does nothing when the folder
            // already exists.
            Directory.CreateDirectory(XfeSettings.ContentDirectory);
            // Subfolder names are appended to DataDirectory with no separator in between, unlike
            // the ones under xfpappfolder.
            var configdatafolder = DataDirectory;
            // The cartridge service reads its cartridge files, and the content service deploys them, under these names too.
            foreach (var cartridgesSetting in new[] { ConfigurationSetting.PathToCartridgeSaveFolder, ConfigurationSetting.PathCartridge, ConfigurationSetting.XFeCartridgeFolder })
            {
                AddDefault(cartridgesSetting, configdatafolder + @"Cartridges\", string.Empty);
            }
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToCartridgeSaveFolder)))
            {
                Directory.CreateDirectory(configdatafolder + @"Cartridges\");
            }
            AddDefault(ConfigurationSetting.PathToKitSaveFolder, configdatafolder + @"Kits\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToKitSaveFolder)))
            {
                Directory.CreateDirectory(configdatafolder + @"Kits\");
            }
            // The plate service reads its plate files, and the content service deploys them, under these names too.
            foreach (var platesSetting in new[] { ConfigurationSetting.PathToMicroplateSaveFolder, ConfigurationSetting.PlateDefinitionsFolder, ConfigurationSetting.PlateModelFolder })
            {
                AddDefault(platesSetting, configdatafolder + @"Plates\", string.Empty);
            }
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToMicroplateSaveFolder)))
            {
                Directory.CreateDirectory(configdatafolder + @"Plates\");
            }
            // The catalog service keeps its items, and the content service names the catalog files it takes in, under these names too.
            foreach (var catalogSetting in new[] { ConfigurationSetting.PathToCatalog, ConfigurationSetting.MediaRoot })
            {
                AddDefault(catalogSetting, configdatafolder + @"Catalog\", string.Empty);
            }
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToCatalog)))
            {
                Directory.CreateDirectory(configdatafolder + @"Catalog\");
            }
            AddDefault(ConfigurationSetting.PathToCalibrationData, configdatafolder + @"Calibration Data\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToCalibrationData)))
            {
                Directory.CreateDirectory(configdatafolder + @"Calibration Data\");
            }
            AddDefault(ConfigurationSetting.RepGenSenderFolder, configdatafolder + @"RepGen\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.RepGenSenderFolder)))
            {
                Directory.CreateDirectory(configdatafolder + @"RepGen\");
            }
            AddDefault(ConfigurationSetting.RepGenReceiverFolder, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.PathToProtocols, xfpappfolder + @"\Protocols\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToProtocols)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\Protocols\");
            }
            AddDefault(ConfigurationSetting.PathToResultFolder, xfpappfolder + @"\Results\", string.Empty);
            if (!Directory.Exists(Get<string>(ConfigurationSetting.PathToResultFolder)))
            {
                Directory.CreateDirectory(xfpappfolder + @"\Results\");
            }
            AddDefault(ConfigurationSetting.CookieMonsterConfigFile, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.MailRecipients, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.MailMessageSubject, string.Empty, "semicolon seperated recipient list");
            AddDefault(ConfigurationSetting.MailSMTPServer, string.Empty,
                "SMTP server address used to send emails from the application");
            AddDefault(ConfigurationSetting.MailSMTPPort, "0", "Port number on the SMTP server to talk to");
            AddDefault(ConfigurationSetting.MailSMTPEnableSSL, "False",
                "Use secure scocket layer or not");
            AddDefault(ConfigurationSetting.SendNotificationEmails, "True", "Mail an assay's notification list as the assay changes state");
            AddDefault(ConfigurationSetting.FeatureTrackChangesIsEnabled, "False",
                "Turn on or off tracking of changes.");
            AddDefault(ConfigurationSetting.FeatureEnhancedViewsIsEnabled, "False",
               "Turn on or off enhanced views.");
            AddDefault(ConfigurationSetting.FeatureAutomationIsEnabled, "False",
               "Turn on or off automating XFe.");
            AddDefault(ConfigurationSetting.ServiceRecommendationInMonths, "12",
               "Next service notification in months");

            AddDefault(ConfigurationSetting.Instrument1UseDHCP, "True", string.Empty);
            AddDefault(ConfigurationSetting.Instrument1IPAddress, "0.0.0.0", string.Empty);
            AddDefault(ConfigurationSetting.Instrument1SubnetMask, "255.255.255.0", string.Empty);
            AddDefault(ConfigurationSetting.Instrument1Gateway, "0.0.0.0", string.Empty);
            AddDefault(ConfigurationSetting.Instrument1DNSServer, "0.0.0.0", string.Empty);
            AddDefault(ConfigurationSetting.Instrument1Port, "1", string.Empty);
            AddDefault(ConfigurationSetting.UseNetworkTime, "False", "Whether to use a network time server to manage the system date/time");
            AddDefault(ConfigurationSetting.NetworkTimeServer, string.Empty, "The time server address to use for synchronizing the system date/time");

            AddDefault(ConfigurationSetting.ConnectionStatus, "False", string.Empty);

            AddDefault(ConfigurationSetting.CurrentIPAddress, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.CurrentSubnetMask, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.CurrentGateway, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.CurrentDNS, string.Empty, string.Empty);
            AddDefault(ConfigurationSetting.UseDHCP, "false", string.Empty);
            AddDefault(ConfigurationSetting.PingServer, "www.Agilent.com", "Default ping server");
            AddDefault(ConfigurationSetting.EnableRemoteMonitoring, "true", "Enables remote monitoring on the machine");
            AddDefault(ConfigurationSetting.ResultFileNameFormat, " 0,2;1,1", "Determines the setting of the result file names on Mini");
            AddDefault(ConfigurationSetting.FirstTime, "true", "Determines if it is the first time XFp is launched");
            AddDefault(ConfigurationSetting.IsRmRecording, "false", string.Empty);
            AddDefault(ConfigurationSetting.IsNewFilterPosition, "false", string.Empty);
            AddDefault(ConfigurationSetting.XfpGasCycleRegularEnable, "true", string.Empty);
            AddDefault(ConfigurationSetting.XfpGasCyclePrestartEnable, "true", string.Empty);
            AddDefault(ConfigurationSetting.XfpGasCyclePreequilibrateEnable, "true", string.Empty);
            AddDefault(ConfigurationSetting.XfpGasCyclePreAssayEnable, "true", string.Empty);
            AddDefault(ConfigurationSetting.Analyzer_SerialNumberToReset, string.Empty, "Serial number written back to the instrument after a firmware load");

            #region Default logging directories for Config, Diag, and Audit

            // Relative names with forward slashes, for which no folder is created here.
            AddDefault(ConfigurationSetting.PathToConfigLogFolder, @"Default/", string.Empty);
            AddDefault(ConfigurationSetting.PathToTemplateLogsFolder, @"Templates/", string.Empty);
            AddDefault(ConfigurationSetting.PathToCalibrationLogsFolder, @"Calibration Data/", string.Empty);
            AddDefault(ConfigurationSetting.PathToAssayLogsFolder, @"Assays/", string.Empty);
            AddDefault(ConfigurationSetting.PathToDiagLogFolder, @"Runtime/", string.Empty);
            AddDefault(ConfigurationSetting.PathToCatalogLogsFolder, @"Catalog/", string.Empty);
            AddDefault(ConfigurationSetting.PathToAuditLogFolder, @"Audit/", string.Empty);
            AddDefault(ConfigurationSetting.PathToQCAssayLogsFolder, @"QCAssays/", string.Empty);
            #endregion
        }

        /// <summary>
        /// Also called by the timer handler, which holds LockObj around it. A missing data
        /// directory is created as in the constructor. When no file exists, the table in memory is
        /// left untouched.
        /// </summary>
        public void Reload()
        {
            try
            {
                // If the database directory does not exist, create it
                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }

                // If the database file exists, open it and load it into the DataSet
                if (File.Exists(DatabeseFileName))
                {
                    // Cleared first so rows removed from the file do not survive in memory. If
                    // ReadXml fails, the table in memory is kept as it is.
                    var loaded = new Xfe.Services.Configuration.XfeConfiguration();
                    loaded.ReadXml(DatabeseFileName);
                    _data.Clear();
                    _data.Merge(loaded);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Returns "" for a name with no default. _defaults is null until OnImportsSatisfied has
        /// called LoadDefaults.
        /// </summary>
        public string GetDefault(ConfigurationSetting setting)
        {
            if (_defaults.ContainsKey(setting.ToString()))
            {
                return _defaults[setting.ToString()].DefaultValue;
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// String-keyed version of the lookup above, also returning "" when the name has no
        /// default.
        /// </summary>
        public string GetDefault(string setting)
        {

            if (_defaults.ContainsKey(setting))
            {
                return _defaults[setting.ToString()].DefaultValue;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Stores the enum name as the key; the ConfigDefault member is spelled Decription and used
        /// under that name.
        /// </summary>
        private void AddDefault(ConfigurationSetting setting, string defaultValue, string description)
        {
            _defaults.Add(setting.ToString(), new ConfigDefault { DefaultValue = defaultValue, Decription = description });
        }

        /// <summary>
        /// Writes each default whose stored value reads as null, together with its description. The
        /// three-argument Set passes setModified true, so these new rows are stored with
        /// SettingModified "true". Each Set writes the whole file and may add an audit entry, so N
        /// missing settings give N writes. The ContainsKey checks always pass because the keys come
        /// from _defaults itself.
        /// </summary>
        private void Initialize()
        {
            var uninitialized = _defaults.Keys.Where(setting => Get<string>(setting) == null);
            foreach (var setting in uninitialized)
            {
                Set(setting, _defaults.ContainsKey(setting) ? _defaults[setting].DefaultValue : string.Empty, _defaults.ContainsKey(setting) ? _defaults[setting].Decription : string.Empty);
            }
        }

        /// <summary>
        /// Runs when change tracking is off. A change in the executing assembly's file version
        /// makes the parts fix their defaults and resets the tray limits. Three stored flags can
        /// also trigger resets or more part fixes. If anything changed, the instrument
        /// configuration is saved.
        /// </summary>
        private void FixDefaults()
        {
            var changed = true;
            var fixDefaults = false;
            var saveSettings = false;

            var xfpversion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            if (Get<string>(ConfigurationSetting.Version) != xfpversion)
            {
                fixDefaults = true;
                var setting = ConfigurationSetting.Version;
                // The version is written with setModified false, so updating it never flags it as
                // modified.
                Set(setting.ToString(), xfpversion, string.Empty, false);
                saveSettings = true;
            }

            if (fixDefaults)
            {
                foreach (var configurationPart in configurationParts)
                {
                    // changed stays true, so saveSettings becomes true whenever any part reports
                    // that it changed something.
                    if (configurationPart.FixDefaults(this))
                        saveSettings |= changed;
                }

                // After every version change, the tray target temperature limits are reset to 42 and 16 without
                // flagging them as modified, which overrides any stored values.
                var setting3 = ConfigurationSetting.TrayTargetTemperatureMax;
                var settingMax = "42";
                var settingDesMax = "Maximum tray target temperature in degree centegrade";
                Set(setting3.ToString(), settingMax, settingDesMax, false);

                var setting2 = ConfigurationSetting.TrayTargetTemperatureMin;
                var settingMin = "16";
                var settingDesMin = "Minimum tray target temperature in degree centegrade";
                Set(setting2.ToString(), settingMin, settingDesMin, false);

            }

            // While IgnorePPR reads true (its default is "True"), BufferCapacity is reset to "0.0"
            // and IgnorePPR is set to "False", so this runs once for a given stored table. These
            // Set calls mark both settings as modified and blank their descriptions.
            if (Get<bool>(ConfigurationSetting.IgnorePPR))
            {
                Set(ConfigurationSetting.BufferCapacity, "0.0", "");
                Set(ConfigurationSetting.IgnorePPR, "False", "");
                saveSettings = true;
            }

            // Same one-time reset for the PER settings: BufferFactor becomes "0" and IgnorePER
            // becomes "False".
            if (Get<bool>(ConfigurationSetting.IgnorePER))
            {
                Set(ConfigurationSetting.BufferFactor, "0", "");
                Set(ConfigurationSetting.IgnorePER, "False", "");
                saveSettings = true;
            }
            // This class never clears FixDefaultsVersion1 (default "True"), so while it stays true
            // the parts fix their defaults on every start, and a second time when the version has
            // changed.
            if (Get<bool>(ConfigurationSetting.FixDefaultsVersion1))
            {
                foreach (var configurationPart in configurationParts)
                {
                    if (configurationPart.FixDefaults(this))
                        saveSettings |= changed;
                }
            }
            // Same as above for FixDefaultsVersion2; with both flags and a version change, each
            // part's FixDefaults runs three times.
            if (Get<bool>(ConfigurationSetting.FixDefaultsVersion2))
            {
                    foreach (var configurationPart in configurationParts)
                    {
                        if (configurationPart.FixDefaults(this))
                            saveSettings |= changed;
                    }
             }
            // This saves through the instrument settings provider. The configuration file itself
            // was already written by each Set.
            if (saveSettings)
            {
                SaveInstrumentConfigurationData();
            }
        }

        // This adds the settings changed to the audit trail - when tracking of changes is enabled.
        public void AddEntryToAuditTrail(string component, string property, string existingValue, string newValue)
        {
            // Set calls this while holding LockObj; the nested Get takes the same lock again on
            // the same thread.
            if (!Get<bool>(ConfigurationSetting.FeatureTrackChangesIsEnabled))
                return;
            // For example, the description reads "Property MaxRecentResults changed from 50  to
            // 60", with two spaces before "to". Queue is false on every entry created here.
            var entry = new AuditTrailEntry
            {
                TimeStamp = DateTime.Now,
                Component = component,
                Description = string.Format("Property {0} changed from {1}  to {2}", property, existingValue, newValue),
                Queue = false,
            };
            AuditTrailManager.AddAuditTrailEntry(entry);
        }

        /// <summary>
        /// LoadDefaults must run before Initialize, which reads _defaults, and both need
        /// configurationParts, which is set only by this point. With change tracking on,
        /// FixDefaults is skipped and a handler for the compliance connection event is subscribed
        /// instead.
        /// </summary>
        public void OnImportsSatisfied()
        {
            LoadDefaults();
            Initialize();
            if (Get<bool>(ConfigurationSetting.FeatureTrackChangesIsEnabled))
                EventAggregator.GetEvent<ComplianceServiceConnectionEvent>()
                    .Subscribe(LoadConfig);
            else
                FixDefaults();
        }

        /// <summary>
        /// Ignores every event type except LoggedIn; for a login it only writes a trace message.
        /// </summary>
        private void LoadConfig(ComplianceConnectionEventData obj)
        {
            if (obj.EventType != ComplianceConnectionEventType.LoggedIn)
                return;
            TraceHelper.WriteInfo("LoadConfig; Received login notification. Setting defaults.");
        }
        #endregion
    }

}
