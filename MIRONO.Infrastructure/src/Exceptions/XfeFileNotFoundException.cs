using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>A file the program opens (of the kind named, if any) is not where it was looked for.</summary>
    [Serializable]
    public class XfeFileNotFoundException : XfeFileException
    {
        public XfeFileNotFoundException(string fileKind, string path)
            : base(((fileKind + " file").Trim() + " not found: " + path))
        {
        }
    }
}
