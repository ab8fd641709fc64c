namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Disposing should stop the listening that Start began.
    /// </summary>
    public interface IManageUpdates : System.IDisposable
    {
        /// <summary>
        /// Check UpdatePending before calling RunUpdate.
        /// </summary>
        void RunUpdate();

        /// <summary>
        /// Returns whether or not there is an update pending.
        /// </summary>
        bool UpdatePending { get; }

        /// <summary>
        /// Starts listening for updates
        /// </summary>
        void Start();

        /// <summary>
        /// Stop listening for updates
        /// </summary>
        void Stop();
    }
}
