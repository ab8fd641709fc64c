using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerBase
{
    /// <summary>
    /// Simulated tray and probe motors: every move takes effect at once, with the positions kept
    /// in the instrument configuration.
    /// </summary>
    public abstract class ControllerMotorSimulationBase : ControllerMotorCommonBase
    {
        public ControllerMotorSimulationBase(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
