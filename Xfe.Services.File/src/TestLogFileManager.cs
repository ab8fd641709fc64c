using System;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File
{
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using System.IO;

    /// <summary>
    ///   The test log file manager.
    /// </summary>
    [Export(typeof(ITestLogFileManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TestLogFileManager : ITestLogFileManager
    {
        #region Constants and Fields

        /// <summary>
        ///   A common lock available to all instances of <see cref="TestLogFileManager" />
        /// </summary>
        public static object SettingsLock = new object();

        /// <summary>
        ///   The log entries
        /// </summary>
        private readonly ObservableCollection<AuditLogEntry> logEntries = new ObservableCollection<AuditLogEntry>();

        /// <summary>
        /// Width of the spaces that replace tabs inside a result description, so each log line
        /// keeps exactly five tab-separated columns.
        /// </summary>
        private const int tabLength = 1;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TestLogFileManager"/> class.
        /// </summary>
        /// <param name="eventAggregator">
        /// The event aggregator.
        /// </param>
        /// <param name="configurationService">
        /// The configuration service.
        /// </param>
        [ImportingConstructor]
        public TestLogFileManager(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            this.EventAggregator = eventAggregator;
            this.ConfigurationService = configurationService;

            // Resolving the path here creates the log folder during construction, before any entry
            // is written.
            this.SetDataFile();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the log entries.
        /// </summary>
        public ObservableCollection<AuditLogEntry> LogEntries
        {
            get
            {
                return this.logEntries;
            }
        }

        /// <summary>
        /// Gets the log file path.
        /// </summary>
        /// <returns>
        /// The log file path.
        /// </returns>
        public string LogFilePath
        {
            get
            {
                return this.DataFile;
            }
        }

        /// <summary>
        ///   Gets or sets the DataFile property.
        /// </summary>
        protected string DataFile { get; private set; }

        /// <summary>
        ///   Gets or sets the EventAggregator property.
        /// </summary>
        protected IEventAggregator EventAggregator { get; set; }

        /// <summary>
        ///   Gets or sets the ConfigurationService property.
        /// </summary>
        protected IConfigurationService ConfigurationService { get; set; }
        #endregion

        #region Public Members

        /// <summary>
        /// The add test log entry.
        /// </summary>
        /// <param name="logEntry">
        /// The log entry.
        /// </param>
        public void AddTestLogEntry(TestLogEntry logEntry)
        {
            // arg check            
            if (logEntry == null)
            {
                // A null entry is ignored silently rather than treated as an error.
                return;
            }

            // Write failures go to the exception handler and are not rethrown, so a missed log
            // line does not stop the caller.
            try
            {
                // write testlog entry to file
                using (var file = System.IO.File.AppendText(this.DataFile))
                {
                    var tabSpace = new string(' ', tabLength);
                    // ResultDescription must not be null, or Replace throws and the entry is lost
                    // through the catch below.
                    file.WriteLine("{0} \t {1} \t {2} \t {3} \t {4}", logEntry.TimeStamp.ToString("G"), logEntry.EndTime.ToString("G"), logEntry.TestName, logEntry.Result.ToString(), logEntry.ResultDescription.Replace("\t", tabSpace));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Places the log two levels above the application data folder, under "_sh"; this assumes
        /// that folder has at least two parents, or Parent returns null and this throws.
        /// </summary>
        private void SetDataFile()
        {
            var folder = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName + "\\_sh\\"; 

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            this.DataFile = folder + "TestLog.dat";
        }
    }
}
