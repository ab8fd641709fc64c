/*
 * Accepts TestLogEntry records and exposes the log file path.
 */
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface ITestLogFileManager
    {
        void AddTestLogEntry(TestLogEntry logEntry);
        string LogFilePath { get; }
    }
}
