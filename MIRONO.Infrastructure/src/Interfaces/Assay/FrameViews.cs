namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>The design frame of a standard assay; a kit names it as its design view.</summary>
    public interface IStandardDesignFrameView : IFrameView
    {
    }

    /// <summary>The analysis frame of an assay; a kit names it as its analysis view.</summary>
    public interface IAnalyzeFrameView : IFrameView
    {
    }

    /// <summary>The run (monitor) frame of an assay; a kit names it as its runtime view.</summary>
    public interface IRuntimeFrameView : IFrameView
    {
    }

    /// <summary>The design frame of a QC assay.</summary>
    public interface IQCAssayDesignFrameView : IFrameView
    {
    }
}
