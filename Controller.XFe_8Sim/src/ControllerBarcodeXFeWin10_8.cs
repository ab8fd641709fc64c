/*
 * Concrete barcode controller for this instrument family: a thin subclass of the Win10 barcode
 * base that forwards its constructor arguments with both trailing flags fixed.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure;
using System.IO.Ports;
using MIRONO.Infrastructure.Instrument.Controller;
using ControllerBase;

namespace Controller.XFe_8Sim
{
    public class ControllerBarcodeXFeWin10_8:ControllerBarcodeBaseWin10
    {
        /// <summary>
        /// Forwards monitor, configuration, event aggregator, plate service and model unchanged,
        /// and passes false for the base constructor's two trailing boolean parameters.
        /// </summary>
        public ControllerBarcodeXFeWin10_8(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator, IXfePlateService plateService, string Model):
            base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false)
        {
        }

    }
}
