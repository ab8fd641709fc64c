using Controller.XFe_24Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated heaters of the XFe24P; they work as those of the XFe24 simulator.
    /// </summary>
    public class ControllerTemperatureXFe_24PSim : ControllerTemperatureXFe_24Sim
    {
        public ControllerTemperatureXFe_24PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
        }
    }
}
