// Stand-in for NativeWifi.WlanClient (Managed Wifi API) over no radio: no interfaces are found; an interface keeps its profiles, stays disconnected and its scans find nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml;

namespace NativeWifi
{
    /// <summary>
    /// The WLAN client. This machine has no wireless radio, so Interfaces is empty.
    /// </summary>
    public class WlanClient
    {
        private readonly WlanInterface[] interfaces = new WlanInterface[0];

        public WlanInterface[] Interfaces
        {
            get { return (WlanInterface[])this.interfaces.Clone(); }
        }

        /// <summary>
        /// One wireless interface. Without a radio it never connects, so it raises no connection
        /// or reason notifications; a scan's ScanComplete arrives on a worker thread after Scan
        /// has returned, as a radio's does.
        /// </summary>
        public class WlanInterface
        {
            private const int ErrorAlreadyExists = 183;
            private const int ErrorBadProfile = 1206;
            private const int ErrorInvalidState = 5023;

            private static readonly TimeSpan ScanDuration = TimeSpan.FromMilliseconds(100);

            private readonly Dictionary<string, string> profiles = new Dictionary<string, string>(StringComparer.Ordinal);

            internal WlanInterface(Guid interfaceGuid, string interfaceName)
            {
                this.InterfaceGuid = interfaceGuid;
                this.InterfaceName = interfaceName;
            }

            public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);

            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            public delegate void WlanReasonNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanReasonCode reasonCode);

            public event WlanNotificationEventHandler WlanNotification;

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public event WlanReasonNotificationEventHandler WlanReasonNotification;

            public Guid InterfaceGuid { get; private set; }

            public string InterfaceName { get; private set; }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get { return Wlan.WlanInterfaceState.Disconnected; }
            }

            /// <summary>
            /// The attributes of the current connection. The interface is never connected, so this
            /// throws Win32Exception (invalid state).
            /// </summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get { throw new Win32Exception(ErrorInvalidState); }
            }

            /// <summary>
            /// The network adapter with this interface's GUID, or null when the system lists none.
            /// </summary>
            public NetworkInterface NetworkInterface
            {
                get
                {
                    return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    {
                        Guid id;
                        return Guid.TryParse(n.Id, out id) && id == this.InterfaceGuid;
                    });
                }
            }

            /// <summary>
            /// The networks in range: none without a radio.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                return new Wlan.WlanAvailableNetwork[0];
            }

            /// <summary>
            /// Starts a scan; ScanComplete follows once the scan time has passed.
            /// </summary>
            public void Scan()
            {
                Task.Delay(ScanDuration).ContinueWith(t =>
                {
                    WlanNotificationEventHandler handler = this.WlanNotification;
                    if (handler != null)
                    {
                        handler(new Wlan.WlanNotificationData
                        {
                            notificationSource = Wlan.WlanNotificationSource.Acm,
                            notificationCode = (int)Wlan.WlanNotificationCodeAcm.ScanComplete,
                            interfaceGuid = this.InterfaceGuid,
                        });
                    }
                });
            }

            /// <summary>
            /// Stores a profile under the name in its XML. An existing profile of that name is
            /// replaced only when overwrite is true; otherwise Win32Exception (already exists).
            /// </summary>
            public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                string name = GetProfileName(profileXml);
                lock (this.profiles)
                {
                    if (!overwrite && this.profiles.ContainsKey(name))
                    {
                        throw new Win32Exception(ErrorAlreadyExists);
                    }
                    this.profiles[name] = profileXml;
                }
                return Wlan.WlanReasonCode.Success;
            }

            /// <summary>
            /// Asks for a connection with the given mode and profile; without a radio none is made,
            /// so the interface stays disconnected.
            /// </summary>
            public void Connect(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, string profile)
            {
            }

            /// <summary>
            /// Ends the current connection; there is none, so nothing changes.
            /// </summary>
            public void Disconnect()
            {
            }

            private static string GetProfileName(string profileXml)
            {
                try
                {
                    var document = new XmlDocument();
                    document.LoadXml(profileXml);
                    XmlNode name = document.DocumentElement == null
                        ? null
                        : document.DocumentElement.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.LocalName == "name");
                    if (name != null && !string.IsNullOrEmpty(name.InnerText))
                    {
                        return name.InnerText;
                    }
                }
                catch (XmlException)
                {
                }
                throw new Win32Exception(ErrorBadProfile);
            }
        }
    }
}
