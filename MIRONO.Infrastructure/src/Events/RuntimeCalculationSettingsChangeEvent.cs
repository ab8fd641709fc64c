/*
 * Prism event carrying a bool when runtime calculation settings change.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class RuntimeCalculationSettingsChangeEvent : CompositePresentationEvent<bool>
	{
	}
}
