/*
 * Prism event carrying a bool, published to refresh the select-all state.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class RefreshSelectAllEvent: CompositePresentationEvent<bool>
	{
	}
}
