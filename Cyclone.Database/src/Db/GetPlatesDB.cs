/*
 * Lists every plate's assay, barcode, name and notes as Plate objects, and ToList runs the query
 * before the list is returned.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Vortex.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database.Db
{
    [Export(typeof(IGetPlatesDB)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class GetPlatesDB : CycloneDBQueryObject, IGetPlatesDB
    {
        public IEnumerable<ICyclonePlate> GetPlates()
            => Context.PlateDBs.Select(p => new Plate { Assay = p.Assay, Barcode = p.Barcode, Name = p.Name, Notes = p.Notes}).ToList().AsEnumerable();
    }
}
