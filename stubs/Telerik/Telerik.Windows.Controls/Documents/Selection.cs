// Stand-in for Telerik's document selection and clipboard helpers (Telerik.Windows.Documents.Selection, .Base).
using System.Windows;
using Telerik.Windows.Documents.FormatProviders.Rtf;
using Telerik.Windows.Documents.Model;

namespace Telerik.Windows.Documents.Selection
{
    /// <summary>A selection over one document; it is either empty or the whole document.</summary>
    public class DocumentSelection
    {
        public DocumentSelection(RadDocument document)
        {
            Document = document;
            IsEmpty = true;
        }

        internal RadDocument Document { get; private set; }

        internal bool IsEmpty { get; private set; }

        public void SelectAll()
        {
            IsEmpty = false;
        }
    }
}

namespace Telerik.Windows.Documents.Base
{
    public static class ClipboardEx
    {
        /// <summary>The clipboard format under which a rich text box's content is held, as RTF text.</summary>
        internal const string DocumentFormat = "Telerik.Windows.Documents.RadDocument";

        /// <summary>The clipboard's document content, or null when the clipboard holds no document.</summary>
        public static DocumentFragment GetDocument()
        {
            if (!Clipboard.ContainsData(DocumentFormat))
                return null;
            var rtf = Clipboard.GetData(DocumentFormat) as string;
            return rtf == null ? null : new DocumentFragment(new RtfFormatProvider().Import(rtf));
        }
    }
}
