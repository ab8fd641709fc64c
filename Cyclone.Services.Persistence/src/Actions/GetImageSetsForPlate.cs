/*
 * Lists the image sets stored for one plate. AddImageSet also queries IGetImageSetsForPlateDB
 * directly for its duplicate-name check.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetImageSetsForPlate:VortexDBAction , 
        IVortexDBQuery<string, IEnumerable<ICycloneImageSet>>
    {
        public GetImageSetsForPlate(IGetImageSetsForPlateDB dbo):base(dbo)
        {
        }

        public IEnumerable<ICycloneImageSet> Action(string obj)
        {
            // The plate argument is passed on unchecked, and null comes back when DBObj lacks the
            // interface.
            return DBObj as IGetImageSetsForPlateDB != null
                ? ((IGetImageSetsForPlateDB) DBObj).GetImageSetsForPlate(obj)
                : null;
        }
    }
}
