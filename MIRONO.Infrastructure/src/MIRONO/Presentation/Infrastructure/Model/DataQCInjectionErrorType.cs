/*
 * Flags enum where BeforeAndAfter (3) equals Before | After, that is 1 | 2.
 */
using System;


namespace MIRONO.Presentation.Infrastructure.Model
{
    [Flags]
    public enum DataQCInjectionErrorType
    {
        None = 0,
		Before = 1,
		After = 2,
		BeforeAndAfter = 3
    }
}
