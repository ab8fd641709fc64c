using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Management;
using System.ServiceProcess;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Wraps one WMI network adapter configuration object so it can be read and changed through
    /// plain properties and methods. Instances come from the static lookups below or from a
    /// caller-supplied object, and disposing the wrapper disposes that object.
    /// </summary>
    public class AdapterWrapper : IDisposable
    {
        /// <summary>
        /// Called only by ComputerFullRename. Its bool result is returned without reading the Win32
        /// error code, so a failed rename gives only false.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string lpBuffer);

        /// <summary>
        /// Values follow the Win32 COMPUTER_NAME_FORMAT numbering that SetComputerNameEx expects.
        /// Only ComputerNamePhysicalDnsHostname is used here.
        /// </summary>
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS = 0,
            ComputerNameDnsHostname = 1,
            ComputerNameDnsDomain = 2,
            ComputerNameDnsFullyQualified = 3,
            ComputerNamePhysicalNetBIOS = 4,
            ComputerNamePhysicalDnsHostname = 5,
            ComputerNamePhysicalDnsDomain = 6,
            ComputerNamePhysicalDnsFullyQualified = 7
        }


        /// <summary>
        /// Holds the wrapped WMI instance. The property and method names used on it are those of
        /// Win32_NetworkAdapterConfiguration, which both lookups return. It is set to null once
        /// disposed.
        /// </summary>
        private ManagementObject _mo;
        /// <summary>
        /// Lets Dispose run its cleanup only once, however many times it is called.
        /// </summary>
        private bool _disposed;

        public string Description
        {
            get
            {
                return _mo.Properties["Description"].Value.ToString();
            }
        }

        /// <summary>
        /// The array getters cast the WMI value directly, so they return null when WMI reports no
        /// value for the property.
        /// </summary>
        public string[] IPAddress
        {
            get
            {
                return (string[])_mo.Properties["IPAddress"].Value;
            }
        }

        public bool DHCP
        {
            get
            {
                return (bool)_mo.Properties["DHCPEnabled"].Value;
            }
            // Only true triggers any action: DHCP is enabled first, then the DNS settings are
            // cleared and the lease is renewed so the adapter picks up DHCP-supplied values.
            // Assigning false does nothing.
            set
            {
                if(value)
                {
                    using (_mo.InvokeMethod("EnableDHCP", null, null))
                    {
                        // Set DNS Server and Suffix to null
                        // (otherwise they won't obtain from DHCP)
                        DNSServer = null;
                        DNSSuffix = null;
                        RenewDHCPLease();
                    }

                }
            }
        }

        public string[] Gateway
        {
            get
            {
                return (string[])_mo.Properties["DefaultIPGateway"].Value;
            }
        }

        public ushort[] GatewayCostMetric
        {
            get
            {
                return (ushort[])_mo.Properties["GatewayCostMetric"].Value;
            }
        }

        public string[] DNSServer
        {
            get
            {
                return (string[])_mo.Properties["DNSServerSearchOrder"].Value;
            }
            // Passes the array straight to SetDNSServerSearchOrder. A null value is how the DHCP
            // setter clears static DNS servers. The WMI return value is disposed unread.
            set
            {
                using (ManagementBaseObject param = _mo.GetMethodParameters("SetDNSServerSearchOrder"))
                {
                    param["DNSServerSearchOrder"] = value;

                    using (_mo.InvokeMethod("SetDNSServerSearchOrder", param, null))
                    {
                    }
                }
            }
        }

        public string[] DNSSuffix
        {
            get
            {
                return (string[])_mo.Properties["DNSDomainSuffixSearchOrder"].Value;
            }
            // SetDNSSuffixSearchOrder is a static WMI method, so it is invoked on the
            // Win32_NetworkAdapterConfiguration class rather than on _mo. Its effect therefore
            // does not depend on which adapter this wrapper holds.
            set
            {
                var mco = new ConnectionOptions();
                mco.EnablePrivileges = true;  // Apparently this still matters


                var ms = new ManagementScope(@"root\cimv2", mco);
                var machineClass = new ManagementClass(ms.Path.Path, "Win32_NetworkAdapterConfiguration", null);
                using (ManagementBaseObject inputParameters = machineClass.GetMethodParameters("SetDNSSuffixSearchOrder"))
                {

                    inputParameters["DNSDomainSuffixSearchOrder"] = value;
                    using (machineClass.InvokeMethod("SetDNSSuffixSearchOrder", inputParameters, null))
                    {
                    }
                }
            }
        }

        public string[] SubnetMask
        {
            get
            {
                return (string[])_mo.Properties["IPSubnet"].Value;
            }
        }

        public string MACAddress
        {
            get
            {
                return (string)_mo.Properties["MACAddress"].Value;
            }
        }

        /// <summary>
        /// The physical DNS host name format sets the host name for the next restart. Any exception
        /// is turned into false, so callers need only check the result.
        /// </summary>
        public static Boolean ComputerFullRename(string name)
        {
            try
            {
                return SetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, name);  // Doesn't need console
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string ComputerName
        {
            get
            {
                return System.Environment.MachineName;
            }
            // The comparison ignores case, so assigning "pc01" when the machine is "PC01" returns
            // early without calling Win32. A false result from the rename is logged with the
            // requested name, while an exception is sent to the critical exception handler instead
            // of reaching the caller.
            set
            {
                if (string.Compare(System.Environment.MachineName, value, true) == 0)
                    return;

                try
                {
                    if (!ComputerFullRename(value))
                    {
                        TraceHelper.WriteError("ComputerName; Rename failed Error {0}", value);
                    }
                }
                catch (System.Exception err)
                {
                    ExceptionHelper.CriticalException(err);
                }
            }
        }

        /// <summary>
        /// The gateway and metric arrays are paired by index in SetGateways, so gatewaymetric[0] is
        /// the cost of gateway[0].
        /// </summary>
        public void SetGateway(string[] gateway, ushort[] gatewaymetric)
        {
            using (ManagementBaseObject param = _mo.GetMethodParameters("SetGateways"))
            {
                param["DefaultIPGateway"] = gateway;
                param["GatewayCostMetric"] = gatewaymetric;

                using (_mo.InvokeMethod("SetGateways", param, null))
                {
                }
            }
        }

        /// <summary>
        /// Each address needs the mask at the same index. For example, two addresses with one mask
        /// throw the second ArgumentException before anything is sent to WMI, and a null array
        /// throws the other one.
        /// </summary>
        public void EnableStatic(string[] ip, string[] sm)
        {
            if (ip != null && sm != null)
            {
                if (ip.Length == sm.Length)
                {
                    using (ManagementBaseObject parameters = _mo.GetMethodParameters("EnableStatic"))
                    {
                        parameters["IPAddress"] = ip;
                        parameters["SubnetMask"] = sm;

                        using (_mo.InvokeMethod("EnableStatic", parameters, null))
                        {
                        }
                    }
                }
                else
                {
                    throw new ArgumentException("There must be one Subnet Mask per IP Address.");
                }
            }
            else
            {
                throw new ArgumentException("Address and mask arrays must not be null.");
            }
        }

        /// <summary>
        /// Uses the adapter's own RenewDHCPLease method. The DHCP setter calls it after clearing
        /// DNS, and the result object is disposed unread.
        /// </summary>
        public void RenewDHCPLease()
        {
            using (_mo.InvokeMethod("RenewDHCPLease", null, null))
            {
            }
        }

        /// <summary>
        /// Mirrors RenewDHCPLease, calling ReleaseDHCPLease with no parameters and discarding the
        /// result.
        /// </summary>
        public void ReleaseDHCPLease()
        {
            using (_mo.InvokeMethod("ReleaseDHCPLease", null, null))
            {
            }
        }

        /// <summary>
        /// Takes ownership of mo: Dispose will dispose it.
        /// </summary>
        public AdapterWrapper(ManagementObject mo)
        {
            _mo = mo;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Otherwise the backslash added for a
        /// quote would itself be doubled. For example, O'Neil becomes O\'Neil, and C:\x becomes
        /// C:\\x, so the value cannot close the quoted literal in the WHERE clause.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Returns a wrapper for the first configuration whose Description matches, or null if none
        /// match. The caller owns the result and should dispose it.
        /// </summary>
        public static AdapterWrapper GetAdapterWrapperByDescription(string description)
        {
            string wql = string.Format(
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Description='{0}'",
                EscapeWql(description));

            var mco = new ConnectionOptions();
            mco.EnablePrivileges = true;  // Apparently this (still) matters


            ObjectQuery oq = new ObjectQuery(wql);

            var ms = new ManagementScope(@"root\cimv2", mco);
            ms.Connect();

            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, oq);

            using (var mocs = mos.Get())
            {
                foreach (ManagementObject mo in mocs)
                {
                    return new AdapterWrapper(mo);
                }
            }
            return null;
        }

        //friendly, adapter-name
        public static AdapterWrapper GetAdapterWrapperByConnectionID(string connID)
        {
            object result;
            string wql = string.Format("SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionID='{0}'",
                                       EscapeWql(connID));

            var mco = new ConnectionOptions();
            mco.EnablePrivileges = true;  // Apparently this (still) matters


            ObjectQuery oq = new ObjectQuery(wql);

            var ms = new ManagementScope(@"root\cimv2", mco);
            ms.Connect();

            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, oq);

            using (var mocs = mos.Get())
            {
                foreach (ManagementObject mo in mocs)
                {
                    result = mo.GetPropertyValue("DeviceID");
                    var deviceID = (string)result;

                    string wql_cnf = string.Format("ASSOCIATORS OF {{Win32_NetworkAdapter.DeviceID='{0}'}} WHERE AssocClass=Win32_NetworkAdapterSetting", deviceID);
                    ObjectQuery oq_cnf = new ObjectQuery(wql_cnf);

                    ManagementObjectSearcher mos_cnf = new ManagementObjectSearcher(ms, oq_cnf);
                    using (var mocs_cnf = mos_cnf.Get())
                    {

                        foreach (ManagementObject mo_cnf in mocs_cnf)
                        {
                            return new AdapterWrapper(mo_cnf);
                        }
                    }
                    // Only the first adapter with the given connection name is examined. If it has
                    // no associated configuration, null is returned without trying other matches.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// When enabledonly is true, only IP-enabled configurations are listed. The array is sized
        /// from the collection count and filled in enumeration order, and these strings are the
        /// values GetAdapterWrapperByDescription matches on.
        /// </summary>
        public static string[] GetAdapterDescriptions(bool enabledonly = false)
        {
            string wql = "SELECT * FROM Win32_NetworkAdapterConfiguration" + (enabledonly ? " WHERE IPEnabled=TRUE":"");

            var mco = new ConnectionOptions();
            mco.EnablePrivileges = true;  // Apparently this (still) matters


            ObjectQuery oq = new ObjectQuery(wql);

            var ms = new ManagementScope(@"root\cimv2", mco);
            ms.Connect();

            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, oq);
            ManagementObjectCollection moc = mos.Get();
            string[] result = new string[moc.Count];

            Int32 i = 0;
            foreach (ManagementObject mo in moc)
            {
                result[i++] = mo.Properties["Description"].Value.ToString();
            }
            return result;
        }

        /// <summary>
        /// Any exception from the online check is reported as false, so reading this property does
        /// not throw.
        /// </summary>
        public static bool IsNetworkAvailable
        {
            get
            {
                try
                {
                    return XfeHelper.IsOnline();
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Follows the standard dispose pattern. SuppressFinalize keeps a finalizer in a derived
        /// class from repeating the cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// When disposing is false, only the fields are reset and _mo is not touched. Later calls
        /// are ignored once _disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _mo != null)
                    _mo.Dispose();

                _mo = null;
                _disposed = true;
            }
        }
    }

}
