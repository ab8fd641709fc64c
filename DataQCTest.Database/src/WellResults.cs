/*
 * Stores one well's measured OCR, O2 and pH values with their pass flags, linked by key to the
 * assay run it belongs to.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MIRONO.Infrastructure.Interfaces;

namespace DataQCTest.Database
{
    public class WellResults : IQCWellResults
    {
        [Column("id")]
        public int Id { get; set; }
        
        [Column("well_index")]
        public int WellIndex { get; set; }

        [Column("ocr")]
        public double OCR { get; set; }          

        [Column("o2")]
        public double O2 { get; set; }           

        [Column("ph")]
        public double PH { get; set; }

        [Column("o2_calibration_pass")]
        public bool O2CalibrationPass { get; set; }          

        [Column("ph_calibration_pass ")]
        public bool PHCalibrationPass { get; set; }      

        [Column("ocr_pass")]
        public bool OCRPass { get; set; }         

        [Column("o2_pass")]
        public bool O2Pass { get; set; }       

        [Column("ph_pass")]
        public  bool PHPass { get; set; }

        /// <summary>
        /// Key of the parent run; the attribute pairs it with the AssayTestResults navigation
        /// property below.
        /// </summary>
        [Column("assay_rest_results_id")]
        [ForeignKey("AssayTestResults")]
        public int AssayTestResultsId { get; set; }
        public virtual AssayTestResults AssayTestResults { get; set; }  

        /// <summary>
        /// Exposes the parent run through the interface; assigning an IQCAssayTestResults that is
        /// not an AssayTestResults sets the parent to null.
        /// </summary>
        [NotMapped]
        IQCAssayTestResults IQCWellResults.AssayTestResults
        {
            get => AssayTestResults;
            set => AssayTestResults = value as AssayTestResults;
        }
    }
}
