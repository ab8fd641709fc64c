using Cyclone.Database;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// AddCount is used to add a count from a Count result.
	/// </summary>
	[Export(typeof(IAddCountDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class AddCountDB : CycloneDBQueryObject, IAddCountDB
	{
		public AddCountDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public AddCountDB(CycloneContext context) : base(context)
		{
		}

		public void AddCount(string barcode,string label,long count)
		{
			// Throws before any count is touched if the plate is unknown.
			var p = Context.PlateDBs.FirstOrDefault(x => x.Barcode == barcode);
			if (p == null)
				throw new CycloneDBException($"Plate {barcode} not found.");
			// One row per plate and label: an existing row gets its Count replaced and keeps its
			// Notes and Flag. Nothing is saved here.
			var c = Context.CellCountDBs.FirstOrDefault(c2 => c2.PlateID == barcode && c2.Label == label);
			if (c == null)
			{
				Context.CellCountDBs.Add(new CellCountDB() { PlateID = barcode, Label = label, Count = count, Notes = string.Empty });
			}
			else
				c.Count = count;
		}
	}
}
