namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Holds the connection to the compliance services that the compliance providers share.
    /// </summary>
    public interface IManageConnections
    {
    }
}
