/*
 * One WlanClient is opened per helper instance and kept for its lifetime. The interface methods
 * query that client on each call, so adapters added later appear. The static methods don't use the
 * client: they turn a scanned SSID into text or hex and choose the authentication and encryption
 * words for the profile XML.
 */
using System;
using System.Linq;
using System.Text;
using NativeWifi;

namespace MIRONO.Infrastructure.Wrapper
{
    /// <summary>
    /// The wireless interfaces of this machine through the native Wi-Fi API, and the texts a wireless
    /// connection needs: the SSID of an SSID structure, the SSID in hex, and the profile XML template
    /// for an authentication and cipher, with {NAME}, {SSID}, {HEX} and {KEY} to be filled in.
    /// </summary>
    public class WirelessHelper
    {
        private readonly WlanClient _client = new WlanClient();

        public string[] GetInterfaceNames()
        {
            return _client.Interfaces.Select(i => i.InterfaceName).ToArray();
        }

        public WlanClient.WlanInterface GetInterface(string name)
        {
            // Names are compared ignoring case; the result is null when no interface matches.
            return _client.Interfaces.FirstOrDefault(i => string.Equals(i.InterfaceName, name, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetSSIDFromStruct(Wlan.Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes of the fixed buffer hold the SSID, so reading the
            // whole array would add trailing zeros. The Min guards against a length larger than
            // the buffer. Bytes above 127 decode as '?', because ASCII can't hold them.
            return ssid.SSID == null ? string.Empty : Encoding.ASCII.GetString(ssid.SSID, 0, (int)Math.Min(ssid.SSIDLength, (uint)ssid.SSID.Length));
        }

        public static string StringToHex(string text)
        {
            // Each character becomes two upper-case hex digits, so "Lab" gives 4C6162; a non-ASCII
            // character is encoded as '?' and becomes 3F.
            return string.Concat(Encoding.ASCII.GetBytes(text ?? string.Empty).Select(b => b.ToString("X2")));
        }

        public static string GetWirelessProfileTemplate(Wlan.Dot11AuthAlgorithm authentication, Wlan.Dot11CipherAlgorithm cipher)
        {
            string auth;
            switch (authentication)
            {
                case Wlan.Dot11AuthAlgorithm.RSNA_PSK: auth = "WPA2PSK"; break;
                case Wlan.Dot11AuthAlgorithm.RSNA: auth = "WPA2"; break;
                case Wlan.Dot11AuthAlgorithm.WPA_PSK: auth = "WPAPSK"; break;
                case Wlan.Dot11AuthAlgorithm.WPA: auth = "WPA"; break;
                case Wlan.Dot11AuthAlgorithm.IEEE80211_SharedKey: auth = "shared"; break;
                // Any other algorithm, including open system authentication, maps to "open".
                default: auth = "open"; break;
            }
            string encryption;
            switch (cipher)
            {
                case Wlan.Dot11CipherAlgorithm.CCMP: encryption = "AES"; break;
                case Wlan.Dot11CipherAlgorithm.TKIP: encryption = "TKIP"; break;
                case Wlan.Dot11CipherAlgorithm.WEP:
                case Wlan.Dot11CipherAlgorithm.WEP40:
                case Wlan.Dot11CipherAlgorithm.WEP104: encryption = "WEP"; break;
                // Any cipher not listed, including none, maps to "none".
                default: encryption = "none"; break;
            }
            // WEP keys are stored as a network key and WPA keys as a pass phrase; with no
            // encryption the sharedKey element is left out entirely. For example, RSNA_PSK with
            // CCMP gives WPA2PSK, AES and a passPhrase key.
            string sharedKey = encryption == "none" ? string.Empty :
                "<sharedKey><keyType>" + (encryption == "WEP" ? "networkKey" : "passPhrase") + "</keyType><protected>false</protected><keyMaterial>{KEY}</keyMaterial></sharedKey>";
            // The placeholders stay literal in the returned text. The caller must replace them,
            // and must escape any value containing & or < first to keep the XML valid.
            return "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{NAME}</name>" +
                   "<SSIDConfig><SSID><hex>{HEX}</hex><name>{SSID}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>auto</connectionMode>" +
                   "<MSM><security><authEncryption><authentication>" + auth + "</authentication><encryption>" + encryption + "</encryption><useOneX>false</useOneX></authEncryption>" +
                   sharedKey + "</security></MSM></WLANProfile>";
        }
    }
}
