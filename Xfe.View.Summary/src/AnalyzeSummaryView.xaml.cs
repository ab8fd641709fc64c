/*
 * Keeps an assay's analytical notes as RTF in a rich text editor and adds summary content to the
 * end of it. When the DataContext becomes an AnalyzeSummaryViewModel, the control imports the
 * saved notes. If the notes are blank, it builds a paged document from a DOCX report template
 * instead. Every content change exports the whole document back into Assay.AnalyticalNotes.
 * Summary data from the event aggregator, and images from the summary buttons, are appended at the
 * document end, but event data is added only when it matches the current assay id. Paste commands
 * are intercepted so that tables, images and annotation markers are dropped and text formatting is
 * normalised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.FormatProviders;
using Telerik.Windows.Documents.FormatProviders.OpenXml.Docx;
using Telerik.Windows.Documents.FormatProviders.Rtf;
using Telerik.Windows.Documents.FormatProviders.Txt;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.RichTextBoxCommands;
using Telerik.Windows.Documents.Selection;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Controls;
using Mirono.View.Base.View.Summary;
using Xfe.View.Base.ViewModel.Summary;
using Path = System.IO.Path;

namespace Xfe.View.Summary
{
    /// <summary>
    /// Interaction logic for AnalyzeSummaryView.xaml
    /// </summary>
    public partial class AnalyzeSummaryView : System.Windows.Controls.UserControl, IDisposable
    {
        #region Fields

        /// <summary>
        /// Assigned only here in the constructor. It stays null when service location throws, and
        /// in that case no summary or rename events are received.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Filter key for NewSummaryDataEvent. It is set from Assay.Guid on DataContext change and
        /// replaced when a rename event's OldName equals it.
        /// </summary>
        private string _id;
        /// <summary>
        /// Source object for template placeholder lookups in GetProperty. It is null until a
        /// matching DataContext arrives, and GetProperty returns null until then.
        /// </summary>
        private MIRONO.Client.Domain.Assay.XfeAssay _assay;

        #endregion

        #region Constructors and Destructor

        public AnalyzeSummaryView()
        {
            InitializeComponent();
            // A failure in service location is reported through ExceptionHelper rather than
            // thrown, so the control is still built, just without event subscriptions.
            try
            {
                _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
                if (_eventAggregator != null)
                {
                    _eventAggregator.GetEvent<NewSummaryDataEvent>().Subscribe(AddToDocument);
                    _eventAggregator.GetEvent<AssayFileNameChangeEvent>().Subscribe(UpdateAssayName);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            // Handlers are attached after InitializeComponent because rtf is created by it.
            DataContextChanged += AnalyzeSummaryViewDataContextChanged;
            rtf.DocumentContentChanged += RtfDocumentContentChanged;

            // Lets paste be replaced by the filtered insert in OnCommandExecuting.
            rtf.CommandExecuting += OnCommandExecuting;
        }

        void AnalyzeSummaryViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as AnalyzeSummaryViewModel;
                if (viewModel == null)
                    return;

                _assay = viewModel.Assay;
                // AddToDocument compares incoming data.AssayId against this value, so only data
                // for this assay is appended.
                _id = viewModel.Assay.Guid;

                // Saved RTF replaces the whole document, so the paged layout and margins of
                // SetupNewDocument apply only to a freshly built notes document.
                if (string.IsNullOrWhiteSpace(viewModel.Assay.AnalyticalNotes))
                {
                    SetupNewDocument();
                }
                else
                {
                    var formatProvider = new RtfFormatProvider();
                    rtf.Document = formatProvider.Import(viewModel.Assay.AnalyticalNotes);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Exports the full document on every change. If export fails, GetAsRtf gives "", which
        /// stores blank notes, and the next DataContext change then rebuilds from the template.
        /// </summary>
        void RtfDocumentContentChanged(object sender, EventArgs e)
        {
            var viewModel = DataContext as AnalyzeSummaryViewModel;
            if (viewModel == null)
                return;

            viewModel.Assay.AnalyticalNotes = GetAsRtf();
        }
        public void Dispose()
        {
            try
            {
                // Unsubscribe events
                DataContextChanged -= AnalyzeSummaryViewDataContextChanged;
                rtf.DocumentContentChanged -= RtfDocumentContentChanged;
                rtf.CommandExecuting -= OnCommandExecuting;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void UpdateAssayName(AssayNameChangeEventArgs e)
        {
            // The id is replaced only when the event names the current id as its old name, so
            // renames of other assays are ignored.
            if (e.OldName == _id)
                _id = e.NewName;
        }

        private void AddToDocument(SummaryData data)
        {
            try
            {
                // Data published for another assay is ignored.
                if (data.AssayId != _id)
                    return;

                // Moving the caret to the end makes both inserts append. When a page and an image
                // are both present, the page fragment comes first.
                rtf.Document.CaretPosition.MoveToLastPositionInDocument();

                if (data.Page != null)
                    InsertFragment(data.Page);

                if (data.Image != null)
                    InsertImage(data.Image);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the bytes into a MemoryStream and imports them as DOCX, then adds them at the
        /// caret. The caret is moved to the end after the optional page break so the fragment lands
        /// after it. A null doc fails at doc.Length and is reported through ExceptionHelper, so
        /// nothing is inserted.
        /// </summary>
        private void InsertFragment(byte[] doc, bool insertPageBreak = true)
        {
            try
            {
                var formatProvider = new DocxFormatProvider();
                using (var stream = new MemoryStream())
                {
                    stream.Write(doc, 0, doc.Length);
                    var document = formatProvider.Import(stream);
                    // The template load passes false because the fragment starts an empty
                    // document; appended summary pages pass the default true.
                    if (insertPageBreak)
                        rtf.Document.InsertPageBreak();
                    rtf.Document.CaretPosition.MoveToLastPositionInDocument();
                    var fragment = new DocumentFragment(document);
                    rtf.Document.InsertFragment(fragment);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Appends the image as JPG on its own line, with line breaks before and after it. Nothing
        /// is inserted when XfeHelper.GetJpgFromImage returns null.
        /// </summary>
        private void InsertImage(BitmapSource image)
        {
            try
            {
                rtf.Document.CaretPosition.MoveToLastPositionInDocument();
                var jpgData = XfeHelper.GetJpgFromImage(image);
                if (jpgData != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        stream.Write(jpgData, 0, jpgData.Length);
                        // Rewinds after writing so ImageInline reads the JPG from its first byte.
                        stream.Position = 0;
                        rtf.Document.InsertLineBreak();
                        rtf.Document.InsertInline(new ImageInline(stream));
                        rtf.Document.InsertLineBreak();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Handles only PasteCommand and tries sources in this order: the editor's own clipboard
        /// document, clipboard RTF, then plain text. Only the first source is filtered; RTF and
        /// text are imported as they are. The default paste is cancelled only when one of them
        /// produced a document.
        /// </summary>
        private void OnCommandExecuting(object sender, CommandExecutingEventArgs e)
        {
            try
            {
                // Regular image and blocks will be removed from the clipboard text t no support for those
                if (e.Command is PasteCommand)
                {
                    RadDocument newDocument = null;
                    var f = Telerik.Windows.Documents.Base.ClipboardEx.GetDocument();
                    if (f != null)
                    {
                        var ff = f.ToDocument();

                        // ToList takes a snapshot so blocks can be removed from their parents
                        // during the loop.
                        foreach (var block in ff.EnumerateChildrenOfType<Block>().ToList())
                        {
                            if (block is Table)
                                block.Parent.Children.Remove(block);
                            else if (block is Paragraph)
                            {
                                // Each remaining span gets black text and the control's own
                                // FontFamily and FontSize, so pasted text matches the editor's
                                // base look.
                                var paraBlock = (Paragraph)block;

                                foreach (var inline in paraBlock.Inlines.ToList())
                                {
                                    if (inline is ImageInline || inline is FloatingImageBlock || inline is AnnotationMarkerBase)
                                        paraBlock.Inlines.Remove(inline);

                                    else if (inline is Span)
                                    {
                                        (inline as Span).ForeColor = Colors.Black;
                                        (inline as Span).FontFamily = FontFamily;
                                        (inline as Span).FontSize = FontSize;
                                    }
                                }
                            }
                        }
                        newDocument = ff;
                    }
                    else
                    {
                        // Inside this block, rtf is the clipboard string and shadows the editor
                        // field.
                        var rtf = Clipboard.GetText(TextDataFormat.Rtf);
                        if (!string.IsNullOrWhiteSpace(rtf))
                            newDocument = new RtfFormatProvider().Import(rtf);
                        else
                        {
                            var txt = Clipboard.GetText(TextDataFormat.Text);
                            if (!string.IsNullOrWhiteSpace(txt))
                                newDocument = new TxtFormatProvider().Import(txt);
                        }
                    }

                    if (newDocument != null)
                    {
                        // Selecting the whole new document turns it into one fragment, which is
                        // inserted at the editor's current position.
                        var selection = new DocumentSelection(newDocument);
                        selection.SelectAll();
                        rtf.InsertFragment(new DocumentFragment(selection));
                        e.Cancel = true;
                    }

                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        // Create an RTF string from the RadRichTextBox document.
        public string GetAsRtf()
        {
            // On failure the result is "" rather than null, so callers always receive a string.
            try
            {
                var formatProvider = new RtfFormatProvider();
                return formatProvider.Export(rtf.Document);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return "";
        }

        /// <summary>
        /// Sets paged layout, 10 spacing after paragraphs and a margin of 95 on every side. It then
        /// builds the template bytes through PriorityScheduler.StartStaTask. Dispatcher.BeginInvoke
        /// passes the result back to the UI thread, which owns the document, and inserts it without
        /// a page break.
        /// </summary>
        private void SetupNewDocument()
        {
            rtf.Document.LayoutMode = DocumentLayoutMode.Paged;
            rtf.Document.ParagraphDefaultSpacingAfter = 10;
            rtf.Document.SectionDefaultPageMargin = new Telerik.Windows.Documents.Layout.Padding(95);
            PriorityScheduler.StartStaTask<byte[]>(LoadDoc)
                .ContinueWith(r => Dispatcher.BeginInvoke(new Action(() => InsertFragment(r.Result, false))));
        }

        /// <summary>
        /// Fills the summary template resource through DocxHelper.CreateReport, using GetImage and
        /// GetProperty as lookup callbacks. Returns null when report creation throws.
        /// </summary>
        private byte[] LoadDoc()
        {
            try
            {
                return DocxHelper.CreateReport(Properties.Resources.summary, GetImage, GetProperty);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return null;
        }

        /// <summary>
        /// Image callback for the template; it returns null for every name and size.
        /// </summary>
        protected byte[] GetImage(string name, int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Takes the text between braces in link, resolves it as a property path on _assay and
        /// formats the value. Example: "{Name}" matches "Name", and the value's ToString() is
        /// returned. DateTime values use the "g" format, which gives short date and short time in
        /// the current culture. The result is null when nothing matches, no assay is set, the value
        /// is null or the lookup throws. Only the first match is used.
        /// </summary>
        protected virtual string GetProperty(string link)
        {
            string result = null;
            try
            {
                var matches = RegexHelper.GetAllMatches(link, @"(?<=\{).*(?=\})");
                if (matches != null && matches.Length > 0 && _assay != null)
                {
                    var obj = ReflectionHelper.GetPropertyValue(_assay, matches[0]);
                    if (obj != null)
                    {
                        if (obj is DateTime)
                            result = ((DateTime)obj).ToString("g");
                        else
                            result = obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Initialises a service-located general summary with the current assay, renders it at 700
        /// by 800 and appends the image.
        /// </summary>
        private void OnGeneralSummaryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as AnalyzeSummaryViewModel;
                if (viewModel != null)
                {
                    var gs = ServiceLocator.Current.GetInstance<AssayGeneralSummaryViewModel>();
                    gs.Initialize(viewModel.Assay);

                    var image = AssayGeneralSummaryView.Export(gs, 700, 800);
                    if (image != null)
                        InsertImage(image);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Builds a protocol summary for the current assay and appends it as a 700 by 800 image.
        /// </summary>
        private void OnProtocolSummaryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as AnalyzeSummaryViewModel;
                if (viewModel != null)
                {
                    var assaySummary = new AssayProtocolSummaryViewModel(viewModel.Assay);
                    var image = AssayProtocolSummaryView.Export(assaySummary, 700, 800);
                    if (image != null)
                        InsertImage(image);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Builds a group summary for the current assay and appends it as a 700 by 800 image.
        /// </summary>
        private void OnGroupSummaryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as AnalyzeSummaryViewModel;
                if (viewModel != null)
                {
                    var assaySummary = new AssayGroupSummaryViewModel(viewModel.Assay);
                    var image = AssayPrintGroupSummary.Export(assaySummary, 700, 800);
                    if (image != null)
                        InsertImage(image);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Appends one 700 by 800 image per cartridge port, refreshing each summary before export.
        /// Because a single try covers the loop, an exception on one port stops the remaining
        /// ports.
        /// </summary>
        private void OnPortSummaryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = DataContext as AnalyzeSummaryViewModel;
                if (viewModel != null)
                {
                    foreach (var port in viewModel.Assay.Cartridge.Ports)
                    {
                        var assaySummary = new PlatePortLocationSummary(viewModel.Assay, port);
                        assaySummary.Refresh();
                        var image = PlatePortLocationSummaryView.Export(assaySummary, 700, 800);
                        if (image != null)
                            InsertImage(image);
                    }

                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
