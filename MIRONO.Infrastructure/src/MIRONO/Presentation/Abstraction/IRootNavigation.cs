namespace MIRONO.Presentation.Abstraction
{
    /// <summary>
    /// Marks a view exported as a root navigation item; the shell and home view models import
    /// them all (ordered by ExportOrderMap) and register each with their region.
    /// </summary>
    public interface IRootNavigation
    {
    }
}
