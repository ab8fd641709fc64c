using System;

namespace MotoSnapi
{
    /// <summary>
    /// Indicates a scanner instance is either no longer attached or has not been claimed
    /// </summary>
    public class ScannerInvalidException : Exception
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of <see cref="ScannerInvalidException"/>.
        /// </summary>
        public ScannerInvalidException()
            : base("This scanner instance is either no longer attached or has not been claimed")
        {
        } 

        #endregion
    }
}
