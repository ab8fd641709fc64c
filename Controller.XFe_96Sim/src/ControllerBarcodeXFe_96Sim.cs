/*
 * Builds the simulated barcode controller for this model by handing two fixed strings, together
 * with the configuration and event services, to the simulation base class.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using System.IO.Ports;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using System.Security.Cryptography;
using ControllerBase;

namespace Controller.XFe_96Sim
{
    public class ControllerBarcodeXFe_96Sim : ControllerBarcodeSimulationBase
    {
        /// <summary>
        /// The two string literals go to the base unchanged and are not parsed here, so editing
        /// them changes the data the base simulation works with.
        /// </summary>
        public ControllerBarcodeXFe_96Sim(IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base("V0101123120141915V", "W5018925420B**+473-6-980-4300F+231-2***000A***+450-1150V***+450-1150", configurationService, eventAggregator)
        {

        }
    }
}
