using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	/// <summary>
	/// Logical Drive Added.
	/// </summary>
    public class LogicalDriveAdded : CompositePresentationEvent<XfeDriveEventArgs>
	{
    }

}
