/*
 * Compliance feature exposing configuration data, with operations to load and save it.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IProvideSettings : IProvideComplianceFeatures
    {
        IXfeConfigurationData Data { get; }

        void SaveConfigurationData();

        void Load();
    }
}
