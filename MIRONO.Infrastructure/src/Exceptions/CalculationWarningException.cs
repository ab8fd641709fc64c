using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>
    /// A notice that comes with valid calculated data (a hypoxia or buffer-factor message), not a failure.
    /// </summary>
    [Serializable]
    public class CalculationWarningException : XfeExceptionBase
    {
        public CalculationWarningException(string message)
            : base(message)
        {
        }
    }
}
