/*
 * A StringWriter that reports UTF-8 instead of the base class's UTF-16, so an XML declaration
 * written through it names utf-8.
 */
using System.IO;
using System.Text;

namespace MIRONO.Client.Domain
{
    public class StringWriterUtf8 : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
