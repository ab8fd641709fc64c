using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// Where the program's exceptions go: every one is written to the trace log; ShowException and
    /// CriticalException also show the exception window when dialogs are on (the running program turns
    /// them on). Also gathers the process, module and memory details that error reports carry.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>The Data key under which an exception carries a message for the user.</summary>
        public const string usermessageTag = "UserMessage";

        /// <summary>Whether ShowException and CriticalException open the exception window.</summary>
        public static bool ShowDialogs { get; set; }

        public static void HandleException(this Exception exception)
        {
            HandleException(exception, null);
        }

        public static void HandleException(Exception exception, string context)
        {
            if (exception == null) return;
            TraceHelper.WriteError("{0}{1}", string.IsNullOrEmpty(context) ? string.Empty : context + ": ", GetMessageText(exception));
        }

        public static void ShowException(this Exception exception)
        {
            HandleException(exception);
            if (ShowDialogs && exception != null) ExceptionWindow.ShowMessage(exception);
        }

        public static void CriticalException(Exception exception)
        {
            HandleException(exception, "Critical");
            TraceHelper.FlushLog();
            if (ShowDialogs && exception != null) ExceptionWindow.ShowMessage(exception);
        }

        /// <summary>An exception that is expected and swallowed on purpose; only traced at debug level.</summary>
        public static void Ignore(Exception exception)
        {
            if (exception != null) TraceHelper.WriteDebug("Ignored: {0}", exception.Message);
        }

        /// <summary>The exception's type, message and stack, then each inner exception's.</summary>
        public static string GetMessageText(Exception exception)
        {
            StringBuilder text = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (text.Length > 0) text.AppendLine("--- Inner exception ---");
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
                if (current.StackTrace != null) text.AppendLine(current.StackTrace);
            }
            return text.ToString();
        }

        public static string GetModules()
        {
            StringBuilder text = new StringBuilder(Environment.NewLine + "Loaded assemblies:" + Environment.NewLine);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.FullName))
            {
                text.AppendLine(assembly.FullName);
            }
            return text.ToString();
        }

        public static string GetRunningProcesses()
        {
            StringBuilder text = new StringBuilder(Environment.NewLine + "Running processes:" + Environment.NewLine);
            foreach (Process process in Process.GetProcesses().OrderBy(p => p.ProcessName))
            {
                text.AppendLine(string.Format("{0} ({1})", process.ProcessName, process.Id));
            }
            return text.ToString();
        }

        /// <summary>The memory the process has reserved and the memory the collector counts as in use, in MB.</summary>
        public static void GetMemoryStatus(out string totalMemory, out string availableMemory)
        {
            Process current = Process.GetCurrentProcess();
            totalMemory = string.Format("{0:F1} MB", current.WorkingSet64 / 1048576.0);
            availableMemory = string.Format("{0:F1} MB", (current.WorkingSet64 - GC.GetTotalMemory(false)) / 1048576.0);
        }

        public static TimeSpan GetSystemUpTime()
        {
            return TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
        }

        /// <summary>Writes the process's details, loaded modules and running processes to a file for a service report.</summary>
        public static void CreateDumpFile(string fileName)
        {
            string totalMemory, availableMemory;
            GetMemoryStatus(out totalMemory, out availableMemory);
            File.WriteAllText(fileName, string.Format("{0} at {1}, memory {2}, available {3}{4}{5}",
                Process.GetCurrentProcess().ProcessName, DateTime.Now, totalMemory, availableMemory, GetModules(), GetRunningProcesses()));
        }
    }
}
