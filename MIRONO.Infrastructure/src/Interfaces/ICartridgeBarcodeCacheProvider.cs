using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Provider for cartride barcode cache.
    /// </summary>
    public interface ICartridgeBarcodeCacheProvider
    {
        /// <summary>
        /// Forces the cache to reload.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Returns a list of all cached cartridge barcodes.
        /// </summary>
        /// <returns><see cref="List{ICartridgeBarcodeInfo}"/> of barcodes.</returns>
        List<ICartridgeBarcodeInfo> GetBarcodes();

        /// <summary>
        /// Returns barcode info based upon its lot number.
        /// </summary>
        /// <param name="lotNumber">Lot number of the barcode to select.</param>
        /// <returns>Cartridge barcode info.</returns>
        ICartridgeBarcodeInfo GetBarcode(string lotNumber);

        /// <summary>
        /// Gets the list of known lot numbers.
        /// </summary>
        /// <returns>List of lot numbers.</returns>
        IList<string> GetLotNumbers();

        /// <summary>
        /// Loads the cache from a supplied file path.
        /// </summary>
        /// <param name="filePath">XML file path.</param>
        /// <returns>Flag indicating if operation was successful.</returns>
        bool Load(string filePath);

        /// <summary>
        /// Adds a barcode to the cache.
        /// </summary>
        /// <param name="barcode">New barcode.</param>
        /// <param name="userEntered">Was this barcode entered by the user.</param>
        /// <returns>Flag indicating if operation was successful.</returns>
        bool AddBarcode(String barcode, bool userEntered);

        /// <summary>
        /// Increments the usage count for a particular cartridge and cartridge plate, adding
        /// a new entry for the cartridge and plate and its usage count if not already in existence.
        /// </summary>
        /// <param name="cartridgeSerialNumber">Serial number of the cartridge.</param>
        /// <param name="cartridgeLotNumber">Lot number of the cartridge.</param>
        /// <param name="plateSerialNumber">Serial number of the plate.</param>
        /// <param name="plateBarcodeInfo">A cartridge plate's barcode information.</param>
        /// <returns>True if the usage count was found and incremented or was successfully added.</returns>
        bool IncrementUsageCount(string cartridgeSerialNumber, string cartridgeLotNumber, string plateSerialNumber, PlateBarcodeInfo plateBarcodeInfo);

        /// <summary>
        /// Determines Whether a cartridge and plate can be paired, and if not, why not.
        /// It checks the usage count of the cartridge and the plate to ensure they aren't already in use,
        /// or have exceeded their usage limits. It also checks the orientation of the plate, if not ignored.
        /// </summary>
        /// <param name="cartridgeLotNumber">The lot number of the cartridge.</param>
        /// <param name="cartridgeSerialNumber">The serial number of the cartridge.</param>
        /// <param name="plateLotNumber">The lot number of the plate.</param>
        /// <param name="plateSerialNumber">The serial number of the plate.</param>
        /// <param name="ignoreOrientation">If true, the orientation of the plate is ignored, and only the usage count is checked.</param>
        /// <param name="plateOrientation">The expected orientation of the plate, used if ignoreOrientation is false.</param>
        /// <returns>Can the cartridge and plate be paired. If not, a <see cref="CartridgePlatePairingResult"/> indicating why not.</returns>
        CartridgePlatePairingResult CanPairCartridgeAndPlate(string cartridgeLotNumber, string cartridgeSerialNumber, string plateLotNumber, string plateSerialNumber, bool ignoreOrientation, PlateOrientation plateOrientation);

        /// <summary>
        /// Gets the usage count on a specific cartridge.
        /// </summary>
        /// <param name="serialNumber">Serial number of the cartridge.</param>
        /// <param name="lotNumber">Lot number of the cartridge.</param>
        /// <returns>Usage count on the cartridge.</returns>
        int GetCartridgeUsgaeCount(string serialNumber, string lotNumber);

        /// <summary>
        /// Saves the cache to the service.
        /// </summary>
        void Save();
    }
}
