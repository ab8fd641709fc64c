using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// DeleteImageDB removes an image from an imageset.
	/// </summary>
	[Export(typeof(IDeleteImageDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class DeleteImageDB : CycloneDBQueryObject, IDeleteImageDB
	{
		public DeleteImageDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public DeleteImageDB(CycloneContext context) : base(context)
		{
		}

		/// <summary>
		/// Deletes an Image from an ImageSet
		/// </summary>
		/// <param name="barcode">plate Barcode</param>
		/// <param name="name">Name of Image Set</param>
		/// <param name="label">Image Label</param>
		public void DeleteImage(string barcode, string name, string label)
        {
            var imgsets = Context.ImageSetDBs.Where(i => i.PlateID == barcode && i.Name == name);
            // An unknown plate or set name is not an error; nothing is removed.
            if (!imgsets.Any())
            {
                return;
            }
            // If several sets share the name, only the first one's images are removed. Every image
            // with the label in that set goes.
            var iid = imgsets.FirstOrDefault().ID;
            Context.ImageDBs.RemoveRange(Context.ImageDBs.Where(j => j.ImageSetID == iid && j.Label == label));
        }
	}
}
