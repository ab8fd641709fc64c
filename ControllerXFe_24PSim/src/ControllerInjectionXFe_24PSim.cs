using Controller.XFe_24Sim;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated injection ports of the XFe24P; they work as those of the XFe24 simulator.
    /// </summary>
    public class ControllerInjectionXFe_24PSim : ControllerInjectionXFe_24Sim
    {
        public ControllerInjectionXFe_24PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
