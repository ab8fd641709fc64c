/*
 * Prism event carrying a bool, published to ask for a file refresh.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class RefreshFileEvent : CompositePresentationEvent<bool>
	{
	}
}
