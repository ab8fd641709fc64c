/*
 * Defines two barcode controllers. The first is a simulator that hands its base two fixed barcode
 * strings. The second is a Win10 variant that forwards its services, plate service and model to
 * its base with both trailing flags false. Neither adds behaviour of its own.
 */
using System.ComponentModel.Composition;
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_24Sim
{
    public class ControllerBarcodeXFe_24Sim : ControllerBarcodeSimulationBase
    {
        /// <summary>
        /// The two literals are fixed sample values passed unchanged to the simulation base.
        /// </summary>
        public ControllerBarcodeXFe_24Sim(IConfigurationService configurationService, IEventAggregator eventAggregator) : base("J6745600001V", "B0008411024B**+449-6+766-3300F+240-2***000A+204-4**+000+0125&", configurationService, eventAggregator)
        {

        }
    }

    public class ControllerBarcodeXFeWin10_24 : ControllerBarcodeBaseWin10
    {
        public ControllerBarcodeXFeWin10_24(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator, MIRONO.Infrastructure.Interfaces.Services.IXfePlateService plateService, string Model) : base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false)
        {
        }
    }

}
