/*
 * Interface of read-write properties grouping a double array, two doubles, two int tick values and
 * a list of Residue entries.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Model
{
    public interface IO2TaberPlateCorrectionData
    {
        double[] ALams { get; set; }
        double CalFactor { get; set; }
        double DeltaT { get; set; }
        int StartTicks { get; set; }
        int StopTicks { get; set; }
        List<Residue> Residues { get; set; }
    }
}
