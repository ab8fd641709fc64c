namespace XfeInstrumentBase.Model
{
    /// <summary>
    /// Commands to recalculate results; zero is the hypoxia recalculation, so it is also the
    /// default value.
    /// </summary>
    public enum CalculateCommand
    {
        // Perform hypoxia calculations.
        RecalculateHypoxia = 0,
    }
}
