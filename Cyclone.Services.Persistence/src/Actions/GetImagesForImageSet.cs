/*
 * Returns the images of an image set by combining any images the set already carries in memory
 * with those the database holds for it. A null set, or a database object without
 * IGetImagesForImageSetDB, gives null.
 */
using System.Collections.Generic;
using System.Linq;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetImagesForImageSet : VortexDBAction,
        IVortexDBQuery<ICycloneImageSet, IEnumerable<ICycloneImage>>
    {
        public GetImagesForImageSet(IGetImagesForImageSetDB dbo) : base(dbo)
        {
        }

        public IEnumerable<ICycloneImage> Action(ICycloneImageSet arg)
        {
            if (arg==null) return null;
            var ids = DBObj as IGetImagesForImageSetDB;
            if (ids == null) return null;
            var images = ids.GetImagesForImageSet(arg);
            // In-memory images come first. For example, a set carrying 2 images whose query
            // returns 3 yields 5 images, the 2 in-memory ones leading. Concat is deferred, so both
            // sources are read only when the result is enumerated.
            return arg.Images!=null && arg.Images.Count>0 ? arg.Images.Concat(images) : images;
        }
    }
}
