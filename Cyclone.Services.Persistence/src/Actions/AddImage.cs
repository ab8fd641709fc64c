/*
 * Adds one image to an image set by passing the tuple's two items to IAddImageDB.AddImage. No
 * field is checked and AddError is never called, so DBWriter commits unless the database call
 * throws.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class AddImage:VortexDBAction , IVortexDBAction<Tuple<ICycloneImageSet,ICycloneImage>>
    {
        public AddImage(IAddImageDB dbo):base(dbo)
        {
        }

        public void Action(Tuple<ICycloneImageSet,ICycloneImage> obj)
        {
            if (DBObj as IAddImageDB != null)
                ((IAddImageDB) DBObj).AddImage(obj.Item1,obj.Item2);
        }
    }
}
