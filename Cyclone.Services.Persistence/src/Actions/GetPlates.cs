/*
 * Returns all plates from IGetPlatesDB, or null without that interface.
 * CycloneDataService.GetPlate reuses this action and filters the full list in memory.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetPlates : VortexDBAction, IVortexDBQuery<IEnumerable<ICyclonePlate>>
    {
        public GetPlates(IGetPlatesDB obj) : base(obj)
        {
        }

        public IEnumerable<ICyclonePlate> Action()
        {
            return DBObj as IGetPlatesDB != null ? ((IGetPlatesDB)DBObj).GetPlates() : null;
        }
    }
}
