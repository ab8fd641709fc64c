/*
 * Records audit log entries, either through a compliance audit-trail provider or as tab-separated
 * lines appended to a local data file. The constructor fixes the file path once through
 * SetDataFile, using the compliance flag as it stands at that moment. AddAuditLogEntry reads the
 * flag again on every call to choose where each entry goes. Error and Critical entries written to
 * the file are also passed to a metrics log service, once one has been assigned through
 * MetricsLogService.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Configuration
{
    [Export(typeof(IAuditLogFileManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class AuditLogFileManager : IAuditLogFileManager
    {
        /// <summary>
        /// Each tab in an entry's Details becomes this many spaces, so a tab in Details is never
        /// read as a field separator.
        /// </summary>
        private const int tabLength = 1;
        private IXfeMetricsLogService _metricsLogService;
        private const string Filename = "AuditLog.dat";

        protected string DataFile { get; private set; }
        protected string AuditTrailFile { get; private set; }

        public string LogFilePath
        {
            get
            {
                return DataFile;
            }
        }

        [Import(typeof(IXfeComplianceService))]
        protected IXfeComplianceService ComplianceService { get; set; }
        [Import(typeof(IXFEServiceProxy))]

        protected Lazy<IXFEServiceProxy> ServiceProxy { get; set; }

        protected IEventAggregator EventAggregator { get; set; }
        protected IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// When the current process is named XFe_Utility, every "Desktop" in the application data
        /// path becomes "Controller". Other processes get XfeSettings.ApplicationDataFolder
        /// unchanged.
        /// </summary>
        private static string ApplicationDataFolder
        {
            get
            {
                var processName = Process.GetCurrentProcess().ProcessName;
                var isUtility = false;
                if (processName == "XFe_Utility")
                {
                    isUtility = true;
                }

                var appDataFolder = XfeSettings.ApplicationDataFolder;

                if(isUtility && appDataFolder.Contains("Desktop"))
                {
                    appDataFolder = appDataFolder.Replace("Desktop", "Controller");
                }

                return appDataFolder;
            }
        }

        /// <summary>
        /// SetDataFile reads ConfigurationService, so that field must be assigned before the call.
        /// The metrics service starts as null, so no errors are forwarded until MetricsLogService
        /// is set.
        /// </summary>
        [ImportingConstructor]
        public AuditLogFileManager(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            EventAggregator = eventAggregator;
            ConfigurationService = configurationService;
            SetDataFile();
            _metricsLogService = null;
        }

        /// <summary>
        /// The value is cast to IXfeMetricsLogService, so an object of another type throws
        /// InvalidCastException, while null turns forwarding off again.
        /// </summary>
        public object MetricsLogService { set 
            {
                _metricsLogService = (IXfeMetricsLogService)value;
            } 
        }
        public void AddAuditLogEntry(AuditLogEntry logEntry)
        {
            if (logEntry == null)
                return;

            // Check to see if we're compliant enabled. If we are, we're finished because we're no longer using this file.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.Compliance_Enabled))
            {
                // In compliance mode the entry is written as the same three tab-separated fields,
                // but tabs in Details are left as they are. If no provider is returned the entry
                // is dropped, and a missing proxy passes a null serial.
                var storageProvider = ComplianceService.Get<IProvideAuditTrail>();
                storageProvider?.AddAuditTrailEntry(string.Format("{0:G}\t{1}\t{2}", logEntry.TimeStamp, logEntry.ProcessItem, logEntry.Details), ServiceProxy?.Value?.InstrumentSerial);
                return;
            }

            try
            {
                // The writer appends to DataFile and is disposed after one entry, so every call
                // reopens the file.
                var streamWriter = ComplianceService.Get<IProvideStorage>().AppendText(DataFile);
                using (streamWriter)
                {
                    // Replace tabs with spaces, because tab is a field separator and we don't want to worry about escaping it.
                    string tab = new string(' ', tabLength);
                    streamWriter.WriteLine("{0}\t{1}\t{2}",
                        logEntry.TimeStamp.ToString("G"), // general date and time format.
                        logEntry.ProcessItem,
                        logEntry.Details.Replace("\t", tab));

                    // Error and Critical entries reach the metrics service only after their line
                    // has been written.
                    if (logEntry.LogType == AuditLogEntryType.Error || logEntry.LogType == AuditLogEntryType.Critical)
                    {
                        _metricsLogService?.WriteError(logEntry.TimeStamp, logEntry.Details);
                    }
                }

            }
            catch (Exception e)
            {
                // Failures to open or write the file end here and are not rethrown, so the caller
                // never learns the entry was lost.
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// In compliance mode the configured directory is joined to the file name with no separator
        /// added. Otherwise the file goes in a _sh folder two levels above the application data
        /// folder, which is created if missing. For example, C:\A\B\C gives C:\A\_sh\AuditLog.dat.
        /// </summary>
        private void SetDataFile()
        {
            if (ConfigurationService.Get<bool>(ConfigurationSetting.Compliance_Enabled))
            {
                DataFile = $"{ConfigurationService.Get<string>(ConfigurationSetting.Compliance_Directory)}{AuditLogFileManager.Filename}";
            }
            else
            {

                var directoryInfo = new DirectoryInfo(ApplicationDataFolder);
                var baseDir = $"{directoryInfo.Parent.Parent.FullName}\\_sh\\";
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }

                DataFile = $"{baseDir}{AuditLogFileManager.Filename}";
            }
        }
    }
}
