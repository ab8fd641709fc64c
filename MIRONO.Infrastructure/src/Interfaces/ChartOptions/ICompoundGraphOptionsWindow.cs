namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the titration view's kinetic graph of the compounds' groups (the view type its chart options open).</summary>
    public interface ICompoundGraphOptionsWindow
    {
    }
}
