using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;


namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// provides notification to UI view that it must update the plate select light guide
    /// </summary>
    public class StatusLEDColorChangeEvent : CompositePresentationEvent<LEDColor>
    {
    }
}
