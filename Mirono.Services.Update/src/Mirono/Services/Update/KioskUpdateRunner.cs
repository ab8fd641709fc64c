/*
 * Prepares a kiosk machine for update and then runs the installer. It first tries to stop the
 * kiosk Windows service and waits up to 60 seconds for it to stop. It then launches the installer
 * with an argument that forces a reboot, and hides and shuts down the WPF application. If the
 * service cannot be stopped, the error is only logged. A failed launch is logged and passed to the
 * exception helper rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;

namespace Mirono.Services.Update
{
    public class KioskUpdateRunner : IRunUpdates
    {
        public void RunUpdate(string targetpath)
        {
            //Stop kiosk service
            try
            {
                using (var sc = new ServiceController()) {
                    sc.ServiceName = "Seahorse Kiosk Service";
                    sc.Stop();
                    // WaitForStatus throws if the service has not stopped within 60 seconds. The
                    // catch below logs that failure and lets the install go ahead.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception )
            {
                TraceHelper.WriteError("RunUpdate; Unable to stop Kiosk Service. Will try update anyway.");
            }

            try
            {
                string workingDir = Path.GetDirectoryName(targetpath);
                string fileName = Path.GetFileName(targetpath);

                Process myProc = new Process();
                myProc.StartInfo.WorkingDirectory = workingDir;
                // With UseShellExecute false, the process is started from the full target path
                // rather than from the bare file name.
                myProc.StartInfo.FileName = targetpath;
                myProc.StartInfo.UseShellExecute = false;
                myProc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                myProc.StartInfo.Arguments = "/v\"FORCE_REBOOT=1\"";
                myProc.Start();

                System.Windows.Application.Current.MainWindow.Hide();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(String.Format("RunUpdate; Unable to launch installer at {0}: {1}", targetpath, ex));
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
