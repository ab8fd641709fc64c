/*
 * Declares a read-only event contract reporting one motor axis's moving, agitating and stalled
 * flags, plus its position and status.
 */
using MIRONO.Client.Domain;

namespace ControllerBase
{
    public interface IMotorStateChangeEvent
    {
        MotorAxis Axis { get; }
        bool Moving { get; }
        bool Agitating { get; }
        bool Stalled { get; }
        MotorPosition Position { get; }
        MotorStatus Status { get; }
    }
}
