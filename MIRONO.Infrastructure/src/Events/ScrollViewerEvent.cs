/*
 * Prism event that publishes a ScrollViewerEventType value to its subscribers.
 */
using Microsoft.Practices.Prism.Events;
using System.Windows;

namespace MIRONO.Infrastructure.Events
{
    public class ScrollViewerEvent : CompositePresentationEvent<ScrollViewerEventType>
    {
        
    }
}
