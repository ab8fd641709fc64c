/*
 * Describes an assay file in a listing: display name, icon and file name, project and run details,
 * template and lock flags, instrument and kit Guids, and type. Every member is settable except
 * IsPro_Mini.
 */
using System;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeAssayFileInfo
    {
        string Name { get; set; }

        string Icon { get; set; }

        string FileName { get; set; }

        string ProjectName { get; set; }

        string ProjectNumber { get; set; }

        string LastRunBy { get; set; }

        /// <summary>
        /// LastRunOn and LastChange are nullable, so a file with no recorded run or change can hold
        /// null. LastRunOnOffset also keeps the time offset.
        /// </summary>
        DateTime? LastRunOn { get; set; }

        DateTimeOffset? LastRunOnOffset { get; set; }

        string PrincipalInvestigator { get; set; }

        DateTime? LastChange { get; set; }

        DateTime DateAdded { get; set; }

        string Id { get; set; }

        int WellCount { get; set; }

        bool IsTemplate { get; set; }

        bool IsSeahorseTemplate { get; set; }

        int TemplateId { get; set; }

        bool IsLocked { get; set; }

        bool IsOptimization { get; set; }

        InstrumentTypeID Device { get; set; }

        Guid Instrument { get; set; }

        Guid Kit { get; set; }

        string InsturmentName { get; set; }

        string Description { get; set; }

        string Author { get; set; }

        void Refresh();

        bool HasRun { get; set; }

        AssayType Type { get; set; }

        string InstrumentSerialNumber { get; set; }

        bool IsPro_Mini { get; }
    }
}
