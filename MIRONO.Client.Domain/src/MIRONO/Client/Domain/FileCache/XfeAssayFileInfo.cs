using System;
using System.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay;

namespace MIRONO.Client.Domain.FileCache
{
    /// <summary>
    /// Assay File Section in file XFE-CommonModel.Globals.File-V2.0.0.xsd
    /// </summary>
    public class XfeAssayFileInfo : IXfeAssayFileInfo
    {
        #region Constructors


        /// <summary>
        /// Default constructor (for serialization).
        /// </summary>
        public XfeAssayFileInfo()
        {
            // DateAdded records when this entry entered the file cache, not when the assay was
            // made. Refresh() resets it later.
            DateAdded = DateTime.Now;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XfeAssayFileInfo"/> class
        /// from an <see cref="XfeAssay"/> object.
        /// </summary>
        /// <param name="appAndInstrumentLocator">The app and instrument locator.</param>
        /// <param name="assay">The assay.</param>
        public XfeAssayFileInfo(IAppAndInstrumentLocator appAndInstrumentLocator, IXfeAssay assay)
        {
            TemplateId = Int32.MaxValue;
            DateAdded = DateTime.Now;

            Id = assay.Guid;
            Kit = assay.AppId;
            // This replaces the Int32.MaxValue default set above, so the assay's own TemplateId is
            // always what is kept.
            TemplateId = assay.TemplateId;
            Name = assay.Name;
            FileName = assay.FileName;
            ProjectName = assay.ProjectName;
            ProjectNumber = assay.ProjectNumber;

            LastChange = assay.ModifiedOn;
            // ToShortDateString follows the current culture, so this text changes with regional
            // settings. It is empty when the assay has no modified date.
            LastChangeString = LastChange.HasValue ? LastChange.Value.ToShortDateString() : "";
            LastRunBy = assay.LastRunBy;
            LastRunOn = assay.LastRunOn;
            LastRunOnOffset = assay.LastRunOnOffset;

            Instrument = assay.Instrument;
            Author = assay.CreatedBy;
            Description = assay.TemplateNotes;
            IsTemplate = assay.IsTemplate;
            IsUserTemplate = assay.IsUserTemplate;
            IsSeahorseTemplate = assay.IsSeahorseTemplate;
            PrincipalInvestigator = assay.PrincipalInvestigator;
            // The interface is cast to the concrete XfeAssay to reach its plate. Any other
            // IXfeAssay implementation will fail this cast.
            WellCount = ((XfeAssay)assay).Plate.Wells.Count;
            HasRun = assay.HasRun();
            InstrumentSerialNumber = assay.InstrumentSerialNumber;

            // This normalises serial numbers that contain non-digit characters, so that IsPro_Mini
            // can read a fixed digit layout. A serial number made only of digits is left as it is.
            if (null != InstrumentSerialNumber)
            {
                // This keeps only the digit characters, in their original order. For example,
                // "SN-4512" becomes "4512".
                String sn = new String(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(InstrumentSerialNumber, Char.IsDigit)));
                if (InstrumentSerialNumber.Length != sn.Length)
                {
                    // Short digit strings are padded on the right to eight characters. For
                    // example, "4512" becomes "45120000". Longer strings are not trimmed, so a
                    // result of more than eight digits stays as it is.
                    if (sn.Length < 8) // Pad right with 0s.
                    {
                        int zeros = 8 - sn.Length;
                        for (int i = 0; i < zeros; i++)
                            sn += "0";
                    }

                    InstrumentSerialNumber = sn;
                }
            }

            Type = assay.AssayType;

            // With a locator, the icon comes from the registered app for AssayType. Without one,
            // such as when no services are available, only the template kind chooses between two
            // fixed icon names.
            if (appAndInstrumentLocator != null)
            {
                Icon = appAndInstrumentLocator.GetApp(assay.AppId).Icon;
            }
            else
            {
                if (IsSeahorseTemplate)
                {
                    Icon = "Template_Seahorse_Icon";
                }
                else
                {
                    Icon = "Template_User_Icon";
                }
            }
        }

        #endregion


        #region Public properties 


        /// <summary>
        /// Gets the Id. </para>
        /// This property also corresponds to a <a GUID>.
        /// </summary>
        public String Id { get; set; }

