namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// A compliance feature (authentication, authorization, audit trail, settings, storage, file
    /// cache, initialization) that a provider exports for the compliance service to pick.
    /// </summary>
    public interface IProvideComplianceFeatures
    {
    }
}
