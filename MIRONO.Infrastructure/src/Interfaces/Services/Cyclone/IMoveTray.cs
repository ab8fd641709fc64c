/*
 * Reports a read-only TrayStatus and moves a tray out, in, in for a named plate type, or to a
 * numbered position.
 */
using MIRONO.Infrastructure.Events.Cyclone;
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IMoveTray
    {
        TrayStatus Status { get;}
        void TrayOut();
        void TrayIn();
        void TrayInPlateType(string platetype);
        void MoveTray(int position);
    }
}
