using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>
    /// The requested calculation could not be done for the assay; no data comes with it.
    /// </summary>
    [Serializable]
    public class CalculationFailedException : XfeExceptionBase
    {
        public CalculationFailedException(string message)
            : base(message)
        {
        }
    }
}
