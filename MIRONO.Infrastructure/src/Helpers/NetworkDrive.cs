/*
 * P/Invoke wrapper over the Windows networking API in mpr.dll that connects and disconnects a
 * local device name to a remote share. Mounting fills a NETRESOURCE describing a disk share and
 * passes the credentials, with empty strings turned into null. Unmounting tries the local name
 * first and uses the remote name only if that fails. Both methods return the API's result code
 * unchanged.
 */
using System.Runtime.InteropServices;

namespace MIRONO.Infrastructure.Helpers
{
    public class NetworkDrive
    {
        #region Fields

        private const int RESOURCETYPE_DISK = 1;

        #endregion Fields

        #region Methods

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(ref NETRESOURCE netres, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(string name, int flags, int force);

        /// <summary>
        /// Connects a local name to a network share.
        /// </summary>
        /// <remarks> 0 on success, else a windows error code. </remarks>
        public static int MountNetworkDrive(string localname, string networkname, string username, string password)
        {
            // Only LocalName and RemoteName change between calls. Comment and Provider stay null,
            // so Windows picks the network provider.
            NETRESOURCE netResource = new NETRESOURCE()
            {
                Scope = 2,          // global network
                Type = RESOURCETYPE_DISK,
                DisplayType = 3,    // share
                Usage = 1,          // connectable
                RemoteName = networkname,
                LocalName = localname
            };
            // Flags 0 means the connection is not remembered for later logons.
            int flags = 0;

            // Empty strings become null. For WNetAddConnection2, a null user or password means the
            // current user's credentials are used, while an empty password means no password.
            if (string.Empty.Equals(username))
            {
                username = null;
            }

            if (string.Empty.Equals(password))
            {
                password = null;
            }

            return WNetAddConnection2(ref netResource, password, username, flags);
        }

        /// <summary>
        /// Cancels the connection by its local name, falling back to the network name.
        /// </summary>
        /// <remarks> 0 on success, else a windows error code. </remarks>
        public static int UnmountNetworkDrive(string localname, string networkname)
        {
            int flags = 0;
            // Force 1 disconnects even if files or jobs are open. Flags 0 leaves any stored
            // persistent connection unchanged.
            int force = 1;

            int result = WNetCancelConnection2(localname, flags, force);

            if (result != 0)
            {
                result = WNetCancelConnection2(networkname, flags, force);
            }

            return result;
        }

        #endregion Methods

        #region Nested Types

        /// <summary>
        /// Field order must match the native NETRESOURCE layout, because the struct is marshalled
        /// by reference as it is. Reordering the fields would break the call.
        /// </summary>
        internal struct NETRESOURCE
        {
            internal int Scope;
            internal int Type;
            internal int DisplayType;
            internal int Usage;
            internal string LocalName;
            internal string RemoteName;
            internal string Comment;
            internal string Provider;
        }

        #endregion Nested Types
    }
}
