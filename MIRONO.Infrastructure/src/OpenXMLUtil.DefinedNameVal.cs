namespace MIRONO.Infrastructure
{
    /// <summary>A workbook's defined name: its sheet and the cell range it names (end column and row empty for one cell).</summary>
    public class DefinedNameVal
    {
        public string Key { get; set; }

        public string SheetName { get; set; }

        public string StartColumn { get; set; }

        public string StartRow { get; set; }

        public string EndColumn { get; set; }

        public string EndRow { get; set; }
    }
}
