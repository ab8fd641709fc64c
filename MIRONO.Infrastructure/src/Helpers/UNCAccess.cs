/*
 * The constructor fills a USE_INFO_2 with the path and credentials and passes it to NetUseAdd at
 * once. The path is kept so that NetUseDelete can name the same connection later. A missing
 * NetApi32 or entry point becomes an HRESULT in LastError instead of an exception, so callers
 * check LastError after each step.
 */
using System;
using System.Runtime.InteropServices;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Connects to a network share (UNC path) with the given credentials through the Windows network
    /// API; LastError holds the API's result (0 on success), and NetUseDelete removes the connection.
    /// </summary>
    public class UNCAccess
    {
        private readonly string _uncPath;

        /// <summary>
        /// The fields must stay in this order and as Unicode strings, because the struct is
        /// marshaled sequentially as the API's level 2 structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct USE_INFO_2
        {
            internal string ui2_local;
            internal string ui2_remote;
            internal string ui2_password;
            internal uint ui2_status;
            internal uint ui2_asg_type;
            internal uint ui2_refcount;
            internal uint ui2_usecount;
            internal string ui2_username;
            internal string ui2_domainname;
        }

        [DllImport("NetApi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint NetUseAdd(string uncServerName, uint level, ref USE_INFO_2 buf, out uint parmError);

        [DllImport("NetApi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint NetUseDel(string uncServerName, string useName, uint forceCond);

        public UNCAccess(string uncPath, string user, string domain, string password)
        {
            _uncPath = uncPath;
            // ui2_local stays null, so the share is connected without a drive letter; assignment
            // type 0 is a disk share.
            USE_INFO_2 info = new USE_INFO_2
            {
                ui2_remote = uncPath,
                ui2_username = user,
                ui2_domainname = domain,
                ui2_password = password,
                ui2_asg_type = 0,
                ui2_usecount = 1
            };
            try
            {
                uint parmError;
                // A null server name means the local computer; parmError is not read.
                LastError = (int)NetUseAdd(null, 2, ref info, out parmError);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LastError = Marshal.GetHRForException(ex);
            }
        }

        public int LastError { get; private set; }

        public bool NetUseDelete()
        {
            try
            {
                // Force level 2 removes the connection even when files on it are open.
                LastError = (int)NetUseDel(null, _uncPath, 2);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LastError = Marshal.GetHRForException(ex);
            }
            return LastError == 0;
        }
    }
}
