/*
 * Carries the saved state of the data view: which tab is active and, for each of the five tabs
 * (level, rate, group, raw, calibration), its grid layout XML and its background-correction and
 * normalization flags. The constructor taking a VisualizationViewModel copies that state out of
 * its DataViewModel's child views for saving. LoadDataView pushes it back into a DataViewModel's
 * child views and selected tab. The constructor taking an older DataView converts that format by
 * copying each tab through DataTab's matching constructor.
 */
using System.Collections.Generic;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using Xfe.View.Data.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Data
{
    public class DataViewData : Xfe.View.AnalyzeBase.Data.VisualizationBase
    {
        public DataViewData()
        {
            Level = new DataTab();
            Rate = new DataTab();
            Group = new DataTab();
            Raw = new DataTab();
            Calibration = new DataTab();
        }

        /// <summary>
        /// Every tab starts empty so a tab with no matching child view is still non-null; when the
        /// wrapped view model is not a DataViewModel, ActiveTab stays 0 and all tabs keep default
        /// values.
        /// </summary>
        public DataViewData(VisualizationViewModel data) : base(data)
        {
            Level = new DataTab();
            Rate = new DataTab();
            Group = new DataTab();
            Raw = new DataTab();
            Calibration = new DataTab();

            if (data.ViewModel is DataViewModel model)
            {
                ActiveTab = model.SelectedTabIndex;
                foreach (var vis in model.Views)
                {
                    // Each child is tested against these types in this order and only the first
                    // match is copied; a child of none of these types is skipped, so its settings
                    // are not captured.
                    if (vis is LevelDataViewModel l)
                        GetDataViewTab(Level, l);
                    else if (vis is RateDataViewModel r)
                        GetDataViewTab(Rate, r);
                    else if (vis is GroupDataViewModel g)
                        GetDataViewTab(Group, g);
                    else if (vis is CalibrationDataViewModel c)
                        GetDataViewTab(Calibration, c);
                    else if (vis is RawDataViewModel raw)
                        GetDataViewTab(Raw, raw);
                }
            }
        }

        public DataViewData(DataView data) : base(data)
        {
            // On null input the tab properties stay null; LoadDataViewTab later skips a null tab
            // instead of applying it.
            if (data == null)
                return;

            ActiveTab = data.ActiveTab;
            Level = new DataTab(data.Level);
            Rate = new DataTab(data.Rate);
            Group = new DataTab(data.Group);
            Raw = new DataTab(data.Raw);
            Calibration = new DataTab(data.Calibration);
        }

        public int ActiveTab { get; set; }
        public DataTab Level { get; set; }
        public DataTab Rate { get; set; }
        public DataTab Group { get; set; }
        public DataTab Raw { get; set; }
        public DataTab Calibration { get; set; }

        /// <summary>
        /// Copies only the grid layout and the two flags from the live view into the saved tab;
        /// Analyte is not set here and keeps whatever the DataTab already holds.
        /// </summary>
        private static void GetDataViewTab(DataTab dc, IDataViewTab tab)
        {
            dc.GridXml = tab.GridLayout;
            dc.IsBackgroundCorrectionOn = tab.IsBackgroundCorrectionOn;
            dc.IsNormalized = tab.IsNormalized;
        }

        public void LoadDataView(DataViewModel view, List<double> normalizationData, double normalizationFactor)
        {
            foreach (var child in view.Views)
            {
				// Each child receives the parent's assay and is initialized before its saved
				// layout and flags are applied to it.
				child.SetAssay(view.Assay);
                ((IViewModel)child).Initialize();
                if (child is LevelDataViewModel l)
                    LoadDataViewTab(Level, l, normalizationData, normalizationFactor);
                else if (child is RateDataViewModel r)
                    LoadDataViewTab(Rate, r, normalizationData, normalizationFactor);
                else if (child is GroupDataViewModel g)
                    LoadDataViewTab(Group, g, normalizationData, normalizationFactor);
                else if (child is CalibrationDataViewModel c)
                    LoadDataViewTab(Calibration, c, normalizationData, normalizationFactor);
                else if (child is RawDataViewModel raw)
                    LoadDataViewTab(Raw, raw, normalizationData, normalizationFactor);
            }

            // The saved tab index is applied last, after every child view has received its
            // settings.
            view.SelectedTabIndex = ActiveTab;
        }

        private static void LoadDataViewTab(DataTab data, IDataViewTab tab, List<double> normalizationData, double normalizationFactor)
        {
            // A missing child view or a null saved tab makes this a no-op, leaving that view's
            // layout and flags untouched.
            if (tab != null && data != null)
            {
                tab.GridLayout = data.GridXml;
                tab.Initialize(data.IsBackgroundCorrectionOn, data.IsNormalized, normalizationData, normalizationFactor);
            }
        }
    }

    /// <summary>
    /// One tab's persisted settings; both copy constructors copy the same four values, one from the
    /// current type and one from the pre-V2 type, so old saved tabs convert field for field.
    /// </summary>
    public class DataTab
    {
        public DataTab()
        {
        }

        public DataTab(DataTab data)
        {
            Analyte = data.Analyte;
            IsBackgroundCorrectionOn = data.IsBackgroundCorrectionOn;
            IsNormalized = data.IsNormalized;
            GridXml = data.GridXml;
        }

        public DataTab(AnalyzeBase.Data.PreV2Data.DataTab data)
        {
            Analyte = data.Analyte;
            IsBackgroundCorrectionOn = data.IsBackgroundCorrectionOn;
            IsNormalized = data.IsNormalized;
            GridXml = data.GridXml;
        }

        public CalculationType Analyte { get; set; }
        public bool IsBackgroundCorrectionOn { get; set; }
        public bool IsNormalized { get; set; }
        public string GridXml { get; set; }
    }
}
