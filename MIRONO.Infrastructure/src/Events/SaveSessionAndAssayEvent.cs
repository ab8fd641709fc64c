/*
 * Prism event with an untyped object payload, used to save the session and assay.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class SaveSessionAndAssayEvent : CompositePresentationEvent<object>
    {
        
    }
}
