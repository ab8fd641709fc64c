/*
 * Loader simulator for this model. Its constructor passes the monitoring controller and event
 * aggregator to the base unchanged, and it adds no members, so all loader behaviour is inherited.
 */
using Microsoft.Practices.Prism.Events;
using System.IO.Ports;

using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace Controller.XFe_96Sim
{
    public class ControllerLoaderXFe_96Sim : ControllerBase.ControllerLoaderSimulationBase
        {
        public ControllerLoaderXFe_96Sim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
            {
                
            }
        }
}
