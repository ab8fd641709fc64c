/*
 * Lists the sort orders for the result-files view, with None meaning no sort.
 */
namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
    public enum ResultFilesSortMode
    {
        NameDescending,
        NameAscending,
        DateDescending,
        DateAscending,
        AuthorDescending,
        AuthorAscending,
        None
    }
}
