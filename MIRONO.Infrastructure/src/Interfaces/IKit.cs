/*
 * A kit with display details. It maps a template id to design, analyze and runtime view types,
 * creates assays for an instrument, hands templates back through a callback, and validates assays
 * into error and warning lists.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IKit
    {
        string Name { get; }
        string Description { get; }
        string Tooltip { get; }
        string Icon { get; }
        Guid Id { get; }

        Type GetDesignView(int templateId);
        Type GetAnalzeView(int templateId);
        Type GetRuntimeView(int templateId);

        IXfeAssay CreateAssay(IInstrumentType instrument, int templateId);

        /// <summary>
        /// The callback receives both a template list and an Exception, so one callback can report
        /// either the result or the failure.
        /// </summary>
        void GetTemplates(IInstrumentType instrument, Action<List<IXfeAssayFileInfo>, Exception> callback);

        bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings);
    }
}
