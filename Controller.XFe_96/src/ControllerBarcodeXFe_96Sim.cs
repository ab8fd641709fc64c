/*
 * Simulated barcode controller for this model: the constructor passes two fixed strings, along
 * with configuration and event services, to the simulation base, and those strings are the only
 * data this class supplies.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_96
{
    public class ControllerBarcodeXFe_96Sim : ControllerBarcodeSimulationBase
    {
        public ControllerBarcodeXFe_96Sim(IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base("V4345678901B", "W4018911014B**+473-6-980-4300&A***+450-1150&", configurationService, eventAggregator)
        {

        }
    }
}
