/*
 * Usage count for a plate serial number, together with its plate barcode details.
 */
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IUsageInfo
    {
        string PlateSerialNumber { get; set; }
        PlateBarcodeInfo PlateBarcodeInfo { get; set; }
        int NumberOfTimesUsed { get; set; }
    }
}
