/*
 * Declares a plate-wide tick that holds per-analyte tick data along with plate temperatures and
 * the instrument type. SetTickData stores an analyte's entry as the concrete class, and DataExist
 * and GetTickData look it up by analyte name.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
    public interface IXFE_PlateTickData
    {
        DateTime CreationTime { get; set; }
        List<string> Analytes { get; }
        int NumberOfWells { get; }
        IInstrumentType InstrumentType { get; }


        double Temperature { get; set; }
        double EnvTemperature { get; set; }
        void SetTickData(CXFENewTickData TickData);

        IXFE_NewTickData GetTickData(string AnalyteName);
        bool DataExist(string AnalyteName);
    }
}
