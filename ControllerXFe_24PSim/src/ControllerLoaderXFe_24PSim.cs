using Controller.XFe_24Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated firmware loader of the XFe24P; it works as that of the XFe24 simulator.
    /// </summary>
    public class ControllerLoaderXFe_24PSim : ControllerLoaderXFe_24Sim
    {
        public ControllerLoaderXFe_24PSim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
        }
    }
}
