/*
 * Calculates over an assay and returns results through ref parameters. Two checks report failure
 * through an out error message.
 */
using MIRONO.Client.Domain;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IRunTimeCalculator
    {
        void Calculate(IXfeAssay assay, CalculationType calculationType, ref ICalculatedResult wellData, ref ICalculatedResult groupData, bool doBackgroundCorrection = true, List<int> wellExclusionList = null);

        bool DoHypoxiaCommand(IXfeAssay assay, Dictionary<int, bool> wells, out string errorMessage);

        bool CheckO2Levels(IXfeAssay assay, out string errorMessage);
    }
}
