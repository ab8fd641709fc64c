/*
 * Turns a cartridge load result code into one line of user-facing text. The class holds a single
 * static method and no state, so callers need no instance or setup before calling it.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;


public class XFELoadCartridgeResult
{
    /// <summary>
    /// Maps a cartridge load result to user text; unlisted values return a marker that includes the
    /// numeric id so the case can be traced.
    /// </summary>
    public static string XFELoadCartridgeResultDescription(XFELoadCartridgeResultType XFELoadCartridgeResultType)
    {
        // Every case returns directly, so nothing falls through; a value with no case of its own
        // drops out of the switch to the formatted fallback at the end.
        switch (XFELoadCartridgeResultType)
        {
            //SUCCESS
            case XFELoadCartridgeResultType.Success:
                return "Load successful.";

            //ERRORS
            case XFELoadCartridgeResultType.MonitoringError:
                return "Monitoring error.";
            case XFELoadCartridgeResultType.NoBarcodeReader:
                return "No Barcode reader found.";
            case XFELoadCartridgeResultType.NoBarcodeDecoded:
                return "No barcode decoded.";
            case XFELoadCartridgeResultType.InvalidBarcode:
                return "Invalide cartridge barcode.";
            case XFELoadCartridgeResultType.CartridgeNotCompatibleWithInstrument:
                return "Cartridge not compatible with instrument.";
            case XFELoadCartridgeResultType.CartridgeNotCompatibleWithProtocol:
                return "Cartridge not compatible with planned injections.";
            case XFELoadCartridgeResultType.NotReleasedError:
                return "The grippers did not release.";
            case XFELoadCartridgeResultType.MovementError:
                return "Movement Error. Please verify that nothing is preventing the cartridge to be loaded.";
            case XFELoadCartridgeResultType.NoCartridgeDetected:
                return "No cartridge detected.";
            case XFELoadCartridgeResultType.CommunicationError:
                return "No communication.";
            case XFELoadCartridgeResultType.OperationAborted:
                return "Load Cartridge was aborted";
            case XFELoadCartridgeResultType.UnknownError:
                return "Unknown Error.";
            case XFELoadCartridgeResultType.MaxUsageError:
                return "Maximum usage was reached.";
            case XFELoadCartridgeResultType.CartridgeInvalid:
                return "Cartridge type is invalid or the description file is missing.";
            // This code and PlateAlreadyLoaded below are distinct: the first refers to a cartridge
            // already in place, the second to a plate that blocks a cartridge load.
            case XFELoadCartridgeResultType.CartridgeAlreadyLoad:
                return "There is already a cartridge loaded.";
            case XFELoadCartridgeResultType.PlateAlreadyLoaded:
                return "The current plate cannot be used to load a cartridge..";
            case XFELoadCartridgeResultType.OldHardware:
                return "Cartridge is too old for the instrument.";

        }

        // The enum is formatted through its ToString, so a defined member lacking a case prints
        // its member name after Id:, while a value with no member at all prints as digits; either
        // way the caller sees which code was missed.
        return string.Format("<unknown> XFELoadCartridgeResultDescription for Id:{0}", XFELoadCartridgeResultType);
    }
}
