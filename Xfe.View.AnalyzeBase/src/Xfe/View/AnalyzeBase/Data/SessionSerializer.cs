/*
 * Turns an analysis session into XML text with XmlSerializer and reads it back. Build gathers the
 * name, the normalization and, for each open view, its id and its own serialized string.
 * GetSerializedData stamps a new id, the time and the tab before writing. Load reads the text back
 * and creates a normalization view model from the service locator only when normalization was
 * saved. CompareSessionData builds the current state, copies the original's id, time and tab onto
 * it and compares the two XML texts, so any other difference counts as a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Writes the analysis session that an assay file keeps (the open views, each with its own
    /// saved data, the selected tab and the normalization) and reads it back.
    /// </summary>
    public static class SessionSerializer
    {
        /// <summary>
        /// Sessions written here; older ones hold their views in the PreV2Data lists.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// The saved views, each as its view id and its saved data; normalization is null when the
        /// session has none.
        /// </summary>
        public static List<XfeKeyValuePair<Guid, string>> Load(string sessionData, XfeAssay assay, out INormalizationOptionsViewModel normalization, out int selectedTabIndex)
        {
            // The out values are set before reading, so empty session text yields tab 0, no
            // normalization and an empty list.
            normalization = null;
            selectedTabIndex = 0;

            var session = Read(sessionData);
            // Null here only means the text was null, empty or whitespace; malformed XML is not
            // caught, and the deserializer's exception reaches the caller.
            if (session == null)
            {
                return new List<XfeKeyValuePair<Guid, string>>();
            }

            selectedTabIndex = session.SelectedTabIndex;
            // Normalization is rebuilt when a label is set or at least one value exists; a session
            // with neither returns null even if it holds cell counts.
            if (session.NormalizationLabel != null || session.NormaliztionValues.Count > 0)
            {
                normalization = ServiceLocator.Current.GetInstance<INormalizationOptionsViewModel>();
                // The assay is handed over before any values are set, and only when the view model
                // also implements IAnalysisPropertyPane.
                var pane = normalization as IAnalysisPropertyPane;
                if (pane != null)
                {
                    pane.SetAssay(assay);
                }
                normalization.NormalizationUnits = session.NormalizationLabel;
                normalization.SetNormalizationValues(session.NormaliztionValues);
                normalization.NormalizationFactor = session.NormalizationFactor;
                normalization.CellCounts = session.CellCounts;
                normalization.SetRawCellCounts(session.RawCellCounts);
            }

            // Each entry pairs a view id with that view's own serialized string, which the caller
            // must deserialize itself.
            return session.Visualizations;
        }

        public static string GetSerializedData(string name, INormalizationOptionsViewModel normalizationData, List<IVisualization> visualizations, int selectedTabIndex)
        {
            var session = Build(name, normalizationData, visualizations);
            // Every save gets a new id and the current time, so two saves of the same state never
            // produce equal text; CompareSessionData copies these values from the original for
            // that reason.
            session.SessionID = Guid.NewGuid();
            session.SavedOn = DateTime.Now;
            session.SelectedTabIndex = selectedTabIndex;
            return Write(session);
        }

        /// <summary>
        /// True when the views and normalization still save as the original session did; when,
        /// under which id or on which tab it was saved does not count.
        /// </summary>
        public static bool CompareSessionData(string originalSessionData, string name, INormalizationOptionsViewModel normalizationData, List<IVisualization> visualizations)
        {
            var original = Read(originalSessionData);
            if (original == null)
            {
                return false;
            }

            var current = Build(name, normalizationData, visualizations);
            // Example: the original was saved on tab 2 and the view now shows tab 0. Copying id,
            // time and tab makes the two texts equal whenever the views and normalization are
            // unchanged.
            current.SessionID = original.SessionID;
            current.SavedOn = original.SavedOn;
            current.SelectedTabIndex = original.SelectedTabIndex;
            // The original is written out again rather than compared with the stored text, so
            // formatting differences in the stored XML do not count as changes.
            return Write(original) == Write(current);
        }

        private static AnalyticalSession Build(string name, INormalizationOptionsViewModel normalizationData, List<IVisualization> visualizations)
        {
            // With no normalization the session keeps factor 1.0, an empty raw cell count list and
            // a null label. NormaliztionValues and CellCounts are not created here, yet AddRange
            // is called on them below, so AnalyticalSession must supply them non-null.
            var session = new AnalyticalSession { Name = name, Version = CurrentVersion, NormalizationFactor = 1.0, RawCellCounts = new List<double>() };
            if (normalizationData != null)
            {
                session.NormalizationLabel = normalizationData.NormalizationUnits;
                session.NormalizationFactor = normalizationData.NormalizationFactor;
                if (normalizationData.NormalizationValues != null)
                {
                    session.NormaliztionValues.AddRange(normalizationData.NormalizationValues);
                }
                if (normalizationData.CellCounts != null)
                {
                    session.CellCounts.AddRange(normalizationData.CellCounts);
                }
                if (normalizationData.RawCellCounts != null)
                {
                    session.RawCellCounts.AddRange(normalizationData.RawCellCounts);
                }
            }

            // The visualizations list must not be null; the views are stored in list order, each
            // under its ViewId.
            foreach (var visualization in visualizations)
            {
                session.Visualizations.Add(new XfeKeyValuePair<Guid, string>(visualization.ViewId, visualization.Serialize()));
            }
            return session;
        }

        /// <summary>
        /// Null for blank input, otherwise the deserialized session; bad XML throws instead of
        /// returning null.
        /// </summary>
        private static AnalyticalSession Read(string sessionData)
        {
            if (string.IsNullOrWhiteSpace(sessionData))
            {
                return null;
            }

            using (var reader = new StringReader(sessionData))
            {
                return (AnalyticalSession)new XmlSerializer(typeof(AnalyticalSession)).Deserialize(reader);
            }
        }

        private static string Write(AnalyticalSession session)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(AnalyticalSession)).Serialize(writer, session);
                return writer.ToString();
            }
        }
    }
}
