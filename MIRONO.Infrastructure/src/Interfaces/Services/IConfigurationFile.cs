namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Common interface for a configuration file inside a configuration package
    /// </summary>
    public interface IConfigurationFile
    {
        string FileName { get; set; }
        /// <summary>
        /// Contents holds the raw file bytes of one file in a configuration package.
        /// </summary>
        byte[] Contents { get; set; }
    }
}
