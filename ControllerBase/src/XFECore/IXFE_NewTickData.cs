/*
 * Declares one analyte's readings for a tick. It holds creation times, on and off emission and
 * reference lists, the LEDs used, corrected emission values and two temperatures, with per-index
 * delta accessors and a validity flag.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
    public interface IXFE_NewTickData
    {
        DateTime CreationTime { get; set; }
        List<DateTime> CreationTimes { get; set; }
        /// <summary>
        /// NumWells, AnalyteName and Valid are read-only; every list and both temperatures can be
        /// replaced through their setters.
        /// </summary>
        int NumWells { get; }
        string AnalyteName { get; }

        List<int> Emission_ON { get; set;}
        List<int> Emission_OFF { get; set; }
        List<int> Reference_ON { get; set; }
        List<int> Reference_OFF { get; set; }
        List<int> LEDUsed { get; set; }

        List<double> CorrectedEmission { get; set;}

        double Temperature { get; set;}
        double EnvTemperature { get; set;}

        int EmissionDelta(int Index);
        int ReferenceDelta(int Index);
        bool Valid { get; }
    }
}
