using System;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Define the contract for a Cyclone Outgassing process.
    /// </summary>
    public interface ICycloneOutgassing
    {
        /// <summary>
        /// Gets the unique identifier of the plate we are on.
        /// </summary>
        string PlateID { get; }

        /// <summary>
        /// Gets the time when the process started.
        /// </summary>
        DateTime Started { get; }

        /// <summary>
        /// Gets the time when the process ended.
        /// </summary>
        DateTime Ended { get; }

        /// <summary>
        /// Gets the time span it took to do the process.
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// A Unique identifier for the REST service.
        /// </summary>
        long ID { get; set; }
    }
}
