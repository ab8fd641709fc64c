using System;

namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
    /// <summary>
    /// One data-QC result file of this instrument in the results list: its file, name, author and
    /// date (the list sorts by these), and the first letter of its name.
    /// </summary>
    public class QCResultFileItem
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public DateTime Date { get; set; }
        public bool IsSelected { get; set; }
        public string Key { get; set; }
    }
}
