/*
 * Sets the assay name on the plate with the given barcode and does nothing when no plate matches;
 * the change is only tracked on the context, not saved here.
 */
using Cyclone.Database;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{

	/// <summary>
	/// Assigns an assay to a plate.
	/// </summary>
	[Export(typeof(IAssignAssayToPlateDB))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class AssignAssayToPlateDB : CycloneDBQueryObject, IAssignAssayToPlateDB
    {

        public void AssignAssayToPlate(string barcode,string assayname)
        {
            // SingleOrDefault throws InvalidOperationException if more than one plate row has this
            // barcode.
            var plate = Context.PlateDBs.SingleOrDefault(p => barcode.Equals(p.Barcode));

            if (plate != null)
            {
                plate.Assay = assayname;
            }
        }
	}
}
