/*
 * Prism event that publishes a LoginEvent value to its subscribers.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class LoginPresentationEvent : CompositePresentationEvent<LoginEvent>
    {
    }
}
