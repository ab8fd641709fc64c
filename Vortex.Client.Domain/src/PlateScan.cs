/*
 * Records one scan of a plate; Scanned is nullable, so a scan may have no timestamp.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Vortex.Client.Domain
{
    public class PlateScan : CycloneObjectBase, ICyclonePlateScan
    {
        public string PlateID { get; set; }
        public DateTime? Scanned { get; set; }
        public string Notes { get; set; }
    }
}
