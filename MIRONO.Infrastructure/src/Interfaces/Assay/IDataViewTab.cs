/*
 * Describes a data tab set up through Initialize with background correction, normalization values
 * and factor, and redrawn by Refresh.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IDataViewTab
    {
        string GridLayout { get; set; }
        bool IsBackgroundCorrectionOn { get; }
        bool IsNormalized { get; }
        void Initialize(bool isBackgroundCorrectionOn, bool isNormalized, List<double> normalizationValues, double normFactor);
        void Refresh();
    }
}
