/*
 * Static helpers around System.Diagnostics.Process that log through TraceHelper before finding,
 * killing, starting or waiting on processes. Kill, BringToFront and StartAndWait pass exceptions
 * to ExceptionHelper; only StartAndWait then rethrows them, and the Start overloads do neither.
 */
using MIRONO.Infrastructure.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MIRONO.Infrastructure.Helpers
{
    public class ProcessHelper
    {
        public static void BringToFront(string appName)
        {
            try
            {
                TraceHelper.WriteDebug("BringToFront; {0}", appName);
                Process[] processes = Process.GetProcesses();
                foreach (Process item in processes)
                {
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e, appName);
            }
        }

        public static void Kill(string appName)
        {
            try
            {
                TraceHelper.WriteDebug("Kill; {0}", appName);
                Process[] processes = Process.GetProcesses();
                foreach (Process item in processes)
                {
                    // Substring match on the process name, so any process whose name contains
                    // appName is killed; an exception from one stops the whole scan.
                    if (item.ProcessName.Contains(appName))
                        item.Kill();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e, appName);
            }
        }

        public static Process Start(String name)
        {
            TraceHelper.WriteInfo("Start; {0}", name);
            return Process.Start(new ProcessStartInfo(name));
        }

        public static Process Start(String name, String args)
        {
            TraceHelper.WriteInfo("Start; {0} {1}", name, args);
            return Process.Start(new ProcessStartInfo(name, args));
        }
        public static String StartAndWait(String name, String args)
        {
            String outTxt = String.Empty;
            try
            {
                if (!File.Exists(name))
                    ExceptionHelper.CriticalException(new Exception("Application does not exist - " + name));
                TraceHelper.WriteInfo("StartAndWait; {0} {1}", name, args);
                // Output redirection requires UseShellExecute off; no window is created for the
                // child.
                var proc = Process.Start(new ProcessStartInfo(name, args) { CreateNoWindow = true, RedirectStandardOutput = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                try
                {
                    // Polls up to 19 times with growing sleeps of 100, 200 … 1900 ms, about 19
                    // seconds in all, leaving early once the process has exited.
                    for (int i = 1; i < 20; i++)
                    {
                        if (proc != null && proc.HasExited)
                            break;
                        Thread.Sleep(100 * i); //We'll wait .1 second, then .2, then .3...
                    }

                    // Reads all standard output after the wait; ReadToEnd blocks until the child
                    // closes the stream.
                    if (proc != null) outTxt = proc.StandardOutput.ReadToEnd();
                }
                finally
                {
                    proc.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex, name);
                // Rethrows the original exception, keeping its stack trace, after logging.
                throw;
            }
            return outTxt;
        }

        public static Process ShellExecute(String name)
        {
            TraceHelper.WriteInfo("ShellExecute; {0}", name);
            // Shell execution lets the system open documents or other non-executable targets with
            // their associated programs.
            return Process.Start(new ProcessStartInfo(name) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal });
        }
    }
}
