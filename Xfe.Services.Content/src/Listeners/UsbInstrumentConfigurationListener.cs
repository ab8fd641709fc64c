/*
 * Looks for one instrument configuration file with a fixed name at the root of each added
 * removable or USB drive. If it is present, its whole text is read into an XML package that asks
 * for a reboot, and the package is passed to OnFoundContent. An
 * InstrumentConfigurationItemDeployer that shares the content service's configuration service is
 * set as the deployer. Drive events are ignored entirely while the service proxy reports a running
 * protocol.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.IO;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content.Listeners
{
    public class UsbInstrumentConfigurationListener : ContentListener
    {

        private string _newUsbDriveDesignator;


        public UsbInstrumentConfigurationListener(IXfeContentService parentService) : base(parentService)
        {
            Deployer = new InstrumentConfigurationItemDeployer { ConfigurationService = ((XfeContentService)parentService).ConfigurationService };
        }

        /// <summary>
        /// This is virtual so a subclass can look for a different file name. The path checked is
        /// the drive root, a separator and this name.
        /// </summary>
        public virtual string TargetFilename
        {
            get
            {
                return "InstrumentConfigurationPart.xml";
            }
        }

        public override void StartListening()
        {
            bool keepSubscriberReferenceAlive = true;
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Subscribe(UsbAdded, keepSubscriberReferenceAlive);
        }

        private void UsbAdded(XfeDriveEventArgs obj)
        {
            // Don't even check if a protocol is running.
            IXFEServiceProxy sp = ((XfeContentService)ContentService).ServiceProxy;
            // With no proxy, the scan goes ahead; only a proxy that reports a running protocol
            // stops it.
            if (sp != null && sp.IsProtocolRunning)
            {
                return;
            }
            if (obj.EventType == DriveEventType.Added)
            {
                _newUsbDriveDesignator = obj.DriveName;

                // Rejects only drives that are neither Removable nor recognised by
                // XfeHelper.IsUSBDrive.
                if (obj.DriveType != DriveType.Removable && !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName)))
                {
                    return;
                }

                try
                {
                    #region Find the usb drive that was inserted and check for an instrument configuration file

                    string tstr = _newUsbDriveDesignator + Path.DirectorySeparatorChar  + TargetFilename;

                    if (File.Exists(tstr))
                    {
                        var pkg = new XmlContentPackage { Message = "XFp has detected instrument configuration updates on the inserted media. Installing these updates will require a reboot. Install now?", RebootRequired = true };
                        // The file is only read as text here and is not parsed until the deployer
                        // runs, so malformed XML is reported there.
                        pkg.Payload = File.ReadAllText(tstr);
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
