/*
 * Looks up one image set by plate barcode and name and copies it, with each of its images, into
 * domain objects; returns null when no set matches.
 */
using System.ComponentModel.Composition;
using System.Linq;
using Vortex.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	[Export(typeof(IGetImageSetDB)), PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetImageSetDB : CycloneDBQueryObject, IGetImageSetDB
	{
		public ICycloneImageSet GetImageSet(string barcode, string name)
		{
			IQueryable<ImageSetDB> imageSets = from i in Context.ImageSetDBs
											   where i.PlateID == barcode && i.Name == name
											   select i;
			// Any and FirstOrDefault each send a query; with several matches only the first is
			// returned.
			if (!imageSets.Any()) { return null; }
			ImageSetDB imageSetDB = imageSets.FirstOrDefault();
			// Type and Created are nullable columns, and Value throws InvalidOperationException if
			// either is null.
			ICycloneImageSet set = new ImageSet()
			{
				ID = imageSetDB.ID,
				Notes = imageSetDB.Notes,
				Type = (ImageSetType)imageSetDB.Type.Value,
				Name = imageSetDB.Name,
				Created = imageSetDB.Created.Value,
				PlateID = imageSetDB.PlateID
			};
			foreach (ImageDB image in imageSetDB.Images)
			{
				set.Images.Add(new Vortex.Client.Domain.Image()
				{
					ID = image.ID,
					ImageSetID = image.ImageSetID,
					Path = image.Path,
					Label = image.Label,
					Notes = image.Notes
				});
			}
			return set;
		}
	}
}
