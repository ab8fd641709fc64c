using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// provides notification to view that it must update the selections
    /// </summary>
    public class WellSelectionsEvent : CompositePresentationEvent<WellSelectionChangeEventArgs>
    {
        
    }

    /// <summary>
    /// The bool payload is passed on as given; this type does not interpret it.
    /// </summary>
    public class ClearWellSelectionsEvent : CompositePresentationEvent<bool>
    {
        
    }
}
