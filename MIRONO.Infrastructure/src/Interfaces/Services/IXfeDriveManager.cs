/*
 * Lists drives as System.IO DriveInfo, including removable and network subsets. It also mounts and
 * unmounts a network drive and checks access to a UNC path.
 */
using System.Collections.Generic;
using System.IO;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeDriveManager
    {
        DriveInfo[] GetSuitableSaveLocation(bool searchNetwork = false);

        DriveInfo[] GetAllDrives();

        IEnumerable<DriveInfo> GetRemovableDrives();

        IEnumerable<DriveInfo> GetNetworkDrives();

        void UnmountNetworkDrive();

        void MountNetworkDrive();

        int CheckAccess(string unc, string user, string domain, string password);
    }
}
