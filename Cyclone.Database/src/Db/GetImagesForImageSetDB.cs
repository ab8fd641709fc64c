/*
 * Returns the images of one image set as domain objects, selected by the set's ID, and ToList runs
 * the query before returning.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	[Export(typeof(IGetImagesForImageSetDB)), PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetImagesForImageSetDB : CycloneDBQueryObject, IGetImagesForImageSetDB
	{
		public IEnumerable<ICycloneImage> GetImagesForImageSet(ICycloneImageSet imset)
		{
			// The join against ImageSetDBs keeps only images whose set row exists; nothing from
			// the set row is copied.
			return (from i in Context.ImageDBs
					join s in Context.ImageSetDBs
					on i.ImageSetID equals s.ID
					where i.ImageSetID == imset.ID
					select new Vortex.Client.Domain.Image()
					{
						ID = i.ID,
						Notes = i.Notes,
						Path = i.Path,
						Label = i.Label
					}).ToList().AsEnumerable();
		}
	}
}
