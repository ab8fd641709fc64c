/*
 * Turns a tray or probe move result code into user-facing text through one stateless static
 * method, returning a fixed string for each listed code.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;

public class XFEMoveResult
{
    /// <summary>
    /// Maps a move result to user text; TemperatureOutOfRange gives an empty string, presumably
    /// reported elsewhere, and unlisted values give a marker string.
    /// </summary>
    public static string XFEMoveResultDescription(XFEMoveResultType XFEResultType)
    {
        // Each case returns at once; codes with no case leave the switch and get the fallback
        // string.
        switch (XFEResultType)
        {
            case XFEMoveResultType.Success:
                return "Move successful.";
            case XFEMoveResultType.MonitoringError:
                return "Monitoring error.";
            case XFEMoveResultType.TwoPlatesDetected:
                return "There is 2 cartridges in the instrument.";
            case XFEMoveResultType.CartridgeNotCompatibleWithInstrument:
                return "Cartridge not compatible with instrument.";
            case XFEMoveResultType.PlateNotCompatibleWithInstrument:
                return "Plate is not compatible with instrument.";
            case XFEMoveResultType.CommunicationError:
                return "No communication.";
            case XFEMoveResultType.UnknownError:
                return "Unknown Error.";
            case XFEMoveResultType.OperationAborted:
                return "Move was aborted";
            case XFEMoveResultType.PlateTypeUnknownError:
                return "Plate type is invalid or the description file is missing.";
            case XFEMoveResultType.CartridgeTypeUnknownError:
                return "Cartridge type is invalid or the description file is missing.";
            case XFEMoveResultType.TrayMechanicalError:
                // The two stall messages end with steps for the user to take, tray first and
                // probes next.
                return "Something blocked the tray (STALL). Open the cover and check if something is blocking the door.";
            case XFEMoveResultType.ProbesMechanicalError:
                return "Something blocked the Probes (STALL). Home Probes and open the tray. Check if a lid was not left on the plate.";
            case XFEMoveResultType.PlateNotCompatibleWithAssay:
                return "Plate is not compatible with assay.";
            // Tray and probe interlock errors share one message, so the caller cannot tell them
            // apart from the text.
            case XFEMoveResultType.InterlockErrorMoveTray:
                return "Interlock Error.";
            case XFEMoveResultType.InterlockErrorMoveProbes:
                return "Interlock Error.";
            case XFEMoveResultType.TemperatureOutOfRange:
                // Returning an empty string here, not the fallback, means a caller that shows the
                // text directly displays nothing; any message for this case must come from the
                // caller.
                return "";
        }

        // The fallback holds no value, so all unlisted codes map to this single text.
        return "<unknown> XFEMoveTrayResultDescription";
    }
}
