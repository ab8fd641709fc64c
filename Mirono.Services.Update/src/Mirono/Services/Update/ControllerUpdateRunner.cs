/*
 * Launches the installer at the given path as its own process, with the installer's folder as
 * working directory, then shuts down the WPF application with a special exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace Mirono.Services.Update
{
    public class ControllerUpdateRunner : IRunUpdates
    {
        /// <summary>
        /// This nonzero exit code lets an update shutdown be told apart from a normal exit code of
        /// zero.
        /// </summary>
        public const int EXIT_FOR_UPDATE = 101;

        public void RunUpdate(string targetpath)
        {
            try
            {
                string workingDir = Path.GetDirectoryName(targetpath);
                string fileName = Path.GetFileName(targetpath);

                Process myproc = new Process();
                myproc.StartInfo.WorkingDirectory = workingDir;
                myproc.StartInfo.FileName = fileName;
                myproc.Start();
                System.Windows.Application.Current.Shutdown(EXIT_FOR_UPDATE);
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(String.Format("RunUpdate; Unable to launch installer at {0}: {1}", targetpath, ex));
                // Shutdown only runs after a successful Start; a failed launch is logged and
                // rethrown, and the application keeps running.
                throw;
            }
        }
    }
}
