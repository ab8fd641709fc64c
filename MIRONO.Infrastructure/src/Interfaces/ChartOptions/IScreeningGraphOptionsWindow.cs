namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of the screening view's kinetic chart (the view type its chart options open).</summary>
    public interface IScreeningGraphOptionsWindow
    {
    }
}
