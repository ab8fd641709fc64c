/*
 * Watches for removable drives being added and offers firmware files found on them as updates,
 * then copies a chosen file to local storage. StartListening subscribes HandleDriveEvent to drive
 * events; each added USB drive is scanned for .s19/.hex files whose names map to a known product
 * and a version newer than the connected instrument's board, and each such file is reported
 * through OnFoundUpdate. The drive name and candidate version are kept in fields, so a later
 * SaveUpdate copies from the most recently handled drive. Copying runs on a background thread,
 * with Busy true while it runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Infrastructure.Update;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.Services.FirmwareUpdate
{
    public class UsbFirmwareListener : UpdateListener
    {
        private bool _busy;
        /// <summary>
        /// Set by HandleDriveEvent for each accepted drive and read by SaveUpdate to locate the
        /// source file.
        /// </summary>
        private string _newUSBDriveDesignator;
        /// <summary>
        /// Holds the version of the last file reported through OnFoundUpdate; when several newer
        /// files are found, the last one wins, and SaveUpdate reports that version whatever file it
        /// copies.
        /// </summary>
        private Version _updateCandidateVersion;

        /// <summary>
        /// Construct a new object
        /// </summary>
        /// <param name="service">Our update service.</param>
        [ImportingConstructor]
        public UsbFirmwareListener(IXfeUpdateService service) : base(service)
        {
        }

        /// <summary>
        /// Requires the injected service to implement IXfeFirmwareUpdateService; otherwise any
        /// access throws InvalidCastException.
        /// </summary>
        private IXfeFirmwareUpdateService FirmwareUpdateService => (IXfeFirmwareUpdateService) UpdateService;

        public override void SaveUpdate(string targetPath)
        {
            // Returns at once; the result reaches callers only through OnSavedUpdate, with an
            // exception on failure.
            var worker = new Thread(() =>
            {
                var directory = Path.GetDirectoryName(targetPath);
                var filename = Path.GetFileName(targetPath);
                try
                {
                    _busy = true;
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // The source is the drive designator, a backslash and the target's file name,
                    // so the target path must keep the file name found on the drive; an existing
                    // target is overwritten.
                    File.Copy(string.Format("{0}\\{1}", _newUSBDriveDesignator, filename), targetPath, true);
                    OnSavedUpdate(_updateCandidateVersion, targetPath);
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError(string.Format("SaveUpdate; While attempting to copy {0} from {1} to {2}: {3}", filename, _newUSBDriveDesignator,
                        directory, ex));
                    OnSavedUpdate(_updateCandidateVersion, targetPath, ex);
                }
                finally
                {
                    // Clearing the flag here keeps Busy from staying true after a failed copy.
                    _busy = false;
                }
            });
            // If the thread cannot start, only a trace is written and OnSavedUpdate is not raised.
            try
            {
                worker.Start();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(string.Format("SaveUpdate; Thread: {0}", ex.Message));
            }
        }

        public override void StartListening()
        {
            // A strong subscription keeps this listener alive while subscribed, so StopListening
            // is needed to release it.
            const bool keepSubscriberReferenceAlive = true;
            FirmwareUpdateService.EventAggregator.GetEvent<DriveEvent>().Subscribe(HandleDriveEvent, keepSubscriberReferenceAlive);
        }

        public override void StopListening()
        {
            FirmwareUpdateService.EventAggregator.GetEvent<DriveEvent>().Unsubscribe(HandleDriveEvent);
        }

        public override bool Busy => _busy;

        private void HandleDriveEvent(XfeDriveEventArgs e)
        {
            // Only do something if a drive is inserted.
            if (e.EventType == DriveEventType.Added)
            {
                try
                {
                    {
                        // Drives not reported as removable are still accepted when
                        // XfeHelper.IsUSBDrive says they are USB.
                        if(e.DriveType != DriveType.Removable)
                        {
                            // ...check to see if it's a USB device.
                            if (!XfeHelper.IsUSBDrive(new DriveInfo(e.DriveName))) return;
                        }

                        // Remember new USBs's drive designator. Subsequent files are all from that designator.
                        _newUSBDriveDesignator = e.DriveName;

                        TraceHelper.WriteInfo(string.Format("HandleDriveEvent; Detected insertion of removable media as drive {0}", _newUSBDriveDesignator));

                        // ...find any firmware update files on this USB and process them.
                        IList<UpdateProduct> firmware = XfeSettings.ControllerName.Equals(XfeFirmwareUpdateService.XFpControllerName,StringComparison.OrdinalIgnoreCase)
                            ? XfeFirmwareUpdateService.XfpFirmware 
                            : XfeFirmwareUpdateService.XfeFirmware;

                        // The controller name chooses which firmware product list the file names
                        // are matched against.
                        foreach (string updateFile in GetFirmwareUpdateFiles(_newUSBDriveDesignator))
                        {
                            var fileparts = Path.GetFileNameWithoutExtension(updateFile).Split('_');
                            // Names must split on underscores into two or four parts, e.g.
                            // "ABC_V1pt2.s19" gives ["ABC", "V1pt2"]; the first part must equal a
                            // product's UpgradeCode.
                            if (fileparts.Length != 4 && fileparts.Length!=2) continue;
                            UpdateProduct product = firmware.FirstOrDefault(x => x.UpgradeCode == fileparts[0]);
                            if (product == null) continue;
                            try
                            {
                                // Lower-cases the second part, drops "v" and turns "pt" into a
                                // dot, so "V1pt2" becomes "1.2" before parsing.
                                var version = XfeFirmwareUpdateService.StringToVersion(fileparts[1].ToLower().Replace("v", "").Replace("pt", "."));

                                // Without a connected instrument there is no board version to
                                // compare, so nothing is reported for the file.
                                if (FirmwareUpdateService.ServiceProxy != null && FirmwareUpdateService.ServiceProxy.IsConnectedToInstrument)
                                {
                                    var vinfo = FirmwareUpdateService.ServiceProxy.XFEVersionInfo;
                                    var boardVersion = XfeFirmwareUpdateService.GetBoardVersion(product, vinfo);
                                    var v =
                                        XfeFirmwareUpdateService.StringToVersion(boardVersion);
                                    // The product's current version is recorded even when the file
                                    // is not newer.
                                    product.CurrentVersion = v;
                                    // Only strictly newer versions are offered; an equal version
                                    // is ignored.
                                    if(version > v)
                                    {
                                        _updateCandidateVersion = version;
                                        OnFoundUpdate(version, updateFile, null, false, product);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // A parse or version-lookup failure skips only this file; the loop
                                // continues.
                                TraceHelper.WriteWarning("HandleDriveEvent; Found .s19/.hex filename with unexpected format.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-file handling, such as listing the drive's
                    // files.
                    TraceHelper.WriteError(string.Format("HandleDriveEvent; Exception While processing an added USB drive: {0}", ex));
                }
            }
        }

        private IEnumerable<string> GetFirmwareUpdateFiles(string _newUSBDriveDesignator)
        {
            // Lists only the drive's top-level directory and compares extensions
            // case-insensitively, so ".HEX" matches.
            var files = Directory.GetFiles(_newUSBDriveDesignator).Where(x => Path.GetExtension(x) != null &&
                                                                      (Path.GetExtension(x).ToLower() == ".s19" ||
                                                                       Path.GetExtension(x).ToLower() == ".hex")).ToList();
            return files;
        }
        private string GetPartNumberFromFile(string filename)
        {
            // Applies the same two-or-four-part underscore rule as HandleDriveEvent, returning the
            // first part or an empty string.
            var filenameparts = filename.Split('_');
            if (filenameparts.Length == 4 || filenameparts.Length == 2) return filenameparts[0];
            return string.Empty;
        }
        public void OnImportsSatisfied()
        {
        }
    }
}
