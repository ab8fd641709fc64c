using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	/// <summary>
	/// Logical Drive Removed.
	/// </summary>
    public class LogicalDriveRemoved : CompositePresentationEvent<XfeDriveEventArgs>
	{
    }
}
