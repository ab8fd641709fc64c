/*
 * Plate barcode cache looked up by lot number, filled from a file or through Add, and persisted
 * with Save.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IPlateBarcodeCacheProvider 
    {
        void Refresh();

        List<IPlateBarcodeInfo> GetBarcodes();
        IPlateBarcodeInfo GetBarcode(string lotNumber);
        IList<string> GetLotNumbers();

        bool Load(string filePath);
        /// <summary>
        /// Add accepts either a full info record or a bare barcode string.
        /// </summary>
        void Add(IPlateBarcodeInfo item);
        void Add(string barcode);
        void Save();
    }
}
