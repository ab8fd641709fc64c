/*
 * Abstract base for XFD readers. A subclass's Import consumes the reader and returns the assay
 * data, while the properties hold experiment settings that callers read only after Import returns.
 */
using System;
using MIRONO.Client.Domain.Assay.Data;

namespace Xfe.Services.XfdImport
{
    abstract class XFDImporter
    {
        protected XFDImporter()
        {
        }

       public XFDExperimentConfiguration _ExperimentConfig { get; set; }
       public XFDTimeEvent _TimeEvents { get; set; }
       public Int64[] _vTemperatureCorrectionWells { get; set; }

       public Guid assayId { get; set; }
       public DateTime? whenInitiated { get; set; }
       public string instrumentSerialNumber { get; set; }
       public string cartridgeBarcode { get; set; }
       public string plateBarcode { get; set; }
       public double atmosphericPressure { get; set; }

       /// <summary>
       /// Reads from the reader's current position; the caller has already consumed the leading
       /// magic number.
       /// </summary>
       public abstract AssayDataSet Import(XFDBinaryReader Reader);
    }
}
