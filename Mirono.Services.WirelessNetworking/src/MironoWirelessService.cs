/*
 * Wraps one native Wi-Fi adapter as a shared service. Once its imports are set, it picks an
 * adapter and subscribes to the adapter's notifications. Scan and connection-progress
 * notifications become event-aggregator publications, and the latest connection state is kept in a
 * field. Callers can list visible networks, connect by building and applying a profile,
 * disconnect, request scans, and read the current SSID, IPv4 addresses and security. Most members
 * return empty or false while `_currentInterface` is null. `_whelper` exists only after
 * `Initialize`, so `GetInterfaceNames` and `SetInterface` depend on that having run.
 */
using Microsoft.Practices.Prism.Events;
using NativeWifi;
using static NativeWifi.Wlan;
using static NativeWifi.WlanClient;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Wrapper;

namespace Mirono.Services.WirelessNetworking
{
    /// <summary>
    /// The shared creation policy makes the container hand out a single instance under
    /// `IXfeWirelessService`. `IPartImportsSatisfiedNotification` makes the container call
    /// `OnImportsSatisfied` once `eventAggregator` is set.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeWirelessService))]
    public class MironoWirelessService : IXfeWirelessService, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// One-shot logging flag for `CurrentNetwork`: only the first failure in a run of failures
        /// is logged, and a success clears it.
        /// </summary>
        private bool _errorSent = false;
        /// <summary>
        /// The same one-shot flag, used by the private `IsConnected(ssid)` instead.
        /// </summary>
        private bool _errorSent2 = false;
        private WirelessHelper _whelper;
        /// <summary>
        /// Set by `RefreshAvailableNetworks` and cleared by the scan-complete handler, so the
        /// published value tells whether this service asked for that scan.
        /// </summary>
        private bool _requestedScan = false;
        /// <summary>
        /// Set by `Initialize`; it is true only when an interface is selected and its network
        /// interface reports `Up`.
        /// </summary>
        private bool _ready;
        private WlanInterface _currentInterface;
        /// <summary>
        /// Last state seen in a connection notification. Until one arrives it holds the enum's
        /// default value.
        /// </summary>
        private InterfaceState _ifacestate;
        private RadioState _radiostate;

        public string[] GetInterfaceNames()
        {
            return _whelper.GetInterfaceNames();
        }

        public bool SetInterface(string ifacename)
        {
            // The lookup result is assigned before it is checked, so a failed lookup clears any
            // previously selected interface. Handlers are attached only on success.
            _currentInterface = _whelper.GetInterface(ifacename);
            if (_currentInterface != null)
            {
                _currentInterface.WlanConnectionNotification += new WlanInterface.WlanConnectionNotificationEventHandler(OnWlanConnectionNotification);
                _currentInterface.WlanNotification += new WlanInterface.WlanNotificationEventHandler(OnWlanNotification);
                _currentInterface.WlanReasonNotification += new WlanInterface.WlanReasonNotificationEventHandler(OnWlanReasonNotification);
                return true;
            }
            else
            {
                return false;
            }
        }

        void OnWlanReasonNotification(WlanNotificationData notifyData, WlanReasonCode reasonCode)
        {
        }

        void OnWlanNotification(WlanNotificationData notifyData)
        {
            // The notification code is matched by its enum name, case-sensitively here, unlike the
            // connection handler below.
            string nc = notifyData.NotificationCode.ToString();
            if ("ScanComplete".Equals(nc))
            {
                // Example: after `RefreshAvailableNetworks` the next ScanComplete publishes true
                // and clears the flag; a later scan that no caller started publishes false.
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkScan>().Publish(_requestedScan);
                _requestedScan = false;
            }
        }

        void OnWlanConnectionNotification(WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData)
        {
            // Each recognised code name, compared case-insensitively, sets `_ifacestate`. Any
            // other code leaves the state unchanged and publishes nothing.
            string note = notifyData.NotificationCode.ToString();
            string connSSID = WirelessHelper.GetSSIDFromStruct(connNotifyData.dot11Ssid);
            // Disconnecting only updates the state and publishes no event.
            if ("Disconnecting".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Disconnecting;
            }
            else if ("Disconnected".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Disconnected;
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkDisconnected>().Publish(connNotifyData.profileName);
            }
            else if ("Connecting".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Connecting;
                // Connecting, Authenticating and Failed, as well as Associating and Connected, all
                // publish on the same `WirelessNetworkConnection` event. Subscribers can tell them
                // apart only by the string, which is a profile name, a reason-code name or an SSID
                // depending on the case.
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkConnection>().Publish(connNotifyData.profileName);
            }
            else if ("ConnectionAttemptFail".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Failed;
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkConnection>().Publish(connNotifyData.wlanReasonCode.ToString());
            }
            else if ("Authenticating".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Authenticating;
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkConnection>().Publish(connNotifyData.profileName);
            }
            else if ("Associating".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Associating;
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkConnection>().Publish(connSSID);
            }
            else if ("Connected".Equals(note, StringComparison.OrdinalIgnoreCase))
            {
                _ifacestate = InterfaceState.Connected;
                eventAggregator.GetEvent<MIRONO.Infrastructure.Events.WirelessNetworkConnection>().Publish(connSSID);
            }
        }

