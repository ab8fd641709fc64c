/*
 * Prism event announcing an update, using the same arguments as UpdateSaved.
 */
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Events
{
    public class UpdateFound : CompositePresentationEvent<UpdateEventArgs>
	{
	}
}
