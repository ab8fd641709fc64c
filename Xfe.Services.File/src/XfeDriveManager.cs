using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Security;
using System;

namespace Xfe.Services.File
{
	[PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeDriveManager))]
    public class XfeDriveManager : IXfeDriveManager, IPartImportsSatisfiedNotification
    {
        public static readonly string NetworkDriveName = "Z";
        public static readonly string TheForbiddenDrive = "X";

        #region Public Members
        /// <summary>
        /// Gets or sets the EventAggregator property.
        /// </summary>
        [Import]
        private IEventAggregator eventAggregator { get; set; }

        /// <summary>
        /// Gets or sets the ConfigurationService property.
        /// </summary>
        [Import]
        private IConfigurationService configurationService { get; set; }

        /// <summary>
        /// Returns the best suitable save location to save the file
        /// </summary>
        /// <param name="searchNetwork">indicates whether the removable network drive is to be searched</param>
        /// <returns>Logical drive info array.generally 1st is removable and 2nd is mounted network</returns>
        public DriveInfo[] GetSuitableSaveLocation(bool searchNetwork = false)
        {
            // Slot 0 holds the removable drive and slot 1 the network drive; either may be null.
            var drives = new DriveInfo[2];

            // step-1: get the removable drive
            var removableDrive = this.GetRemovableDrives().OrderBy(x => x.AvailableFreeSpace).LastOrDefault();
            if (removableDrive != null)
            {
                drives[0] = removableDrive;
            }

            if (!searchNetwork)
            {
                drives[1] = null;
                // Without a network search the array is returned even when both slots are null,
                // unlike the path below.
                return drives;
            }

            // step-2: get the network drive
            var networkDrive = this.GetNetworkDrives();
            if (networkDrive != null)
            {
                var network = networkDrive.OrderBy(x => x.VolumeLabel).LastOrDefault();
                if (network != null)
                {
                    drives[1] = network;
                }
            }

            // Only when a network search was made does finding nothing return null instead of an
            // array.
            if (drives[0] == null && drives[1] == null)
            {
                drives = null;
            }

            return drives;
        }

        /// <summary>
        /// Returns all logical drives on the system regardless of error
        /// </summary>
        /// <returns>DriveInfo array</returns>
        public DriveInfo[] GetAllDrives()
        {
            return DriveInfo.GetDrives();
        }

        /// <summary>
        /// Returns the removable type drives on the system
        /// </summary>
        /// <returns>DriveInfo type array</returns>
        public IEnumerable<DriveInfo> GetRemovableDrives()
        {
            // A drive counts as removable if it is ready, does not start with the excluded letter,
            // and is either Removable or a Fixed drive recognised as USB.
            return DriveInfo.GetDrives().Where(x => x.IsReady &&
                !x.Name.ToUpper().StartsWith(TheForbiddenDrive) && (DriveType.Removable.Equals(x.DriveType) 
                || DriveType.Fixed.Equals(x.DriveType) && XfeHelper.IsUSBDrive(x)));
        }

        /// <summary>
        /// Returns the network type drives that are currently mapped on the system
        /// </summary>
        /// <returns>DriveInfo type array</returns>
        public IEnumerable<DriveInfo> GetNetworkDrives()
        {
            var drive = new DriveInfo(NetworkDriveName);
            if (drive.IsReady == true)
            {
                return new DriveInfo[] { drive };
            }

            // the drive was not mounted, initiate connection to remote drive
            this.MountNetworkDrive();
            if (drive.IsReady == true)
            {
                return new DriveInfo[] { drive };
            }

            return new DriveInfo[] { };
        }

        /// <summary>
        /// Connects to the remote network drive
        /// </summary>
        public void MountNetworkDrive()
        {
            try
            {
                var svc = this.configurationService;
                if (null != svc)
                {
                    string pswd = configurationService.Get<string>(ConfigurationSetting.ConnectionPassword);
                    // The stored password is decrypted before use, so the setting must hold
                    // encrypted text.
                    pswd = RijndaelSecurity.Decrypt(pswd);

                    // With no share configured, nothing is mounted.
                    if (string.IsNullOrEmpty(svc.Get<string>(ConfigurationSetting.ConnectionUNC))) return;

                    DriveMappingHelper.MountNetworkDrive(
                        NetworkDriveName + ":", 
                        configurationService.Get<string>(ConfigurationSetting.ConnectionUNC), 
                        configurationService.Get<string>(ConfigurationSetting.ConnectionDomain), 
                        pswd, 
                        configurationService.Get<string>(ConfigurationSetting.ConnectionUserName));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Disconnects the remote drive if already mounted
        /// </summary>
        public void UnmountNetworkDrive()
        {
            try
            {
                // Configuration comes from the service locator here, not from the imported
                // property.
                var svc = ServiceLocator.Current.GetInstance<IConfigurationService>();
                if (null != svc)
                {
                    string remoteDrive = svc.Get<string>(ConfigurationSetting.ConnectionUNC);
                    DriveMappingHelper.UnmountNetworkDrive(NetworkDriveName + ":", remoteDrive);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Checks if the provided account details are acurate and network resource is accessible
        /// </summary>
        /// <param name="unc">Universal naming convention of the network location</param>
        /// <param name="user">network user name</param>
        /// <param name="domain">network user domain</param>
        /// <param name="password">network user password</param>
        /// <returns>int, 0 for success and !0 for error</returns>
        public int CheckAccess(string unc, string user, string domain, string password)
        {
            // Treats the drive as previously mounted whenever a share is configured, whether or
            // not it was actually connected.
            var wasMounted = !string.IsNullOrEmpty(configurationService.Get<string>(ConfigurationSetting.ConnectionUNC));

            // The drive letter is released first so the access check does not reuse the existing
            // connection.
            DriveMappingHelper.UnmountNetworkDrive(NetworkDriveName + ":", unc);

            int resp = DriveMappingHelper.CheckAccess(unc, user, domain, password);
            if (wasMounted)
            {
                string pswd = configurationService.Get<string>(ConfigurationSetting.ConnectionPassword);
                pswd = RijndaelSecurity.Decrypt(pswd);

                // The configured share is reconnected after the check so testing other credentials
                // does not leave the drive unmapped.
                DriveMappingHelper.MountNetworkDrive(
                    NetworkDriveName + ":",
                    configurationService.Get<string>(ConfigurationSetting.ConnectionUNC),
                    configurationService.Get<string>(ConfigurationSetting.ConnectionDomain),
                    pswd,
                    configurationService.Get<string>(ConfigurationSetting.ConnectionUserName));
            }

            // Zero means the share was reachable with the given account; any other value is an
            // error code from the helper.
            return resp;
        }

        #region IPartImportsSatisfiedNotification Interface Implementation

        /// <summary>
        /// Called when the part's imports have been satisfied.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Subscribe to the DriveEvent
            this.eventAggregator.GetEvent<DriveEvent>().
                Subscribe(e =>
                              {
                                  // Drive connect and disconnect events are forwarded as separate
                                  // added and removed events.
                                  this.HandleDriveEvent(e);
                              });

            // check for controller-8 if network drive is checked true
            string controllerName = XfeSettings.ControllerName.ToLower();
            // Only this controller model mounts or unmounts the share at startup; all others stop
            // after subscribing.
            if (controllerName != "controllerxfe_8") return;

            if (configurationService.Get<bool>(ConfigurationSetting.UseNetworkConnection))
            {
                var datToTestForConnection = new DriveInfo(NetworkDriveName);
                var isBound = datToTestForConnection.IsReady;
                // Mounts only when the drive is not already ready and a share path is configured.
                if (!isBound && configurationService != null && !string.IsNullOrEmpty(configurationService.Get<string>(ConfigurationSetting.ConnectionUNC)))
                {
                    this.MountNetworkDrive();
                }
            }
            else
            {
                // When network use is turned off, any existing mapping is removed at startup.
                this.UnmountNetworkDrive();
            }
        }

        /// <summary>
        /// The handle drive event.
        /// </summary>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void HandleDriveEvent(XfeDriveEventArgs e)
        {
            // publish the added event
            if (e.EventType == DriveEventType.DeviceConnected)
            {
                this.eventAggregator.GetEvent<LogicalDriveAdded>().Publish(e);
            }
            else if (e.EventType == DriveEventType.DeviceDisconnected)
            {
                this.eventAggregator.GetEvent<LogicalDriveRemoved>().Publish(e);
            }
        }

        #endregion
        #endregion
    }
}
