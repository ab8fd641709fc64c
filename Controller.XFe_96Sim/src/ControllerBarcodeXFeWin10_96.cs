/*
 * Adapts the Windows 10 barcode controller base for the 96-well XFe model by passing the
 * monitoring, configuration, event and plate services and the model name to it unchanged.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using ControllerBase;
using MIRONO.Client.Domain;
using System.IO.Ports;
using MIRONO.Infrastructure.Interfaces;

namespace Controller.XFe_96Sim
{
    public class ControllerBarcodeXFeWin10_96:ControllerBarcodeBaseWin10
    {
        /// <summary>
        /// The last two base-constructor arguments are fixed to false, and the body adds nothing.
        /// </summary>
        public ControllerBarcodeXFeWin10_96(
            IControllerMonitoring InstrMon,
            IConfigurationService configurationService,
            IEventAggregator eventAggregator,
            IXfePlateService plateService,
            string Model)
            : base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false)
        {

        }
    }
}
