/*
 * On each added removable or USB drive, gathers every top-level *.Cartridge file into a file
 * package with an import prompt and passes it to OnFoundContent. Unlike the assay template
 * listener, it does not filter out files that are already installed. A CartridgeFileDeployer built
 * from the content service's configuration and cartridge services is set as the deployer.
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
    public class UsbCartridgeFileListener : ContentListener
    {

        private string _newUsbDriveDesignator;

        public UsbCartridgeFileListener(IXfeContentService parentService) : base(parentService)
        {
            Deployer = new CartridgeFileDeployer { ConfigurationService = ((XfeContentService)parentService).ConfigurationService, CartridgeService = ((XfeContentService)parentService).CartridgeService };
        }

        public override void StartListening()
        {
            // With a strong reference, the handler is not collected while it is subscribed, so
            // StopListening must run to release it.
            bool keepSubscriberReferenceAlive = true;
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Subscribe(UsbAdded, keepSubscriberReferenceAlive);
        }

        private void UsbAdded(XfeDriveEventArgs obj)
        {
            if (obj.EventType == DriveEventType.Added)
            {
                _newUsbDriveDesignator = obj.DriveName;

                // The drive is skipped only when it neither reports Removable nor is recognised by
                // XfeHelper.IsUSBDrive.
                if (obj.DriveType != DriveType.Removable && !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName)))
                {
                    return;
                }
                try
                {

                    string[] cartridgeFiles = Directory.GetFiles(_newUsbDriveDesignator + Path.DirectorySeparatorChar, "*.Cartridge", SearchOption.TopDirectoryOnly);
                    // No package is raised when the drive has no cartridge files, so an unrelated
                    // stick causes no prompt.
                    if (cartridgeFiles.Any())
                    {
                        var pkg = new FileContentPackage { Message = "The system has detected Cartridge files on the inserted media. Import now?" };
                        Array.ForEach(cartridgeFiles, x =>
                            {
                                pkg.Files.Add(new FileInfo(x));
                            });
                        OnFoundContent(pkg, null);
                    }
                }
                catch (Exception uie)
                {
                    // Errors from reading the drive are logged here and go no further.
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
