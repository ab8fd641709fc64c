/*
 * Declares Prism events for assay execution, export, launch and import failure, plus two rename
 * events that share one old and new name payload. Most of them carry only a string, but the import
 * failure event carries the exception itself.
 */
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class AssayExecutionCompletedEvent : CompositePresentationEvent<string>
	{
	}
	public class AssayExecutionInitiatedEvent : CompositePresentationEvent<string>
	{
	}
	public class AssayExportedEvent : CompositePresentationEvent<string>
	{
	}
    public class XFDAssayImportFailedEvent : CompositePresentationEvent<System.Exception>
    {
    }
    public class AssayLaunchEvent : CompositePresentationEvent<string>
    {
    }
    public class AssayNameChangeEvent: CompositePresentationEvent<AssayNameChangeEventArgs>
    {
    }
    public class AssayFileNameChangeEvent: CompositePresentationEvent<AssayNameChangeEventArgs>
    {
    }

    /// <summary>
    /// Payload shared by the assay name change and file name change events. Both names can be set
    /// and are null until assigned.
    /// </summary>
    public class AssayNameChangeEventArgs
    {
        public string OldName { get; set; } 
        public string NewName { get; set; } 
    }



}
