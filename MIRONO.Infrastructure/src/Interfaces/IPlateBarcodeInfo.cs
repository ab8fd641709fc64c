/*
 * Plate barcode details: lot number, type, orientation, and whether the user entered it.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IPlateBarcodeInfo
    {
        string LotNumber { get; set; }
        string Type { get; set; }
        PlateOrientation Orientation { get; set; }
        bool IsUserEntered { get; set; }
    }
}
