/*
 * Ribbon tab contract identified only by a settable Guid.
 */
using System;
using System.Windows;
using Infragistics.Windows.Ribbon;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IRibbonTabItem
    {
        Guid TabGuid { get; set; }
    }
}
