using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Cartridge Barcode Sample Info.
    /// </summary>
    public interface ICartridgeBarcodeInfo
    {
        /// <summary>
        /// Lot number associated with this cartridge barcode.
        /// </summary>
        string LotNumber { get; set; }

        /// <summary>
        /// Cartridge type.
        /// Valid strings are the three primary cartridge types:
        /// A - O2 Only
        /// B - pH Only
        /// AB - O2, pH
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// The list of analytes applicable to this cartridge.
        /// </summary>
        List<AnalyteInfo> Analytes { get; set; }

        /// <summary>
        /// Flag which indicates if the serial number was read directly from
        /// a barcode or entered manually by a user.
        /// </summary>
        bool IsUserEntered { get; set; }

        /// <summary>
        /// Serialize dictionary containing mapping of instrument ID to multi-instrument usage info.
        /// </summary>
        /// <seealso cref="Usage"/>
        SerializableDictionary<string, UsageInfo> Usage { get; set; }
    }
}
