namespace MIRONO.Infrastructure
{
    /// <summary>
    /// None is 0, so default(WellConfiguration) is None.
    /// </summary>
    public enum WellConfiguration
    {
        None,
        XFe24,
        XFe96,
        XFe8
    }
}
