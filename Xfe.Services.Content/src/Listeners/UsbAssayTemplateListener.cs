/*
 * Watches drive events, and when a removable or USB drive is added, offers the top-level assay
 * template files that are not yet in the template folder. The matching files are put in a file
 * package that is passed to OnFoundContent, with an AssayTemplateDeployer as this listener's
 * deployer. Both subscribing and unsubscribing are skipped on controllers whose name starts with
 * ControllerXFe_8.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.IO;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content.Listeners
{
    public class UsbAssayTemplateListener : ContentListener
    {

        /// <summary>
        /// Holds the root of the most recently added drive. It is set before the drive type check,
        /// so it also holds drives that are then rejected.
        /// </summary>
        private string _newUsbDriveDesignator;

        public UsbAssayTemplateListener(IXfeContentService theServ) : base(theServ)
        {
            // The deployer shares the content service's configuration service, so it writes to the
            // same template folder that this listener checks.
            Deployer = new AssayTemplateDeployer { ConfigurationService = ((XfeContentService)theServ).ConfigurationService };
        }

        private void UsbAdded(XfeDriveEventArgs obj)
        {
            if (obj.EventType == DriveEventType.Added)
            {
                _newUsbDriveDesignator = obj.DriveName;

                // A drive is scanned if it reports Removable, or otherwise if XfeHelper.IsUSBDrive
                // says it is USB. Only drives that fail both tests are skipped.
                if (obj.DriveType != DriveType.Removable && !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName)))
                {
                    return;
                }
                try
                {

                    var ok = Directory.GetFiles(_newUsbDriveDesignator + Path.DirectorySeparatorChar, "*.asyt", SearchOption.TopDirectoryOnly);
                    FileContentPackage fcp = new FileContentPackage();
                    string fname;
                    foreach (var selFile in ok)
                    {

                        fname = String.Format("{0}{1}{2}", ((XfeContentService)ContentService).ConfigurationService.Get<string>(ConfigurationSetting.AssayTemplateFolder), Path.DirectorySeparatorChar, Path.GetFileName(selFile));
                        // Templates already in the folder are left out, so inserting the same
                        // stick again raises nothing.
                        if (!File.Exists(fname))
                        {
                            fcp.Files.Add(new FileInfo(selFile));

                        }
                    }

                    if (fcp.Files.Count > 0)
                    {
                        OnFoundContent(fcp, null);
                    }
                }
                catch (Exception uie)
                {
                    TraceHelper.WriteError(String.Format("UsbAdded; While attemping to access the detected logical disk: {0}", uie));
                }
            }
        }

        public override void StartListening()
        {
            if (!XfeSettings.ControllerName.StartsWith("ControllerXFe_8", StringComparison.OrdinalIgnoreCase))
            {
                // Prism keeps a strong reference to the handler, so it stays subscribed until
                // StopListening runs.
                bool keepSubscriberReferenceAlive = true;
                ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Subscribe(UsbAdded, keepSubscriberReferenceAlive);
            }
        }

        public override void StopListening()
        {
            if (!XfeSettings.ControllerName.StartsWith("ControllerXFe_8", StringComparison.OrdinalIgnoreCase))
            {
                ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Unsubscribe(UsbAdded);
            }

        }
    }
}
