/*
 * Records a scan of a plate. A barcode not yet stored gets a new plate row with one scan, while a
 * known plate has its name and notes overwritten and a scan appended. Changes are only staged on
 * Context, because nothing here saves them.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
    [Export(typeof(IScanPlateDB)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class ScanPlateDB : CycloneDBQueryObject, IScanPlateDB
    {
        public ScanPlateDB()
        {
        }

        /// <summary>
        /// Works on the given context instead of making its own, so several objects can share one.
        /// </summary>
        public ScanPlateDB(CycloneContext context) : base(context)
        {
        }

        public void Scan(ICyclonePlate obj)
        {
            // Whether a plate with this barcode exists decides between insert and update.
            PlateDB plateDB = Context.PlateDBs.FirstOrDefault(p => obj.Barcode.Equals(p.Barcode));
            if (plateDB == null)
            {
                PlateDB plate = new PlateDB()
                {
                    Barcode = obj.Barcode,
                    Name = obj.Name,
                    Notes = obj.Notes,
                };
                // Each call adds one scan row stamped with local time, so repeated calls record
                // repeated scans.
                plate.PlateScans.Add(new PlateScanDB { Scanned = DateTime.Now });
                Context.PlateDBs.Add(plate);
            }
            else
            {
                // Values from obj replace the stored ones as given, including nulls.
                plateDB.Name = obj.Name;
                plateDB.Notes = obj.Notes;
                plateDB.PlateScans.Add(new PlateScanDB { Scanned = DateTime.Now });
            }
        }
    }
}
