/*
 * Prism event carrying a bool, published to show test results.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class DisplayTestsResultsEvent : CompositePresentationEvent<bool>
	{
	}
}
