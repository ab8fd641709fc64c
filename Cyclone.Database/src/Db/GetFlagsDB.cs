/*
 * Returns the flag of each cell count on one plate, keyed by its label and cast to ImageFlags.
 * Rows whose flag is unset, zero or negative, or whose number is not defined in ImageFlags, are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
    [Export(typeof(IGetFlagsDB)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class GetFlagsDB : CycloneDBQueryObject, IGetFlagsDB
    {
        public IDictionary<string, ImageFlags> GetFlags(string barcode)
        {
            // Uses its own context, disposed on return, rather than the inherited Context.
            using (var context = CycloneContext.GetContext())
            {
                var result = new Dictionary<string, ImageFlags>();
                foreach (CellCountDB cc in context.CellCountDBs.Where(c => (c.PlateID == barcode) && (c.Flag.HasValue) && (c.Flag.Value > 0)))
                {
                    if (Enum.IsDefined(typeof(ImageFlags), (int)cc.Flag.Value))
                    {
                        // A second row with the same label makes Add throw ArgumentException.
                        result.Add(cc.Label, (ImageFlags)(int)cc.Flag.Value);
                    }
                }
                return result;
            }

        }
    }
}
