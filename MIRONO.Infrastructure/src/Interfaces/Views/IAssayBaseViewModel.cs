/*
 * Assay view models implement SelectionChanged to respond to a change of selection.
 */
namespace MIRONO.Infrastructure.Interfaces.Views
{
	public interface IAssayBaseViewModel
	{
		void SelectionChanged();
	}
}
