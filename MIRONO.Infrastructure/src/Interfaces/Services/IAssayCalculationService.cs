/*
 * Holds a loaded assay with its wells listed under int group keys and an int-to-bool hypoxia map.
 * It lets a well move between groups and hands out an ICalculationParameter calculator.
 */
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IAssayCalculationService : System.IDisposable
    {
        IXfeAssay Assay { get; }
        Dictionary<int, List<int>> WellsByGroup { get; }
        Dictionary<int, bool> HypoxiaWells { get; }

        void LoadAssay(IXfeAssay iXfAssay);
        void LoadWellsByGroup();
        void ChangeWellGroupAssignement(int CurrentGroupOrdinal, int NewGroupOrdinal, int WellIndex);
        void Refresh();
        ICalculationParameter GetCalculator();
    }
}
