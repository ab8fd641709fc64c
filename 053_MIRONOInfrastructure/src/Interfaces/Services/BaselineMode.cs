namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// BaselineMode selects a rate-based or a group-based baseline.
    /// </summary>
    public enum BaselineMode
    {
        Rate,
        Group,
        Plane = Group,
        Off,
        Auto = 3,
        BeginPeriod = Rate,
        GroupSubtract = 5,
        Period = Rate,
        Zero = 7
    }
}
