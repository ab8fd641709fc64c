/*
 * Five plate reader states, from OK and Busy to communication, configuration and error failures.
 */
namespace MIRONO.Infrastructure.Events.Cyclone
{
    public enum PlateReaderStatusEventType
    {
        OK,
        Busy,
        NotCommunicating,
        NotConfigured,
        Error
    }
}
