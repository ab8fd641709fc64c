/*
 * Prism event whose payload holds the name of one changed permission.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class PermissionChangeEventArgs
    {
        public string Permission {get;set;}
    }


	public class PermissionChangedEvent : CompositePresentationEvent<PermissionChangeEventArgs>
	{
	}
}
