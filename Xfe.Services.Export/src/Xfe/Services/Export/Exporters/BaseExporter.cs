/*
 * Abstract base for exporters that write a package's content into a memory stream, giving
 * subclasses the export service and its configuration and plate services.
 */
using System.Xml.XPath;
using ClosedXML.Excel;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Export.Exporters {
    public abstract class BaseExporter : IExportAssays {
        public abstract void Export(System.IO.MemoryStream ms, IPackageContent pkg);

        protected XfeExportService.XfeExportService Service { get; private set; }
        protected IConfigurationService ConfigurationService => Service.ConfigurationService;
        protected IXfePlateService PlateService => Service.PlateService;

        public string Basedir { get; set; }

        /// <summary>
        /// The service defaults to null, and both derived service properties read through it, so
        /// they work only when a service was passed.
        /// </summary>
        public BaseExporter(XfeExportService.XfeExportService _service = null) {
            Service = _service;
        }
    }
}
