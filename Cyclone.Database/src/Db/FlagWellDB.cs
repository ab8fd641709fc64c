using Cyclone.Database;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{

	/// <summary>
	/// Sets a flag on a cell
	/// </summary>
	[Export(typeof(IFlagWellDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class FlagWellDB : CycloneDBQueryObject, IFlagWellDB
	{
		public FlagWellDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public FlagWellDB(CycloneContext context) : base(context)
		{
		}

		/// <summary>
		/// Sets a flag for the given well in Count Table, adding a count entry if it does not exist.
		/// </summary>
		/// <param name="barcode">Plate Barcode</param>
		/// <param name="label">Cell Label</param>
		/// <param name="flags">Flag</param>
		public void FlagWell(string barcode, string label, ImageFlags flags)
		{
			var p = Context.PlateDBs.FirstOrDefault(p2 => p2.Barcode == barcode);
			if (p == null)
			{
				throw new CycloneDBException($"Barcode {barcode} does not exist.");
			}
			// The label is matched only among this plate's counts.
			var cc = p.CellCounts.FirstOrDefault(c => c.Label == label);
			if (cc == null)
			{
				// A new row gets Count -1, so GetCountsForPlate, which returns only counts above
				// zero, leaves it out. Notes stays null, unlike in AddCount.
				p.CellCounts.Add(new CellCountDB() { PlateID = barcode, Count = -1 ,Label=label, Flag = (long)flags });
			}
			else
				cc.Flag = (long)flags;
		}
	}
}
