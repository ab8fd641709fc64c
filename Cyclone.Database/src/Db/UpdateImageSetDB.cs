/*
 * Renames an image set and replaces its notes, but only after checking that the set exists, that
 * it belongs to the given plate, and that no other set on that plate already has the new name.
 * Each failed check throws CycloneDBException. Changes go onto the tracked entity, and nothing
 * here saves the context.
 */
using System;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;


namespace Cyclone.Database.Db
{
    [System.ComponentModel.Composition.Export(typeof(IUpdateImageSetDB))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class UpdateImageSetDB : CycloneDBQueryObject, IUpdateImageSetDB, IQueryContexts
    {
        public UpdateImageSetDB()
        {
        }

        /// <summary>
        /// Works on the given context instead of making its own, so several objects can share one.
        /// </summary>
        public UpdateImageSetDB(CycloneContext context) : base(context)
        {
        }

        public void UpdateImageSet(ICycloneImageSet imset)
        {
            ImageSetDB toUpdate = Context.ImageSetDBs.FirstOrDefault((s => s.ID == imset.ID));

            if (toUpdate == null)
            {
                throw new CycloneDBException(String.Format("Image Set with ID {0} not found.", imset.ID));
            }

            // The stored plate must match the incoming one, so this method can never move a set to
            // another plate.
            if (toUpdate.PlateID != imset.PlateID)
            {
                throw new CycloneDBException(String.Format("Image Set with ID {0} does not belong to the Plate with barcode {1}", imset.ID, imset.PlateID));
            }

            // Excluding the set's own ID lets an unchanged name pass. For example, set 5 on plate
            // P keeping the name "A" is not counted as a duplicate of itself.
            ImageSetDB existingSet = Context.ImageSetDBs.FirstOrDefault(s => s.PlateID == imset.PlateID && s.Name == imset.Name && s.ID != imset.ID);
            if (existingSet != null)
            {
                throw new CycloneDBException("Plate with barcode " + imset.PlateID + " already has an Image Set named " + imset.Name);
            }

            toUpdate.Name = imset.Name;
            toUpdate.Notes = imset.Notes;
        }
    }
}
