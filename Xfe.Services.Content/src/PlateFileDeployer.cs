/*
 * Copies every file of a file package into the plate model folder, replacing any files with the
 * same name, then calls the plate service's OnImportsSatisfied. A null, non-file or empty package
 * does nothing.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Update;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Content
{
    public class PlateFileDeployer : IDeployContent
    {
        #region IUsbPlateFileDeployer

        public void DeployContent(IPackageContent pkg)
        {
            FileContentPackage fcp = pkg as FileContentPackage;

            if (fcp != null && fcp.Files.Any())
            {
                foreach (var usbPlateFile in fcp.Files)
                {
                    try
                    {
                        // The folder setting is joined to the name by plain concatenation, so it
                        // must end with a separator. Errors for each file are logged and the loop
                        // continues.
                        usbPlateFile.CopyTo(ConfigurationService.Get<string>(ConfigurationSetting.PlateModelFolder) + usbPlateFile.Name, overwrite: true);
                        TraceHelper.WriteInfo("Constructor; Copying Plate file {0}", usbPlateFile.Name);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("Constructor; While deploying plate file {0}: {1}", usbPlateFile.Name, ex);
                    }
                }
                // This runs once after all the copies, even if some of them failed. The plate
                // service must implement IPartImportsSatisfiedNotification, or the cast throws.
                TraceHelper.WriteInfo("Constructor; Reloading Plates");
                ((IPartImportsSatisfiedNotification)PlateService).OnImportsSatisfied();
            }
        }

        #endregion

        #region Properties

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        [Import]
        public IXfePlateService PlateService { get; set; }

        #endregion
    }
}
