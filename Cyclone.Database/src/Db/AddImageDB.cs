using System.ComponentModel.Composition;
using System.Data.Entity;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
	/// <summary>
	/// AddImageDB adds an image to an imageset.
	/// </summary>
	[Export(typeof(IAddImageDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class AddImageDB : CycloneDBQueryObject, IAddImageDB
	{
		public AddImageDB()
		{
		}

		/// <summary>
		/// Works on the given context instead of making its own, so several objects can share one.
		/// </summary>
		public AddImageDB(CycloneContext context) : base(context)
		{
		}

		/// <summary>
		/// AddImage
		/// </summary>
		/// <param name="imgset">Image Set the image belongs to</param>
		/// <param name="img">Image to add</param>
		/// <exception cref="CycloneDBException"></exception>
        public void AddImage(ICycloneImageSet imgset,ICycloneImage img)
        {
            // Only imgset.ID is used to find the set; its other fields are ignored.
            var imset = Context.ImageSetDBs.FirstOrDefault(s => s.ID == imgset.ID);
            if (imset == null)
            {
                throw new CycloneDBException("Image Set not found");
            }
            // ImageSetID is not set directly. Adding through the navigation collection lets Entity
            // Framework fill it from the set on save. Nothing is saved here.
            imset.Images.Add(new ImageDB()
            {
                Path = img.Path,
                Label = img.Label,
                Notes = img.Notes
            });
        }
	}
}
