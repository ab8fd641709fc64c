using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Client.Domain.Consumables
{
    /// <summary>
    /// Describes one sensor cartridge type. The public parameterless constructor and settable
    /// properties let XML serialization fill it.
    /// </summary>
    public class XfeCartridge : IXfeCartridge
    {
        public double Version { get; set; }

        public String Name { get; set; }

        public int Rows { get; set; }

        public int Columns { get; set; }

        public int Offset { get; set; }

        public int NumAnalytes { get; set; }

        public int NumPorts { get; set; }

        public double DefaultKsv { get; set; }

        public bool PerAvailability { get; set; }

        public String InstrumentsCompatibility { get; set; }

        public XfeCartridge() { }

    }

    /// <summary>
    /// Describes one plate type. It combines the oxygen, LEAP and pH correction constants in a
    /// single flat record, together with its mixing and rate limits.
    /// </summary>
    public class XfePlate : IXfePlate
    {
        #region IXfePlate

        public double Version { get; set; }

        public String Type { get; set; }

        public int Offset { get; set; }

        public double Volume { get; set; }

        public int Rows { get; set; }

        public int Columns { get; set; }

        public double CO { get; set; }

        public double COb { get; set; }

        public double TauAC { get; set; }

        public double TauAW { get; set; }

        public double TauW { get; set; }

        public double TauC { get; set; }

        public double TauP { get; set; }

        public double ChamberVolume { get; set; }

        /// <summary>
        /// ALams is stored as text so that it serializes as one attribute. Use aLams to read it as
        /// numbers.
        /// </summary>
        public string ALams { get; set; }

        /// <summary>
        /// Each read parses again with the invariant culture, so "0.5 1.25" always gives {0.5,
        /// 1.25} regardless of regional settings. The numbers must be separated by single spaces,
        /// because an extra space produces an empty entry that cannot be parsed. A plate without
        /// ALams gives null.
        /// </summary>
        public Double[] aLams
        {
            get { return ALams?.Split(' ').Select(n => Double.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); }
        }

        public double CalFactor { get; set; }

        public double DeltaT { get; set; }

        public int StartTicks { get; set; }

        public int StopTicks { get; set; }

        public List<Residue> Residues { get; set; }

        public string Name { get; set; }

        public int StrokeLength { get; set; }

        public int AgitateSpeed { get; set; }

        public int DwellTime { get; set; }

        public int BottomMixOffset { get; set; }

        public double OcrMin { get; set; }

        public double OcrMax { get; set; }

        public double EcarMin { get; set; }

        public double EcarMax { get; set; }

        public double KVolume { get; set; }

        /// <summary>
        /// These are the pH tick window. They are kept apart from StartTicks and StopTicks, which
        /// belong to the oxygen LEAP fit.
        /// </summary>
        public int StartTickspH { get; set; }

        public int StopTickspH { get; set; }

        public bool PerAvailability { get; set; } // Specifies if this plate can be purchased

        public bool ValidForDataQC { get; set; } // Specifies if this plate can be used with Data QC

        public String InstrumentsCompatibility { get; set; }

        // Becton Dickinson (BD) Primaria plate specific parameters
        public bool PushRing { get; set; }

        public bool SiliconInsert { get; set; }

        #endregion // IXfePlate
    }
}
