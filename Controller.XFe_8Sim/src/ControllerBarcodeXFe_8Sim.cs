/*
 * Simulated barcode controller that only supplies fixed reader data to the shared barcode
 * simulation base.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Instrument.Controller;
using ControllerBase;

namespace Controller.XFe_8Sim
{
    public class ControllerBarcodeXFe_8Sim : ControllerBarcodeSimulationBase
    {
        /// <summary>
        /// Passes two fixed literal strings to the simulation base, so every instance of this
        /// simulator is created with the same preset barcode data.
        /// </summary>
        public ControllerBarcodeXFe_8Sim(IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base("F6018911014V", "F6018911014B**+473-6-980-4300F+231-2***000A+197-4**+450-1125&", configurationService, eventAggregator)
        {

        }

    }
}
