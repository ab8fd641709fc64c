using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Helpers;
using Xfe.View.AnalyzeBase.Data.PreV2Data;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Data for visualizations
    /// </summary>
    public class AnalyticalSession
    {
        /// <summary>
        /// Collections start empty so a newly created session can be filled without null checks;
        /// RawCellCounts is not created and stays null.
        /// </summary>
        public AnalyticalSession()
        {
            DataAndConfig = new List<DataAndConfig>();
            Overviews = new List<Overview>();
            Plates = new List<PlateViewData>();
            OcrVEcars = new List<OcrVEcar>();
            NormaliztionValues = new List<double>();
            CellCounts = new List<double>();

            Visualizations = new List<XfeKeyValuePair<Guid, string>>();
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public Guid SessionID { get; set; }
        public DateTime SavedOn { get; set; }
        public int SelectedTabIndex { get; set; }

        public List<double> NormaliztionValues { get; set; }
        public string NormalizationLabel { get; set; }
        public double NormalizationFactor { get; set; }

        public List<double> RawCellCounts { get; set; }
        public List<double> CellCounts { get; set; }

        public List<XfeKeyValuePair<Guid, string>> Visualizations { get; set; }

        /// <summary>
        /// Gets or sets the summary view.
        /// </summary>  
        public SummaryView SummaryView { get; set; }

        /// <summary>
        /// Gets or sets the data and config.
        /// </summary>       
        public List<DataAndConfig> DataAndConfig { get; set; }

        /// <summary>
        /// Gets or sets the overviews.
        /// </summary>      
        public List<Overview> Overviews { get; set; }

        /// <summary>
        /// Gets or sets the plates.
        /// </summary>       
        public List<PlateViewData> Plates { get; set; }

        /// <summary>
        /// Gets or sets the ocr ve cars.
        /// </summary>
        public List<OcrVEcar> OcrVEcars { get; set; }
        /// <summary>
        /// Stored with the session; PreV2Data classes handle older formats.
        /// </summary>
        public int Version { get; set; }
    }
}
