using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// Deletes a plate and all the image data associated with it.
	/// </summary>
	[Export(typeof(IDeletePlateDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class DeletePlateDB : CycloneDBQueryObject, IDeletePlateDB
	{
		public DeletePlateDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public DeletePlateDB(CycloneContext context) : base(context)
		{
		}

		/// <summary>
		/// Deletes a plate, including all associated data.
		/// </summary>
		/// <param name="barcode"></param>
		/// <exception cref="CycloneDBException">Raise if barcode doesn't exist;</exception>
		public void DeletePlate(string barcode)
        {
            // Unlike AssignAssayToPlate, an unknown barcode throws here.
            var p = Context.PlateDBs.Where(p2 => barcode.Equals(p2.Barcode)).Distinct();
            if (!p.Any())
            {
                throw new CycloneDBException($"Barcode {barcode} does not exist.");
            }
            // Only the first match is removed, and the removal is not saved here.
            Context.PlateDBs.Remove(p.First());
        }
	}
}
