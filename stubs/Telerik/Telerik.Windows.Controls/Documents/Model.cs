// Stand-in for Telerik's document model (Telerik.Windows.Documents.Model): a plain in-memory tree of sections, blocks and inlines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Documents.Layout;

namespace Telerik.Windows.Documents.Model
{
    public enum DocumentLayoutMode { Paged, FlowNoWrap }

    public enum RadTextAlignment { Left, Center, Right }

    public enum BaselineAlignment { Baseline, Subscript, Superscript }

    public enum TableLayoutMode { AutoFit, Fixed }

    public enum TableWidthUnitType { Fixed, Percent }

    public enum BorderStyle { Single }

    /// <summary>Every node of the tree; lengths are in device independent pixels (1/96 inch).</summary>
    public abstract class DocumentElement
    {
        private DocumentElementCollection children;

        protected DocumentElement()
        {
            children = new DocumentElementCollection(this);
        }

        public DocumentElement Parent { get; internal set; }

        public DocumentElementCollection Children { get { return children; } }

        /// <summary>Depth-first walk of everything below this element.</summary>
        public IEnumerable<T> EnumerateChildrenOfType<T>() where T : DocumentElement
        {
            foreach (DocumentElement child in children)
            {
                if (child is T match)
                    yield return match;
                foreach (T inner in child.EnumerateChildrenOfType<T>())
                    yield return inner;
            }
        }

        internal DocumentElement CreateDeepCopy()
        {
            var copy = (DocumentElement)MemberwiseClone();
            copy.Parent = null;
            copy.children = new DocumentElementCollection(copy);
            foreach (DocumentElement child in children)
                copy.children.Add(child.CreateDeepCopy());
            return copy;
        }
    }

    /// <summary>
    /// The children of one element. Enumeration walks a snapshot, so an element can be removed
    /// while its siblings are being enumerated.
    /// </summary>
    public class DocumentElementCollection : IEnumerable<DocumentElement>
    {
        private readonly List<DocumentElement> items = new List<DocumentElement>();
        private readonly DocumentElement owner;

        internal DocumentElementCollection(DocumentElement owner)
        {
            this.owner = owner;
        }

        public int Count { get { return items.Count; } }

        public DocumentElement this[int index] { get { return items[index]; } }

        public void Add(DocumentElement item)
        {
            Insert(items.Count, item);
        }

        public void Insert(int index, DocumentElement item)
        {
            if (item.Parent != null)
                item.Parent.Children.Remove(item);
            item.Parent = owner;
            items.Insert(index, item);
        }

        public bool Remove(DocumentElement item)
        {
            if (!items.Remove(item))
                return false;
            item.Parent = null;
            return true;
        }

        public int IndexOf(DocumentElement item)
        {
            return items.IndexOf(item);
        }

