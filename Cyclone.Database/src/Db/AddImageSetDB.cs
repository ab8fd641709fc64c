/*
 * Creates an image set row for an existing plate, saves it at once, and hands back a domain
 * ImageSet carrying the ID the database assigned.
 */
using System;
using System.ComponentModel.Composition;
using System.Data.SQLite;
using System.Linq;
using Vortex.Client.Domain;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// Adds an image set to a plate.
	/// </summary>
	[Export(typeof(IAddImageSetDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class AddImageSetDB : CycloneDBQueryObject, IAddImageSetDB
	{
		/// <summary>
		/// Adds an Image Set to a Plate Definition
		/// </summary>
		/// <param name="imset">Image Set Object</param>
		public ICycloneImageSet AddImageSet(ICycloneImageSet imset)
		{
			// Created is stamped with local time here, and the ImageSetType value is stored as its
			// long value and cast back on return.
			var isdb = new ImageSetDB()
			{
                Created = DateTime.Now,
				Name = imset.Name,
				PlateID = imset.PlateID,
				Notes = imset.Notes,
				Type = (long)imset.Type
			};

            // An unknown barcode throws before anything is added to the context.
            var plate = Context.PlateDBs.FirstOrDefault(p => p.Barcode.Equals(imset.PlateID));
            if (plate == null)
            {
                throw new CycloneDBException("Unknown plate barcode", "PlateID");
            }

			plate.ImageSets.Add(isdb);
			// Saving here is what fills isdb.ID, since Entity Framework writes the generated key
			// back only after the insert.
			Context.SaveChanges();

			// Created and Type were both set on this row above, so .Value finds them filled.
			return new ImageSet()
			{
				Created = isdb.Created.Value,
				ID = isdb.ID,
				Name = isdb.Name,
				Notes = isdb.Notes,
				PlateID = isdb.PlateID,
				Type = (ImageSetType)isdb.Type.Value
			};
		}
	}
}
