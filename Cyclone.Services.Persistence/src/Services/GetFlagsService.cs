/*
 * Reads the image flags for one plate, keyed by string, through a DBReader wrapped around the
 * GetFlags action.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;


namespace Cyclone.Services.Persistence.Services
{
    public class GetFlagsService
    {
        DBReader<string, IDictionary<string, ImageFlags>> _reader;
        public GetFlagsService()
        {
            // No Context is passed here, matching the other reader services, which do not derive
            // from WriterService.
            _reader = new DBReader<string, IDictionary<string, ImageFlags>>(new GetFlags(new GetFlagsDB()));
        }
        public IDictionary<string, ImageFlags> GetFlags(string barcode)
        {
            return _reader.RunAction(barcode);
        }
    }
}
