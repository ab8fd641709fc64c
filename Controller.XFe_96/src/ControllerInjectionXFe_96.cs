/*
 * Injection controller for this instrument model. Its constructor forwards the monitoring and
 * configuration services to the base class, which supplies all injection behaviour.
 */
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using ControllerBase;

namespace Controller.XFe_96
{
    public class ControllerInjectionXFe_96 : ControllerInjectionBase
    {
        public ControllerInjectionXFe_96(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
    }
}
