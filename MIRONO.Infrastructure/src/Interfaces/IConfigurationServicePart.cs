using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Interface for configuration service parts.
    /// This allows for the configuration service to load its parts in a more modular way.
    /// Each part can have its own set of defaults, which can be loaded independently.
    /// This also allows for the configuration service to be extended with new parts without modifying the service itself.
    /// Additionally, it allows for parts to be loaded in any order, and for parts to be skipped if they are not needed.
    /// Additonally, it allows for those services to implement their own checks to "fix" broken configuration files.
    /// This is useful for cases where parts of the configuration service depend on newer default values, but older
    /// service installations (among other scenarios) do not have these defaults, and/or the keys are mismatched or do not exist.
    /// </summary>
    public interface IConfigurationServicePart
    {
        /// <summary>
        /// Injects default values based on this instance's implementation.
        /// </summary>
        /// <param name="defaults">Collection of default string values to set.</param>
        void LoadDefaults(Dictionary<string, ConfigDefault> defaults);

        /// <summary>
        /// Adds any missing defaults to the config, or fixes any broken values in the configuration service.
        /// </summary>
        /// <param name="configurationService">The configuration service instance to perform operations on.</param>
        /// <returns>Flag if defaults were successfully applied.</returns>
        bool FixDefaults(IConfigurationService configurationService);
    }
}
