/*
 * Settable description of a cartridge type: version, name, row, column and offset layout, analyte
 * and port counts, default Ksv, availability and compatibility string.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeCartridge
    {
        double Version { get; set; }

        string Name { get; set; }

        int Rows { get; set; }

        int Columns { get; set; }

        int Offset { get; set; }

        int NumAnalytes { get; set; }

        int NumPorts { get; set; }

        double DefaultKsv { get; set; }

        bool PerAvailability { get; set; }

        string InstrumentsCompatibility { get; set; }

    }
}
