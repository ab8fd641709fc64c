/*
 * Stores assay QC test results and reads them back. The serial and the start and end times are
 * optional filters that default to null.
 */
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.QC
{
	public interface IQCDataService
	{
        void AddAssayTestResults(IQCAssayTestResults testresults);
        List<IQCAssayTestResults> GetAssayTestResults(string serial = null, DateTime? start = null, DateTime? end = null);
	}
}
