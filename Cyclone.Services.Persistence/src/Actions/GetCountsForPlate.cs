/*
 * Reads a plate's counts as a string-to-long dictionary, keyed as IGetCountsForPlateDB returns
 * them. The barcode is not checked, and the result is null when the database object lacks that
 * interface.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetCountsForPlate : VortexDBAction,
        IVortexDBQuery<string, IDictionary<string, long>>
    {
        public GetCountsForPlate(IGetCountsForPlateDB dbo) : base(dbo)
        {
        }

        public IDictionary<string, long> Action(string obj)
        {
            return DBObj as IGetCountsForPlateDB != null
                ? ((IGetCountsForPlateDB) DBObj).GetCountsForPlate(obj)
                : null;
        }
    }
}
