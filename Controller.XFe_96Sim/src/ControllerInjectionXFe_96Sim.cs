/*
 * Injection simulator for this model that adds nothing to its base. The constructor passes the
 * monitoring controller and configuration service straight through, so all behaviour is inherited.
 */
using Microsoft.Practices.Prism.Events;

namespace Controller.XFe_96Sim
{
    using System.IO.Ports;
    using MIRONO.Infrastructure.Instrument.Controller;
    using MIRONO.Client.Domain;
    using ControllerBase;
    using MIRONO.Infrastructure.Interfaces.Services;

    public class ControllerInjectionXFe_96Sim:ControllerInjectionSimulationBase
    {
        public ControllerInjectionXFe_96Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
