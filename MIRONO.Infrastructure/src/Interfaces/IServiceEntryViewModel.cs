/*
 * Disposable service log entry with date text and date value, FSE, service text with a read-only
 * original, and expansion and wrapping display state.
 */
using System;
using System.Windows;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IServiceEntryViewModel : IDisposable
    {
        string Date { get; set; }
        DateTime EntryDate { get; set; }
        string FSE { get; set; }
        string Service { get; set; }
        string OriginalService { get; }
        bool IsExpanded { get; set; }
        TextWrapping TextWrapping { get; set; }
    }
}
