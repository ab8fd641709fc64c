/*
 * Passes the plate unchanged to IUpdatePlateDB.UpdatePlate without checking any field. Since no
 * error is ever added, DBWriter commits unless that call throws.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class UpdatePlate:VortexDBAction , IVortexDBAction<ICyclonePlate>
    {
        public UpdatePlate(IUpdatePlateDB dbo):base(dbo)
        {
        }

        public void Action(ICyclonePlate obj)
        {
            if (DBObj as IUpdatePlateDB != null)
                ((IUpdatePlateDB) DBObj).UpdatePlate(obj);
        }
    }
}
