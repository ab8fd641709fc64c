/*
 * Starts the installer at the given path in its own folder, then shuts down the WPF application
 * with the default exit code so that the installer runs after the program has gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;

namespace Mirono.Services.Update
{
    public class DesktopUpdateRunner : IRunUpdates
    {

        public void RunUpdate(string targetpath)
        {
            try
            {
                string workingDir = System.IO.Path.GetDirectoryName(targetpath);
                string fileName = System.IO.Path.GetFileName(targetpath);

                Process myproc = new Process();
                myproc.StartInfo.WorkingDirectory = workingDir;
                myproc.StartInfo.FileName = fileName;
                myproc.Start();

                // This is reached only if Start returned without throwing. A failed launch is
                // logged and rethrown instead, so the application is not shut down.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(String.Format("RunUpdate; Unable to launch installer at {0}: {1}", targetpath, ex));
                throw;
            }
        }
    }
}
