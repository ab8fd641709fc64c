/*
 * Watches drive insertion events and offers catalog files found on newly inserted removable or USB
 * media for import. StartListening subscribes UsbAdded to the aggregator's DriveEvent, and
 * StopListening removes that subscription. On insertion, UsbAdded keeps the top-level files whose
 * extension names a loaded BaseDataModel subclass. It wraps them with a prompt message in a
 * FileContentPackage and hands that package to OnFoundContent.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using System;
using AppDomain = System.AppDomain;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Reflection;
using Xfe.Services.Content;

namespace Mirono.Services.Content.Listeners
{
    public class UsbCatalogFileListener : ContentListener
    {
        public UsbCatalogFileListener(IXfeContentService parentService) : base(parentService)
        {
            // The casts require the parent to be an XfeContentService; any other
            // IXfeContentService implementation throws InvalidCastException here.
            Deployer = new CatalogItemDeployer { ConfigurationService = ((XfeContentService)parentService).ConfigurationService, CatalogService = ((XfeContentService)parentService).CatalogService };
        }

        public override void StartListening()
        {
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>()
                    .Subscribe(UsbAdded, true);
        }

        public override void StopListening()
        {
            ((XfeContentService)ContentService).EventAggregator.GetEvent<DriveEvent>()
                    .Unsubscribe(UsbAdded);
        }
        /// <summary>
        /// Deferred query: the assembly scan reruns every time it is enumerated, once for each file
        /// checked in UsbAdded.
        /// </summary>
        public static IEnumerable<Type> KnownTypes = from assembly in AppDomain.CurrentDomain.GetAssemblies()
                                                     from type in assembly.GetTypes()
                                                     where type.IsSubclassOf(typeof(BaseDataModel))
                                                     select type;
        private string _newUsbDriveDesignator;
        private void UsbAdded(XfeDriveEventArgs obj)
        {
            if (obj.EventType != DriveEventType.Inserted) return;
            // A drive of any other type passes only if the helper reports it as a USB drive.
            if (obj.DriveType != DriveType.Removable && !XfeHelper.IsUSBDrive(new DriveInfo(obj.DriveName))) return;
            _newUsbDriveDesignator = obj.DriveName;
            try
            {

                // Only the drive root is searched; e.g. "E:\stock.Widget" trims to "Widget", which
                // matches a subclass named widget in any letter case.
                var contents = Directory.GetFiles(_newUsbDriveDesignator)
                                        .Where(x => KnownTypes.Any(t => t.Name.Equals(Path.GetExtension(x).TrimStart('.'), StringComparison.OrdinalIgnoreCase))).ToArray();
                if (contents.Any())
                {
                    var package = new FileContentPackage
                    {
                        Message = "The system has detected catalog files on the inserted media. Import now?"
                    };
                    Array.ForEach(contents, x =>
                    {
                        package.Files.Add(new FileInfo(x));
                    });
                    // If listing or packaging throws, the exception is discarded below and no
                    // package is raised.
                    OnFoundContent(package, null);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
