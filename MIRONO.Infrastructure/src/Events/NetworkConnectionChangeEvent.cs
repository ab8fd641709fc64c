/*
 * Prism event carrying a bool about the network connection state.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class NetworkConnectionChangeEvent : CompositePresentationEvent<bool>
	{
	}
}
