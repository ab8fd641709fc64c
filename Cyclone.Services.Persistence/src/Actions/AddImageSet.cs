/*
 * Validates a new image set before inserting it through IAddImageSetDB and returns the stored set.
 * The plate ID and name must be present, and the name must not already be used on that plate.
 * Failures are collected with AddError rather than thrown; DBWriter sees them after Action
 * returns, rolls back and throws one exception listing all of them.
 */
using System.Linq;
using Cyclone.Services.Persistence.Interfaces;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class AddImageSet : VortexDBAction, IVortexDBAction<ICycloneImageSet, ICycloneImageSet>
    {
        public AddImageSet(IAddImageSetDB dbo) : base(dbo)
        {
        }

        public ICycloneImageSet Action(ICycloneImageSet obj)
        {
            if (string.IsNullOrEmpty(obj.PlateID))
            {
                AddError("Missing required field", "Plate ID");
            }
            if (string.IsNullOrEmpty(obj.Name))
            {
                AddError("Missing required field", "Name");
            }

            // The duplicate check uses its own IGetImageSetsForPlateDB resolved from the service
            // locator, separate from DBObj, and runs even when an earlier field check already
            // failed.
            var ias = ServiceLocator.Current.GetInstance<IGetImageSetsForPlateDB>();
            // string.Equals here is ordinal and case-sensitive: if plate P1 holds sets "A" and
            // "B", adding "A" records an error but adding "a" passes.
            if (ias.GetImageSetsForPlate(obj.PlateID).Any(x => string.Equals(obj.Name, x.Name)))
            {
                AddError("Plate " + obj.PlateID + " already has an Image set named " + obj.Name);
            }

            // The null on errors never reaches CycloneDataService, because DBWriter throws before
            // returning it.
            return HasErrors
                ? null
                : DBObj as IAddImageSetDB != null
                    ? ((IAddImageSetDB) DBObj).AddImageSet(obj)
                    : null;
        }
    }
}
