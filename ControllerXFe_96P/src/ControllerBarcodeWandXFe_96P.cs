/*
 * Sets up a barcode-wand controller on the Windows 10 barcode base, with its model set to DS4 and
 * wand listening turned off.
 */
using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
namespace ControllerXFe_96P
{
    public class ControllerBarcodeWandXFe_96P : ControllerBarcodeBaseWin10
    {
        /// <summary>
        /// Only the event aggregator and plate service come from the caller; the base receives null
        /// monitoring and configuration services.
        /// </summary>
        public ControllerBarcodeWandXFe_96P(IEventAggregator eventAggregator, IXfePlateService plateService)
            : base((IControllerMonitoring)null, (IConfigurationService)null, eventAggregator, plateService, "", true, true)
        {
            string newDevice = "DS4";

            if (!string.IsNullOrEmpty(newDevice))
            {
                m_currentModel = newDevice;
            }
            ListenToWand = false;
        }
    }
}
