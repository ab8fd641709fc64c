// Stand-in for the Infragistics Excel engine (Infragistics.Documents.Excel): the enumerations this program uses.
namespace Infragistics.Documents.Excel
{
    /// <summary>File format a workbook is saved in.</summary>
    public enum WorkbookFormat
    {
        Excel2007,
        Excel2007MacroEnabled,
    }

    /// <summary>A boolean format setting that can be left unset.</summary>
    public enum ExcelDefaultableBoolean
    {
        Default,
        True,
        False,
    }

    public enum HorizontalCellAlignment
    {
        Default,
        Left,
        Center,
        Right,
    }

    public enum VerticalCellAlignment
    {
        Default,
        Top,
        Center,
    }

    public enum CellBorderLineStyle
    {
        Default,
        Thin,
        Medium,
    }

    public enum FillPatternStyle
    {
        Solid,
        Gray6percent,
    }

    public enum WorksheetColumnWidthUnit
    {
        Pixel,
    }
}
