/*
 * Disposable view model for one QC test entry, holding its type, well, test identity and display
 * flags, plus per-sub-test error and warning text.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    using System.Collections.Generic;
    using System;

    public interface IDataQCErrorAndWarningViewModel : IDisposable
    {
        DataQCEntryType EntryType { get; set; }

        int WellIndex { get; set; }

        string TestName { get; set; }

        Guid TestGuid { get; set; }

        bool IsExpanded { get; set; }

        bool TestNameVisible { get; set; }

        bool IsIgnored { get; set; }

        /// <summary>
        /// Nested string-keyed maps ending in string lists. The property is get-only, so callers
        /// change the contents rather than replace the map.
        /// </summary>
        Dictionary<string, Dictionary<string, List<string>>> SubTestErrorResults { get; }

        Dictionary<string, Dictionary<string, List<string>>> SubTestWarningResults { get; }

        List<string> SubTestNames { get; }

        string CurrentSubTest { get; set; }

        int CurrentIndex { get; set; }
    }
}
