/*
 * Plate grid whose wells are addressed by integer index for hover, selection, unselected and
 * flagged toggles.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IDataQCPlateGrid
    {
        void ToggleMouseOver(int index);

        void Toggle(int index);

        void ToggleWellUnselectedState(int index);

        void ToggleWellFlaggedState(int index);

        void SetCellWidth(double CellWidth);
    }
}
