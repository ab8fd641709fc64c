using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace MIRONO.Client.Domain.Assay.Data
{
    /// <summary>
    /// One analyte's readings (O2 or pH) of one plate tick: per well the LED on/off emission and
    /// reference counts, the LED use values, the corrected emission and the time of the reading.
    /// </summary>
    [Serializable]
    public class AnalyteDataSet : IDisposable
    {
        public AnalyteDataSet()
        {
            TimeStamps = new List<TimeSpan>();
            TimeStampsMs = new List<double>();
            LedOnEmissionValues = new List<int>();
            LedOffEmissionValues = new List<int>();
            LedOnReferenceValues = new List<int>();
            LedOffReferenceValues = new List<int>();
            LedUseValues = new List<double>();
            CorrectedEmissionValues = new List<double>();
        }

        public AnalyteDataSet(string analyteName, TimeSpan timeStamp, List<TimeSpan> wellIntervals, int numWells, double temperature, bool isValid,
            List<int> signal_LightWell, List<int> signal_DarkWell, List<int> signal_LightRef, List<int> signal_DarkRef,
            List<double> signal_Internal, List<double> signal_External)
        {
            AnalyteName = analyteName;
            TimeStamp = timeStamp;
            TimeStamps = wellIntervals;
            TimeStampsMs = wellIntervals.Select(t => t.TotalMilliseconds).ToList();
            CalibratedWellCount = numWells;
            WellTemperature = temperature;
            IsValid = isValid;
            LedOnEmissionValues = signal_LightWell;
            LedOffEmissionValues = signal_DarkWell;
            LedOnReferenceValues = signal_LightRef;
            LedOffReferenceValues = signal_DarkRef;
            LedUseValues = signal_Internal;
            CorrectedEmissionValues = signal_External;
        }

        public string AnalyteName { get; set; }

        public TimeSpan TimeStamp { get; set; }

        /// <summary>Each well's reading time since the assay started; kept in files as <see cref="TimeStampsMs"/>.</summary>
        [XmlIgnore]
        public List<TimeSpan> TimeStamps { get; set; }

        /// <summary>The reading times in milliseconds, the form in which an assay file keeps them.</summary>
        public List<double> TimeStampsMs { get; set; }

        /// <summary>Rebuilds the reading times from their milliseconds after an assay file is read.</summary>
        public void FillTimeStamps()
        {
            TimeStamps = TimeStampsMs.Select(TimeSpan.FromMilliseconds).ToList();
        }

        public int CalibratedWellCount { get; set; }

        public double WellTemperature { get; set; }

        public bool IsValid { get; set; }

        public List<int> LedOnEmissionValues { get; set; }

        public List<int> LedOffEmissionValues { get; set; }

        public List<int> LedOnReferenceValues { get; set; }

        public List<int> LedOffReferenceValues { get; set; }

        public List<double> LedUseValues { get; set; }

        public List<double> CorrectedEmissionValues { get; set; }

        /// <summary>A hash over the raw readings, so that a changed reading can be told from the stored one.</summary>
        public string HashCode { get; set; }

        public void SetHash()
        {
            HashCode = ComputeHash();
        }

        /// <summary>True when the stored hash matches the readings.</summary>
        public bool IsHashValid()
        {
            return HashCode == ComputeHash();
        }

        public string ComputeHash()
        {
            StringBuilder text = new StringBuilder(AnalyteName);
            foreach (IEnumerable<int> values in new[] { LedOnEmissionValues, LedOffEmissionValues, LedOnReferenceValues, LedOffReferenceValues })
            {
                text.Append('|').Append(string.Join(",", values ?? Enumerable.Empty<int>()));
            }
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }

        public void Dispose()
        {
            TimeStamps?.Clear();
            TimeStampsMs?.Clear();
            LedOnEmissionValues?.Clear();
            LedOffEmissionValues?.Clear();
            LedOnReferenceValues?.Clear();
            LedOffReferenceValues?.Clear();
            LedUseValues?.Clear();
            CorrectedEmissionValues?.Clear();
        }
    }
}
