/*
 * Prism event carrying a temperature reading as a double.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class TemperatureChangeEvent_BG : CompositePresentationEvent<double>
	{
	}
}
