// Test data: a 1 x 3 plate (well 0 background, wells 1 and 2 one sample group) with raw O2 and pH ticks
// made so that each well's O2 level and pH follow chosen lines, so its rates are known by hand.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using ElvaVex;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Xfe.Services.Calculation.Tests
{
    internal static class TestAssay
    {
        public const double Ksv = 0.02;
        public const double O2TargetEmission = 10000;
        public const double PhCalibrationEmission = 20000;
        public const double PhGain = 100;     // gain equation C4: counts per milli-pH
        public const double PlateVolume = 2.0;

        // O2CalculatorBase at 37 degrees and 760 mmHg (O2Percentage 1, so no O2 correction):
        // vapour pressure 0.0456*37^2 - 0.8559*37 + 16.509 = 47.2671;
        // dissolved O2 = (760 - 47.2671) * 0.827 / (49 + 37) / 1000 / 32 = 2.1418245e-4;
        // o2MwL = (-5.8333e-6*37^3 + 0.0001821*37^2 + 0.072405*37 + 2.5443) * 10000 = 51771.057551;
        // ambient pO2 = dissolved / 55.5556 * o2MwL * 760 = 151.690024 mmHg.
        public const double AmbientPO2 = 151.69002413;

        // FinalO2RateCalculation: rate * dissolved * volume / 1e6 / ambient pO2 * 1e12
        // = rate * 2.0 * 1e6 * 55.5556 / (51771.057551 * 760) = rate * 2.8239491.
        public const double OcrPerMmHgPerMinute = 2.8239490813;

        // O2 falls by Slope[w] mmHg a minute in rate 0 and twice that in rate 1 (after an injection);
        // pH falls by MilliPh[w] milli-pH a minute in rate 0 and twice that in rate 1.
        public static readonly double[] O2Slope = { 1, 5, 8 };
        public static readonly double[] MilliPhSlope = { 2, 10, 20 };

        public static double O2Drop(int well, int rate, int tickInRate) => O2Slope[well] * (rate + 1) * tickInRate;

        public static double MilliPhDrop(int well, int rate, int tickInRate) => MilliPhSlope[well] * (rate + 1) * tickInRate;

        /// <summary>Two rates of five ticks (0..4, 5..9), one tick a minute; levels from the drop functions.</summary>
        public static XfeAssay Make(Func<int, int, int, double> o2Drop = null, Func<int, int, int, double> milliPhDrop = null)
        {
            o2Drop = o2Drop ?? O2Drop;
            milliPhDrop = milliPhDrop ?? MilliPhDrop;
            var assay = new XfeAssay { Plate = new Plate("test", 1, 3), DefaultCalibrationPH = 7.4 };
            var background = new WellGroup { GroupName = "Background", Ordinal = 1, IsBackground = true };
            var sample = new WellGroup { GroupName = "Sample", Ordinal = 2 };
            assay.Groups.Add(background);
            assay.Groups.Add(sample);
            assay.Plate.Wells[0].ParentGroup = background;
            assay.Plate.Wells[1].ParentGroup = sample;
            assay.Plate.Wells[2].ParentGroup = sample;

            AssayDataSet data = assay.AssayDataSet;
            data.AnalyteCalibrationsByAnalyteName.Add("O2", Calibration("O2", O2TargetEmission, 0));
            data.AnalyteCalibrationsByAnalyteName.Add("pH", Calibration("pH", PhCalibrationEmission, PhGain));
            data.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.O2KsvO2;
            data.O2DataModifiers.Ksv = Ksv;
            data.O2DataModifiers.PlateVolume = PlateVolume;
            data.O2DataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.pHDataModifiers.RateModifier = new RateDataModifier { Technique = RateTechnique.TwoPoint, Average = 1 };
            data.RateSpans.Add(new RateSpan(0, 4, false));
            data.RateSpans.Add(new RateSpan(5, 9, false));

            // Stern-Volmer: level = (F0 / F - 1) / Ksv with F0 = target emission * (1 + Ksv * ambient pO2),
            // so a level L is read from the emission F0 / (1 + Ksv * L).
            double f0 = O2TargetEmission * (1 + Ksv * AmbientPO2);
            for (int tick = 0; tick < 10; tick++)
            {
                int rate = tick / 5, inRate = tick % 5;
                var plateTick = new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(tick), TrayTemperature = 37 };
                // pH = (7.4 * 1000 - (calibration emission - F) / gain) / 1000, so F = calibration - gain * milli-pH drop.
                plateTick.AnalyteDataSetsByAnalyteName.Add("O2", Reading("O2", tick, w => f0 / (1 + Ksv * (150 - o2Drop(w, rate, inRate)))));
                plateTick.AnalyteDataSetsByAnalyteName.Add("pH", Reading("pH", tick, w => PhCalibrationEmission - PhGain * milliPhDrop(w, rate, inRate)));
                data.PlateTickDataSets.Add(plateTick);
            }
            return assay;
        }

        private static AnalyteCalibration Calibration(string analyte, double emission, double gain)
        {
            return new AnalyteCalibration
            {
                AnalyteName = analyte,
                TargetEmissionValue = emission,
                GainEquation = new GainEquation { C4 = gain },
                LedStatusValues = { Enumerable.Repeat(CalibrationQuality.Good, 3).ToList() },
                CalibrationEmissionValues = { Enumerable.Repeat(emission, 3).ToList() },
            };
        }

        private static AnalyteDataSet Reading(string analyte, int tick, Func<int, double> emission)
        {
            return new AnalyteDataSet
            {
                AnalyteName = analyte,
                TimeStamp = TimeSpan.FromMinutes(tick),
                TimeStamps = Enumerable.Repeat(TimeSpan.FromMinutes(tick), 3).ToList(),
                CorrectedEmissionValues = Enumerable.Range(0, 3).Select(emission).ToList(),
            };
        }
    }

    /// <summary>The part's MEF exports as the program composes them, and its data callback awaited.</summary>
    internal static class Calculation
    {
        public static CompositionContainer Compose()
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(AssayCalculationService).Assembly));
            container.ComposeExportedValue<IConfigurationService>(new NoConfiguration());
            return container;
        }

        public static CalculatedData GetData(ICalculationParameter cp, out Exception error)
        {
            ICalculatedData result = null;
            Exception reported = null;
            using (var done = new ManualResetEventSlim())
            {
                cp.GetData((data, exception) => { result = data; reported = exception; done.Set(); });
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException();
            }
            error = reported;
            return (CalculatedData)result;
        }

        public static CalculatedData GetData(ICalculationParameter cp)
        {
            Exception error;
            CalculatedData data = GetData(cp, out error);
            Assert.Null(error);
            return data;
        }

        public static double Value(CalculatedData data, int measurement, int well) => data[measurement].Single(p => p.SeriesID == well).Data2;
    }

    /// <summary>Test double of the configuration service (part 067) that AssayCalculationService imports.</summary>
    internal class NoConfiguration : IConfigurationService
    {
        public T Get<T>(ConfigurationSetting setting) => default(T);
        public T Get<T>(string setting) => default(T);
        public void Set(ConfigurationSetting settting, string settingValue, string description = "") => throw new NotSupportedException();
        public void Set(string setting, string settingValue, string description = "") => throw new NotSupportedException();
        public void Set(string setting, string settingValue, string description, bool setModified) => throw new NotSupportedException();
        public bool IsSettingModified(ConfigurationSetting setting) => false;
        public string GetDefault(ConfigurationSetting settting) => null;
        public string GetDefault(string settting) => null;
        public IXfeConfigurationData InstrumentConfigurationData => null;
        public void SaveInstrumentConfigurationData() => throw new NotSupportedException();
        public void ReloadInstrumentConfigurationData() => throw new NotSupportedException();
        public void Reload() => throw new NotSupportedException();
    }
}
