// Stand-in for the Infragistics Excel engine (Infragistics.Documents.Excel): cell formats, fonts, fills and colours.
using System.Drawing;

namespace Infragistics.Documents.Excel
{
    /// <summary>A colour used in a workbook.</summary>
    public class WorkbookColorInfo
    {
        public WorkbookColorInfo(Color color)
        {
            Color = color;
        }

        /// <summary>
        /// Color is internal in this stub, so only code in this library can read it, unlike
        /// Infragistics, where WorkbookColorInfo exposes its colour publicly.
        /// </summary>
        internal Color Color { get; }
    }

    /// <summary>How the background of a cell is filled.</summary>
    public class CellFill
    {
        private CellFill(FillPatternStyle pattern, Color background, Color foreground)
        {
            Pattern = pattern;
            Background = background;
            Foreground = foreground;
        }

        internal FillPatternStyle Pattern { get; }
        internal Color Background { get; }
        internal Color Foreground { get; }

        public static CellFill CreateSolidFill(Color color)
        {
            return new CellFill(FillPatternStyle.Solid, color, color);
        }

        public static CellFill CreateSolidFill(WorkbookColorInfo colorInfo)
        {
            return CreateSolidFill(colorInfo.Color);
        }

        public static CellFill CreatePatternFill(Color backgroundColor, Color patternColor, FillPatternStyle patternStyle)
        {
            return new CellFill(patternStyle, backgroundColor, patternColor);
        }
    }

    /// <summary>The font settings of a cell format.</summary>
    public class WorkbookFont
    {
        /// <summary>
        /// Bold is the only font setting in this stub; the Infragistics workbook font also has
        /// settings such as name, height and italic.
        /// </summary>
        public ExcelDefaultableBoolean Bold { get; set; }
    }

    /// <summary>
    /// The format of a cell, row or column. Settings left at their default fall through to the
    /// row's format when the workbook is saved.
    /// </summary>
    public class WorksheetCellFormat
    {
        public WorkbookFont Font { get; } = new WorkbookFont();
        public HorizontalCellAlignment Alignment { get; set; }
        public VerticalCellAlignment VerticalAlignment { get; set; }
        public CellBorderLineStyle LeftBorderStyle { get; set; }
        public CellBorderLineStyle RightBorderStyle { get; set; }
        public CellBorderLineStyle TopBorderStyle { get; set; }
        public CellBorderLineStyle BottomBorderStyle { get; set; }
        public string FormatString { get; set; }
        public ExcelDefaultableBoolean WrapText { get; set; }
        public ExcelDefaultableBoolean ShrinkToFit { get; set; }
        public CellFill Fill { get; set; }

        internal bool IsDefault
        {
            get { return Key == new WorksheetCellFormat().Key; }
        }

        /// <summary>This format with the settings it leaves unset taken from <paramref name="under"/>.</summary>
        internal WorksheetCellFormat Over(WorksheetCellFormat under)
        {
            if (under == null)
                return this;
            var f = new WorksheetCellFormat
            {
                Alignment = Alignment != HorizontalCellAlignment.Default ? Alignment : under.Alignment,
                VerticalAlignment = VerticalAlignment != VerticalCellAlignment.Default ? VerticalAlignment : under.VerticalAlignment,
                LeftBorderStyle = LeftBorderStyle != CellBorderLineStyle.Default ? LeftBorderStyle : under.LeftBorderStyle,
                RightBorderStyle = RightBorderStyle != CellBorderLineStyle.Default ? RightBorderStyle : under.RightBorderStyle,
                TopBorderStyle = TopBorderStyle != CellBorderLineStyle.Default ? TopBorderStyle : under.TopBorderStyle,
                BottomBorderStyle = BottomBorderStyle != CellBorderLineStyle.Default ? BottomBorderStyle : under.BottomBorderStyle,
                FormatString = FormatString ?? under.FormatString,
                WrapText = WrapText != ExcelDefaultableBoolean.Default ? WrapText : under.WrapText,
                ShrinkToFit = ShrinkToFit != ExcelDefaultableBoolean.Default ? ShrinkToFit : under.ShrinkToFit,
                Fill = Fill ?? under.Fill,
            };
            f.Font.Bold = Font.Bold != ExcelDefaultableBoolean.Default ? Font.Bold : under.Font.Bold;
            return f;
        }

        /// <summary>A text that is equal for formats that look the same.</summary>
        internal string Key
        {
            get
            {
                string fill = Fill == null ? "" : Fill.Pattern + ":" + Fill.Background.ToArgb() + ":" + Fill.Foreground.ToArgb();
                return string.Join("|", Font.Bold, Alignment, VerticalAlignment, LeftBorderStyle, RightBorderStyle,
                    TopBorderStyle, BottomBorderStyle, FormatString, WrapText, ShrinkToFit, fill);
            }
        }
    }
}
