/*
 * Declares a read-only event contract pairing a barcode string with its BarcodeType.
 */
using MIRONO.Client.Domain;

namespace ControllerBase
{
    public interface IBarcodeReadEvent
    {
        string String { get; }
        BarcodeType Type { get; }
    }
};
