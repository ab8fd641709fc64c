/*
 * Exception whose constructor passes the given Guid, as text, to XfeExceptionBase.
 */
using System;
using MIRONO.Infrastructure.Exceptions;

namespace MIRONO.Infrastructure.Exceptions
{
    public class XfeKitNotFoundException : XfeExceptionBase
    {
        /// <summary>
        /// Guid.ToString() gives the default "D" format: 32 hex digits in hyphenated groups.
        /// </summary>
        public XfeKitNotFoundException(Guid id) : base(id.ToString())
        {
        }
    }
}
