namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Values are explicit starting at 0, so the default is Temperature.
    /// </summary>
    public enum SubTestType
    {
        Temperature = 0,
        Level = 1,
        Rate = 2,
        CellCount = 3,
        LED = 4
    }
}
