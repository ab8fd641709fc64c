/*
 * Window that displays DOCX bytes in a Telerik rich text editor and can email the content as a
 * PDF. LoadDocument creates the window and sets document defaults before importing the bytes, so
 * the imported content follows them. InsertFragment appends the imported document at the end, and
 * the send button exports the whole editor document to a temporary PDF that it hands to
 * MailHelper.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.FormatProviders.OpenXml.Docx;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.FormatProviders.Pdf;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.Services.Report
{
    public partial class PrintPreview : Window
    {
        public PrintPreview()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Each call opens its own non-modal window.
        /// </summary>
        public static void LoadDocument(byte[] doc)
        {
            PrintPreview preview = new PrintPreview();
            preview.SetupNewDocument(doc);
            preview.Show();
        }

        private void SetupNewDocument(byte[] doc)
        {
            // These layout, spacing and margin defaults are set before the insert so that the
            // imported content uses them.
            this.rtf.Document.LayoutMode = DocumentLayoutMode.FlowNoWrap;
            this.rtf.Document.ParagraphDefaultSpacingAfter = 10;
            this.rtf.Document.SectionDefaultPageMargin = new Telerik.Windows.Documents.Layout.Padding(25);
            // False is passed because the first fragment needs no page break ahead of it.
            this.InsertFragment(doc, false);
        }

        /// <summary>
        /// The default of true starts an appended fragment on a new page.
        /// </summary>
        private void InsertFragment(byte[] doc, bool insertPageBreak = true)
        {
            try
            {
                DocxFormatProvider formatProvider = new DocxFormatProvider();
                using (MemoryStream stream = new MemoryStream())
                {
                    stream.Write(doc, 0, doc.Length);
                    // The import runs before the page break is inserted, so an import failure
                    // leaves the editor document unchanged.
                    RadDocument importedDocument = formatProvider.Import(stream);
                    if (insertPageBreak)
                    {
                        this.rtf.Document.InsertPageBreak();
                    }
                    // Moving the caret to the end makes the fragment append rather than land
                    // wherever the caret was.
                    this.rtf.Document.CaretPosition.MoveToLastPositionInDocument();
                    this.rtf.Document.InsertFragment(new DocumentFragment(importedDocument));
                }
            }
            catch (Exception ex)
            {
                // Failures are handled here, and LoadDocument still shows the window with whatever
                // the document held.
                ExceptionHelper.HandleException(ex);
                return;
            }
        }

        /// <summary>
        /// Exports what the editor currently holds, including any edits, not the original bytes.
        /// </summary>
        private void SendEmailClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PdfFormatProvider formatProvider = new PdfFormatProvider();
                // The temp file's path is reused with a .pdf extension, so the PDF is written
                // to the temp directory; CreateNew throws if that file already exists.
                string tempFile = Path.GetTempFileName();
                string filename = Path.ChangeExtension(tempFile, ".pdf");
                // This removes the empty file that GetTempFileName created, which sits at a
                // different path from the .pdf name.
                File.Delete(tempFile);
                using (Stream output = File.Open(filename, FileMode.CreateNew))
                {
                    formatProvider.Export(this.rtf.Document, output);
                }

                MailHelper.SendUsingDefaultClient("support@vendor.example", "", "Sent from Wave", new List<string>() { filename });
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
