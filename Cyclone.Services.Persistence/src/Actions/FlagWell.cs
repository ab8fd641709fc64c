/*
 * Sets flags on one well of a plate, after checking that the plate barcode and well label are
 * present. The flags value itself is not checked.
 */
using System;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class FlagWell:VortexDBAction , IVortexDBAction<WellFlagDTO>
    {
        public FlagWell(IFlagWellDB dbo):base(dbo)
        {
        }

        public void Action(WellFlagDTO obj)
        {
            if (string.IsNullOrEmpty(obj.PlateID))
            {
                AddError("Missing plate barcode.","barcode");
            }
            if (string.IsNullOrEmpty(obj.Label))
            {
                AddError("Missing flagged well location.","well");
            }

            // With an empty barcode and an empty label, both errors are added (property names
            // "barcode" and "well") and the database call is skipped. DBWriter then rolls back and
            // throws with both messages.
            if (!HasErrors)
            {
                if (DBObj as IFlagWellDB != null)
                    ((IFlagWellDB) DBObj).FlagWell(obj.PlateID, obj.Label, obj.Flags);
            }
        }
    }
}
