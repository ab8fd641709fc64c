/*
 * Copies a plate's name and notes onto the stored plate that has the same barcode, and throws
 * CycloneDBException when no plate has that barcode. Nothing here saves the context.
 */
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;


namespace Cyclone.Database.Db
{
    [System.ComponentModel.Composition.Export(typeof(IUpdatePlateDB))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class UpdatePlateDB : CycloneDBQueryObject, IUpdatePlateDB, IQueryContexts
    {
        public UpdatePlateDB()
        {
        }

        /// <summary>
        /// Works on the given context instead of making its own, so several objects can share one.
        /// </summary>
        public UpdatePlateDB(CycloneContext context) : base(context)
        {
        }

        public void UpdatePlate(ICyclonePlate plate)
        {
            // The barcode is the lookup key, so it cannot be changed through this method.
            PlateDB toUpdate = Context.PlateDBs.FirstOrDefault((p => p.Barcode == plate.Barcode));

            if (toUpdate == null)
            {
                throw new CycloneDBException("Plate with barcode " + plate.Barcode + " not found.");
            }

            // Both fields are overwritten as given, so null or empty values replace the stored
            // ones.
            toUpdate.Name = plate.Name;
            toUpdate.Notes = plate.Notes;
        }
    }
}
