// The texts of the normalization pane (the part's string resources, missing from the first commit), in their plainest form.
namespace Xfe.View.PropertyPanes.Properties
{
    internal static class Strings
    {
        internal const string NORMALIZATION_UNIT_DEFAULT = "Normalization Unit";
        internal const string NORMALIZATION_UNIT_CELLS_PER = "Cells/{0}";
        internal const string CELL_COUNT_DATA_MODIFIED = "The normalization values differ from the imported cell counts.";
        internal const string CELL_COUNT_DATA_AVAILABLE = "Cell counts are available for this plate.";
        internal const string CELL_COUNT_DATA_JPLATE = "Cell counts are available for this plate but can not be imported.";
        internal const string CELL_COUNTS_IMPORTED = "Cell counts imported.";
        internal const string CELL_COUNT_UNAVAILABLE = "No cell counts are available for this plate.";
        internal const string IMPORT_BUTTON_IMPORT = "Import";
        internal const string IMPORT_BUTTON_REIMPORT = "Re-import";
    }
}
