/*
 * Prism event that asks for a reboot. Its payload gives the request type and a message, both set
 * by the constructor but still writable afterwards.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class RebootRequestEventArgs
    {
        public RebootRequestEventArgs(RebootRequestType type, string message)
        {
            Type = type;
            Message = message;
        }

        public RebootRequestType Type { get; set; }
        public string Message { get; set; }
    }

	public class RebootRequestEvent : CompositePresentationEvent<RebootRequestEventArgs>
	{
	}
}
