using Controller.XFe_24Sim;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerXFe_24PSim
{
    /// <summary>
    /// Simulated tray and probe motors of the XFe24P; they work as those of the XFe24 simulator.
    /// </summary>
    public class ControllerMotorXFe_24PSim : ControllerMotorXFe_24Sim
    {
        public ControllerMotorXFe_24PSim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
