/*
 * Base class for library elements: it supplies name, reference and last-modified fields, a display
 * string, and shallow cloning.
 */
using System;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Library
{
    public abstract class BaseDataModel:ILibraryElement
    {
        public string Name { get; set; }
        public string Reference { get; set; }
        public string ModifiedBy { get; set; }

        public DateTime ModifiedOn { get; set; }
        public DateTimeOffset ModifiedOnOffset { get; set; }
       

        public override string ToString()
        {
            // A null, empty or whitespace-only Name displays as "" rather than null.
            if (!string.IsNullOrWhiteSpace(Name))
                return Name;

            return "";
        }

        
        public virtual object ShallowClone()
        {
            // MemberwiseClone copies every field of the runtime type, including fields that
            // subclasses declare, and returns that runtime type.
            return MemberwiseClone();
        }
    }
}
