/*
 * Loads assay runs with their well results, optionally narrowed to one instrument serial number
 * and a creation time window. The query runs inside the context, and the runs come back as a
 * finished list.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;

namespace DataQCTest.Database.Db
{
    public class GetAssayTestResultsDb
    {
        public static List<IQCAssayTestResults> GetAssayTestResults(string serial = null, System.DateTime? start = null, System.DateTime? end = null)
        {
            using (var db = QCDbContext.GetContext())
            {
                IQueryable<IQCAssayTestResults> query = null;
                if (serial is null && start is null && end is null)
                {
                    query = db.AssayTestResults.Select(atr => atr);
                }
                else if (serial != null && start is null && end is null)
                {
                    query = db.AssayTestResults.Where(atr => atr.Instrument.SerialNumber.Equals(serial));
                }
                else if (serial != null && start != null && end != null)
                {
                    // Both time bounds are exclusive, so a run created exactly at start or at end
                    // is left out.
                    query = db.AssayTestResults.Where(atr => atr.Instrument.SerialNumber.Equals(serial) && atr.Created > start && atr.Created < end);
                }

                else if (serial != null && start != null && end is null)
                {
                    query = db.AssayTestResults.Where(atr => atr.Instrument.SerialNumber.Equals(serial) && atr.Created > start);
                }

                else if (serial != null && start is null && end != null)
                {
                    query = db.AssayTestResults.Where(atr => atr.Instrument.SerialNumber.Equals(serial) && atr.Created < end);
                }

                // Wells must be included here because lazy loading is off and the context is
                // disposed on return; ToList runs the query while the connection is still open.
                return query.Include(b => b.WellResults).ToList();
            }
        }
    }
}
