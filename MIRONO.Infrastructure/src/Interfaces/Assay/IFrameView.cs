namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>A frame view of an assay (design, run or analysis) that a kit puts in the workspace.</summary>
    public interface IFrameView
    {
    }
}
