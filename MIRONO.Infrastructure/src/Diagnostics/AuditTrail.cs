// "Class Audit Trail Entry"

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CommonServiceLocator;

using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// A plain record of one audit event. The constructor fills HostName with the local DNS host
    /// name, so it is set even when callers never assign it.
    /// </summary>
    public class AuditTrailEntry
    {
        public AuditTrailEntry() { HostName = System.Net.Dns.GetHostName(); }

        public EventType AuditTrailType { get; set; }
        public DateTime TimeStamp { get; set; }
        public String UserId { get; set; }
        public String Description { get; set; }
        public string Component { get; set; }
        public String Category { get; set; }
        public String HostName { get; set; }
        public Boolean IsNew { get; set; }
        public String Message { get; set; }
        public String Reason { get; set; }
        public Boolean Reviewed { get; set; }
        public Int32 EntityVersion { get; set; }
        // Optional
        public String SwVersion { get; set; }
        public String SwName { get; set; }
        public String InstrumentName { get; set; }
        public String InstrumentType { get; set; }
        public String ID { get; set; }
        public string ReviewedBy { get; set; }
        public DateTime ReviewTime{ get; set; }
        public string ReviewComment{ get; set; }
        /// <summary>
        /// The attribute applies to Queue, the next property, so the queued flag is left out of XML
        /// serialization.
        /// </summary>
        [XmlIgnore]

        public Boolean Queue { get; set; }
    }
    /// <summary>
    /// Static entry point for audit records. An entry is either held in an in-memory queue for
    /// per-component lookup or sent to the compliance service's audit provider after the user is
    /// resolved. Both paths need a configuration service with UseAuditTrail enabled.
    /// </summary>
    public class AuditTrailManager
    {
        const int tabLength = 1;
        private static object TrailLock = new object();
        private static object TrailFileLock = new object();
        static private IConfigurationService _configurationService;
        static private IUserManager _userManager;
        static private IXfeComplianceService _complianceService;

        /// <summary>
        /// Takes the folder from XfeSettings. When the current process is named "XFe_Utility",
        /// "Desktop" in the path is replaced by "Controller", so a path like ...\Desktop\Data
        /// becomes ...\Controller\Data.
        /// </summary>
        static private String ApplicationDataFolder
        {
            get
            {
                String Process = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                Boolean IsUtilityStart = false;
                if (Process == "XFe_Utility")
                {
                    IsUtilityStart = true;
                }

                String path = XfeSettings.ApplicationDataFolder;
                if (IsUtilityStart)
                {
                    if (path.Contains(@"Desktop"))
                    {
                        path = path.Replace(@"Desktop", @"Controller");
                    }
                }
                return path;
            }
        }

        /// <summary>
        /// Computed once when the class is first used: two directory levels above the data folder,
        /// plus \_sh\AuditTrail.dat. For example, C:\A\B\C gives C:\A\_sh\AuditTrail.dat. The
        /// folder must therefore have at least two parent levels.
        /// </summary>
        static private String AuditFilePath = new System.IO.DirectoryInfo(ApplicationDataFolder).Parent.Parent.FullName + @"\_sh\AuditTrail.dat";
        /// <summary>
        /// Holds only entries added with Queue set. Every read and write of it takes TrailLock.
        /// </summary>
        static private ObservableCollection<AuditTrailEntry> trailEntries = new ObservableCollection<AuditTrailEntry>();

        /// <summary>
        /// Each service property resolves from the service locator on its first read and caches the
        /// result in its static field. The setter lets an importer or a test supply an instance
        /// directly.
        /// </summary>
        [Import]
        static private IConfigurationService ConfigurationService
        {
            get
            {
                return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>());
            }
            set
            {
                _configurationService = value;
            }
        }
        
        [Import]
        static private IUserManager UserManager
        {
            get
            {
                return _userManager ?? (_userManager = ServiceLocator.Current.GetInstance<IUserManager>());
            }
            set
            {
                _userManager = value;
            }
        }
        
        [Import]
        static private IXfeComplianceService ComplianceService
        {
            get
            {
                return _complianceService ?? (_complianceService = ServiceLocator.Current.GetInstance<IXfeComplianceService>());
            }
            set
            {
                _complianceService = value;
            }
        }

        /// <summary>
        /// Matches Component with a case-sensitive ordinal compare and orders the results by time
        /// stamp. The copy is made under the lock, so the caller's list does not change when the
        /// queue changes later.
        /// </summary>
        static public IList<AuditTrailEntry> GetTrailEntriesForComponent(string component)
        {
            lock (TrailLock)
            {
                var sel = from x in trailEntries
                          where String.CompareOrdinal(x.Component, component) == 0
                          orderby x.TimeStamp
                          select x;
                return sel.ToList();
            }
        }

        /// <summary>
        /// The checks run in a fixed order: the service and setting gate, then a null entry, then
        /// queued entries, which return before any user is resolved. Only then is the user resolved
        /// and the entry forwarded.
        /// </summary>
        static public void AddAuditTrailEntry(AuditTrailEntry logEntry)
        {
            if (ConfigurationService is null)
                return;

            // The nullable result is compared with true, so a null result also returns.
            if (ConfigurationService?.Get<Boolean>(ConfigurationSetting.UseAuditTrail)!=true)
                return;

            if (logEntry == null)
                return;
            if (logEntry.Queue)
            {
                lock (TrailLock)
                {
                    trailEntries.Add(logEntry);
                }
                return; // Store in queue.
            }

            // A user manager that reports "not logged in" overrides any UserId the caller
            // supplied. If there is no user manager, the comparison is false and UserId is left as
            // it was.
            if (UserManager?.IsLoggedIn == false)
            {
                logEntry.UserId = "Error - No logged in user for Audit Trail";
            }

            if (String.IsNullOrEmpty(logEntry.UserId))
            {
                logEntry.UserId = UserManager?.CurrentUser;
            }


           
            if (String.IsNullOrEmpty(logEntry.UserId))
            {
                logEntry.UserId = "Error - No valid user for Audit Trail";
            }

            // Forwards the type name plus the text "user,component: description", for example
            // "op1,Calibration: started". If no IProvideAuditTrail provider is found, nothing is
            // recorded.
            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry(logEntry.AuditTrailType.ToString(), logEntry.UserId + "," + logEntry.Component + ": " + logEntry.Description);
        }

        /// <summary>
        /// Stamps the entry with DateTime.Now and checks the setting itself before building it; the
        /// main overload then checks it again.
        /// </summary>
        static public void AddAuditTrailEntry(string component, string description, Boolean queue = false, EventType et = EventType.System)
        {
            if (ConfigurationService is null)
                return;

            if (!ConfigurationService.Get<Boolean>(ConfigurationSetting.UseAuditTrail))
                return;

            AddAuditTrailEntry(new AuditTrailEntry()
            {                
                TimeStamp = DateTime.Now,
                Component = component,
                Description = description,
                Queue = queue,
                AuditTrailType = et
            });
        }

        /// <summary>
        /// Removes entries for the given component, plus any entry older than one day from any
        /// component. The loop runs over a copy, so removing items from the live collection is
        /// allowed, and removing an item that is already gone has no effect.
        /// </summary>
        static public void AuditTrailClear(String component)
        {
            lock (TrailLock)
            {
                foreach (var item in trailEntries.ToList())
                {
                    if (item.Component == component) trailEntries.Remove(item);
                    // Keep 1-day of Audits
                    if (item.TimeStamp < DateTime.Now.AddDays(-1)) trailEntries.Remove(item);
                }
            }
        }
    }
}
