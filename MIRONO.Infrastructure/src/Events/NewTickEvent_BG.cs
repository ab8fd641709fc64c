/*
 * Prism event whose payload wraps untyped tick data, with flags marking first ticks and
 * calibration ticks.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class TickEventData
	{
		public object Data { get; set; }
		public bool FirstTick { get; set; }
		public bool CalibrationTick { get; set; }
	}

	public class NewTickEvent_BG : CompositePresentationEvent<TickEventData>
	{
	}
}
