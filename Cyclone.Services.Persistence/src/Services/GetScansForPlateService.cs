/*
 * Reads the scans recorded for one plate, found by barcode, through a DBReader around the
 * GetScansForPlate action.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class GetScansForPlateService
    {
        readonly DBReader<string, IEnumerable<ICyclonePlateScan>> _reader;
        public GetScansForPlateService()
        {
            _reader = new DBReader<string, IEnumerable<ICyclonePlateScan>>(new GetScansForPlate(new GetScansForPlateDB()));
        }

        public IEnumerable<ICyclonePlateScan> GetScansForPlate(string barcode)
        {
            // The barcode is handed over unchanged, and no Context is involved, as in the other
            // readers.
            return _reader.RunAction(barcode);
        }
    }
}
