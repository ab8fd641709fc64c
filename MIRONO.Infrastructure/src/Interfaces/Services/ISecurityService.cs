namespace MIRONO.Infrastructure.Interfaces.Services
{
    using MIRONO.Client.Domain;

    /// <summary>
    /// Permission checks for the current user; callers should check before running a guarded
    /// operation.
    /// </summary>
    public interface ISecurityService
    {
        /// <summary>
        /// Verify user has permission for specified operation
        /// </summary>
        /// <param name="operation">Client application operation</param>
        /// <returns>True if current user has permission for operation, otherwise false</returns>
        bool CanDo(Permission operation);
    }
}
