/*
 * Checks the audit log file manager resolved from this project's ComposedProgram, each body run
 * through its RunInstalled. Each call writes one entry as one tab-separated line, and a write that
 * cannot succeed is swallowed.
 */
using System;
using System.IO;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using Xunit;

namespace Xfe.Services.Configuration.Tests
{
    public class AuditLogFileManagerTests
    {
        [Fact]
        public void AnEntry_IsAppendedAsOneTabSeparatedLine_TabsInTheDetailsBecomeSpaces()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var auditLog = program.Get<IAuditLogFileManager>();
                    var time = new DateTime(2024, 3, 5, 14, 7, 9);

                    auditLog.AddAuditLogEntry(new AuditLogEntry { TimeStamp = time, ProcessItem = "Calibration", Details = "Plate\tloaded", LogType = AuditLogEntryType.Calibration });
                    // A null entry writes nothing and does not throw, so the file still holds a
                    // single line.
                    auditLog.AddAuditLogEntry(null);

                    // The line holds the time in the general "G" format, then the process item,
                    // then the details with their tab turned into a space.
                    Assert.Equal(new[] { time.ToString("G") + "\tCalibration\tPlate loaded" }, System.IO.File.ReadAllLines(auditLog.LogFilePath));
                }
            });
        }

        [Fact]
        public void AFailedWrite_IsNotPassedToTheCaller()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new ComposedProgram())
                {
                    var auditLog = program.Get<IAuditLogFileManager>();
                    // A directory at the log file's path makes the file write fail.
                    Directory.CreateDirectory(auditLog.LogFilePath);

                    auditLog.AddAuditLogEntry(new AuditLogEntry { TimeStamp = DateTime.Now, ProcessItem = "Error", Details = "lost", LogType = AuditLogEntryType.Error });

                    // Reaching this assert shows AddAuditLogEntry caught the failure; the
                    // directory is left in place.
                    Assert.True(Directory.Exists(auditLog.LogFilePath));
                }
            });
        }
    }
}
