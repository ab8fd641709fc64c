/*
 * Deletes one plate by barcode.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class DeletePlate:VortexDBAction , IVortexDBAction<string>
    {
        public DeletePlate(IDeletePlateDB dbo):base(dbo)
        {
        }

        public void Action(string obj)
        {
            // An empty barcode throws at once instead of going through AddError, so no database
            // call is made. DBWriter reaches neither Rollback nor Commit, and the exception leaves
            // through the caller's using block, which disposes the action.
            if (string.IsNullOrEmpty(obj))
            {
                throw new CycloneDBException("Missing required field","Barcode");
            }

            if (DBObj as IDeletePlateDB != null)
                ((IDeletePlateDB) DBObj).DeletePlate(obj);
        }
    }
}
