/*
 * Deletes one image identified by plate ID, image set name and label, read through the nested
 * ImageSetSearchTemplate. Nothing is validated here, so empty values reach
 * IDeleteImageDB.DeleteImage unchanged.
 */
using System;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class DeleteImage:VortexDBAction , IVortexDBAction<ImageSearchTemplate>
    {
        public DeleteImage(IDeleteImageDB dbo):base(dbo)
        {
        }

        public void Action(ImageSearchTemplate obj)
        {
            if (DBObj as IDeleteImageDB != null)
                ((IDeleteImageDB) DBObj).DeleteImage(obj.ImageSetSearchTemplate.PlateID,obj.ImageSetSearchTemplate.Name,obj.Label);
        }
    }
}
