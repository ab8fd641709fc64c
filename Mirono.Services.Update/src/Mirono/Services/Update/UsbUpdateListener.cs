/*
 * Watches drive-added events and reports an update when a removable or USB drive holds, in its
 * root, the main application's updater file with a matching product name and a file version newer
 * than the installed one. StartListening subscribes the handler. Every added removable or USB
 * drive replaces the remembered drive, even when it holds no updater. SaveUpdate later copies the
 * updater from that remembered drive on a worker thread and reports the result through
 * OnSavedUpdate, with Busy true while the copy runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Infrastructure.Update;
using System.ComponentModel.Composition;
using Xfe.Services.Update;

namespace Mirono.Services.Update
{
    public class UsbUpdateListener : UpdateListener
    {
        /// <summary>
        /// Set and cleared by the copy thread and read through Busy.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// SaveUpdate copies from this drive, so a later drive without an updater changes where the
        /// copy reads.
        /// </summary>
        private string _newUsbDriveDesignator;
        /// <summary>
        /// Set only when a newer matching updater is found, and handed to OnSavedUpdate after a
        /// copy.
        /// </summary>
        private Version _updateCandidateVersion;
        private readonly IUpdateProduct _mainapp;

        [ImportingConstructor,]
        public UsbUpdateListener(IXfeUpdateService service) : base(service)
        {
            // The cast requires the injected service to be an XfeUpdateService, otherwise
            // construction throws InvalidCastException.
            this._mainapp = ((XfeUpdateService)service).MainApplication;
        }
        public override void SaveUpdate(string targetfile)
        {
            var t = new Thread(() =>
            {
                var dir = Path.GetDirectoryName(targetfile);
                try
                {
                    _busy = true;
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // The source path is the drive name, a backslash and the updater filename;
                    // passing true overwrites an existing target file.
                    File.Copy( String.Format("{0}\\{1}",_newUsbDriveDesignator, _mainapp.UpdaterFilename), targetfile, true );
                    OnSavedUpdate(_updateCandidateVersion, targetfile);
                }
                catch (Exception e)
                {
                    TraceHelper.WriteError(string.Format("SaveUpdate; While attempting to copy {0} from {1} to {2}: {3}", _mainapp.UpdaterFilename, _newUsbDriveDesignator, dir, e));
                    OnSavedUpdate(_updateCandidateVersion, targetfile, e);
                }
                finally
                {
                    _busy = false;
                }
            });
            try
            {
                // Start returns at once and the outcome arrives through OnSavedUpdate from the
                // worker; if Start itself throws, the error is only traced and OnSavedUpdate is
                // not raised.
                t.Start();
            }
            catch (Exception e)
            {
                TraceHelper.WriteError(String.Format("SaveUpdate; Save Update Thread: {0}", e.Message));
            }
        }

        public override void StartListening()
        {
            UpdateService.EventAggregator.GetEvent<DriveEvent>().Subscribe(USBAdded);
        }

        public override void StopListening()
        {
        }

        public override bool Busy { get { return _busy; } }

        private void USBAdded(XfeDriveEventArgs e)
        {
            if (e.EventType == DriveEventType.DriveAdded)
            {
                try
                {
                    #region Set new update file to most recent removable drive
                    // A drive not reported as removable is still accepted when
                    // XfeHelper.IsUSBDrive says it is a USB drive.
                    if (e.DriveType != DriveType.Removable)
                    {
                        if (!XfeHelper.IsUSBDrive(new DriveInfo(e.DriveName)))
                        {
                            return;//Don't grab clips from CD's or network drives
                        }
                    }
                    _newUsbDriveDesignator = e.DriveName;

                    #endregion

                    /*Does this removable drive hold a new Updater Installer?*/
                    var updater = String.Format("{0}\\{1}", _newUsbDriveDesignator, _mainapp.UpdaterFilename);
                    if (File.Exists(updater))
                    {
                        var fvi = FileVersionInfo.GetVersionInfo(updater);
                        var newver = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
                        /*This app's update file?*/
                        if (fvi.ProductName.Equals(_mainapp.Name))
                        {
                            //Newer than What's Installed?
                            if (newver > _mainapp.CurrentVersion)
                            {
                                _updateCandidateVersion = newver;
                                OnFoundUpdate(newver, updater, null, false, _mainapp);
                            }
                        }
                    }
                    else
                    {
                        TraceHelper.WriteDebug(string.Format("USBAdded; No installer found in root directory of {0}", _newUsbDriveDesignator));
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError(string.Format("USBAdded; While attemping to access the detected logical disk: {0}", ex));
                }
            }
        }
    }
}
