/*
 * Describes a single motor move as an axis plus a target position. By default it does not home
 * first or check the tray, and it displays errors.
 */
using MIRONO.Client.Domain;

public class MoveInfo
{
    public MotorAxis Axis;
    public MotorPosition PositionToGo;
    public bool HomeBeforeMove;
    public bool CheckTrayContent;
    public bool DisplayErrors;

    public MoveInfo(MotorAxis axis,MotorPosition positionToGo,bool homeBeforeMove = false,
        bool checkTrayContent = false, bool displayErrors = true)
    {
        Axis = axis;
        PositionToGo = positionToGo;
        HomeBeforeMove = homeBeforeMove;
        CheckTrayContent = checkTrayContent;
        DisplayErrors = displayErrors;
    }
}
