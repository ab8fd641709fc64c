/*
 * Cache of kit barcodes that can be loaded from a file, added to, queried and saved. Usage is
 * counted per part and lot number against a SWID, and CanUseKit reports the outcome as a
 * KitUsageResult rather than a bool.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IKitBarcodeCacheProvider
    {
        void Refresh();

        List<IKitBarcodeInfo> GetBarcodes();
        IKitBarcodeInfo GetBarcode(string barcode);

        bool Load(string filePath);
        bool AddBarcode(string barcode, string name, int maxUsage);

        /// <summary>
        /// Records one use, tagged with the assay name and date, and returns whether it succeeded.
        /// </summary>
        bool IncrementUsageCount(string Barcode, string SWID, string AssayName, System.DateTime Date);

        KitUsageResult CanUseKit(string PartNumber, string LotNumber, string SWID);

        int GetKitUsageCount(string PartNumber, string LotNumber, string SWID);

        string GetKitName(string partNumber);

        int GetKitMaximumUsageCount(string partNumber);


        string GetSWIDFromBarcode(string PartNumber, string LotNumber);

        void Save();
    }

    public enum KitUsageResult
    {
        Success,
        ExccedsUsageLimit,
        UnknownKit,
        InvalidSWID,
        UnknownError,
        /// <summary>
        /// An alias with the same value as ExccedsUsageLimit, so the two compare equal and a switch
        /// cannot list both as separate cases.
        /// </summary>
        UsageLimitExceeded = ExccedsUsageLimit
    }
}
