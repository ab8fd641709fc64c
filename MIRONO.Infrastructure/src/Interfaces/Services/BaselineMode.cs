/*
 * Baseline modes; Plane aliases Group (1), so Off continues at 2.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum BaselineMode
    {
        Rate,
        Group,
        Plane = Group,
        Off,
        Auto = 3,
        BeginPeriod = 4,
        GroupSubtract = 5,
        Period = 6,
        Zero = 7
    }
}
