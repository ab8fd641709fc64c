/*
 * Looks up instrument types, apps, tests and data QC tests by Guid, and controllers by string
 * name. It also enumerates all five collections through the Instruments, Apps, Tests, DataQCTests
 * and Controllers sequences.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IAppAndInstrumentLocator
    {
        IInstrumentType GetInstrument(Guid guid);
        IInstrumentController GetController(string Name);
        IKit GetApp(Guid guid);
        ITestInterface GetTest(Guid guid);
        IDataQCTestInterface GetDataQCTest(Guid guid);
        IEnumerable<IInstrumentType> Instruments { get; }
        IEnumerable<IKit> Apps { get; }
        IEnumerable<ITestInterface> Tests { get; }
        IEnumerable<IDataQCTestInterface> DataQCTests { get; }
        IEnumerable<IInstrumentController> Controllers { get; }
    }
}
