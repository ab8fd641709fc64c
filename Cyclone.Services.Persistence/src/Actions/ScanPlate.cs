/*
 * Records a plate scan through IScanPlateDB.Scan, after checking that the plate has a barcode.
 */
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class ScanPlate:VortexDBAction , 
        IVortexDBAction<ICyclonePlate>
    {
        public ScanPlate(IScanPlateDB plt):base(plt)
        {
        }

        public void Action(ICyclonePlate obj)
        {
            if (string.IsNullOrEmpty(obj.Barcode))
            {
                AddError("Barcode may not be empty.");
            }
            
            // Scan is called even after the empty-barcode error is added. DBWriter then sees
            // HasErrors, rolls back and throws with "Barcode may not be empty.".
            if (DBObj as IScanPlateDB!=null)
                ((IScanPlateDB) DBObj).Scan(obj);
        }
    }
}
