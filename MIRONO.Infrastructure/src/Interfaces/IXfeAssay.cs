/*
 * An assay document. It holds identity, instrument and app ids, project and run metadata,
 * titration source, buffer and calibration defaults, notes, QC flags, creation, plating and
 * modification stamps, template flags, barcodes and licensing. Its methods report whether the
 * assay has run or is new, clear data, compute a buffer factor, and produce a deep copy returned
 * as object.
 */
using MIRONO.Client.Domain;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXfeAssay : IDisposable
    {
        /// <summary>
        /// This Guid is a string property, distinct from the System.Guid type used by Instrument,
        /// AppId and AuditGuid.
        /// </summary>
        string Guid { get; }

        object Tag { get; set; }

        Guid Instrument { get; set; }

        Guid AppId { get; set; }

        int TemplateId { get; set; }

        string FileName { get; set; }

        string ProjectName { get; set; }

        string ProjectNumber { get; set; }

        string LastRunBy { get; set; }

        /// <summary>
        /// Paired with LastRunOnOffset; the same DateTime? and DateTimeOffset? pairing repeats for
        /// Created, Plated and Modified.
        /// </summary>
        DateTime? LastRunOn { get; set; }

        DateTimeOffset? LastRunOnOffset { get; set; }

        string Name { get; set; }

        AssayType AssayType { get; set; }

        /// <summary>
        ///   The description of where our titration information is stored. 
        /// </summary>
        TitrateSource TitrateSource { get; set; }

        string TitratePort { get; set; }

        double AtmosphericPressure { get; set; }

        double DefaultBufferCapacity { get; set; }

        double DefaultBufferFactor { get; set; }

        double DefaultCalibrationPH { get; set; }

        string Notes { get; set; }

        string AnalyticalNotes { get; set; }

        string DataQCNotes { get; set; }

        bool DoO2QC { get; set; }

        bool DopHQC { get; set; }

        string PrincipalInvestigator { get; set; }        
        
        /// <summary>
        /// A nullable decimal, so an assay can leave it empty, unlike the non-nullable WellVolume
        /// on IInstrumentType.
        /// </summary>
        decimal? WellVolume { get; set; }

        string CreatedBy { get; set; }

        // Maintains backward compatibility
        DateTime? CreatedOn { get; set; }

        DateTimeOffset? CreatedOnOffset { get; set; }

        string VersionStamp { get; set; }

        string SWVersion { get; set; }

        string PlatedBy { get; set; }

        DateTime? PlatedOn { get; set; }

        DateTimeOffset? PlatedOnOffset { get; set; }

        string InstrumentSerialNumber { get; set; }

        string TemplateNotes { get; set; }

        bool IsTemplate { get; set; }

        bool IsUserTemplate { get; set; }

        int CurrentVersion { get; set; }

        bool IsSeahorseTemplate { get; set; }

        bool IsLocked { get; set; }

        string PlateBarcode { get; set; }
        string CartridgeBarcode { get; set; }

        string NotificationList { get; set; }

        string AssayTemplate { get; set; }

        string Instructions { get; set; }

        string ModifiedBy { get; set; }

        // Strictly a guid representing this assay object.
        Guid AuditGuid { get; set; }
        
        void SetSoftwareVersion();
        void SetLicensedFeatures(IEnumerable<ILicenseUsage> LicensedProducts);
        /// <summary>
        /// Returns a dictionary keyed by string, with LicenseType values.
        /// </summary>
        IDictionary<string, LicenseType> GetLicensedFeatures();
        bool HasRun();

        bool IsNew();

        void ClearData();

        DateTime? ModifiedOn { get; set; }
        DateTimeOffset? ModifiedOnOffset { get; set; }

        double GetBufferFactor();

        /// <summary>
        /// Returns object, so callers cast the copy back to the assay type.
        /// </summary>
        object DeepClone();
    }
}
