/*
 * Declares assay export to a file, level and rate data callbacks, management of export packages,
 * and TIFF image export. The service is IDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Update;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeExportService : IDisposable
    {
        /// <summary>
        /// Only the assay, output file and two flags are required. The rest have defaults, such as
        /// BaselineMode.Rate, ErrorType.None and NormalizationFactor 1.0.
        /// </summary>
        void ExportAssay(IXfeAssay assay, string outfile, bool BackgroundCorrection, bool doNormalization, List<double> NormalizationValues = null, string NormalizationUnit = "", BaselineMode BaselineMode = BaselineMode.Rate, List<int> BaselineRates = null, List<int> WellsToExclude = null, global::MIRONO.Client.Domain.ErrorType ErrorType = global::MIRONO.Client.Domain.ErrorType.None, string ExportId = "", double NormalizationFactor=1.0);

        /// <summary>
        /// Each callback receives the calculated data together with an Exception argument.
        /// </summary>
        void OnLevelData(ICalculatedData calcedData, Exception ex);

        void OnRateData(ICalculatedData calcedData, Exception ex);

        void AddExport(ReportGeneratorContentPackage p);

        void LoadExports();

        void DeleteExport(string id);

        void ExportTiffImage(string sourceFile, string destFile, int compression, bool overwrite);

        void ExportTiffImageToJpeg(string sourceFile, Stream destFile, int compression);
    }
}
