using NativeWifi;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// A wireless network in range: its SSID, signal quality, authentication and cipher, network type,
    /// whether the instrument is connected to it, and the key to connect with.
    /// </summary>
    public class WirelessNetworkInfo
    {
        public WirelessNetworkInfo(string ssid, int signalQuality, Wlan.Dot11AuthAlgorithm authentication, Wlan.Dot11CipherAlgorithm cipher, Wlan.Dot11BssType bssType, bool isConnected)
        {
            SSID = ssid;
            SignalQuality = signalQuality;
            Authentication = authentication;
            Cipher = cipher;
            BssType = bssType;
            IsConnected = isConnected;
        }

        public string SSID { get; private set; }

        public int SignalQuality { get; private set; }

        public Wlan.Dot11AuthAlgorithm Authentication { get; private set; }

        public Wlan.Dot11CipherAlgorithm Cipher { get; private set; }

        public Wlan.Dot11BssType BssType { get; private set; }

        public bool IsConnected { get; private set; }

        public string Key { get; set; }
    }
}
