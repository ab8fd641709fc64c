/*
 * Checks QC assay test results for required fields and hands them to a database layer, and fetches
 * stored results through a second database call with an optional serial number and date range. MEF
 * exports it as the IQCDataService implementation. Adding checks fields in a fixed order, logging
 * an error and throwing ArgumentException at the first missing one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using DataQCTest.Database.Db;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services.QC;

namespace QC.Services.Persistence
{
    [Export(typeof(IQCDataService))]
    public class QCDataService : IQCDataService
    {
        public void AddAssayTestResults(IQCAssayTestResults testresults)
        {
            // Instrument must be checked first, because the serial-number check below dereferences
            // it.
            if (testresults.Instrument == null)
            {
                TraceHelper.WriteError("AddAssayTestResults; Instrument is NULL");
                throw new ArgumentException("Missing Instrument", nameof(testresults.Instrument));
            }

            // An empty string counts as missing, the same as null.
            if (string.IsNullOrEmpty(testresults.Instrument.SerialNumber))
            {
                TraceHelper.WriteError("AddAssayTestResults; SerialNumber is NULL");
                // The parameter name is built by hand as "Instrument.SerialNumber", because nameof
                // yields only the last segment, "SerialNumber".
                throw new ArgumentException("Missing Serial Number", nameof(testresults.Instrument) + "." + nameof(testresults.Instrument.SerialNumber));
            }

            if (string.IsNullOrEmpty(testresults.OperatorName))
            {
                TraceHelper.WriteError("AddAssayTestResults; OperatorName is NULL");
                throw new ArgumentException("Missing Operator Name", nameof(testresults.OperatorName));
            }

            if (string.IsNullOrEmpty(testresults.ResultFileName))
            {
                TraceHelper.WriteError("AddAssayTestResults; ResultFileName is NULL");
                throw new ArgumentException("Missing Result File Name", nameof(testresults.ResultFileName));
            }

            TraceHelper.WriteInfo("AddAssayTestResults; QCDataService adding results");
            // Reached only after all four checks pass.
            AddAssayTestResultsDb.AddAssayTestResults(testresults);
        }

        public List<IQCAssayTestResults> GetAssayTestResults(string serial = null, DateTime? start = null, DateTime? end = null)
        {
            // Null arguments are forwarded unchanged, without any checks here.
            return GetAssayTestResultsDb.GetAssayTestResults(serial, start, end);
        }
    }
}
