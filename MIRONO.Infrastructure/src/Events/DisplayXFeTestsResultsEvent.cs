/*
 * Prism event carrying a test result type and a count of tests to save.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class DisplayXFeTestsResultsEvent : CompositePresentationEvent<DisplayTestsResultsArgs>
	{
	}
}
