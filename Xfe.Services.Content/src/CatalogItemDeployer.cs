/*
 * Reads each file of a file package, turns it into a catalog item and stores it through the
 * catalog data service. The item type comes from the file extension, matched against the known
 * types of UsbCatalogFileListener. The generic Save method is then closed over that type at run
 * time. Each file has its own try block, so a bad file is logged and the next one still runs.
 */
using System;
using System.ComponentModel.Composition;

using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Xfe.Services.Content.Listeners;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using Mirono.Services.Content.Listeners;

namespace Xfe.Services.Content
{
    public class CatalogItemDeployer : IDeployContent
    {
        #region IUsbMediaFileDeployer

        public void DeployContent(IPackageContent pkg)
        {
            FileContentPackage fcp = pkg as FileContentPackage;

            // This is looked up once per call and closed per file below, because the item type is
            // only known from each file's extension.
            MethodInfo catSaveMethod = typeof(ICatalogDataService).GetMethod("Save");

            if (fcp != null && fcp.Files.Any())
            {
                foreach (var catfile in fcp.Files)
                {
                    try
                    {
                        string jsonString = File.ReadAllText(catfile.FullName);
                        string mediaFile = Path.Combine(ConfigurationService.Get<string>(ConfigurationSetting.MediaRoot), catfile.Extension, catfile.Name);

                        Type catType;

                        // An extension of .Foo is trimmed to Foo and compared case-insensitively
                        // with the Name of each known type.
                        catType = UsbCatalogFileListener.KnownTypes.FirstOrDefault(x => x.Name.Equals(catfile.Extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase));

                        // Errors thrown inside Save reach the catch wrapped in a
                        // TargetInvocationException.
                        var generic = catSaveMethod.MakeGenericMethod(new Type[] { catType });
                        // A catalog file is a catalog item as the catalog writes it (XML of its type).
                        generic.Invoke(CatalogService, new[] { new XmlSerializer(catType).Deserialize(new StringReader(jsonString)), false });

                        TraceHelper.WriteInfo("DeployContent; Copying Plate file {0}", catfile.Name);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; While deploying plate file {0}: {1}", catfile.Name, ex);
                    }
                }
                TraceHelper.WriteInfo("DeployContent; Reloading Plates");
            }
        }

        #endregion

        #region Properties

        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        [Import]
        public ICatalogDataService CatalogService { get; set; }

        #endregion
    }
}
