/*
 * Fetches a plate's flags as a string-to-ImageFlags dictionary from IGetFlagsDB. The barcode is
 * not validated, and null is returned when the database object doesn't implement that interface.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetFlags:VortexDBAction , 
        IVortexDBQuery<string, IDictionary<string, ImageFlags>>
    {
        public GetFlags(IGetFlagsDB dbo):base(dbo)
        {
        }

        public IDictionary<string, ImageFlags> Action(string obj)
        {
            return DBObj as IGetFlagsDB != null
                ? ((IGetFlagsDB) DBObj).GetFlags(obj)
                : null;
        }
    }
}
