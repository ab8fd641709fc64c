/*
 * Contract for the data QC options view model. It holds the test results and test list, switches
 * for normalization and O2 or pH use, and the selected well. Callers install calculators, fill
 * results, steer the current test and grid, unassign or reassign wells, and export.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using log4net;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using System.Windows;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IDataQCOptionsViewModel
    {
        void SetNormalizationData(INormalizationOptionsViewModel normalizationData);

        Dictionary<string, IDataQCTestResult> TestResults { get; }

        /// <summary>
        /// resetWells defaults to true, so a plain call asks for wells to be reset along with the
        /// refill.
        /// </summary>
        void FillTestResults(bool resetWells = true);

        bool TempFailureSelected { get; set; }

        bool RunningTests { get; set; }

        bool UseNormalization { get; set; }

        bool UseO2InQC { get; set; }

        bool UsepHInQC { get; set; }

        bool DisplayGroup { get; }

        bool DisplayGroupAverage { get; }

        int SelectedWellIndex { get; }

        IXfeAssay CurrentAssay { get; }

        List<IDataQCTestInterface> TestsList { get; set; }

        void UnassignWells();

        void ReassignWells();

        /// <summary>
        /// index defaults to -1 when the caller gives no position within the sub-test.
        /// </summary>
        void SetCurrentTestSelection(string TestName, string SubTestName, int index = -1);

        void SetCurrentGrid(string GridName);

        /// <summary>
        /// Takes one test provider and three separate calculators, named for standard, normalized
        /// and no-background-correction results.
        /// </summary>
        void SetCalculators(IDataQCTestServiceProviderInterface testProvider,
            IDataQCCalculator Calculator,
            IDataQCCalculator QCCalculatorNormalized,
            IDataQCCalculator QCCalculatorNoBackgroundCorrection);

        void ExportDataQC();

        ObservableCollection<IDataQCErrorAndWarningViewModel> DataQCErrorsAndWarningsList { get; }

        ObservableCollection<IDataQCSubErrorAndWarningViewModel> SelectedSubErrorList { get; }
    }
}
