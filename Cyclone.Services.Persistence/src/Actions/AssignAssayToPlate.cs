/*
 * Assigns an assay to a plate by barcode. Only the barcode is checked; AssayName is passed on as
 * given.
 */
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class AssignAssayToPlate : VortexDBAction, IVortexDBAction<AssignAssayToPlateDTO>
    {
        public AssignAssayToPlate(IAssignAssayToPlateDB dbo) : base(dbo)
        {
        }

        public void Action(AssignAssayToPlateDTO obj)
        {
            if (string.IsNullOrEmpty(obj.Barcode))
            {
                AddError("Barcode missing.");
            }

            // When the barcode is empty the database call is skipped, and DBWriter then rolls back
            // and throws with "Barcode missing.".
            if (!HasErrors)
            {
                (DBObj as IAssignAssayToPlateDB)?.AssignAssayToPlate(obj.Barcode, obj.AssayName);
            }
        }
    }
}
