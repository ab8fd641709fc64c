namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>Watches for drives (USB sticks) being attached and removed and publishes each as a DriveEvent.</summary>
    public interface IXfeDriveListener
    {
    }
}
