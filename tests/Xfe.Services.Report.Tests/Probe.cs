using System;
using System.IO;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.FormatProviders.Pdf;
using Xunit;

namespace Xfe.Services.Report.Tests
{
    public class Probe
    {
        public Probe() { Xfe.Tests.Shared.MonoWpfTypes.Register(); }

        [Fact]
        public void Pdf()
        {
            var doc = new RadDocument();
            var s = new Section();
            var p = new Paragraph();
            p.Inlines.Add(new Span("hello"));
            s.Blocks.Add(p);
            doc.Sections.Add(s);
            var ms = new MemoryStream();
            new PdfFormatProvider().Export(doc, ms);
            Assert.True(ms.Length > 100);
        }
    }
}
