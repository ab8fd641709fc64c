/*
 * Downloads a remote-support client from a configured URL, runs it hidden and takes control of its
 * dialog, reporting each stage to a callback supplied by the caller. StartSession stores the
 * callback and starts an asynchronous download to a fixed path under the local application data
 * folder. From then on, the WebClient's progress and completion events carry control forward. On
 * completion the handler disposes the client, kills running instances, starts the downloaded file
 * and waits for its dialog, reporting an error step on any failure. CloseSession clears the shared
 * callback, so a later completion does nothing, and then kills running instances.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Mirono.Service.RemoteMonitoring
{
    /// <summary>
    /// Team Viewer monitoring service that downloads team viewer from a remote server and starts it
    /// </summary>
    [Export(typeof(IRemoteMonitoringService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RemoteMonitoringService : IRemoteMonitoringService
    {
        /// <summary>
        /// The service event aggregator
        /// </summary>
        [Import]
        private IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Call back method to notify progress of remote monitoring activity
        /// </summary>
        private Action<ProgressStep, long, string> _progressCallback;

        /// <summary>
        /// Web client to download the installation application
        /// </summary>
        private WebClient _web;

        /// <summary>
        /// Method to open a remote session
        /// </summary>
        /// <param name="progressCallback">Progress CallBack</param>
        public void StartSession(Action<ProgressStep, long, string> progressCallback)
        {
            //Cancel any previous downloads if another session is requested by the UI
            if (_web != null)
            {
                // A new request replaces the running download. The handlers are detached right
                // after CancelAsync, so the cancelled download's completion event never reaches
                // this instance and cannot dispose the new client or clear _web.
                TraceHelper.WriteInfo("StartSession; Cancelling previous Team Viewer Download");
                _web.CancelAsync();
                _web.DownloadProgressChanged -= OnDownloadProgressChange;
                _web.DownloadFileCompleted -= OnDownloadFileCompleted;
                _web.Dispose();
                _web = null;
            }

            //Save the caller callback
            _progressCallback = progressCallback;

            // Failures in building the path, creating the temp file, parsing the URL (a malformed
            // setting throws UriFormatException) or starting the download are logged and reported
            // as an error step with progress 0.
            try
            {
                //The local target folder for TeamViewer
                var tvFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The download target is a file path, not a directory: the local application data
                // folder, a backslash, then the configured name. StartTeamViewerClient rebuilds
                // the same string to find the file.
                tvFolder = tvFolder + "\\" + XfeSettings.RemoteMonitoringAppName;

                //Get a temp file for TV installer download
                var tempFile = Path.GetTempFileName();

                //Download the client installation
                _web = new WebClient();
                // Both handlers are attached before the download starts, so no early progress or
                // completion event is missed.
                _web.DownloadProgressChanged += OnDownloadProgressChange;
                _web.DownloadFileCompleted += OnDownloadFileCompleted;

                var url = XfeSettings.RemoteMonitoringUrl;
                TraceHelper.WriteInfo("StartSession; RemoteMonitoringUrl: {0}", url);
                // The returned task is not awaited, so the method returns at once and the outcome
                // arrives only through the two event handlers.
                _web.DownloadFileTaskAsync(new Uri(url), tvFolder);

                //Advise the caller that the session connection is negotiating
                _progressCallback(ProgressStep.RmNegotiatingSession, 0, string.Empty);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                _progressCallback(ProgressStep.RmTvError, 0, string.Empty);
            }
        }

        /// <summary>
        /// Method to abort the download the latest TeamViewer host application
        /// </summary>
        public void CancelDownload()
        {
            //Cancel any previous downloads if another session is requested by the UI
            if (_web != null)
            {
                // Unlike in StartSession, the handlers stay attached here. The cancellation
                // therefore reaches OnDownloadFileCompleted with Cancelled set, which disposes the
                // client and reports nothing.
                TraceHelper.WriteInfo("CancelDownload; Cancelling Team Viewer Download");
                _web.CancelAsync();
            }
        }

        /// <summary>
        /// Method to close the session
        /// </summary>
        public void CloseSession()
        {
            //Cancel caller call back
            _progressCallback = null;

            //Kill any running instances of TV to close the remote session
            CloseTeamViewerInstances();
        }

        /// <summary>
        /// Kills any running instance of TV
        /// </summary>
        private void CloseTeamViewerInstances()
        {
            var i = 0;
            try
            {
                //Max 25 seconds of attempts
                for (i = 0; i < 100; i++)
                {
                    //Check if the process exists by name
                    var processes = Process.GetProcessesByName("TeamViewer");
                    // Each pass kills only the first match, then waits 250 ms. 100 passes of 250
                    // ms bound the loop to about 25 seconds, and it stops early once no process of
                    // that name remains.
                    if (processes.Length == 0)
                        break;

                    //Kill the first running instance of TeamViewer
                    processes[0].Kill();
                    // The pause gives the killed process time to exit before the name is searched
                    // again.
                    Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                //Trace the failure to fix with the service vendor
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// OnDownloadProgressChange method called when the progress value change during the team viewer download
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">DownloadProgressChangedEventArgs</param>
        private void OnDownloadProgressChange(object sender, DownloadProgressChangedEventArgs e)
        {
            // Exceptions thrown by the caller's callback are logged here rather than escaping into
            // the WebClient's event raising.
            try
            {
                //Notify progress on Main thread
                if (_progressCallback != null)
                {
                    // The division is done in double so that integer division does not truncate.
                    // For example, 512 of 2048 bytes gives 25.0 and reports 25; the cast to long
                    // drops any fraction.
                    var value = ((double)e.BytesReceived / e.TotalBytesToReceive) * 100;
                    _progressCallback(ProgressStep.RmTvDownload, (long)value, string.Empty);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// OnDownloadFileCompleted method called when the download is completed
        /// </summary>
        /// <param name="sender">Signal sender</param>
        /// <param name="e">AsyncCompletedEventArgs</param>
        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                //Dispose web client
                if (_web != null)
                {
                    // The client is released first on every outcome, so _web is already null
                    // before any callback runs and a new StartSession does not try to cancel a
                    // finished download.
                    _web.DownloadProgressChanged -= OnDownloadProgressChange;
                    _web.DownloadFileCompleted -= OnDownloadFileCompleted;
                    _web.Dispose();
                    _web = null;
                }

                //Report a failed download instead of starting the executable
                if (e.Error != null)
                {
                    // An error is checked before cancellation and is reported with -1 as the
                    // progress value, as the later failure paths also do.
                    ExceptionHelper.HandleException(e.Error);
                    if (_progressCallback != null)
                        _progressCallback(ProgressStep.RmTvError, -1, string.Empty);
                    return;
                }

                //Start TV Quick Support executable
                if (!e.Cancelled && _progressCallback != null)
                {
                    //Set download progress to 100 %
                    _progressCallback(ProgressStep.RmTvDownload, 100, string.Empty);

                    //Get temp file name from the user data
                    var tempFile = e.UserState.ToString();

                    //Close other instance if any
                    CloseTeamViewerInstances();

                    //Start the local client
                    if (!StartTeamViewerClient(tempFile))
                    {
                        // This is reached when the file is missing or no process with the expected
                        // name appeared within the wait.
                        _progressCallback(ProgressStep.RmTvError, -1, string.Empty);
                        return;
                    }

                    //Find Team Viewer Window
                    var hwnd = GetTeamViewerWindow();
                    // Instances were killed before launch, so a process found by name is taken to
                    // be the new one. The dialog wait blocks this handler for up to another 25
                    // seconds.
                    if (hwnd == IntPtr.Zero)
                    {
                        _progressCallback(ProgressStep.RmTvError, -1, string.Empty);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including one thrown by the callback, lands
                // here and is reported only if a callback is still set.
                ExceptionHelper.HandleException(ex);
                if (_progressCallback != null)
                    _progressCallback(ProgressStep.RmTvError, -1, string.Empty);
            }
        }

        /// <summary>
        /// Get the TeamViewer legacy QuickSupport window if present
        /// </summary>
        /// <returns>IntPtr, IntPtr.Zero if not found</returns>
        private IntPtr GetTeamViewerWindow()
        {
            IntPtr hwnd = IntPtr.Zero;
            int i;
            // Polls every 250 ms for up to 100 tries, about 25 seconds. Both the loop condition
            // and the break end it as soon as a handle is found.
            for (i = 0; hwnd == IntPtr.Zero && i < 100; i++)
            {
                hwnd = XfeHelper.FindWindow("#32770", "Agilent Support");
                if (hwnd != IntPtr.Zero)
                {
                    // The caller gets the handle as a decimal string with the connected step,
                    // before the window is altered.
                    _progressCallback(ProgressStep.RmTvConnected, 0, hwnd.ToString());
                    // The dialog loses its close button and two items chosen by control ID, is
                    // kept on top and is then shown.
                    XfeHelper.HideCloseButton(hwnd);
                    XfeHelper.SetWindowOnTop(hwnd);
                    XfeHelper.HideDlgItem(hwnd, 40001);
                    XfeHelper.HideDlgItem(hwnd, 40018);

                    XfeHelper.ShowWindow(hwnd, 1);
                    break;
                }

                //Wait in case the window is just opening
                Thread.Sleep(250);
            }

            // Returns IntPtr.Zero when every try fails, which the completion handler treats as an
            // error.
            return hwnd;
        }

        /// <summary>
        /// Method to start Team viewer client downloaded
        /// </summary>
        /// <param name="tempFile">File name</param>
        /// <returns>True if successful</returns>
        private bool StartTeamViewerClient(string tempFile)
        {
            //The downloaded TeamViewer client is expected in the local application data folder
            var tvFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This must match the path built in StartSession, since that is where the download was
            // written.
            tvFolder = tvFolder + "\\" + XfeSettings.RemoteMonitoringAppName;

            //Starting Team viewer client
            _progressCallback(ProgressStep.RmTvStarting, 100, string.Empty);

            //Start the previously downloaded client hidden
            if (File.Exists(tvFolder))
            {
                // UseShellExecute must be false for RedirectStandardOutput to be allowed. The
                // returned Process object is not kept; success is judged by searching processes by
                // name.
                Process.Start(new ProcessStartInfo(tvFolder)
                {
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                //Wait in case the process is just starting
                int i;
                Process process = null;
                // Uses the same 100 × 250 ms polling as elsewhere. Any process with the name
                // counts, not only the one just started.
                for (i = 0; process == null && i < 100; i++)
                {
                    //Check if the process exists by name
                    var processes = Process.GetProcessesByName("TeamViewer");
                    if (processes.Length > 0)
                    {
                        process = processes[0];
                        break;
                    }

                    //Wait in case the process is just starting
                    Thread.Sleep(250);
                }

                // True once a process is seen, false if none appeared within about 25 seconds.
                return process != null;
            }

            // A missing file at the target path means nothing is started, and the completion
            // handler reports an error.
            return false;
        }
    }
}
