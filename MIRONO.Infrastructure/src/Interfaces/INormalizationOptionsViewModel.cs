/*
 * Normalization units and factor, a value list, and raw and current cell counts, plus whether
 * images are available.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface INormalizationOptionsViewModel
    {
        string NormalizationUnits { get; set; }
        double NormalizationFactor { get; set; }
        /// <summary>
        /// Has no setter, so it changes only through SetNormalizationValues.
        /// </summary>
        List<double> NormalizationValues { get; }
        List<double> RawCellCounts { get; set; }
        List<double> CellCounts { get; set; }
        void SetNormalizationValues(List<double> values);
        void SetRawCellCounts(List<double> counts);
        bool HasImages { get; }
    }
}
