/*
 * Builds the message for a cartridge unload result in two steps: the switch picks a short
 * description, then one shared support sentence is added after it.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;

public class XFEStripCartridgeResult
{
    /// <summary>
    /// Every result except Success gets the support sentence appended, including unlisted values,
    /// which yield only that sentence with a leading space.
    /// </summary>
    public static string XFEStripCartridgeResultDescription(XFEStripCartridgeResultType XFEStripCartridgeResultType)
    {
        // Starting from an empty string keeps the append below from working on null when no case
        // matches.
        string Message = "";
        switch (XFEStripCartridgeResultType)
        {
            case XFEStripCartridgeResultType.Success:
                // Success returns from inside the switch, which is the only way to skip the
                // appended sentence.
                return "Unload successful.";
            case XFEStripCartridgeResultType.MonitoringError:
                Message = "Monitoring error.";
                break;
            case XFEStripCartridgeResultType.NotReleasedError:
                Message = "Grippers did not release.";
                break;
            case XFEStripCartridgeResultType.TrayMovementError:
                Message = "Tray Movement Error.";
                break;
            case XFEStripCartridgeResultType.ProbesMovementError:
                Message = "ProbesMovement Error.";
                break;
            case XFEStripCartridgeResultType.NotStripped:
                Message = "Cartridge was not stripped.";
                break;
            case XFEStripCartridgeResultType.CommunicationError:
                Message = "No communication.";
                break;
            case XFEStripCartridgeResultType.UnknownError:
                Message = "Unknown Error.";
                break;
            case XFEStripCartridgeResultType.OperationAborted:
                Message = "Unloading Cartridge was aborted.";
                break;
        }

        // The text opens with a space to separate it from the case message; for NotStripped the
        // result reads "Cartridge was not stripped. If the cartridge..." followed by the rest of
        // the sentence.
        Message += " If the cartridge was not ejected properly, please contact Agilent Cell Analysis Technical Support.";
        return Message;
    }
}
