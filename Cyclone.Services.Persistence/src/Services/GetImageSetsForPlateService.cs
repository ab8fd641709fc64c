/*
 * Returns every image set of one plate, found by barcode, through a DBReader on the
 * GetImageSetsForPlate action, which has no Context.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class GetImageSetsForPlateService
    {
       readonly DBReader<string, IEnumerable<ICycloneImageSet>> _reader;
       public GetImageSetsForPlateService()
        {
            _reader = new DBReader<string, IEnumerable<ICycloneImageSet>>(new GetImageSetsForPlate(new GetImageSetsForPlateDB()));
        }
        public IEnumerable<ICycloneImageSet> GetImageSetsForPlate(string barcode)
        {
            // The barcode goes to the reader as is. Any empty or null result comes from the
            // action, not from this method.
            return _reader.RunAction(barcode);
        }
    }
}
