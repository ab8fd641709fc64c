namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Start and Stop return false on failure instead of throwing.
    /// </summary>
    public interface IXfeAutomationService
    {
        /// <summary>
        /// Start the automation service
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        bool Start();
        /// <summary>
        /// Stop the automation service
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        bool Stop();

        bool IsRunning { get; } 

        /// <summary>The product name the automation licence covers.</summary>
        string LicensedProductName { get; }

    }
}
