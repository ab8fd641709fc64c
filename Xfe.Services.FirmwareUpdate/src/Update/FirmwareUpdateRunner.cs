/*
 * Applies one firmware image through the instrument's service proxy and reacts to the load result.
 * RunUpdate needs UpdateService set first, which DoInitialize does, then subscribes Action to
 * FirmwareLoadEvent on a background thread and passes the first file matching the folder and
 * wildcard to LoadFirmware. Action removes the image and its semaphore when the load fails, and
 * calls XfeHelper.Shutdown(0) outside simulation mode.
 */
using System;
using System.IO;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;


namespace Xfe.Services.Update
{
    public class FirmwareUpdateRunner : IRunUpdates
    {
        public IXfeFirmwareUpdateService UpdateService { get; set; }

        /// <summary>
        /// Path of the image handed to LoadFirmware, kept so that a failed load can delete it;
        /// empty until RunUpdate finds a file.
        /// </summary>
        private string _theChosenOne = string.Empty;
        /// <summary>
        /// On Failed, the image and semaphore.ini are removed so the update is no longer waiting,
        /// then Shutdown runs unless simulating or the event's address is BoardAddress.Online. On
        /// Finished, Shutdown runs unless simulating; any other type is ignored.
        /// </summary>
        private void Action(LoadFirmwareChange loadFirmwareChange)
        {
            if (loadFirmwareChange.Type == LoadFirmwareChangeType.Failed)
            {
                try
                {
                    File.Delete(_theChosenOne); // delete obsolete updates
                    File.Delete($"{Path.GetDirectoryName(_theChosenOne)}{Path.DirectorySeparatorChar}semaphore.ini");
                }
                catch (Exception e)
                {
                    TraceHelper.WriteError("Action; While attempting to delete obsolete firmware update: " + e);
                }

                if (!XfeSettings.IsSimulationMode && loadFirmwareChange.Address != BoardAddress.Online)
                    XfeHelper.Shutdown(0);
            }
            else if (loadFirmwareChange.Type == LoadFirmwareChangeType.Finished)
            {
                if (!XfeSettings.IsSimulationMode)
                    XfeHelper.Shutdown(0);
            }
        }

        public void RunUpdate(string targetspec)
        {
            try
            {
                // Subscribed before the load starts, so the result event cannot arrive before
                // Action is listening.
                UpdateService.EventAggregator.GetEvent<FirmwareLoadEvent>().Subscribe(Action, ThreadOption.BackgroundThread);

                // Take the first update file matching the target spec.
                var targetDir = Path.GetDirectoryName(targetspec);
                var targetFile = Path.GetFileName(targetspec);
                // Directory.GetFiles treats the file part as a search pattern such as *.s19; if
                // nothing matches, no load starts and nothing is reported.
                var updatefile = Directory.GetFiles(targetDir, targetFile);
                if (updatefile.Length != 0)
                {
                    _theChosenOne = updatefile[0];
                    UpdateService.ServiceProxy.LoadFirmware(updatefile[0]);
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError(string.Format("RunUpdate; While attempting to apply firmware update {0}:{1}", targetspec, ex));
            }
        }
    }
}
