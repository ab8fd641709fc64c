// Stand-in for PdfSharp.Xps (PdfSharp.Xps.XpsModel.XpsDocument): an XPS package read from a stream, giving the fixed pages of each of its documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    /// <summary>An XPS package: a fixed document sequence whose documents hold fixed pages.</summary>
    public class XpsDocument
    {
        private const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        private readonly Dictionary<string, byte[]> _parts;

        private XpsDocument(Dictionary<string, byte[]> parts)
        {
            _parts = parts;
        }

        /// <summary>Reads the whole package from the stream; the stream stays open.</summary>
        public static XpsDocument Open(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in zip.Entries)
                {
                    using (var source = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        source.CopyTo(copy);
                        parts["/" + Uri.UnescapeDataString(entry.FullName)] = copy.ToArray();
                    }
                }
            }
            return new XpsDocument(parts);
        }

        /// <summary>The fixed pages of the document at the given index of the sequence, in order.</summary>
        internal IEnumerable<XElement> GetFixedPages(int documentIndex)
        {
            string sequence = Root();
            var references = Load(sequence).Root.Elements().Where(e => e.Name.LocalName == "DocumentReference").ToList();
            if (documentIndex < 0 || documentIndex >= references.Count)
                throw new ArgumentOutOfRangeException(nameof(documentIndex));
            string document = Resolve(sequence, (string)references[documentIndex].Attribute("Source"));
            foreach (var page in Load(document).Root.Elements().Where(e => e.Name.LocalName == "PageContent"))
                yield return Load(Resolve(document, (string)page.Attribute("Source"))).Root;
        }

        private string Root()
        {
            var relationship = Load("/_rels/.rels").Root.Elements()
                .FirstOrDefault(e => (string)e.Attribute("Type") == FixedRepresentation);
            if (relationship == null)
                throw new InvalidDataException("The package has no fixed document sequence.");
            return Resolve("/", (string)relationship.Attribute("Target"));
        }

        private XDocument Load(string part)
        {
            byte[] bytes;
            if (!_parts.TryGetValue(part, out bytes))
                throw new InvalidDataException("The package has no part " + part + ".");
            using (var stream = new MemoryStream(bytes))
                return XDocument.Load(stream);
        }

        /// <summary>A part name from a reference made inside another part.</summary>
        private static string Resolve(string fromPart, string target)
        {
            target = Uri.UnescapeDataString(target ?? string.Empty);
            if (target.StartsWith("/"))
                return target;
            string folder = fromPart.Substring(0, fromPart.LastIndexOf('/') + 1);
            return new Uri(new Uri("http://package" + folder), target).AbsolutePath;
        }
    }
}
