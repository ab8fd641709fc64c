using MIRONO.Client.Domain;

namespace Xfe.View.AnalyzeBase.Data.PreV2Data
{
    /// <summary>
    /// Data tab settings as sessions before version 2 saved them: one DataTab per result tab and
    /// the active tab.
    /// </summary>
    public class DataView : VisualizationBase
    {
        public int ActiveTab { get; set; }
        public DataTab Level { get; set; }
        public DataTab Rate { get; set; }
        public DataTab Group { get; set; }
        public DataTab Raw { get; set; }
        public DataTab Calibration { get; set; }
    }

    /// <summary>
    /// Saved state of one result tab in the older sessions.
    /// </summary>
    public class DataTab
    {
        public CalculationType Analyte { get; set; }
        public bool IsBackgroundCorrectionOn { get; set; }
        public bool IsNormalized { get; set; }
        public string GridXml { get; set; }
    }
}
