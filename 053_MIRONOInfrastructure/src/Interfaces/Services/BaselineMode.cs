namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// BaselineMode selects a rate-based or a group-based baseline.
    /// </summary>
    public enum BaselineMode
    {
        Rate,
        Group,
        Plane = Group
    }
}
