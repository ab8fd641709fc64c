using Controller.XFe_96Sim;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_96PSim
{
    /// <summary>
    /// Simulated injection ports of the XFe96P; they work as those of the XFe96 simulator.
    /// </summary>
    public class ControllerInjectionXFe_96PSim : ControllerInjectionXFe_96Sim
    {
        public ControllerInjectionXFe_96PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
