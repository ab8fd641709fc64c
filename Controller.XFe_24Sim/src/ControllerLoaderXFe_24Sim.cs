/*
 * Simulated loader controller that only forwards the monitoring service and event aggregator to
 * its simulation base, adding no behaviour of its own.
 */
using System.ComponentModel.Composition;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;

namespace Controller.XFe_24Sim
{
    public class ControllerLoaderXFe_24Sim : ControllerLoaderSimulationBase
    {
        public ControllerLoaderXFe_24Sim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator) : base(InstrMon, eventAggregator) { }
    }
}
