/*
 * Hands the image set unchanged to IUpdateImageSetDB.UpdateImageSet with no validation. If the
 * database object lacks that interface the call is skipped, and DBWriter still commits.
 */
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class UpdateImageSet:VortexDBAction , 
        IVortexDBAction<ICycloneImageSet>
    {
        public UpdateImageSet(IUpdateImageSetDB dbo):base(dbo)
        {
        }

        public void Action(ICycloneImageSet obj)
        {
            if (DBObj as IUpdateImageSetDB != null)
                ((IUpdateImageSetDB) DBObj).UpdateImageSet(obj);
        }
    }
}
