/*
 * Turns a plate load result code into a user-facing message through one stateless static method;
 * nothing is cached or shared, so the result depends only on the code passed in.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;

public class XFELoadPlateResult
{
    /// <summary>
    /// Maps a plate load result to user text; unlisted values return a fixed marker string without
    /// the id.
    /// </summary>
    public static string XFELoadPlateResultDescription(XFELoadPlateResultType XFELoadPlateResultType)
    {
        // Each case returns at once; only codes with no case reach the fallback after the switch.
        switch (XFELoadPlateResultType)
        {
            //SUCCESS
            case XFELoadPlateResultType.Success:
                return "Load successful.";

            //ERRORS
            case XFELoadPlateResultType.MonitoringError:
                return "Monitoring error.";
            case XFELoadPlateResultType.NoBarcodeReader:
                return "No Barcode reader found.";
            case XFELoadPlateResultType.NoBarcodeDecoded:
                return "No Barcode decoded.";
            case XFELoadPlateResultType.PlateNotCompatibleWithInstrument:
                return "Plate is not compatible with instrument.";
            case XFELoadPlateResultType.CommunicationError:
                return "No communication.";
            case XFELoadPlateResultType.UnknownError:
                return "Unknown Error.";
            case XFELoadPlateResultType.MaxUsageError:
                // Unlike the other plate messages, this text names both the plate and the
                // cartridge.
                return "The maximum number of usage has been reached for this plate and cartridge.";
            case XFELoadPlateResultType.PlateNotCompatibleWithCartridge:
                return "This plate cannot be used with the current cartridge.";
            case XFELoadPlateResultType.OperationAborted:
                return "Load Plate was aborted";
            case XFELoadPlateResultType.PlateTypeUnknownError:
                return "Plate type is invalid or the description file is missing.";
            case XFELoadPlateResultType.PlateNotCompatibleWithAssay:
                return "Plate is not compatible with assay.";
            case XFELoadPlateResultType.MovementError:
                return "Movement Error.";
            case XFELoadPlateResultType.CartridgeAlreadyLoad:
                return "Cartridge already on probes.";
            // These two codes produce text about a mismatch with what is already loaded: one for a
            // different barcode, the next for a different orientation.
            case XFELoadPlateResultType.SamePlateBarcodeAlreadyLoaded:
                return "This is not the same plate.";
            case XFELoadPlateResultType.SamePlateOrientationAlreadyLoaded:
                return "The plate is not in the same orientation";
            case XFELoadPlateResultType.InvalidBarcode:
                return "The plate barcode is invalid.";
        }

        // The fallback holds no value, so every unlisted code yields this one string; unlike the
        // cartridge fallback, the text cannot tell which code was missed.
        return "<unknown> XFELoadPlateResultDescription";
    }
}
