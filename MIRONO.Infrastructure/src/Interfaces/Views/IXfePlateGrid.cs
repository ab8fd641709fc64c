/*
 * Toggles a whole row, a whole column or everything in a plate grid.
 */
namespace MIRONO.Infrastructure.Interfaces.Views
{
    public interface	IXfePlateGrid
    {
		void ToggleRow( int rowIndex);
		void ToggleColumn( int columnIdx);
        void ToggleAll();
    }
}
