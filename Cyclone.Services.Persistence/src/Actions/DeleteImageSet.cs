/*
 * Deletes one image set identified by plate ID and name, after checking that both are present.
 */
using System;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class DeleteImageSet:VortexDBAction , IVortexDBAction<ImageSetSearchTemplate>
    {
        public DeleteImageSet(IDeleteImageSetDB dbo):base(dbo)
        {
        }

        public void Action(ImageSetSearchTemplate obj)
        {
            if (string.IsNullOrEmpty(obj.PlateID))
            {
                AddError("Missing barcode.");
            }
            if (string.IsNullOrEmpty(obj.Name))
            {
                AddError("Missing name.");
            }

            // Both checks run before this return. A call with neither value therefore reports two
            // messages, which DBWriter joins with CRLF into a single CycloneDBException.
            if (HasErrors) return;

            if (DBObj as IDeleteImageSetDB != null)
                ((IDeleteImageSetDB)DBObj).DeleteImageSet(obj.PlateID,obj.Name);
        }
    }
}
