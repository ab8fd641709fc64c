/*
 * Prism event reporting a saved update. Its arguments carry the version, path, notify flag, any
 * error and the product involved, and all of them can be set.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    public class UpdateSaved : CompositePresentationEvent<UpdateEventArgs>
	{
	}

    public class UpdateEventArgs : EventArgs
    {
        public Version UpdateVersion { get; set; }
        public string Path { get; set; }
        public bool Notify { get; set; }
        public Exception Error { get; set; }
        public Interfaces.IUpdateProduct Product { get; set; }

    }

}
