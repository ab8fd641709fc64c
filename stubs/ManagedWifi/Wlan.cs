// Stand-in for NativeWifi.Wlan (Managed Wifi API): the WLAN structures and enumerations this program reads.
using System;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            /// <summary>
            /// Disconnected is 2 here, since it follows Connected; in the Managed Wifi API, which
            /// keeps the native numbering, it is 4.
            /// </summary>
            NotReady,
            Connected,
            Disconnected,
        }

        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 0x1,
        }

        public enum WlanConnectionMode
        {
            Profile = 0,
        }

        [Flags]
        public enum WlanProfileFlags
        {
            None = 0,
        }

        public enum WlanReasonCode
        {
            Success,
        }

        public enum WlanNotificationSource
        {
            None,
            /// <summary>
            /// Acm is 1 here; in the Managed Wifi API, as in the native notification source flags,
            /// it is 8.
            /// </summary>
            Acm,
        }

        /// <summary>
        /// Codes sent by the auto configuration module.
        /// </summary>
        public enum WlanNotificationCodeAcm
        {
            /// <summary>
            /// ScanComplete is 0 here, while in the Managed Wifi API it is 7.
            /// </summary>
            ScanComplete,
        }

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3,
        }

        public enum Dot11AuthAlgorithm : uint
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_None = 5,
            RSNA = 6,
            RSNA_PSK = 7,
        }

        public enum Dot11CipherAlgorithm : uint
        {
            None = 0x00,
            WEP40 = 0x01,
            TKIP = 0x02,
            CCMP = 0x04,
            WEP104 = 0x05,
            WEP = 0x101,
        }

        /// <summary>
        /// An SSID: the first SSIDLength bytes of SSID.
        /// </summary>
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
            public Guid interfaceGuid;

            /// <summary>
            /// The code as the enumeration of its source (WlanNotificationCodeAcm), or the plain
            /// number for other sources.
            /// </summary>
            public object NotificationCode
            {
                get
                {
                    if (this.notificationSource == WlanNotificationSource.Acm)
                    {
                        return (WlanNotificationCodeAcm)this.notificationCode;
                    }
                    return this.notificationCode;
                }
            }
        }

        public struct WlanConnectionNotificationData
        {
            public Dot11Ssid dot11Ssid;
            public string profileName;
            public WlanReasonCode wlanReasonCode;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public Dot11BssType dot11BssType;
            public uint wlanSignalQuality;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanSecurityAttributes
        {
            public bool securityEnabled;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }
    }
}
