/*
 * Ribbon view actions with fixed values 0 to 7; Duplicate (1) and DUPLICATE (6) are separate
 * values.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public enum RibbonAnalysisVisualizationAction
    {
        Add = 0,
        Duplicate = 1,
        Remove = 2,
        Rename = 3,
        Added = 4,
        CLOSE_VIEW = 5,
        DUPLICATE = 6,
        Removed = 7
    }
}
