using Cyclone.Database;
using System.ComponentModel.Composition;
using System.Linq;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Infrastructure.Exceptions;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// Retrieves counts given a plate barcode.
	/// </summary>
	[Export(typeof(IGetCountsForPlateDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetCountsForPlateDB : CycloneDBQueryObject,IGetCountsForPlateDB
	{
		/// <summary>
		/// Retrieves a dictionary of well labels and counts based on the Plate Barcode
		/// </summary>
		/// <param name="barcode">Barcode of the plate that has been scanned</param>
		/// <returns>dictionary of well labels and counts</returns>
		public IDictionary<string,long> GetCountsForPlate(string barcode)
		{
			// Zero, negative and null counts are left out, so flag-only rows with -1 never appear.
			var q = from c in Context.CellCountDBs
					join p in Context.PlateDBs on c.PlateID equals p.Barcode
					where p.Barcode.Equals(barcode) && c.Count > 0
					orderby c.Label
					select c;

			// ToDictionary throws on a duplicate label, and the orderby does not set the
			// dictionary's order.
			return q.ToDictionary(t => t.Label, t => t.Count.GetValueOrDefault()); 
		}
	}
}
