/*
 * Contract for a status monitor whose only operations are Start and Stop.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IMonitorStatus
    {
        void Start();
        void Stop();
    }
}
