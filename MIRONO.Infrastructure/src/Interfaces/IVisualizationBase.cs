using System;
using System.Collections.Generic;


namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Interface for our assay view object. The assay view knows what 
    /// wells are in the assay and what the state of the well should be
    /// given a specified time.
    /// </summary>
    public interface IVisualizationBase : IDisposable
    {
        /// <summary>
        /// Contract for an assay view that knows which wells feed its calculations.
        /// </summary>
        Guid ViewId { get; }
        string Name { set; get; }

        int TabIndex { get; }

        bool IsNormalized { get; }

        /// <summary>
        /// The generic parameter selects the type used to serialize the view.
        /// </summary>
        string Serialize<T>();

        List<int> WellsInCalculations { get; }

    }

}
