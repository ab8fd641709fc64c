/*
 * Offers the same row, column and all toggles as IXfePlateGrid, for the image grid.
 */
namespace MIRONO.Infrastructure.Interfaces.Views
{
    public interface	IXfePlateImageGrid
    {
        void ToggleRow(int rowIndex);
        void ToggleColumn(int columnIdx);
        void ToggleAll();
    }
}
