/*
 * Connects the plate loader to the shared instrument monitoring and event aggregator, so loading
 * runs entirely through the inherited base logic.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using ControllerBase;

namespace Controller.XFe_96
{
    /// <summary>
    /// Plate loader controller with no behaviour beyond ControllerLoaderBase.
    /// </summary>
    public class ControllerLoaderXFe_96 : ControllerLoaderBase
    {
        /// <summary>
        /// Both arguments go straight to the base constructor, and this class keeps no state of its
        /// own.
        /// </summary>
        public ControllerLoaderXFe_96(
            IControllerMonitoring InstrMon,
            IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
        {
        }
    }
}
