/*
 * Declares four Prism events for wireless networking. Three of them carry a string, and the scan
 * event carries a bool.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class WirelessNetworkConnection : CompositePresentationEvent<string>
	{
	}

	public class WirelessNetworkScan : CompositePresentationEvent<bool>
	{
	}

	public class WirelessNetworkDisconnected : CompositePresentationEvent<string>
	{
	}

	public class WirelessNetworkSignalQualityChange : CompositePresentationEvent<string>
	{
	}
}