        public WirelessNetworkInfo[] AvailableWirelessNetworks
        {
            get
            {
                // Entries are deduplicated by SSID, and the first entry the adapter lists wins.
                // Example: two entries for one SSID with quality 60 then 80 yield one item with
                // 60. Any exception is logged, and the networks gathered so far are returned,
                // possibly none.
                IList<WirelessNetworkInfo> ninfos = new List<WirelessNetworkInfo>();
                try
                {
                    if (_currentInterface != null)
                    {
                        foreach (WlanAvailableNetwork net in _currentInterface.GetAvailableNetworkList(WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles))
                        {
                            string thisssid = WirelessHelper.GetSSIDFromStruct(net.dot11Ssid);
                            if (ninfos.Count(n => n.SSID == thisssid) == 0)
                            {
                                ninfos.Add(
                                    new WirelessNetworkInfo(
                                        thisssid,
                                        (int)net.wlanSignalQuality,
                                        net.dot11DefaultAuthAlgorithm,
                                        net.dot11DefaultCipherAlgorithm,
                                        net.dot11BssType,
                                        IsConnected(thisssid)));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceHelper.WriteError("AvailableWirelessNetworks; While reading available networks: {0}", e);
                }
                return ninfos.ToArray();
            }
        }

        public void Connect(WirelessNetworkInfo n)
        {
            if (_currentInterface != null)
            {
                string profilexml = string.Empty;
                // The template is chosen by authentication and cipher. The SSID and key are
                // XML-escaped because they are spliced into profile XML, while `{HEX}` is built
                // from the unescaped SSID. The final `true` passed to `SetProfile` asks it to
                // overwrite any existing profile with the same name.
                profilexml = WirelessHelper.GetWirelessProfileTemplate(n.Authentication, n.Cipher);
                string ssidText = SecurityElement.Escape(n.SSID);
                string keyText = SecurityElement.Escape(n.Key);
                profilexml = profilexml.Replace("{NAME}", ssidText).Replace("{SSID}", ssidText).Replace("{HEX}", WirelessHelper.StringToHex(n.SSID)).Replace("{KEY}", keyText);
                _currentInterface.SetProfile(WlanProfileFlags.None, profilexml, true);
                // The profile is named after the SSID ({NAME}); connecting with it starts the
                // connection, whose progress comes back through the notifications above.
                _currentInterface.Connect(WlanConnectionMode.Profile, Dot11BssType.Any, n.SSID);
            }
        }

        public void Disconnect()
        {
            if (_currentInterface != null)
            {
                // With no interface selected, this does nothing.
                _currentInterface.Disconnect();
            }
        }

        public void RefreshAvailableNetworks()
        {
            if (_currentInterface != null)
            {
                _currentInterface.Scan();
                // The flag is raised after `Scan` has been requested, so the ScanComplete handler
                // reports the scan as requested.
                _requestedScan = true;
            }
        }

        public bool IsConnected()
        {
            // Uses the adapter's reported state, whereas the private overload below compares
            // SSIDs.
            return _currentInterface != null && _currentInterface.InterfaceState == Wlan.WlanInterfaceState.Connected;
        }

        public void OnImportsSatisfied()
        {
            try
            {
                // Failures are logged and swallowed so composition continues. The service is left
                // in whatever state `Initialize` reached.
                Initialize();
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("OnImportsSatisfied; While initializing Wireless Service: " + e);
            }
        }

        public void Initialize()
        {
            // Created first, because `SetInterface` and `GetInterfaceNames` both go through it.
            _whelper = new WirelessHelper();
            try
            {
                // The configured interface name is tried first. Short-circuit evaluation means the
                // `NetworkInterface` property is read only after a successful lookup has set
                // `_currentInterface`.
                if (SetInterface(XfeSettings.WirelessInterfaceName) && NetworkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    _ready = true;
                    return;
                }
                // Fallback: names starting with "Wireless" are tried in order until one is found
                // and up. A found but down interface stays selected and subscribed while the loop
                // continues, so the last lookup decides `_currentInterface`.
                foreach (string ifacename in GetInterfaceNames().Where(i => i.StartsWith("Wireless")))
                {
                    try
                    {
                        if (SetInterface(ifacename) && NetworkInterface.OperationalStatus == OperationalStatus.Up)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        TraceHelper.WriteError("Initialize; Exception While attempting to query {0}", ifacename);
                    }
                }
                // `_ready` is recomputed from whatever the loop left selected.
                _ready = _currentInterface != null && NetworkInterface.OperationalStatus == OperationalStatus.Up;
            }
            catch (Exception e)
            {
                TraceHelper.WriteWarning(string.Format("Initialize; Exception While attempting to select Wireless Interface {0}: {1}", XfeSettings.WirelessInterfaceName, e));
                // `_currentInterface` may still be set here even though the service is marked not
                // ready.
                _ready = false;
            }
        }

        /// <summary>
        /// Supplied by the container before `OnImportsSatisfied`. The notification handlers publish
        /// through it.
        /// </summary>
        [Import]
        private IEventAggregator eventAggregator
        {
            get;
            set;
        }

        public InterfaceState GetInterfaceState()
        {
            // Returns the cached value rather than querying the adapter.
            return _ifacestate;
        }

        public RadioState GetRadioState()
        {
            return _radiostate;
        }

        public string CurrentNetwork
        {
            get
            {
                if (_currentInterface == null)
                {
                    return string.Empty;
                }
                try
                {
                    // Reads the SSID of the current connection. Any failure, such as having no
                    // connection, yields an empty string.
                    var result =    WirelessHelper.GetSSIDFromStruct(_currentInterface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                    _errorSent = false;
                    return result;
                }
                catch (System.ComponentModel.Win32Exception we)
                {
                    if (!_errorSent)
                    {
                        // Example: three failed reads, then a success, then another failure
                        // produce two log entries.
                        TraceHelper.WriteError(string.Format("CurrentNetwork; Error {0} ({1}) while attempting to determine current network", we.NativeErrorCode, we.Message));
                    }
                    _errorSent = true;
                    return string.Empty;
                }
                catch (Exception e)
                {
                    if (!_errorSent)
                    {
                        TraceHelper.WriteError(string.Format("CurrentNetwork; Error {0} while attempting to determine current network", e.Message));
                    }
                    _errorSent = true;
                    return string.Empty;
                }
            }
        }

        public IPAddress[] CurrentIPAddresses
        {
            get
            {
                IList<IPAddress> addresses = new List<IPAddress>();
                if (_currentInterface != null)
                {
                    // Only IPv4 unicast addresses are kept. With no interface selected, the result
                    // is an empty array.
                    foreach (UnicastIPAddressInformation ipinfo in _currentInterface.NetworkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipinfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            addresses.Add(ipinfo.Address);
                        }
                    }
                }
                return addresses.ToArray();
            }
        }

        public bool IsSecure
        {
            get
            {
                // With no interface selected, or one that is not connected, the network is reported
                // as not secure.
                return IsConnected() && _currentInterface.CurrentConnection.wlanSecurityAttributes.securityEnabled;
            }
        }

        public NetworkInterface NetworkInterface
        {
            // Callers must have an interface selected, because `_currentInterface` is dereferenced
            // without a check.
            get { return _currentInterface.NetworkInterface; }
        }

        private bool IsConnected(string ssid, string connectionName = null)
        {
            if (connectionName == null)
            {
                connectionName = XfeSettings.WirelessInterfaceName;
            }
            WirelessHelper helper = new WirelessHelper();
            try
            {
                if (_currentInterface == null)
                {
                    return false;
                }
                // True only when the given SSID equals the current connection's SSID. Failures
                // return false, and only the first in a run is logged, using `_errorSent2`.
                var result = ssid == WirelessHelper.GetSSIDFromStruct(_currentInterface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                _errorSent2 = false;
                return result;
            }
            catch (Exception e)
            {
                if (!_errorSent2)
                {
                    TraceHelper.WriteError("IsConnected; Exception While attempting to determine Connected status:" + e);
                }
                _errorSent2 = true;
                return false;
            }
        }
    }
}
