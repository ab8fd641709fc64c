using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>No controller of the given name is known to the program.</summary>
    [Serializable]
    public class XfeMissingControllerException : XfeExceptionBase
    {
        public XfeMissingControllerException(string name) : base(name) { }
    }

    /// <summary>No instrument type of the given id or name is known to the program.</summary>
    [Serializable]
    public class XfeMissingInstrumentException : XfeExceptionBase
    {
        public XfeMissingInstrumentException(string name) : base(name) { }
    }

    /// <summary>No kit of the given id is known to the program.</summary>
    [Serializable]
    public class XfeMissingKitException : XfeExceptionBase
    {
        public XfeMissingKitException(string name) : base(name) { }
    }

    /// <summary>No diagnostic test of the given id is known to the program.</summary>
    [Serializable]
    public class XfeMissingTestException : XfeExceptionBase
    {
        public XfeMissingTestException(string name) : base(name) { }
    }

    /// <summary>No catalog (library list) of the given name is known to the program.</summary>
    [Serializable]
    public class XfeCatalogNotFound : XfeExceptionBase
    {
        public XfeCatalogNotFound(string name) : base(name) { }
    }

    /// <summary>A file that should hold an assay holds no readable assay.</summary>
    [Serializable]
    public class XfeFileCorruptException : XfeExceptionBase
    {
        public XfeFileCorruptException() : base("The file is corrupt.") { }
    }
}
