/*
 * Finds the image sets belonging to the plate with a given barcode and returns them as domain
 * objects, fully loaded into a list.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Vortex.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	[Export(typeof(IGetImageSetsForPlateDB)), PartCreationPolicy(CreationPolicy.NonShared)]
	public class GetImageSetsForPlateDB : CycloneDBQueryObject, IGetImageSetsForPlateDB
	{
		/// <summary>
		/// Only image sets whose PlateID matches an existing plate's Barcode are kept; an unknown
		/// barcode yields an empty list.
		/// </summary>
		public IEnumerable<ICycloneImageSet> GetImageSetsForPlate(string barcode)
		{
			// As in GetImageSets, PlateID is copied onto the results.
			return (from s in Context.ImageSetDBs
					join p in Context.PlateDBs on s.PlateID equals p.Barcode
					where p.Barcode.Equals(barcode)
					select new ImageSet
					{
						// Type and Created are read through Value, so a row with either one null
						// fails when the list is built.
						ID = s.ID,
						Notes = s.Notes,
						Type = (ImageSetType)s.Type.Value,
						Name = s.Name,
						PlateID = s.PlateID,
						Created = s.Created.Value
					}).ToList().AsEnumerable();
		}
	}
}
