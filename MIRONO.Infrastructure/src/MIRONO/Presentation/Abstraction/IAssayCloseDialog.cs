/*
 * Lets callers close the assay close dialog through its single Close method.
 */
namespace MIRONO.Presentation.Abstraction
{
    public interface IAssayCloseDialog
    {
        void Close();
    }
}
