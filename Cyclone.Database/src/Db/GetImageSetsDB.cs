/*
 * Lists all image sets as domain objects, without their images, and ToList runs the query before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using Vortex.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	[Export(typeof(IGetImageSetsDB)), PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetImageSetsDB : CycloneDBQueryObject, IGetImageSetsDB
	{
		public IEnumerable<ICycloneImageSet> GetImageSets()
		{

			// The inner join on barcode drops any image set whose PlateID has no plate row; no
			// plate columns are copied.
			return (from s in Context.ImageSetDBs
					join p in Context.PlateDBs
					on s.PlateID equals p.Barcode
					select new ImageSet
					{
						ID = s.ID,
						Notes = s.Notes,
						Type = (ImageSetType)s.Type.Value,
						Name = s.Name,
						Created = s.Created.Value,
						PlateID = s.PlateID
					}).ToList().AsEnumerable();
		}
	}
}
