/*
 * Maps the assay protocol onto injection numbers. FillInjections rebuilds the chart's injection
 * markers and measurement periods by walking the protocol instructions in order.
 * FindInjectionForError turns the failed measurement cycles that the Injection Test reports for
 * the selected well into 1-based injection numbers. Both walks count only injections with at least
 * one associated port, so injection N means the same instruction in the chart and in the error
 * lists. GetCyclesBeforeInjections supplies the number of cycles before each such injection, which
 * places a failed cycle between two injections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel
    {
        /// <summary>
        /// Lists, for the selected well, the injections (1-based, in protocol order) that the
        /// Injection Test flags as failed ("Injection Failure": the injection whose following
        /// measurement cycle failed) or leaking ("Injection Problem": the injection whose preceding
        /// cycle failed). Any other test or sub-test leaves both lists empty.
        /// </summary>
        private void FindInjectionForError(DataQCTestBaseClass test, string subTestName)
        {
            // The lists are cleared before the guard, so an early return or an unrelated test
            // leaves them empty rather than holding the previous well's injections.
            _InjectionFailureIndexes.Clear();
            _InjectionLeakIndexes.Clear();

            if (test == null || test.TestId != InjectionTestId || SelectedWellIndex < 0 || SelectedAnalyte == null || Assay == null)
            {
                return;
            }

            try
            {
                // The injection test keeps its results under the rate keys; O2 and pH data show
                // the OCR and ECAR results.
                string key = (SelectedAnalyte.Name == "pH" || SelectedAnalyte.Name == "ECAR") ? DataQCTestBaseClass.ECARKey : DataQCTestBaseClass.OCRKey;
                IDataQCTestResult results;
                // A missing entry leaves results null, and it is passed on as is.
                _testResults.TryGetValue(test.TestName, out results);
                List<int> failedCycles = test.GetWellSubTestMeasErrorList(subTestName, key, SelectedWellIndex, results);

                // The number of measurement cycles run before each injection.
                List<int> cyclesBefore = GetCyclesBeforeInjections();

                foreach (int cycle in failedCycles)
                {
                    if (subTestName == "Injection Problem")
                    {
                        // The leak is the first injection at or after the failed cycle. With
                        // cyclesBefore [3, 6, 9] and failed cycle 4, the first value >= 4 is 6 at
                        // index 1, giving injection 2. A cycle above 9 matches nothing and is
                        // dropped.
                        int injection = cyclesBefore.FindIndex(c => c >= cycle);
                        // Contains keeps each injection only once when several of its cycles
                        // failed.
                        if (injection >= 0 && !_InjectionLeakIndexes.Contains(injection + 1))
                        {
                            _InjectionLeakIndexes.Add(injection + 1);
                        }
                    }
                    else
                    {
                        // The failure is the last injection before the cycle. With [3, 6, 9] and
                        // cycle 4, only 3 is < 4, at index 0, giving injection 1. Cycles 1 to 3
                        // match nothing and are dropped.
                        int injection = cyclesBefore.FindLastIndex(c => c < cycle);
                        if (injection >= 0 && !_InjectionFailureIndexes.Contains(injection + 1))
                        {
                            _InjectionFailureIndexes.Add(injection + 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves any injections already added in the lists.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Rebuilds the chart's injection markers and measurement periods from the assay's
        /// protocol, up to the number of valid rates the assay holds.
        /// </summary>
        private void FillInjections()
        {
            _injections.Clear();
            _measurementPeriods.Clear();
            _numMeasurementsAdded = 0;
            _numValidMeasurements = 0;

            if (Assay == null || Assay.Protocol == null)
            {
                return;
            }

            foreach (var rateSpan in Assay.AssayDataSet.RateSpans)
            {
                if (rateSpan.ValideRate)
                {
                    _numValidMeasurements++;
                }
            }

            int currentIndex = 0;
            int injectionIndex = 0;
            // currentIndex and estimatedStartTime are passed by ref, so each Add call continues
            // from where the previous instruction left them, in protocol order.
            double estimatedStartTime = 0;

            foreach (var instruction in Assay.Protocol.Instructions)
            {
                var injection = instruction as InjectionInstruction;
                if (injection != null)
                {
                    if (injection.AssociatedPorts.Count > 0)
                    {
                        // Pre-increment numbers injections from 1 and counts only injections with
                        // ports, matching the entries of GetCyclesBeforeInjections.
                        AddNewInjectionInstruction(injection, ++injectionIndex, ref estimatedStartTime);
                    }
                    if (injection.MeasureAfterInjection)
                    {
                        // An injection that measures afterwards also adds a measurement period,
                        // passing true where a plain measurement passes false.
                        AddNewMeasurementInstruction(injection, injection.Position, true, ref currentIndex, ref estimatedStartTime);
                    }
                }
                else if (instruction is MeasurementInstruction)
                {
                    AddNewMeasurementInstruction((MeasurementInstruction)instruction, instruction.Position, false, ref currentIndex, ref estimatedStartTime);
                }
            }

            RaisePropertyChanged(() => Injections);
            RaisePropertyChanged(() => MeasurementPeriods);
        }

        private List<int> GetCyclesBeforeInjections()
        {
            var cyclesBefore = new List<int>();
            int cycles = 0;

            foreach (var instruction in Assay.Protocol.Instructions)
            {
                var injection = instruction as InjectionInstruction;
                if (injection != null)
                {
                    if (injection.AssociatedPorts.Count > 0)
                    {
                        // The count is recorded before this injection's own loops are added, so
                        // each entry is the number of cycles run before it. For example, a 3-loop
                        // measurement, then a measuring injection with 3 loops, then another
                        // injection gives [3, 6].
                        cyclesBefore.Add(cycles);
                    }
                    if (injection.MeasureAfterInjection)
                    {
                        cycles += injection.LoopCount;
                    }
                }
                else if (instruction is MeasurementInstruction)
                {
                    cycles += ((MeasurementInstruction)instruction).LoopCount;
                }
            }

            return cyclesBefore;
        }
    }
}
