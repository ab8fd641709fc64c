/*
 * Derived objects get a new random Guid Id when constructed, and the Id stays settable afterwards.
 */
using System;



namespace MIRONO.Client.Domain.Assay
{
    public abstract class IdObjectBase
    {
        protected IdObjectBase()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
    }
}
