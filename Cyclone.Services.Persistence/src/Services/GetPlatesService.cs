/*
 * Lists all plates through a no-argument DBReader wrapped around the GetPlates action, without a
 * Context.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;


namespace Cyclone.Services.Persistence.Services
{
    public class GetPlatesService
    {
        readonly DBReader<IEnumerable<ICyclonePlate>> _reader;
        public GetPlatesService()
        {
            _reader = new DBReader<IEnumerable<ICyclonePlate>>(new GetPlates(new GetPlatesDB()));
        }
        public IEnumerable<ICyclonePlate> GetPlates()
        {
            // Returns the reader's enumerable directly, with no copying or filtering.
            return _reader.RunAction();
        }
    }
}
