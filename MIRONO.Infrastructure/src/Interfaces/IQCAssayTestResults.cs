/*
 * Results of one QC run. It holds identity, operator and instrument, and the target ranges the run
 * was judged against. The measured OCR and pH gain figures each come with a pass flag, alongside a
 * global pass flag and per-well results.
 */
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IQCAssayTestResults
    {
        int Id { get; set; }

        string ResultFileName { get; set; }

        DateTime Created { get; set; }

        string OperatorName { get; set; }

        bool GlobalPass { get; set; }

        /// <summary>
        /// Pairs an id with the instrument object, as IQCWellResults pairs AssayTestResultsId with
        /// AssayTestResults.
        /// </summary>
        int InstrumentId { get; set; }

        IQCInstrument Instrument { get; set; }

        double OCRTargetActivity { get; set; }
        double OCRRange { get; set; }
        double OCRCVRange { get; set; }

        double O2Range { get; set; }        

        double PHRange { get; set; }

        // pH gain min pass
        double pHGainMin { get; set; }
        double pHGainCVRange { get; set; }
        double pHGainTarget { get; set; }

        double OCRAverage { get; set; }
        double OCRAverageError { get; set; }
        bool OCRAveragePass { get; set; }

        double OCRCV { get; set; }
        bool OCRCVPass { get; set; }

        double pHGainCalculated { get; set; }
        bool pHGainCalculatedPass { get; set; }

        double pHGainCalculatedCV { get; set; }
        bool pHGainCalculatedCVPass { get; set; }
        double pHGainCalculatedError { get; set; }

        /// <summary>
        /// The collection side of the link that each IQCWellResults holds back through
        /// AssayTestResults.
        /// </summary>
        ICollection<IQCWellResults> WellResults { get; set; }

    }
}
