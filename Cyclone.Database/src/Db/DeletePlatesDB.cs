using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// Deletes plates older than a timestamp
	/// </summary>
	[Export(typeof(IDeletePlatesDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class DeletePlatesDB : CycloneDBQueryObject, IDeletePlatesDB
	{
		public DeletePlatesDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public DeletePlatesDB(CycloneContext context) : base(context)
		{
		}

		/// <summary>
		/// Deletes plates older than a timestamp
		/// </summary>
		/// <param name="latestScanCutoff">exclusive timestamp for deletion</param>
		public void DeletePlates(System.DateTime latestScanCutoff)
        {
            // A plate qualifies when its latest scan is strictly earlier than the cutoff.
            // Plates with no scans, or only null Scanned values, are never selected.
            var oldplates = from p in Context.PlateDBs
                        where
                            Context.PlateScanDBs.Any(w => w.PlateID == p.Barcode && latestScanCutoff > w.Scanned)
                            && !Context.PlateScanDBs.Any(w => w.PlateID == p.Barcode && w.Scanned >= latestScanCutoff)
                        select p;

            Context.PlateDBs.RemoveRange(oldplates);   
		}
	}
}
