namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Thin wrappers over NetworkDrive. They return 0 (E_OK) or a Windows error code.
    /// </summary>
    public class DriveMappingHelper
    {
        public const int E_OK = 0;

        /// <summary>
        /// Evaluates if a given UNC path is reachable.
        /// </summary>
        /// <param name="unc">        The path to be evaluated, i.e. "\\share\folder". </param>
        /// <param name="user">       Optional, if supplied use a given username. </param>
        /// <param name="domain">     Optional, if supplied use a given domain name. </param>
        /// <param name="password">   Optional, if supplied use a given password.  </param>
        /// <returns> an int. </returns>
        /// <remarks> E_OK on success, else a windows error code. </remarks>
        public static int CheckAccess(string unc, string user = null, string domain = null, string password = null)
        {
            int result = E_OK;

            UNCAccess acc = new UNCAccess(unc, user, domain, password);

            // The error is read before the connection is removed, so the outcome of NetUseDelete
            // has no effect on the returned value.
            result = acc.LastError;

            // This blocks the calling thread for a full second on every call, success or failure.
            // Keep it off the UI thread.
            System.Threading.Thread.Sleep(1000);

            acc.NetUseDelete();

            return result;
        }

        /// <summary>
        /// Mounts a networkdrive.
        /// </summary>
        /// <param name="localname">   The local Drive letter i.e. "X:" </param>
        /// <param name="networkname"> The network drive name i.e. "\\share\folder" </param>
        /// <param name="username">    Name of the user. </param>
        /// <param name="password">    The password. </param>
        /// <param name="domain">      (Optional) the domain name. </param>
        /// <returns> an int. </returns>
        /// <remarks> E_OK on success, else a windows error code. </remarks>
        public static int MountNetworkDrive(string localname, string networkname, string username, string password, string domain = null)
        {
            string drvusername = username;

            if (!string.IsNullOrEmpty(domain))
            {
                drvusername = string.Format("{0}\\{1}", domain, username);
            }

            return NetworkDrive.MountNetworkDrive(localname, networkname, drvusername, password);
        }

        /// <summary>
        /// Unmounts the network drive.
        /// </summary>
        /// <param name="localname">   The local name. </param>
        /// <param name="networkname"> The networkname. </param>
        /// <returns> an int. </returns>
        /// <remarks> E_OK on success, else a windows error code. </remarks>
        public static int UnmountNetworkDrive(string localname, string networkname)
        {
            return NetworkDrive.UnmountNetworkDrive(localname, networkname);
        }
    }
}
