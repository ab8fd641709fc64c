/*
 * Copies each file of a file package into the configured assay template folder. A template that is
 * already there is kept unless Overwrite is set. Packages of any other type are ignored. Each file
 * is copied in its own try block, so one failure is logged and the remaining files still go
 * through.
 */
using System;
using System.ComponentModel.Composition;

using System.IO;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content
{
    public class AssayTemplateDeployer : IDeployContent
    {
        #region IDeployContent

        /// <summary>
        /// When false, an existing template with the same name is kept and only logged. When true,
        /// it is replaced.
        /// </summary>
        public bool Overwrite { get; set; }

        public void DeployContent(IPackageContent pkg)
        {
            FileContentPackage fcp = pkg as FileContentPackage;
            if (fcp == null)
            {
                return;
            }
            foreach (var file in fcp.Files)
            {
                try
                {
                    // The destination is the folder, a separator and the file name; for example,
                    // folder T and file a.asyt give T\a.asyt on Windows.
                    string destFileName = string.Format("{0}{1}{2}",
                                                        ConfigurationService.Get<string>(ConfigurationSetting.AssayTemplateFolder),
                                                        Path.DirectorySeparatorChar,
                                                        file.Name);
                    if (!File.Exists(destFileName) || Overwrite)
                    {
                        file.CopyTo(destFileName, true);
                    }
                    else
                    {
                        TraceHelper.WriteInfo("DeployContent; Template file {0} already present, will not overwrite.", file.Name);
                    }

                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError("DeployContent; While deploying template file: {0}", ex);
                }
            }

        }

        #endregion

        #region properties

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        #endregion
    }
}
