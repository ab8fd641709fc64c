/*
 * Watches WMI for logical disks appearing and disappearing and republishes each change as a
 * DriveEvent through the Prism event aggregator. After MEF sets the imports, OnImportsSatisfied
 * starts two ManagementEventWatchers on root\CIMV2, one for creation and one for deletion of
 * Win32_LogicalDisk instances. Each arriving event is read for its DeviceID and DriveType, the
 * type is mapped to System.IO.DriveType, and an XfeDriveEventArgs is published. Dispose stops both
 * watchers before disposing them.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Management;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Mirono.Services.DriveListener
{
    /// <summary>
    /// The shared creation policy makes MEF hand out one instance per container, so only one pair
    /// of WMI watchers is started there.
    /// </summary>
    [Export(typeof(IXfeDriveListener))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class MironoDriveListener : IXfeDriveListener, IDisposable, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Assigned in the Create listener methods; it stays null if construction fails before the
        /// assignment.
        /// </summary>
        ManagementEventWatcher _addedDriveWatcher;
        ManagementEventWatcher _removedDriveWatcher;

        /// <summary>
        /// Set once by Dispose(bool) so that repeated Dispose calls do nothing.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Filled in by MEF before OnImportsSatisfied runs, so it is available by the time either
        /// watcher can raise an event.
        /// </summary>
        [Import]
        IEventAggregator eventAggregator { get; set; }

        private void OnDriveAdded(string drivename, DriveType t)
        {
            // Added and removed events carry the same payload shape and differ only in EventType.
            var args = new XfeDriveEventArgs() { DriveName = drivename, EventType = DriveEventType.Added, DriveType = t };
            eventAggregator.GetEvent<DriveEvent>().Publish(args);
        }

        private void OnDriveRemoved(string drivename, DriveType t)
        {
            var args = new XfeDriveEventArgs() { DriveName = drivename, DriveType = t, EventType = DriveEventType.Removed };
            eventAggregator.GetEvent<DriveEvent>().Publish(args);
        }

        private void CreateAddedDriveListener()
        {
            try
            {
                var scope = new ManagementScope("root\\CIMV2");
                scope.Options.EnablePrivileges = true;
                // WITHIN 3 makes WMI poll for new instances every three seconds, so a new drive
                // can be reported up to about three seconds late, and a drive that comes and goes
                // inside one interval may not be reported.
                var q = new WqlEventQuery()
                {
                    EventClassName = "__InstanceCreationEvent",
                    WithinInterval = new TimeSpan(0, 0, 3),
                    Condition = @"TargetInstance ISA 'Win32_LogicalDisk'"
                };

                _addedDriveWatcher = new ManagementEventWatcher(scope, q);
                _addedDriveWatcher.EventArrived += new EventArrivedEventHandler(LogicalDriveAdded);
                _addedDriveWatcher.Start();

                TraceHelper.WriteInfo("CreateAddedDriveListener; Drive Listener now listening for added logical drives.");
            }
            catch (Exception exc)
            {
                TraceHelper.WriteError(string.Format("CreateAddedDriveListener; While attempting to configure Drive Listener Service  to detect USB: {0}", exc));
                // Stops the watcher only if it was already constructed; if the constructor threw,
                // the field is still null.
                if (_addedDriveWatcher != null) { _addedDriveWatcher.Stop(); }
            }
        }

        private void CreateRemovedDriveListener()
        {
            try
            {
                var removeddriveSearcherScope = new ManagementScope("root\\CIMV2");
                removeddriveSearcherScope.Options.EnablePrivileges = true;

                var removedDriveQuery = new WqlEventQuery()
                {
                    EventClassName = "__InstanceDeletionEvent",
                    WithinInterval = new TimeSpan(0, 0, 3),
                    Condition = @"TargetInstance ISA 'Win32_LogicalDisk'"
                };

                _removedDriveWatcher = new ManagementEventWatcher(removeddriveSearcherScope, removedDriveQuery);
                _removedDriveWatcher.EventArrived += new EventArrivedEventHandler(LogicalDriveRemoved);
                _removedDriveWatcher.Start();

                TraceHelper.WriteInfo("CreateRemovedDriveListener; Drive Listener now listening for removed logical drives.");
            }
            catch (Exception exc)
            {
                TraceHelper.WriteError(string.Format("CreateRemovedDriveListener; While attempting to configure RemovableDriveUpdateListener to detect USB: {0}", exc));
                if (_removedDriveWatcher != null) { _removedDriveWatcher.Stop(); }
            }
        }

        private void LogicalDriveAdded(object sender, EventArgs e)
        {
            try
            {
                // For an intrinsic instance event, TargetInstance holds the affected
                // Win32_LogicalDisk, whose DeviceID is the drive letter with a colon, such as
                // "E:".
                var properties = (e as EventArrivedEventArgs).NewEvent["TargetInstance"] as ManagementBaseObject;
                var DriveName = properties.Properties["DeviceID"].Value as string;
                // Stays Unknown when WMI supplies no DriveType value.
                var DriveType = System.IO.DriveType.Unknown;

                if ((properties.Properties["DriveType"] != null) && (properties.Properties["DriveType"].Value != null))
                {
                    int type = -1;
                    // On a parse failure TryParse sets type to 0, not -1, which maps to
                    // DriveType.Unknown anyway.
                    int.TryParse(properties.Properties["DriveType"].Value.ToString(), out type);
                    if (type != -1)
                    {
                        // Win32_LogicalDisk numbers its drive types the same way as
                        // System.IO.DriveType, so for example 2 becomes Removable, 3 Fixed and 5
                        // CDRom. Enum.ToObject does not check the range, so a value above 6 passes
                        // through as an undefined member.
                        DriveType = (System.IO.DriveType)Enum.ToObject(typeof(System.IO.DriveType), type);
                    }
                }
                TraceHelper.WriteInfo(string.Format("LogicalDriveAdded; Detected new logical drive {0}", DriveName));
                OnDriveAdded(DriveName, DriveType);
            }
            catch (Exception exc)
            {
                // Any failure while reading the instance is logged, and no event is published for
                // that drive.
                TraceHelper.WriteError(string.Format("LogicalDriveAdded; While attemping to access the detected logical disk: {0}", exc));
            }
        }

        private void LogicalDriveRemoved(object sender, EventArgs e)
        {
            try
            {
                // Same extraction as LogicalDriveAdded; for a deletion event, TargetInstance is
                // the disk as it was before it went away.
                var properties = (e as EventArrivedEventArgs).NewEvent["TargetInstance"] as ManagementBaseObject;
                var DriveType = System.IO.DriveType.Unknown;
                var DriveName = properties.Properties["DeviceID"].Value as string;

                if ((properties.Properties["DriveType"] != null) && (properties.Properties["DriveType"].Value != null))
                {
                    int type = -1;
                    int.TryParse(properties.Properties["DriveType"].Value.ToString(), out type);
                    if (type != -1)
                    {
                        DriveType = (System.IO.DriveType)Enum.ToObject(typeof(System.IO.DriveType), type);
                    }
                }

                TraceHelper.WriteInfo(string.Format("LogicalDriveRemoved; Detected removal of logical drive {0}", DriveName));
                OnDriveRemoved(DriveName, DriveType);
            }
            catch (Exception exc)
            {
                TraceHelper.WriteError(string.Format("LogicalDriveRemoved; While attempting to identify the removed logical disk: {0}", exc));
            }
        }

        /// <summary>
        /// Each watcher is stopped in its own try block, so a failure on the first still lets the
        /// second be stopped.
        /// </summary>
        private void Stop()
        {
            try
            {
                _addedDriveWatcher.Stop();
            }
            catch (Exception exc)
            {
                TraceHelper.WriteError(@"Stop; While stopping the added drive watcher: {0}", exc);
            }

            try
            {
                _removedDriveWatcher.Stop();
            }
            catch (Exception exc)
            {
                TraceHelper.WriteError(@"Stop; While stopping the removed drive watcher: {0}", exc);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);        
        }

        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // There is no finalizer, so a call with false only sets the flag.
                if (disposing)
                {
                    // Dispose managed resources.
                    Stop();
                    // Both watchers are stopped first, then disposed.
                    _addedDriveWatcher.Dispose();
                    _removedDriveWatcher.Dispose();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        /// <summary>
        /// Starting the watchers here instead of in the constructor guarantees the imported
        /// aggregator is set. Each listener catches its own failure, so one can run while the other
        /// failed.
        /// </summary>
        public void OnImportsSatisfied()
        {
            CreateAddedDriveListener();
            CreateRemovedDriveListener();
        }
    }
}
