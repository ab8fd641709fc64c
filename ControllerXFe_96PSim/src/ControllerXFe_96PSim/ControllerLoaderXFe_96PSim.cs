using Controller.XFe_96Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerXFe_96PSim
{
    /// <summary>
    /// Simulated firmware loader of the XFe96P; it works as that of the XFe96 simulator.
    /// </summary>
    public class ControllerLoaderXFe_96PSim : ControllerLoaderXFe_96Sim
    {
        public ControllerLoaderXFe_96PSim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
        }
    }
}
