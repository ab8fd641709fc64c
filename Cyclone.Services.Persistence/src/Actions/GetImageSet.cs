/*
 * Looks up one image set by the template's PlateID and Name, neither of which is checked here.
 * Returns null when the database object doesn't implement IGetImageSetDB; otherwise returns
 * whatever GetImageSet yields.
 */
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetImageSet:VortexDBAction , 
        IVortexDBQuery<ImageSetSearchTemplate, ICycloneImageSet>
    {
        public GetImageSet(IGetImageSetDB dbo):base(dbo)
        {
        }

        public ICycloneImageSet Action(ImageSetSearchTemplate istpl)
        {
            return DBObj as IGetImageSetDB != null
                ? ((IGetImageSetDB) DBObj).GetImageSet(istpl.PlateID,istpl.Name)
                : null;
        }
    }
}