        public IEnumerator<DocumentElement> GetEnumerator()
        {
            return ((IEnumerable<DocumentElement>)items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A typed view of an element's children (sections, blocks, inlines, rows or cells).</summary>
    public class DocumentElementCollection<T> : IEnumerable<T> where T : DocumentElement
    {
        private readonly DocumentElement owner;

        internal DocumentElementCollection(DocumentElement owner)
        {
            this.owner = owner;
        }

        public int Count { get { return owner.Children.Count; } }

        public T this[int index] { get { return (T)owner.Children[index]; } }

        public void Add(T item)
        {
            owner.Children.Add(item);
        }

        public void Insert(int index, T item)
        {
            owner.Children.Insert(index, item);
        }

        public bool Remove(T item)
        {
            return owner.Children.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return owner.Children.Cast<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RadDocument : DocumentElement
    {
        public static readonly SizeF MAX_DOCUMENT_SIZE = new SizeF(float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>US Letter, in device independent pixels: the page every section starts on.</summary>
        internal static readonly Size PageSize = new Size(816, 1056);

        public RadDocument()
        {
            Sections = new DocumentElementCollection<Section>(this);
            CaretPosition = new DocumentPosition(this);
            ParagraphDefaultSpacingAfter = 0;
            SectionDefaultPageMargin = new Padding(96);
        }

        /// <summary>Raised by the insert methods, which are the edits a rich text box makes.</summary>
        internal event EventHandler DocumentContentChanged;

        public DocumentElementCollection<Section> Sections { get; private set; }

        public DocumentLayoutMode LayoutMode { get; set; }

        public double ParagraphDefaultSpacingAfter { get; set; }

        public Padding SectionDefaultPageMargin { get; set; }

        public DocumentPosition CaretPosition { get; private set; }

        /// <summary>The size measured: one page width, and one page height per section, within the space available.</summary>
        public SizeF DesiredSize { get; private set; }

        /// <summary>Pages are not laid out here; the PDF export lays the document out as it writes it.</summary>
        public void Measure(SizeF availableSize)
        {
            // Telerik's Measure lays out the content, so its size follows the text; this stub
            // measures nothing and only multiplies pages, so with infinite space and two sections
            // DesiredSize is 816 by 2112, however much text there is.
            DesiredSize = new SizeF(
                (float)Math.Min(availableSize.Width, PageSize.Width),
                (float)Math.Min(availableSize.Height, PageSize.Height * Math.Max(1, Sections.Count)));
        }

        /// <summary>Nothing to place: see <see cref="Measure"/>.</summary>
        public void Arrange(RectangleF finalRect)
        {
        }

        /// <summary>Sections start on a new page, so a page break starts a new section after the caret's one.</summary>
        public void InsertPageBreak()
        {
            // Telerik inserts a page break into the caret's paragraph and keeps one section. This
            // stub adds a new section with one empty paragraph after the caret's section instead,
            // so section and paragraph counts differ from Telerik's, and inlines after the caret
            // stay in the old section.
            CaretPosition.EnsureInDocument();
            DocumentElement current = CaretPosition.Paragraph;
            while (!(current is Section))
                current = current.Parent;
            var section = new Section();
            var paragraph = new Paragraph();
            section.Blocks.Add(paragraph);
            Children.Insert(Children.IndexOf(current) + 1, section);
            CaretPosition.MoveTo(paragraph, 0);
            OnContentChanged();
        }

        public void InsertLineBreak()
        {
            InsertInline(new Span(FormattingSymbolLayoutBox.LINE_BREAK));
        }

        public void InsertInline(Inline inline)
        {
            CaretPosition.EnsureInDocument();
            Paragraph paragraph = CaretPosition.Paragraph;
            paragraph.Inlines.Insert(CaretPosition.InlineIndex, inline);
            CaretPosition.MoveTo(paragraph, CaretPosition.InlineIndex + 1);
            OnContentChanged();
        }

        /// <summary>Inserts copies of the fragment's blocks after the caret's paragraph; the caret ends after them.</summary>
        public void InsertFragment(DocumentFragment fragment)
        {
            // Telerik inserts a fragment at the caret itself, splitting the paragraph there. This
            // stub puts whole copies of the blocks after the caret's paragraph, so any inlines
            // after the caret stay ahead of the inserted content.
            CaretPosition.EnsureInDocument();
            Paragraph at = CaretPosition.Paragraph;
            DocumentElement container = at.Parent;
            int index = container.Children.IndexOf(at) + 1;
            Paragraph last = null;
            foreach (Block block in fragment.Blocks)
            {
                DocumentElement copy = block.CreateDeepCopy();
                container.Children.Insert(index++, copy);
                last = copy as Paragraph;
            }
            if (last == null && fragment.Blocks.Count > 0)
            {
                last = new Paragraph();
                container.Children.Insert(index, last);
            }
            if (last != null)
                CaretPosition.MoveTo(last, last.Inlines.Count);
            OnContentChanged();
        }

        private void OnContentChanged()
        {
            DocumentContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A place between two inlines of a paragraph.</summary>
    public class DocumentPosition
    {
        private readonly RadDocument document;

        internal DocumentPosition(RadDocument document)
        {
            this.document = document;
        }

        internal Paragraph Paragraph { get; private set; }

        internal int InlineIndex { get; private set; }

        /// <summary>Moves after the last inline of the last paragraph, adding a section or paragraph when there is none.</summary>
        public void MoveToLastPositionInDocument()
        {
            if (document.Sections.Count == 0)
                document.Sections.Add(new Section());
            Section section = document.Sections[document.Sections.Count - 1];
            Paragraph paragraph = section.Blocks.Count > 0 ? section.Blocks[section.Blocks.Count - 1] as Paragraph : null;
            if (paragraph == null)
            {
                paragraph = new Paragraph();
                section.Blocks.Add(paragraph);
            }
            MoveTo(paragraph, paragraph.Inlines.Count);
        }

        internal void MoveTo(Paragraph paragraph, int inlineIndex)
        {
            Paragraph = paragraph;
            InlineIndex = inlineIndex;
        }

        internal void EnsureInDocument()
        {
            if (Paragraph == null || !ReferenceEquals(Root(Paragraph), document))
                MoveToLastPositionInDocument();
        }

        private static DocumentElement Root(DocumentElement element)
        {
            while (element.Parent != null)
                element = element.Parent;
            return element;
        }
    }

    public class Section : DocumentElement
    {
        public Section()
        {
            Blocks = new DocumentElementCollection<Block>(this);
        }

        public DocumentElementCollection<Block> Blocks { get; private set; }
    }

    public abstract class Block : DocumentElement
    {
    }

    public class Paragraph : Block
    {
        public Paragraph()
        {
            Inlines = new DocumentElementCollection<Inline>(this);
            LineSpacing = 1.0;
        }

        public DocumentElementCollection<Inline> Inlines { get; private set; }

        public double LeftIndent { get; set; }

        /// <summary>A multiple of the single line height.</summary>
        public double LineSpacing { get; set; }

        public RadTextAlignment TextAlignment { get; set; }
    }

    public abstract class Inline : DocumentElement
    {
    }

    public class Span : Inline
    {
        public Span() : this(string.Empty)
        {
        }

        public Span(string text)
        {
            Text = text;
            FontFamily = new FontFamily("Arial");
            FontSize = 12;
            FontWeight = FontWeights.Normal;
            ForeColor = Colors.Black;
        }

        public string Text { get; set; }

        public FontFamily FontFamily { get; set; }

        public double FontSize { get; set; }

        public FontWeight FontWeight { get; set; }

        public Color ForeColor { get; set; }

        public BaselineAlignment BaselineAlignment { get; set; }
    }

    /// <summary>An image in the text flow; the picture is kept as the encoded bytes (PNG, JPEG, ...).</summary>
    public class ImageInline : Inline
    {
        /// <summary>Reads the whole stream from its start; a null stream gives an image with no data.</summary>
        public ImageInline(Stream imageSource)
        {
            if (imageSource == null)
                return;
            if (imageSource.CanSeek)
                imageSource.Position = 0;
            using (var copy = new MemoryStream())
            {
                imageSource.CopyTo(copy);
                ImageData = copy.ToArray();
            }
        }

        internal ImageInline(byte[] data, Size size)
        {
            ImageData = data;
            Size = size;
        }

        internal byte[] ImageData { get; private set; }

        /// <summary>Display size; empty means the picture's own size.</summary>
        public Size Size { get; set; }
    }

    /// <summary>An image anchored to its paragraph rather than placed in the text flow.</summary>
    public class FloatingImageBlock : Inline
    {
        internal FloatingImageBlock(ImageInline image)
        {
            ImageInline = image;
        }

        internal ImageInline ImageInline { get; private set; }
    }

    /// <summary>Base of the markers that open or close an annotated range of text.</summary>
    public abstract class AnnotationMarkerBase : Inline
    {
    }

    public class Table : Block
    {
        private readonly Dictionary<int, TableWidthUnit> gridColumnWidths = new Dictionary<int, TableWidthUnit>();

        public Table()
        {
            Rows = new DocumentElementCollection<TableRow>(this);
        }

        public DocumentElementCollection<TableRow> Rows { get; private set; }

        public TableLayoutMode LayoutMode { get; set; }

        public double TableIndent { get; set; }

        public TableBorders Borders { get; set; }

        public Padding CellPadding { get; set; }

        public double CellSpacing { get; set; }

        public TableWidthUnit PreferredWidth { get; set; }

        public int ColumnBandSize { get; set; }

        public Color Background { get; set; }

        public void SetGridColumnWidth(int gridColumnIndex, TableWidthUnit width)
        {
            gridColumnWidths[gridColumnIndex] = width;
        }

        internal TableWidthUnit GetGridColumnWidth(int gridColumnIndex)
        {
            TableWidthUnit width;
            return gridColumnWidths.TryGetValue(gridColumnIndex, out width) ? width : null;
        }

        internal int GridColumnCount
        {
            get { return Rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(0).Max(); }
        }
    }

    public class TableRow : DocumentElement
    {
        public TableRow()
        {
            Cells = new DocumentElementCollection<TableCell>(this);
        }

        public DocumentElementCollection<TableCell> Cells { get; private set; }
    }

    public class TableCell : DocumentElement
    {
        public TableCell()
        {
            Blocks = new DocumentElementCollection<Block>(this);
            ColumnSpan = 1;
        }

        public DocumentElementCollection<Block> Blocks { get; private set; }

        public TableCellBorders Borders { get; set; }

        public Padding Padding { get; set; }

        public int ColumnSpan { get; set; }

        public Color Background { get; set; }
    }

    public class TableWidthUnit
    {
        /// <summary>A fixed width in device independent pixels.</summary>
        public TableWidthUnit(double value) : this(TableWidthUnitType.Fixed, value)
        {
        }

        public TableWidthUnit(TableWidthUnitType type, double value)
        {
            Type = type;
            Value = value;
        }

        public TableWidthUnitType Type { get; private set; }

        public double Value { get; private set; }

        internal double Resolve(double available)
        {
            return Type == TableWidthUnitType.Percent ? available * Value / 100.0 : Value;
        }
    }

    public class Border
    {
        public Border(BorderStyle style, Color color) : this(1, style, color)
        {
        }

        public Border(double thickness, BorderStyle style, Color color)
        {
            Thickness = thickness;
            Style = style;
            Color = color;
        }

        public double Thickness { get; private set; }

        public BorderStyle Style { get; private set; }

        public Color Color { get; private set; }
    }

    public class TableBorders
    {
        public TableBorders(Border all) : this(all, all, all, all, all, all)
        {
        }

        public TableBorders(Border left, Border top, Border right, Border bottom, Border insideHorizontal, Border insideVertical)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
            InsideHorizontal = insideHorizontal;
            InsideVertical = insideVertical;
        }

        internal Border Left { get; private set; }
        internal Border Top { get; private set; }
        internal Border Right { get; private set; }
        internal Border Bottom { get; private set; }
        internal Border InsideHorizontal { get; private set; }
        internal Border InsideVertical { get; private set; }
    }

    public class TableCellBorders
    {
        public TableCellBorders(Border left, Border top, Border right, Border bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        internal Border Left { get; private set; }
        internal Border Top { get; private set; }
        internal Border Right { get; private set; }
        internal Border Bottom { get; private set; }
    }

    /// <summary>A copy of blocks taken from one document to be inserted into another.</summary>
    public class DocumentFragment
    {
        public DocumentFragment(RadDocument document)
        {
            Blocks = new List<Block>();
            foreach (Section section in document.Sections)
                foreach (Block block in section.Blocks)
                    Blocks.Add((Block)block.CreateDeepCopy());
        }

        /// <summary>
        /// The selection's range is ignored here. A non-empty selection copies every block of its
        /// whole document, where Telerik copies only the selected content.
        /// </summary>
        public DocumentFragment(Telerik.Windows.Documents.Selection.DocumentSelection selection)
            : this(selection.IsEmpty ? new RadDocument() : selection.Document)
        {
        }

        internal List<Block> Blocks { get; private set; }

        public RadDocument ToDocument()
        {
            var document = new RadDocument();
            var section = new Section();
            foreach (Block block in Blocks)
                section.Blocks.Add((Block)block.CreateDeepCopy());
            document.Sections.Add(section);
            return document;
        }
    }
}
