/*
 * Settable ribbon state for an analysis view: its name, view and instance ids, and flags for
 * single instance, closing, duplicating, deprecation and selection.
 */
using System;
using System.Windows;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IRibbonAnalysisVisualization        {
        string Name { get; set; }
        Guid ViewId { get; set; }
        bool SingleInstance { get; set; }
        bool CanClose { get; set; }
        bool CanDuplicate { get; set; }
        Guid InstanceId { get; set; }
        bool IsDeprecated { get; set; }
        bool IsSelected { get; set; }
    }
}
