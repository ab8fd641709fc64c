/*
 * Offers plate files from added removable or USB drives: every top-level *.Plate file goes into a
 * file package with an import prompt, which is passed to OnFoundContent. The deployer is a
 * PlateFileDeployer given the content service's configuration and plate services. The drive-event
 * handler is added in StartListening and removed in StopListening.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.Linq;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using System.IO;
using MIRONO.Infrastructure.Update;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Content.Listeners
{
    public class UsbPlateFileListener : ContentListener
    {

        /// <summary>
        /// Set from each Added event and used to build the search path below.
        /// </summary>
        private string _newUsbDriveDesignator;

        public UsbPlateFileListener(IXfeContentService parentService) : base(parentService)
        {
            Deployer = new PlateFileDeployer { ConfigurationService = ((XfeContentService)parentService).ConfigurationService, PlateService = ((XfeContentService)parentService).PlateService };
        }

        public override void StartListening()
        {
            // Prism holds the handler strongly, so the listener stays subscribed until
            // StopListening runs.
            bool keepSubscriberReferenceAlive = true;
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Subscribe(UsbAdded, keepSubscriberReferenceAlive);
        }

        private void UsbAdded(XfeDriveEventArgs obj)
        {
            if (obj.EventType == DriveEventType.Added)
            {
                _newUsbDriveDesignator = obj.DriveName;

                // Only drives that are neither Removable nor recognised as USB by
                // XfeHelper.IsUSBDrive are skipped.
                if (obj.DriveType != DriveType.Removable && !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName)))
                {
                    return;
                }

                try
                {
                    #region Find the usb drive that was inserted and check for a Plate file

                    // Only the drive root is searched, so plate files in subfolders are not
                    // offered.
                    string[] platefiles = Directory.GetFiles(_newUsbDriveDesignator + Path.DirectorySeparatorChar, "*.Plate", SearchOption.TopDirectoryOnly);
                    // A drive with no plate files raises no package.
                    if (platefiles.Any())
                    {
                        var pkg = new FileContentPackage { Message = "The system has detected Plate files on the inserted media. Import now?" };
                        Array.ForEach(platefiles, x =>
                            {
                                pkg.Files.Add(new FileInfo(x));
                            });
                        OnFoundContent(pkg, null);
                    }

                    #endregion
                }
                catch (Exception uie)
                {
                    TraceHelper.WriteError(String.Format("UsbAdded; While attemping to access the detected logical disk: {0}", uie));
                }
            }
        }




        public override void StopListening()
        {
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Unsubscribe(UsbAdded);
        }
    }
}
