/*
 * Lists the scans recorded for one plate, after requiring a non-empty barcode. Returns null when
 * the database object lacks IGetScansForPlateDB.
 */
using System;
using System.Collections.Generic;
using Cyclone.Services.Persistence.Interfaces;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Actions
{
    public class GetScansForPlate : VortexDBAction,
        IVortexDBQuery<string, IEnumerable<ICyclonePlateScan>>
    {
        public GetScansForPlate(IGetScansForPlateDB dbo) : base(dbo)
        {
        }

        public IEnumerable<ICyclonePlateScan> Action(string obj)
        {
            // The error is thrown directly rather than collected with AddError, so an empty
            // barcode never reaches the database.
            if (string.IsNullOrEmpty(obj))
            {
                throw new CycloneDBException("Missing required field", "Plate Barcode");
            }

            return
                DBObj as IGetScansForPlateDB != null
                    ? ((IGetScansForPlateDB) DBObj).GetScansForPlate(obj)
                    : null;
        }
    }
}
