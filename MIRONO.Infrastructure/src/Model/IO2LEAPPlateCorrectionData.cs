/*
 * LEAP O2 correction values for a plate type: an ALams array, CalFactor, DeltaT, StartTicks,
 * StopTicks and Residues. IXfePlateService.LEAPPlateInfoFromPlateType returns this type.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Model
{
    public interface IO2LEAPPlateCorrectionData
    {
        double[] ALams { get; set; }
        double CalFactor { get; set; }
        double DeltaT { get; set; }
        int StartTicks { get; set; }
        int StopTicks { get; set; }
        List<Residue> Residues { get; set; }
    }
}
