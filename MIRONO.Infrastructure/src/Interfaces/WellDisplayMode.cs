/*
 * Well display choices, each with an explicit fixed integer value.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public enum WellDisplayMode
    {
        Single = 0,
        Dual = 1,
        All = 2,
        Channel = 3,
        NotDisplayedPlate = 4,
        O2 = 5
    }
}
