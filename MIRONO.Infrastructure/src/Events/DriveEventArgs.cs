/*
 * Declares a Prism event whose payload names a drive and gives the drive event kind and the
 * System.IO drive type. The logical drive added and removed events use the same payload.
 */
using System;
using Microsoft.Practices.Prism.Events;
using System.IO;


namespace MIRONO.Infrastructure.Events
{
    public class DriveEvent : CompositePresentationEvent<XfeDriveEventArgs>
    {
    }

    public class XfeDriveEventArgs : EventArgs
    {
        public string DriveName { get; set; }
        public DriveEventType EventType { get; set; }
        public DriveType DriveType { get; set; }
    }
}
