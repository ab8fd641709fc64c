/*
 * Answers layout and capability queries for a cartridge type given as a string, and builds an
 * IXfeCartridge from XML. AvailableTypes lists the type names as strings.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeCartridgeService
    {

        List<string> AvailableTypes { get; }
        
        int NumRowFromCartridgeType(string cartridgeType);

        int NumColumsFromCartridgeType(string cartridgeType);

        bool IsCartridgeTypeAvailable(string cartridgeType);

        int OffsetFromCartridgeType(string cartridgeType);

        int NumPortsFromCartridgeType(string cartridgeType);

        int NumAnalytesFromCartridgeType(string cartridgeType);

        int NumProbesFromCartridgeType(string cartridgeType);

        double DefaultKsvFromCartridgeType(string cartridgeType);

        bool PerAvailability(string cartridgeType);

        IConfigurationFile GetConfigurationFileForCartridgeType(string cartridgeType);

        /// <summary>
        /// These two take the type as plateType. Compatibility is either returned as a string or
        /// checked against an IInstrumentType.
        /// </summary>
        string InstrumentsCompatibility(string plateType);
        bool IsCartridgeCompatibleWithInstrument(string plateType, IInstrumentType instrumentType);
        IXfeCartridge CartridgeFromString(string xml);
    }
}
