/*
 * Prism composite event whose published payload is a single bool value.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class ChangeDoseGraphEvent : CompositePresentationEvent<bool>
    {
        public ChangeDoseGraphEvent() 
        { 
        }
    }
}
