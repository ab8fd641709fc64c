namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    /// <summary>The options dialog of a kinetic (rate over time) graph (the view type the kinetic chart options open).</summary>
    public interface IKineticGraphOptionsWindow
    {
    }
}
