// The names the Z probes test gives its report styles and its parameters (used through ToString).
namespace ZProbesTest
{
    /// <summary>The report template's named style cells this test writes with.</summary>
    public enum StyleName
    {
        BOLD_STYLE,
        CENTER_GRID_STYLE,
        GRID_ABORT_STYLE,
        GRID_CENTER_TITLE,
        GRID_ERROR_STYLE,
        GRID_GOOD_STYLE,
        GRID_TITLE_STYLE,
        NORMAL_STYLE,
        SLOPEDATA
    }

    /// <summary>The test's parameters, by name.</summary>
    public enum TParaName
    {
        NumberOfRun,
        MaximumDistance,
        StepSize,
        UseGrippers,
        DontMove,
        DoHome
    }
}
