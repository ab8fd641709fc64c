using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Auditing log manager.
    /// </summary>
    public interface IAuditLogFileManager
    {
        /// <summary>
        /// Sets the metrics log service.
        /// </summary>
        /// <value>The metrics log service.</value>
        object MetricsLogService
        {
            // The setter is write-only, so consumers cannot read the metrics log service back
            // through this interface.
            set;
        }

        /// <summary>
        /// Adds the audit log.
        /// </summary>
        /// <param name="logEntry">Audit log entry.</param>
        void AddAuditLogEntry(AuditLogEntry logEntry);

        /// <summary>
        /// Gets the log file path.
        /// </summary>
        /// <value>The log file path.</value>
        string LogFilePath
        {
            // Read-only; callers cannot move the log from here.
            get;
        }
    }
}
