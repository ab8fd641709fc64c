/*
 * Disposable sub-test error or warning row with an entry type, message text, expand and ignored
 * flags, and its detail rows.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    using System;
    using System.Collections.ObjectModel;

    public interface IDataQCSubErrorAndWarningViewModel : IDisposable
    {
        DataQCEntryType EntryType { get; set; }

        ObservableCollection<IDataQCSubErrorInfoViewModel> SubTestErrorInfoList { get; }

        String SubTestError { get; set; }

        bool IsExpanded { get; set; }

        bool Ignored { get; set; }
    }
}
