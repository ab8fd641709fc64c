/*
 * NBQC time periods where names overlap yet values differ, for example LastNinetyDays is 2 and
 * Last90Days is 8.
 */
namespace MIRONO.Infrastructure.Model
{
    public enum NBQCTimePeriod
    {
        TenTests = 0,
        TwentyTests = 1,
        LastNinetyDays = 2,
        LastYear = 3,
        All = 4,
        Current = 5,
        Last10 = 6,
        Last1Year = 7,
        Last90Days = 8
    }
}
