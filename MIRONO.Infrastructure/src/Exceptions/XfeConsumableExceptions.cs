using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>No plate definition of the given type is available to the program.</summary>
    [Serializable]
    public class XfePlateNotAvailable : XfeExceptionBase
    {
        public XfePlateNotAvailable(string plateType) : base(plateType) { }
    }

    /// <summary>No cartridge definition of the given type is available to the program.</summary>
    [Serializable]
    public class XfeCartridgeNotAvailable : XfeExceptionBase
    {
        public XfeCartridgeNotAvailable(string cartridgeType) : base(cartridgeType) { }
    }
}
