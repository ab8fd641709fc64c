/*
 * Binds the shared barcode controller to this instrument model without changing it. The
 * constructor forwards the monitoring, configuration and event-aggregator services unchanged, so
 * all barcode behaviour comes from the base class.
 */
using ControllerBase;
using System.ComponentModel.Composition;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using Xfe.Instrument.Controller.Enums;

namespace Controller.XFe_96
{
    public class ControllerBarcodeXFe_96 : ControllerBarcodeBase 
    {
        public ControllerBarcodeXFe_96(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
            
        }
     
    }
}
