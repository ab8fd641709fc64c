/*
 * Reads the counts for one plate as a dictionary of string keys to long values, through a DBReader
 * around the GetCountsForPlate action.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using System.Collections.Generic;

namespace Cyclone.Services.Persistence.Services
{
    public class GetCountsForPlateService
    {
        readonly DBReader<string, IDictionary<string, long>> _reader;
        public GetCountsForPlateService()
        {
            
           // Unlike the writer services, neither this reader nor GetCountsForPlateDB is given a
           // Context, and the class does not derive from WriterService.
           _reader = new DBReader<string, IDictionary<string, long>>(new GetCountsForPlate(new GetCountsForPlateDB()));
        }
        public IDictionary<string, long> GetCountsForPlate(string barcode)
        {
            return _reader.RunAction(barcode);
        }
    }

}
