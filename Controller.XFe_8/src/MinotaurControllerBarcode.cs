/*
 * Provides this instrument's barcode controllers as thin subclasses that only forward constructor
 * arguments to their base classes: one backed by the monitoring service, one simulated with two
 * fixed strings, and a Windows 10 variant.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller;
using ElvaVio.Util;

namespace Controller.XFe_8
{
    public class MinotaurControllerBarcode : ControllerBarcodeBase
    {
        public MinotaurControllerBarcode(IControllerMonitoring InstrMon, IConfigurationService configurationService,IEventAggregator eventAggregator) : base(InstrMon, configurationService, eventAggregator)
        {

        }

    }

    /// <summary>
    /// Passes its two string literals unchanged to the simulation base and takes no monitoring
    /// service.
    /// </summary>
    public class ControllerBarcodeXFe_8Sim : ControllerBase.ControllerBarcodeSimulationBase
    {
        public ControllerBarcodeXFe_8Sim(IConfigurationService configurationService, IEventAggregator eventAggregator) :
        base("H4345678901V", "F4018911014B**+473-6-980-4300&A***+450-1150&", configurationService, eventAggregator)
            
        {

        }
    }

    public class ControllerBarcodeXFeWin10_8 : ControllerBase.ControllerBarcodeBaseWin10
    {
        /// <summary>
        /// Forwards plateService and Model, plus two fixed false flags, to
        /// ControllerBarcodeBaseWin10.
        /// </summary>
        public ControllerBarcodeXFeWin10_8(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator, IXfePlateService plateService, string Model) : base(InstrMon, configurationService, eventAggregator, plateService, Model, false, false)
        {
        }
    }
}
