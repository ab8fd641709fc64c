/*
 * Appends audit log entries as tab-separated text lines to one data file in a folder derived from
 * the application's common data path. The constructor works out that path and creates the folder,
 * so DataFile is set before AddAuditLogEntry can run. Each entry opens the file in append mode,
 * writes a single line and closes it again. Write errors are passed to ExceptionHelper instead of
 * reaching the caller. The MEF export is shared, so every importer gets the same instance and the
 * same file.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel.Composition;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Constants;
using MIRONO.Infrastructure.Diagnostics;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File
{
    [Export(typeof(IAuditLogFileManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class AuditLogFileManager : IAuditLogFileManager
    {
        public static Object SettingsLock = new Object();
        private ObservableCollection<AuditLogEntry> logEntries = new ObservableCollection<AuditLogEntry>();
        /// <summary>
        /// Number of spaces that replace each tab inside Details.
        /// </summary>
        private const int tabLength = 1;


        protected string DataFile { get; private set; }
        public ObservableCollection<AuditLogEntry> LogEntries
        {
            get
            {
                return logEntries;
            }
        }
        public string LogFilePath { get { return DataFile; } }

        protected IEventAggregator EventAggregator { get; set; }
        protected IConfigurationService ConfigurationService { get; set; }

        [ImportingConstructor]
        public AuditLogFileManager(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            this.EventAggregator = eventAggregator;
            this.ConfigurationService = configurationService;
            SetDataFile();
        }

        public void AddAuditLogEntry(AuditLogEntry logEntry)
        {
            if (logEntry == null)
            {
                return;
            }
            try
            {
                using (StreamWriter sw = System.IO.File.AppendText(this.DataFile))
                {
                    string tab = new string(' ', tabLength);
                    // Tabs in Details become spaces, so each line keeps exactly three
                    // tab-separated fields: for example, Details "a\tb" is written as "a b".
                    sw.WriteLine("{0}\t{1}\t{2}", logEntry.TimeStamp.ToString("G"),
                                                                     logEntry.ProcessItem,
                                                                     logEntry.Details.Replace("\t", tab));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void SetDataFile()
        {
            // CommonAppDataPath ends in company, product and version folders; going up two parents
            // gives the company-level folder.
            DirectoryInfo hiveBase = new DirectoryInfo(Application.CommonAppDataPath).Parent.Parent;
            string hiveDataPath = hiveBase.FullName + "\\_sh\\";
            // AppendText creates a missing file but not a missing folder, so the folder must exist
            // first.
            if (!Directory.Exists(hiveDataPath))
            {
                Directory.CreateDirectory(hiveDataPath);
            }
            this.DataFile = hiveDataPath + "AuditLog.dat";
        }

    }
}
