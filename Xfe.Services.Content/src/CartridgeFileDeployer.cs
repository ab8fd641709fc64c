/*
 * Copies the files of a file package into the cartridge folder and then calls the cartridge
 * service's OnImportsSatisfied. A null, non-file or empty package does nothing, and in that case
 * the service is not called either.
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
    public class CartridgeFileDeployer : IDeployContent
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
                        // has to end with a separator. CopyTo without overwrite throws if the file
                        // exists; that exception is caught below and the remaining files are still
                        // copied.
                        usbPlateFile.CopyTo(ConfigurationService.Get<string>(ConfigurationSetting.XFeCartridgeFolder) + usbPlateFile.Name);
                        TraceHelper.WriteInfo("DeployContent; Copying Plate file {0}", usbPlateFile.Name);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; While deploying cartridge file {0}: {1}", usbPlateFile.Name, ex);
                    }
                }
                TraceHelper.WriteInfo("DeployContent; Reloading Cartridges");
                ((IPartImportsSatisfiedNotification)CartridgeService).OnImportsSatisfied();
            }
        }

        #endregion

        #region Properties

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        [Import]
        public IXfeCartridgeService CartridgeService { get; set; }

        #endregion
    }
}