        /// <summary>
        /// Gets the Name. </para>
        /// This property also corresponds to a <a String>
        /// with a maximum size of 120 characters.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Gets the File Name. </para>
        /// This property also corresponds to a <a String>
        /// with a maximum size of 128 characters.
        /// </summary>
        public String FileName { get; set; }

        /// <summary>
        /// Gets the Project Name. </para>
        /// This property also corresponds to a <a String>
        /// with a maximum size of 120 characters.
        /// </summary>
        public String ProjectName { get; set; }

        /// <summary>
        /// Gets the Project Number. </para>
        /// This property also corresponds to a <a String>
        /// with a maximum size of 120 characters.
        /// </summary>
        public String ProjectNumber { get; set; }

        /// <summary>
        /// Last Run By
        /// </summary>
        public String LastRunBy { get; set; }

        /// <summary>
        /// Last Run On
        /// </summary>
        public Nullable<DateTime> LastRunOn { get; set; }

        /// <summary>
        /// Last Run On Offset
        /// </summary>
        public Nullable<DateTimeOffset> LastRunOnOffset { get; set; }

        public String PrincipalInvestigator { get; set; }

        /// <summary>
        /// When assay was last modified 
        /// </summary>
        public Nullable<DateTime> LastChange { get; set; }

        /// <summary>
        /// Renders LastChange as Short date e.g. 01/31/2010
        /// (Used for sorting)
        /// </summary>
        public String LastChangeString { get; set; }

        /// <summary>
        /// When assay was added to file cache
        /// </summary>
        public DateTime DateAdded { get; set; }

        public Boolean IsLocked { get; set; }

        public bool IsTemplate { get; set; }

        public bool IsSeahorseTemplate { get; set; }

        public bool IsUserTemplate { get; set; }

        public bool IsOptimization { get; set; }

        public int TemplateId { get; set; }

        public InstrumentTypeID Device { get; set; }

        public Guid Instrument { get; set; }

        public Guid Kit { get; set; }

        public String Description { get; set; }

        public String Author { get; set; }

        public bool HasRun { get; set; }

        public int WellCount { get; set; }

        public String Icon { get; set; }

        public String InsturmentName { get; set; }

        public String InstrumentSerialNumber { get; set; }

        /// <summary>
        /// True if serial number corresponds to an Mini.
        /// </summary>
        public bool IsPro_Mini
        {
            get
            {
                // If SN valid, determine if Pro or Mini
                bool isMini = false;

                if (!String.IsNullOrEmpty(InstrumentSerialNumber))
                {
                    if ((InstrumentSerialNumber.Length == 8) || (InstrumentSerialNumber.Length == 6))
                    {
                        // An 8-character number may carry a "00" prefix. The model code is then
                        // read from positions 2 and 3 instead of 0 and 1. For example, "00451234"
                        // gives "45", so the result is true.
                        if (InstrumentSerialNumber.Length == 8)
                        {
                            if (InstrumentSerialNumber.Substring(0, 2) == "00")
                            {
                                var mv = InstrumentSerialNumber.Substring(2, 2);
                                if ((mv == "44") || (mv == "45") || (mv == "46"))
                                {
                                    isMini = true;
                                }
                            }
                            else
                            {
                                // An 8-character number without the "00" prefix is read from its
                                // first two characters. For example, "46123400" gives true.
                                var mv = InstrumentSerialNumber.Substring(0, 2);
                                if ((mv == "44") || (mv == "45") || (mv == "46"))
                                {
                                    isMini = true;
                                }
                            }
                        }
                        else if (InstrumentSerialNumber.Length == 6)
                        {
                            // A 6-character number is also read from its first two characters. For
                            // example, "441234" gives true.
                            var mv = InstrumentSerialNumber.Substring(0, 2);
                            if ((mv == "44") || (mv == "45") || (mv == "46"))
                            {
                                isMini = true;
                            }
                        }
                    }
                }

                return isMini;
            }
        }

        #endregion

        #region Public methods


        /// <summary>
        /// Updates the date added.
        /// </summary>
        public void Refresh()
        {
            DateAdded = DateTime.Now;
        }

        /// <summary>
        /// Type
        /// </summary>
        public AssayType Type { get; set; }

        #endregion
    }
}
