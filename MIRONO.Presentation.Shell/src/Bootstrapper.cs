using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Text;

namespace MIRONO.Presentation.Shell
{
    /// <summary>
    /// The catalog the program is composed from; GetCatalog lists it, file by file and part by part,
    /// for the diagnostics files that the about page and the test assay write.
    /// </summary>
    public class Bootstrapper
    {
        private readonly AggregateCatalog _catalog;

        public Bootstrapper(AggregateCatalog catalog)
        {
            _catalog = catalog;
        }

        public string GetCatalog()
        {
            StringBuilder text = new StringBuilder();
            foreach (string file in _catalog.Catalogs.OfType<DirectoryCatalog>().SelectMany(d => d.LoadedFiles))
            {
                text.AppendLine(file);
            }
            foreach (ComposablePartDefinition part in _catalog.Parts)
            {
                text.AppendLine(part.ToString());
            }
            return text.ToString();
        }
    }
}
