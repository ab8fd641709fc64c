/*
 * Wireless network control. It selects an interface by name, initializes, and refreshes and lists
 * available networks. It also connects or disconnects, and reports interface and radio state,
 * connection status, the current network, IP addresses and whether the link is secure.
 */
using System.Net.NetworkInformation;
using System.Net;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Interfaces.Services
{
	public interface IXfeWirelessService
	{
		string[] GetInterfaceNames();
		/// <summary>
		/// Returns a bool, so callers can tell whether the named interface was selected.
		/// </summary>
		bool SetInterface(string ifacename);
		WirelessNetworkInfo[] AvailableWirelessNetworks{get;}
		void Connect(WirelessNetworkInfo n);
		void Disconnect();
		void RefreshAvailableNetworks();
		void Initialize();
		InterfaceState GetInterfaceState();
		RadioState GetRadioState();
		bool IsConnected();
		string CurrentNetwork{get;}
		NetworkInterface NetworkInterface{get;}
		System.Net.IPAddress[] CurrentIPAddresses{get;}
		bool IsSecure{get;}
	}
}
