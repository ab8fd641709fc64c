using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DrawingWp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Fills a report template (.docx): each "{...}" field in the text gets the value the property
    /// callback returns for it, and each picture named in the template gets the image the image
    /// callback makes at the picture's size in pixels (96 dpi).
    /// </summary>
    public static class DocxHelper
    {
        private const long EmusPerPixel = 9525;

        public static byte[] CreateReport(byte[] template, Func<string, int, int, byte[]> getImage, Func<string, string> getProperty)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(template, 0, template.Length);
                using (var doc = WordprocessingDocument.Open(stream, true))
                {
                    var main = doc.MainDocumentPart;
                    foreach (var text in main.Document.Descendants<Text>())
                    {
                        text.Text = Regex.Replace(text.Text, @"\{[^{}]*\}", m => getProperty(m.Value) ?? string.Empty);
                    }

                    foreach (var drawing in main.Document.Descendants<Drawing>())
                    {
                        var properties = drawing.Descendants<DrawingWp.DocProperties>().FirstOrDefault();
                        var extent = drawing.Descendants<DrawingWp.Extent>().FirstOrDefault();
                        var blip = drawing.Descendants<A.Blip>().FirstOrDefault();
                        if (properties == null || extent == null || blip == null || blip.Embed == null)
                            continue;

                        var image = getImage(properties.Name, (int)(extent.Cx.Value / EmusPerPixel), (int)(extent.Cy.Value / EmusPerPixel));
                        if (image == null)
                            continue;

                        var part = (ImagePart)main.GetPartById(blip.Embed.Value);
                        using (var data = new MemoryStream(image))
                        {
                            part.FeedData(data);
                        }
                    }

                    main.Document.Save();
                }

                return stream.ToArray();
            }
        }
    }
}
