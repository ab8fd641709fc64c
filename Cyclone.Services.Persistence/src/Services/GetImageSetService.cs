/*
 * Looks up one image set by plate barcode and set name, by building an ImageSetSearchTemplate and
 * running it through a DBReader on the GetImageSet action.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class GetImageSetService
    {
        readonly DBReader<ImageSetSearchTemplate, ICycloneImageSet> _reader;
        public GetImageSetService()
        {
            _reader = new DBReader<ImageSetSearchTemplate, ICycloneImageSet>(new GetImageSet(new GetImageSetDB()));
        }
        public ICycloneImageSet GetImageSet(string barcode, string name)
        {
            // Same template shape as DeleteImageSetService uses: Name is the set name and PlateID
            // is the barcode.
            var st = new ImageSetSearchTemplate() { Name = name, PlateID = barcode };
            return _reader.RunAction(st);
        }
    }
}
