/*
 * A named element with a settable modifier name and modification time.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ILibraryElement
    {
        string Name { get; set; }

        string ModifiedBy { get; set; }

        DateTime ModifiedOn { get; set; }
    }
}
