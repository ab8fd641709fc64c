/*
 * Creates a barcode wand controller on the Win10 barcode base, passing only the event aggregator
 * and plate service with no driver or configuration service, then fixes the model name and stops
 * listening to wand scans.
 */
#region Includes

using ControllerBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;

#endregion

namespace ControllerXFe_24PSim
{
    public class ControllerBarcodeWandXFe_24PSim : ControllerBarcodeBaseWin10
    {
        public ControllerBarcodeWandXFe_24PSim(
            IEventAggregator eventAggregator,
            IXfePlateService plateService)
            : base(null, // controller driver.
                   null, // Configuration service
                   eventAggregator,
                   plateService,
                   "",
                   true, true)
        {
            const string deviceNameString = "DS4"+"";
            // The constant is never empty, so m_currentModel is always set to DS4.
            if (!string.IsNullOrEmpty(deviceNameString))
            {
                m_currentModel = deviceNameString;
            }

            // to ignore wand scans in instrument, for Fluor application
            ListenToWand = false;

        }
    }
}
