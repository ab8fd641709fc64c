using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>The base of the program's own exceptions.</summary>
    [Serializable]
    public class XfeExceptionBase : Exception
    {
        public XfeExceptionBase(string message)
            : base(message)
        {
        }

        public XfeExceptionBase(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
