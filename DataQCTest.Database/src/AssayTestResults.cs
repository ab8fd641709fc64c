/*
 * Holds one stored QC assay run: its targets, ranges, computed OCR and pH gain figures with their
 * pass flags, the owning instrument and the per-well results, with each property mapped to a named
 * column. Callers that work through IQCAssayTestResults reach the instrument and wells through
 * explicit interface members. These members translate to the concrete entity types, so Entity
 * Framework keeps tracking the concrete Instrument and the WellResults list.
 */
using MIRONO.Infrastructure.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataQCTest.Database
{
    public class AssayTestResults : IQCAssayTestResults
    {
        /// <summary>
        /// Starts with an empty well list so wells can be added before the entity is saved.
        /// </summary>
        public AssayTestResults()
        {
            WellResults = new List<WellResults>();
        }
        
        [Column("id")]
        public int Id { get; set; }

        [Column("result_file_name")]
        public string ResultFileName { get; set; }

        [Column("created")]
        public DateTime Created { get; set; }

        [Column("operator_name")]
        public string OperatorName { get; set; }

        [Column("ocr_target_activity")]
        public Double OCRTargetActivity  { get; set; }

        [Column("phgain_target_activity")]
        public Double pHGainTarget  { get; set; }

        [Column("ocr_range")]
        public Double OCRRange  { get; set; }
        
        [Column("ocr_range_min")]
        public Double OCRRangeMin  { get; set; }

        [Column("ocr_range_max")]
        public Double OCRRangeMax { get; set; }

        [Column("ocr_cv_range")]
        public Double OCRCVRange { get; set; }

        [Column("o2_range")]
        public Double O2Range  { get; set; }
    
        [Column("well_ocr_range_min")]
        public Double OCRWellRangeMin  { get; set; }

        [Column("well_ocr_range_max")]
        public Double OCRWellRangeMax { get; set; }

        [Column("ph_range")]
        public Double PHRange  { get; set; }

        [Column("ph_range_pos")]
        public Double PHRangePos { get; set; }

        [Column("ph_range_neg")]
        public Double PHRangeNeg { get; set; }
    
        [Column("ocr_average")]
        public Double OCRAverage  { get; set; }

        [Column("ocr_cv")]
        public Double OCRCV  { get; set; }

        [Column("ocr_average_pass")]
        public Boolean OCRAveragePass  { get; set; }

        [Column("ocr_cv_pass")]
        public Boolean OCRCVPass  { get; set; }

        [Column("ocr_average_error")]
        public Double OCRAverageError  { get; set; }

        [Column("phgain_min")]
        public Double pHGainMin  { get; set; }

        [Column("phgain_cv_range")]
        public Double pHGainCVRange  { get; set; }

        [Column("phgain_calculated")] 
        public Double pHGainCalculated { get; set; }
        
        [Column("phgain_calculated_pass")] 
        public Boolean pHGainCalculatedPass { get; set; }
        
        [Column("phgain_calculated_cv")] 
        public Double pHGainCalculatedCV { get; set; }
        
        [Column("phgain_calculated_cv_pass")] 
        public Boolean pHGainCalculatedCVPass { get; set; }

        [Column("phgain_calculated_error")] 
        public Double pHGainCalculatedError { get; set; }
        
        [Column("global_pass")] 
        public Boolean GlobalPass { get; set; }

        /// <summary>
        /// Key of the owning Instrument row; the attribute ties it to the Instrument navigation
        /// property below.
        /// </summary>
        [Column("instrument_id")]
        [ForeignKey("Instrument")]
        public int InstrumentId { get; set; }
        /// <summary>
        /// Both navigation properties are filled by a query only through Include, since the context
        /// disables lazy loading.
        /// </summary>
        public virtual Instrument Instrument { get; set; }
        public virtual ICollection<WellResults> WellResults { get; set; }

    
        /// <summary>
        /// Maps the interface's instrument onto the entity property; assigning an IQCInstrument
        /// that is not an Instrument stores null.
        /// </summary>
        [NotMapped]
        IQCInstrument IQCAssayTestResults.Instrument
        {
            get => Instrument;
            set => Instrument = value as Instrument;
        }

        /// <summary>
        /// Explicit interface view of the wells. The getter wraps the stored list; setting copies
        /// the items that are WellResults into a new list.
        /// </summary>
        [NotMapped]
        ICollection<IQCWellResults> IQCAssayTestResults.WellResults
        {
            // Each read builds a new view, but the view writes through to the same stored list, so
            // adding or removing wells through it changes this entity.
            get => WellResults == null ? null : new WellResultsView(WellResults);
            set => WellResults = value == null ? null : new List<WellResults>(value.OfType<WellResults>());
        }

        /// <summary>
        /// Adapts the concrete well list to the interface element type without copying; every
        /// member forwards to the wrapped collection.
        /// </summary>
        private sealed class WellResultsView : ICollection<IQCWellResults>
        {
            private readonly ICollection<WellResults> _inner;
            public WellResultsView(ICollection<WellResults> inner) { _inner = inner; }
            public int Count => _inner.Count;
            public bool IsReadOnly => _inner.IsReadOnly;
            /// <summary>
            /// Only WellResults instances can be added; any other IQCWellResults fails the cast
            /// with InvalidCastException.
            /// </summary>
            public void Add(IQCWellResults item) => _inner.Add((WellResults)item);
            public void Clear() => _inner.Clear();
            /// <summary>
            /// Items of another type can never be in the inner list, so this check and Remove
            /// return false for them.
            /// </summary>
            public bool Contains(IQCWellResults item) => item is WellResults w && _inner.Contains(w);
            public bool Remove(IQCWellResults item) => item is WellResults w && _inner.Remove(w);
            public void CopyTo(IQCWellResults[] array, int arrayIndex)
            {
                // Writes items one after another from arrayIndex, so the array needs room for
                // Count items from that point.
                foreach (var w in _inner) array[arrayIndex++] = w;
            }
            /// <summary>
            /// The inner enumerator of WellResults converts to the interface element type through
            /// IEnumerator covariance.
            /// </summary>
            public IEnumerator<IQCWellResults> GetEnumerator() => _inner.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
