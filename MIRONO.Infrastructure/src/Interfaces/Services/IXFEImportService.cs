/*
 * Converts a file with the legacy extension into an IXfeAssay, and exposes the file filter and
 * extension used to pick such files.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
	public interface IXfeImportService
	{
		string FileFilter { get; }
		string LegacyExtension { get; }
		IXfeAssay Convert(string fileName);
	}
}
