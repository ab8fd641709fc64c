/*
 * Adapts the shared Win10 barcode controller to this instrument model. The constructor hands the
 * monitoring, configuration, event, plate-service and model arguments to the base class and fixes
 * both of its flags to false.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_96
{
    public class ControllerBarcodeXFeWin10_96 : ControllerBarcodeBaseWin10
    {
        public ControllerBarcodeXFeWin10_96(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator, IXfePlateService plateService, string Model)
            : base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false)
        {

        }
    }
}
