/*
 * Watches for drives being added and, when a removable or USB drive appears, reads one XML content
 * package from a fixed file at the drive's root and reports it through OnFoundContent.
 * StartListening subscribes UsbAdded to the aggregator's DriveEvent and StopListening removes it,
 * so drives are only handled between those two calls. The constructor gives the listener an
 * instrument-configuration deployer wired to the parent's configuration service, which requires
 * the parent to be an XfeContentService.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content
{
    public class UsbXmlContentPackageListener : ContentListener
    {
        private string _newUsbDriveDesignator;

        /// <summary>
        /// Built once and shared by every instance, since constructing an XmlSerializer for a type
        /// is costly.
        /// </summary>
        private static readonly XmlSerializer XmlContentPackageSerializer = new XmlSerializer(typeof(XmlContentPackage));

        public virtual string TargetFilename => "XmlContent.shx";

        public UsbXmlContentPackageListener(MIRONO.Infrastructure.Interfaces.Services.IXfeContentService parentService)
            : base(parentService)
        {
            Deployer = new InstrumentConfigurationItemDeployer { ConfigurationService = ((XfeContentService)parentService).ConfigurationService };
        }

        public override void StartListening()
        {
            bool threadSubscription = true;
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Subscribe(UsbAdded, threadSubscription);
        }

        private void UsbAdded(XfeDriveEventArgs obj)
        {
            if (obj.EventType == DriveEventType.Added)
            {
                // Stored before the drive-type test, so it holds the last added drive even when
                // that drive is then rejected.
                _newUsbDriveDesignator = obj.DriveName;

                // A drive passes if it reports Removable or the helper says it is USB; only when
                // both tests fail is it ignored.
                if (obj.DriveType != DriveType.Removable &&
                    !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName)))
                {
                    return;
                }

                try
                {
                    var path = $"{_newUsbDriveDesignator}{Path.DirectorySeparatorChar}{TargetFilename}";
                    if (File.Exists(path))
                    {
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            var xmlPkg = XmlContentPackageSerializer.Deserialize(fs) as XmlContentPackage;
                            // A null result returns quietly without raising content.
                            if (xmlPkg == null)
                            {
                                return;
                            }

                            OnFoundContent(xmlPkg, null);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as I/O or malformed XML, is logged and swallowed so the
                    // drive event handler never throws.
                    TraceHelper.WriteError(
                        $"UsbAdded; While attemping to access the detected logical disk: {e}");
                }
            }
        }

        public override void StopListening()
        {
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>().Unsubscribe(UsbAdded);
        }
    }
}
