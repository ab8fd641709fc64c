using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// Deletes and image set.
	/// </summary>
	[Export(typeof(IDeleteImageSetDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class DeleteImageSetDB : CycloneDBQueryObject, IDeleteImageSetDB
	{
		public DeleteImageSetDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public DeleteImageSetDB(CycloneContext context) : base(context)
		{
		}

		public void DeleteImageSet(string barcode, string name)
        {
            // Removes every set with this name on the plate. No match removes nothing and does not
            // throw.
            Context.ImageSetDBs.RemoveRange(Context.ImageSetDBs.Where(t => t.PlateID == barcode && t.Name == name));
		}
	}
}
