/*
 * Simulated injection controller that adds nothing to its simulation base beyond passing the
 * monitoring and configuration services through.
 */
using System.ComponentModel.Composition;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_24Sim
{
    public class ControllerInjectionXFe_24Sim : ControllerInjectionSimulationBase
    {
        public ControllerInjectionXFe_24Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService) : base(InstrMon, configurationService) { }
    }
}
