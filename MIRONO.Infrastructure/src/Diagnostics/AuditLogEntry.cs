/*
 * Holds one audit log record (time stamp, process item, details and entry type) and derives a
 * display label and a severity level from the entry type. The machine name and application name
 * are looked up lazily and cached in static fields, so every instance shares one lookup. Subsystem
 * is a fixed string.
 */
using System;

namespace MIRONO.Infrastructure.Diagnostics
{
    public class AuditLogEntry
    {
        public AuditLogEntry() { }

        /// <summary>
        /// Static, so it is shared by all entries; it is filled on the first read of
        /// ApplicationName and reused after that.
        /// </summary>
        private static string _applicationName;
        private static string _computerName;
        public DateTime TimeStamp { get; set; }

        public string ProcessItem { get; set; }

        public string Details { get; set; }

        public AuditLogEntryType LogType { get; set; }

        /// <summary>
        /// Maps an entry type to its display text, for example KitValidation becomes "Assay Kit
        /// Validation". Any value not listed, such as an integer cast to the enum, yields "?".
        /// </summary>
        public static string AuditLogItem(AuditLogEntryType Type)
        {
            switch (Type)
            {
                case AuditLogEntryType.AssayStart: return "Assay Start";
                case AuditLogEntryType.AssayEnd: return "Assay End";
                case AuditLogEntryType.Calibration: return "Calibration";
                case AuditLogEntryType.Connection: return "Connection";
                case AuditLogEntryType.Error: return "Error";
                case AuditLogEntryType.Maintenance: return "Maintenance";
                case AuditLogEntryType.Temperature: return "Temperature";
                case AuditLogEntryType.Test: return "Test";
                case AuditLogEntryType.Warning: return "Warning";
                case AuditLogEntryType.Export: return "Export";
                case AuditLogEntryType.KitValidation: return "Assay Kit Validation";
                
                default: return "?";
            }

        }

        #region IPropertyLogEntry Members
        public enum EventLevelType
        {
            Info, Normal, Warning, Error
        }
        /// <summary>
        /// Recomputed on every read from LogType. Error maps to Error, Warning to Warning, and
        /// assay start, assay end and calibration to Normal. Every other value, including unlisted
        /// ones, stays Info.
        /// </summary>
        public EventLevelType Level
        {
            get
            {
                EventLevelType el = EventLevelType.Info;
                switch (this.LogType)
                {
                    case AuditLogEntryType.AssayStart: el = EventLevelType.Normal; break;
                    case AuditLogEntryType.AssayEnd: el = EventLevelType.Normal; break;
                    case AuditLogEntryType.Calibration: el = EventLevelType.Normal; break;
                    case AuditLogEntryType.Connection: el = EventLevelType.Info; break;
                    case AuditLogEntryType.Error: el = EventLevelType.Error; break;
                    case AuditLogEntryType.Maintenance: el = EventLevelType.Info; break;
                    case AuditLogEntryType.Temperature: el = EventLevelType.Info; break;
                    case AuditLogEntryType.Test: el = EventLevelType.Info; break;
                    case AuditLogEntryType.Warning: el = EventLevelType.Warning; break;
                    case AuditLogEntryType.Export: el = EventLevelType.Info; break;
                    case AuditLogEntryType.KitValidation: el = EventLevelType.Info; break;
                }
                return el;
            }
        }
       

        public  string ComputerName
        {
            get
            {
                // The lookup runs again whenever the cache is null or empty. A failed lookup
                // stores null, so the next read tries again instead of keeping the failure.
                if (string.IsNullOrEmpty(_computerName))
                {
                    try
                    {
                        _computerName = System.Environment.MachineName;

                    }
                    catch (Exception)
                    {
                        _computerName = null;
                    }
                }
                return _computerName;
            }
        }

        public string ApplicationName {
            get {
                // Uses the same lazy caching as ComputerName: a failure stores null and is retried
                // on the next read.
                if (string.IsNullOrEmpty(_applicationName))
                {
                    try
                    {
                        _applicationName = AppDomain.CurrentDomain.FriendlyName;
                    }
                    catch (Exception)
                    {
                        _applicationName = null;
                    }
                }
                return _applicationName;
            }
        }
        /// <summary>
        /// Every entry reports the same constant, whichever process created it.
        /// </summary>
        public string Subsystem {
            get
            {
                return "InstrumentController";
            }
        }
        #endregion
    }
}
