/*
 * Saves a new assay run, reusing any stored instrument with the same serial number so the run
 * links to that row instead of a new one.
 */
using System.Linq;
using MIRONO.Infrastructure.Interfaces;

namespace DataQCTest.Database.Db
{
    public class AddAssayTestResultsDb
    {   
        public static void AddAssayTestResults(IQCAssayTestResults results)
        {
            using (var db = QCDbContext.GetContext())
            {
                var instrument = db.Instruments.FirstOrDefault(i => results.Instrument.SerialNumber.Equals(i.SerialNumber));
                // A found instrument is already tracked and is not inserted again; if none
                // matches, the run's own instrument is inserted along with it.
                results.Instrument = instrument ?? results.Instrument;
                db.AssayTestResults.Add(results as AssayTestResults);
                db.SaveChanges();
            }
        }
    }
}
