/// <summary>
/// Turns a MotorStatus into a short readable message through a switch, keeping no state.
/// </summary>
public class XFEMotorErrorDescription
{
    public static string MotorErrorDescription(MIRONO.Client.Domain.MotorStatus Status)
    {

        switch (Status)
        {
            // Complete and NoError both map to "OK", so the text alone cannot tell them apart.
            case MIRONO.Client.Domain.MotorStatus.Complete:
                return "OK";
            case MIRONO.Client.Domain.MotorStatus.Busy:
                return "Motor is Busy";
            case MIRONO.Client.Domain.MotorStatus.ControllerError:
                return "Controller Error";
            case MIRONO.Client.Domain.MotorStatus.InterlockError:
                return "Interlock Error";
            case MIRONO.Client.Domain.MotorStatus.Moving:
                return "Moving";
            case MIRONO.Client.Domain.MotorStatus.NoError:
                return "OK";
            case MIRONO.Client.Domain.MotorStatus.Stall:
                return "Motor is Stalled";
            case MIRONO.Client.Domain.MotorStatus.Stopped:
                return "Motor was Stopped";
            // Unknown and any value not listed both fall to "Status Unknown", so a MotorStatus
            // member added later still yields text rather than an exception.
            case MIRONO.Client.Domain.MotorStatus.Unknown:
                return "Status Unknown";
            default:
                return "Status Unknown";
        }
    }
}
