/*
 * Prism event that publishes an NBQCChartChange payload to its subscribers.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class NBQCHistoryDragModeChange : CompositePresentationEvent<NBQCChartChange>
    {
    }
}
