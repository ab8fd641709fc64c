/*
 * Returns all image sets with no filter, using the one-type-argument DBReader whose RunAction
 * takes no input.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;



namespace Cyclone.Services.Persistence.Services
{
    public class GetImageSetsService
    {
        readonly DBReader<IEnumerable<ICycloneImageSet>> _reader;
        public GetImageSetsService()
        {
            _reader = new DBReader<IEnumerable<ICycloneImageSet>>(new GetImageSets(new GetImageSetsDB()));
        }
        public IEnumerable<ICycloneImageSet> GetImageSets()
        {
            // There is no argument, so nothing here narrows the result to a plate or a name.
            return _reader.RunAction();
        }
    }
}
