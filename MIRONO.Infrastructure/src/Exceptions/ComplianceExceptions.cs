using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>The compliance services the configuration asks for are not set up on this machine.</summary>
    [Serializable]
    public class ComplianceConfigurationException : XfeExceptionBase
    {
        public ComplianceConfigurationException(string message) : base(message) { }
    }

    /// <summary>Something the installation should have set up is missing.</summary>
    [Serializable]
    public class XfeInstallationException : XfeExceptionBase
    {
        public XfeInstallationException(string message) : base(message) { }
    }
}
