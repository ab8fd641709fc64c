
/*
 * Builds a barcode wand controller on the Win10 base with no device arguments. It sets the model
 * to "DS4" and turns off listening to the wand.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using ControllerBase;

namespace ControllerXFe_96PSim
{
    public class ControllerBarcodeWandXFe_96PSim : ControllerBarcodeBaseWin10
	{
        public ControllerBarcodeWandXFe_96PSim( Microsoft.Practices.Prism.Events.IEventAggregator eventAggregator, IXfePlateService plateService ) 
			: base( null, null, eventAggregator, plateService, "", true, true )
		{
			string model = "DS4";
			if ( !string.IsNullOrEmpty( model ) ) {
				m_currentModel = model;
			}
            ListenToWand = false;
        }
    } 
}
