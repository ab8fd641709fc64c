/*
 * Returns every image set that IGetImageSetsDB.GetImageSets yields, with no argument or filter.
 * The result is null rather than an empty sequence when the database object lacks that interface.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetImageSets:VortexDBAction , 
        IVortexDBQuery<IEnumerable<ICycloneImageSet>>
    {
        public GetImageSets(IGetImageSetsDB dbo):base(dbo)
        {
        }

        public IEnumerable<ICycloneImageSet> Action()
        {
            return DBObj as IGetImageSetsDB != null
                ? ((IGetImageSetsDB) DBObj).GetImageSets()
                : null;
        }
    }
}
