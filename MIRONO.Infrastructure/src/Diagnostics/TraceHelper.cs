/*
 * Writes the program's trace messages through log4net to a rolling log file. Initialize adds the
 * file appender only once, however often it is called, and opens the root logger to debug level.
 * Each Write method builds its message only when its level is enabled. Stop flushes and shuts
 * log4net down and clears the appender, so a later Initialize adds a new one.
 */
using System;
using System.Globalization;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// The program's trace log over log4net. Messages are format strings with arguments; Initialize
    /// adds a rolling file appender writing to LogFileName, Stop shuts logging down.
    /// </summary>
    public static class TraceHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TraceHelper));
        /// <summary>
        /// Null until Initialize adds the appender, and null again after Stop. This check keeps a
        /// second Initialize from adding a second appender.
        /// </summary>
        private static RollingFileAppender _fileAppender;

        /// <summary>The trace log file: XfeTrace.log in the Logs folder of the program's data folder.</summary>
        public static string LogFileName { get; set; } = Path.Combine(XfeSettings.AppDirectory, "Logs", "XfeTrace.log");

        public static void Initialize()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(TraceHelper).Assembly);
            if (_fileAppender == null)
            {
                // The Logs folder may not exist yet, and CreateDirectory does nothing when it
                // already does.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));
                PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
                layout.ActivateOptions();
                // The file rolls at 10 MB and up to five older files are kept. The minimal lock
                // holds the file only while a message is written.
                _fileAppender = new RollingFileAppender
                {
                    File = LogFileName,
                    AppendToFile = true,
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "10MB",
                    Layout = layout,
                    LockingModel = new FileAppender.MinimalLock()
                };
                _fileAppender.ActivateOptions();
                hierarchy.Root.AddAppender(_fileAppender);
            }
            hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;
        }

        public static void Stop()
        {
            FlushLog();
            LogManager.Shutdown();
            _fileAppender = null;
        }

        public static void FlushLog()
        {
            foreach (IAppender appender in LogManager.GetRepository(typeof(TraceHelper).Assembly).GetAppenders())
            {
                // The file appender (minimal lock) closes its file after each message: flushing that stream throws.
                (appender as BufferingAppenderSkeleton)?.Flush();
            }
        }

        public static void WriteDebug(string format, params object[] args)
        {
            if (Log.IsDebugEnabled) Log.Debug(Format(format, args));
        }

        public static void WriteInfo(string format, params object[] args)
        {
            if (Log.IsInfoEnabled) Log.Info(Format(format, args));
        }

        public static void WriteWarning(string format, params object[] args)
        {
            if (Log.IsWarnEnabled) Log.Warn(Format(format, args));
        }

        public static void WriteError(string format, params object[] args)
        {
            if (Log.IsErrorEnabled) Log.Error(Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is returned unchanged, so braces in a plain message are
            // never read as placeholders.
            if (args == null || args.Length == 0) return format;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A message whose format does not match its arguments is still logged. For
                // example, "Value {1}" with the single argument 5 becomes "Value {1} 5".
                return format + " " + string.Join(", ", args);
            }
        }
    }
}
