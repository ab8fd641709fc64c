using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Interface to abstract whatever implements a RSC.
    /// </summary>
    public interface IRemoteMonitoringService
    {
        /// <summary>
        /// Start a RSC session.
        /// </summary>
        void StartSession(Action<ProgressStep, long, string> progressCallback);
    
        /// <summary>
        /// Stop a RSC session.
        /// </summary>
        void CloseSession();

        /// <summary>
        /// Stops a download that is running, apart from closing the session.
        /// </summary>
        void CancelDownload();
    }
}
