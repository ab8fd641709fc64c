/*
 * Passes a cutoff DateTime straight to IDeletePlatesDB.DeletePlates with no check. Which plates
 * count as before or after the cutoff is decided there.
 */
using System;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class DeletePlates:VortexDBAction , IVortexDBAction<DateTime>
    {
        public DeletePlates(IDeletePlatesDB dbo):base(dbo)
        {
        }

        public void Action(DateTime obj)
        {
            if (DBObj as IDeletePlatesDB != null)
                ((IDeletePlatesDB) DBObj).DeletePlates(obj);
        }
    }
}
