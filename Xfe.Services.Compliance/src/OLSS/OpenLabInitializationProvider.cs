/*
 * Supplies the OpenLAB startup check and project selection to the compliance service. Initialize
 * throws unless the shared services are installed under either spelling of the product name.
 * GetProjects and SetProject hand over to the shared connection manager: the available projects
 * are the ones in its "Wave" group, and choosing a project sets the instrument serial.
 */
namespace Xfe.Services.Compliance.OLSS
{
    #region Using Directives

using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Agilent.OpenLab.SharedServices;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

#endregion

#pragma warning disable 1591

    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.OLSS)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class OpenLabInitializationProvider : IProvideInitialization
    {
        #region IProvideComplianceFeatures Members

        public void Initialize()
        {
            //Check if Shared services can be loaded

            //Only works on machines that have openlab shared services installed

            if (!XfeHelper.GetInstallationDate("Agilent OpenLab Shared Services").HasValue)
                if (!XfeHelper.GetInstallationDate("Agilent OpenLAB Shared Services").HasValue)
                    throw new ComplianceConfigurationException(
                        "The OpenLAB Service is not configured. Please contact Agilent Cell Analysis Technical Support.");
        }

        public IEnumerable<string> GetProjects()
        {
            // With no "Wave" group this returns an empty sequence rather than null.
            return OpenLabConnectionManager.Instance.GetInstrumentProjects()?.Select(x => x.Name) ?? Enumerable.Empty<string>();
        }

        public void SetProject(string id)
        {
            // An id that matches no project makes the setter throw
            // ComplianceConfigurationException; a matching id caches that project and raises
            // ProjectReady.
            OpenLabConnectionManager.Instance.InstrumentSerial = id;
        }

        #endregion
    }
}
