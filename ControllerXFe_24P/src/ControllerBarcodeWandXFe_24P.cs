/*
 * Sets up a barcode wand controller on the Win10 barcode base class, with null monitoring and
 * configuration services, model DS4, and wand listening off at the start.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;
using MIRONO.Infrastructure.Instrument.Controller;
using System.ComponentModel.Composition;

namespace ControllerXFe_24P {
    public class ControllerBarcodeWandXFe_24P : ControllerBase.ControllerBarcodeBaseWin10 {
        public ControllerBarcodeWandXFe_24P(IEventAggregator eventAggregator, IXfePlateService plateService) : base((IControllerMonitoring)null, (IConfigurationService)null, eventAggregator, plateService, "", true, true) {

            string tempModel = "DS4";
            
            // If the model string were blank, m_currentModel would keep whatever value the base
            // constructor left.
            if (!string.IsNullOrEmpty(tempModel)) {
                m_currentModel = tempModel;
            }
            ListenToWand = false;
        }
    }
}
