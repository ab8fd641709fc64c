/*
 * Holds the OCR versus ECAR settings kept by sessions before version 2; OcrVEcarData's converting
 * constructor copies its fields into the current format.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// OCR versus ECAR tab settings as sessions before version 2 saved them.
    /// </summary>
    public class OcrVEcar : VisualizationBase
    {
        /// <summary>
        /// The lists and group list start non-null because the converter passes BaseLine and
        /// SelectedGroups straight to AddRange, which throws on null.
        /// </summary>
        public OcrVEcar()
        {
            BaseLine = new List<int>();
            VisibleGroups = new List<int>();
            SelectedGroups = new List<int>();
            GroupList = new GroupList();
        }

        public bool BackgroundCorrection { get; set; }

        public ErrorType ErrorCorrection { get; set; }

        public int SelectedMeasurementPeriod { get; set; }

        public List<int> BaseLine { get; set; }

        public List<int> VisibleGroups { get; set; }

        public List<int> SelectedGroups { get; set; }

        public GroupList GroupList { get; set; }
    }
}
