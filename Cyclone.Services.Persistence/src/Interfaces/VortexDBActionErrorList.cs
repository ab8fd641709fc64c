/*
 * Collects validation failures as ValidationResult entries in a private list that only subclasses
 * can add to, through AddError. Callers read them through Errors and HasErrors.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.ComponentModel.DataAnnotations;


namespace Cyclone.Services.Persistence.Interfaces
{
    public abstract class VortexDBActionErrorList
    {
        private readonly List<ValidationResult> _errors
           = new List<ValidationResult>();

        public IImmutableList<ValidationResult> Errors
        {
            // Builds a new immutable copy on every read, so later AddError calls do not change a
            // list a caller already holds.
            get { return _errors.ToImmutableList(); }
        }

        public bool HasErrors
        {
            get { return _errors.Any(); }
        }

        protected void AddError(string errorMessage,
           params string[] propertyNames)
        {
            _errors.Add(new ValidationResult(errorMessage, propertyNames));
        }
    }
}
