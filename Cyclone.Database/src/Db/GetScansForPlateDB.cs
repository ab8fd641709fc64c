/*
 * Returns the scans recorded for one plate barcode as PlateScan objects.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	[Export(typeof(IGetScansForPlateDB)), PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetScansForPlateDB : CycloneDBQueryObject, IGetScansForPlateDB
	{
		public IEnumerable<ICyclonePlateScan> GetScansForPlate(string barcode)
		{
			// Only composes the filter; it and the projection below run together as one query when
			// ToList is called.
			IQueryable<PlateScanDB> scans = from ps in Context.PlateScanDBs
											where barcode.Equals(ps.PlateID)
											select ps;
			// The barcode must match exactly, and a plate with no scans gives an empty list.
			return (from s in scans
					select new Vortex.Client.Domain.PlateScan
					{
						PlateID = s.PlateID,
						Scanned = s.Scanned,
						ID = s.ID,
						Notes = s.Notes
					}).ToList().AsEnumerable();
		}
	}
}
