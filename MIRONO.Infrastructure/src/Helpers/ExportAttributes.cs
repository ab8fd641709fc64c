/*
 * Two MEF export attributes that also carry metadata. One exports a class under IExportOrderMap,
 * tagged with a string ID. The other exports under a contract type chosen by the caller, tagged
 * with a ComplianceProvider value.
 */
using System;
using System.ComponentModel.Composition;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// MetadataAttribute places ID in the export's metadata, so importers can choose an order map
    /// by ID without creating it.
    /// </summary>
    [MetadataAttribute, AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportOrderMapAttribute : ExportAttribute
    {
        #region Constructors

        public ExportOrderMapAttribute(string id)
                : base(typeof(IExportOrderMap))
        {
            ID = id;
        }

        #endregion Constructors

        #region Properties

        public string ID
        {
            get;
            set;
        }

        #endregion Properties
    }

    [MetadataAttribute, AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportProviderAttribute : ExportAttribute, IExportProvider
    {
        #region Constructors

        public ExportProviderAttribute(Type t, ComplianceProvider cp) : base(t)
        {
            Provider = cp;
        }

        #endregion Constructors

        #region Properties

        public ComplianceProvider Provider { get; }

        #endregion Properties
    }
}
