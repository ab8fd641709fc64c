using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Client.Domain.Assay.Data
{
    /// <summary>
    /// How a rate is taken from the ticks of a rate span: the technique, the ticks skipped at its start
    /// (offset), the ticks averaged, and the least change (delta) that a delta technique accepts.
    /// </summary>
    [Serializable]
    public class RateDataModifier
    {
        public RateTechnique Technique { get; set; }

        public int Offset { get; set; }

        public int Average { get; set; }

        public double Delta { get; set; }
    }

    /// <summary>
    /// The plate's O2 correction values: time constants, chamber volume, calibration factor, the
    /// residue tables and the ticks left out at the start and end of a measurement.
    /// </summary>
    [Serializable]
    public class O2PlateDataModifiers
    {
        public double TauAC { get; set; }

        public double TauAW { get; set; }

        public double TauW { get; set; }

        public double TauC { get; set; }

        public double TauP { get; set; }

        public double CO { get; set; }

        public double COb { get; set; }

        public double ChamberVolume { get; set; }

        public double CalFactor { get; set; }

        public double DeltaT { get; set; }

        public double[] ALams { get; set; }

        public List<Residue> Residues { get; set; }

        public double KVolume { get; set; }

        public int StartTicks { get; set; }

        public int StopTicks { get; set; }
    }

    /// <summary>
    /// The values the O2 calculations apply: calculation method, Stern-Volmer constant (as read, as
    /// corrected for temperature, and before hypoxia), target O2, F0 per plate and per well, volumes,
    /// and the leak and temperature corrections.
    /// </summary>
    [Serializable]
    public class O2DataModifiers : IDisposable
    {
        public O2DataModifiers()
        {
            Plate = new O2PlateDataModifiers();
            RateModifier = new RateDataModifier();
            WellFO = new List<double>();
        }

        /// <summary>A copy of the given modifiers: its lists are copied; the plate and rate modifiers are shared.</summary>
        public O2DataModifiers(O2DataModifiers source)
        {
            O2CalculationMethod = source.O2CalculationMethod;
            Ksv = source.Ksv;
            CorrectedKsv = source.CorrectedKsv;
            OrginalKsv = source.OrginalKsv;
            KsvLeakParameter = source.KsvLeakParameter;
            DoKsvTempCorrection = source.DoKsvTempCorrection;
            DoKsvLeakCorrection = source.DoKsvLeakCorrection;
            TargetO2 = source.TargetO2;
            FO = source.FO;
            WellFO = new List<double>(source.WellFO ?? new List<double>());
            PlateVolume = source.PlateVolume;
            KVolume = source.KVolume;
            Plate = source.Plate;
            RateModifier = source.RateModifier;
            SGA1 = source.SGA1 == null ? null : new List<double>(source.SGA1);
            SGA2 = source.SGA2 == null ? null : new List<double>(source.SGA2);
            SGB1 = source.SGB1 == null ? null : new List<double>(source.SGB1);
            SGB2 = source.SGB2 == null ? null : new List<double>(source.SGB2);
            Smoothing = source.Smoothing == null ? null : new List<double>(source.Smoothing);
        }

        public O2CalculationMethod O2CalculationMethod { get; set; }

        public double Ksv { get; set; }

        public double CorrectedKsv { get; set; }

        public double? OrginalKsv { get; set; }

        public double KsvLeakParameter { get; set; }

        public bool DoKsvTempCorrection { get; set; }

        public bool DoKsvLeakCorrection { get; set; }

        public double TargetO2 { get; set; }

        public double FO { get; set; }

        public List<double> WellFO { get; set; }

        public double PlateVolume { get; set; }

        public double KVolume { get; set; }

        public O2PlateDataModifiers Plate { get; set; }

        public RateDataModifier RateModifier { get; set; }

        /// <summary>The 7-point Savitzky-Golay weights: first and second derivative of O2 (SGA1, SGA2) and of time (SGB1, SGB2), and the smoothing weights.</summary>
        public List<double> SGA1 { get; set; }

        public List<double> SGA2 { get; set; }

        public List<double> SGB1 { get; set; }

        public List<double> SGB2 { get; set; }

        public List<double> Smoothing { get; set; }

        public void Dispose()
        {
            WellFO?.Clear();
            Plate?.Residues?.Clear();
        }
    }

    /// <summary>
    /// The values the pH calculations apply: plate buffer factor and tick limits, rate technique,
    /// temperature gain correction and the proton production rate offset.
    /// </summary>
    [Serializable]
    public class pHDataModifiers
    {
        public pHDataModifiers()
        {
            Plate = new pHPlateDataModifiers();
            RateModifier = new RateDataModifier();
            TemperatureGainCorrection = 1;
        }

        public pHPlateDataModifiers Plate { get; set; }

        public RateDataModifier RateModifier { get; set; }

        public bool DoTemperatureGainCorrection { get; set; }

        public double TemperatureGainCorrection { get; set; }

        public double PPROffset { get; set; }

        public PPRTechnique PPRTechnique { get; set; }
    }
}
