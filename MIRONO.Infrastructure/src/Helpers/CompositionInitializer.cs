/*
 * Fills the imports of an object that already exists, using MEF against a shared container. The
 * object overload builds a ComposablePart from the instance's attributes and passes it to the part
 * overload. The part overload rejects parts that export anything and then composes a batch that
 * holds only that part. The container comes from CompositionHost.TryGetOrCreateContainer, with
 * CreateCompositionContainer as the factory. That factory builds a catalog from the application
 * base directory (dll and exe assemblies) plus an optional Extensions subfolder.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Helpers
{
    public static class CompositionInitializer
    {
        #region Fields

        /// <summary>
        /// Passed as a factory to CompositionHost instead of being called here, so SatisfyImports
        /// never builds a container itself.
        /// </summary>
        private static Func<CompositionContainer> containerCreationDelegate = CreateCompositionContainer;

        #endregion Fields

        #region Methods

        public static void SatisfyImports(Object attributedPart)
        {
            if (attributedPart == null)
            {
                StringBuilder messageBuilder = new StringBuilder();
                messageBuilder.Append("The specified reference to an attributed part is null.");
                throw new ArgumentNullException("attributedPart", messageBuilder.ToString());
            }

            ComposablePart part = null;

            try
            {
                // Builds the part from the instance's attributed imports and exports. A failure
                // here propagates unchanged.
                part = AttributedModelServices.CreatePart(attributedPart);
            }
            catch (Exception)
            {
                throw;
            }

            try
            {
                // Any failure from the part overload has its message traced and is then rethrown
                // with the original stack.
                SatisfyImports(part);
            }
            catch (Exception ex)
            {
                TraceHelper.WriteInfo("SatisfyImports; Exception : {0}", ex.Message);
                throw;
            }
        }

        public static void SatisfyImports(ComposablePart composablePart)
        {
            if (composablePart == null)
            {
                StringBuilder messageBuilder = new StringBuilder();
                messageBuilder.Append("The specified reference to a composable part is null.");
                throw new ArgumentNullException("composablePart", messageBuilder.ToString());
            }

            CompositionBatch compositionBatch = new CompositionBatch();
            compositionBatch.AddPart(composablePart);

            // A part that declares any export is rejected with ArgumentException. Composing it
            // would otherwise add its exports to the shared container.
            if (composablePart.ExportDefinitions.Any())
            {
                StringBuilder message = new StringBuilder();
                message.Append("Unable to satisfy imports associated with the specified ");
                message.Append("composable part, '");
                message.Append(composablePart.ToString());
                message.Append("', as it contains export definitions.");

                throw new ArgumentException(message.ToString(), "composablePart");
            }

            CompositionContainer container = null;

            // Gets the existing container or one built by CreateCompositionContainer. The out
            // value is used directly below.
            CompositionHost.TryGetOrCreateContainer(containerCreationDelegate,
                    out container);

            try
            {
                // Composing the one-part batch fills the instance's imports from exports found in
                // the catalog.
                container.Compose(compositionBatch);
            }
            catch (ReflectionTypeLoadException ex)
            {
                StringBuilder message = new StringBuilder();
                message.Append("Failed to load types associated with the specified ");
                message.Append("composable part, '");
                message.Append(composablePart.ToString());
                message.Append("'");

                if (ex.LoaderExceptions != null && ex.LoaderExceptions.Length > 0)
                {
                    message.Append(": ");

                    StringBuilder loaderExceptions = new StringBuilder();

                    foreach (Exception loaderEx in ex.LoaderExceptions)
                    {
                        if (loaderExceptions.Length > 0)
                        {
                            loaderExceptions.Append(", ");
                        }

                        loaderExceptions.Append("'");
                        loaderExceptions.Append(loaderEx.Message);
                        loaderExceptions.Append("'");
                    }

                    message.Append(loaderExceptions.ToString());
                }

                message.Append(".");

                throw new ArgumentException(message.ToString(), "composablePart", ex);
            }
            catch (Exception ex)
            {
                // Other failures go to ExceptionHelper.HandleException and are then rethrown, so
                // callers still see them.
                ExceptionHelper.HandleException(ex);
                throw;
            }
        }

        public static AggregateCatalog GetCatalog()
        {
            AggregateCatalog catalog = new AggregateCatalog();
            string mydirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            string mydlldirectory = string.Format("{0}{1}", mydirectory, @"\Extensions\");
            // The first catalog uses DirectoryCatalog's default *.dll pattern. The second one adds
            // executables, so exports defined in .exe assemblies are found too.
            catalog.Catalogs.Add(new DirectoryCatalog(mydirectory));
            catalog.Catalogs.Add(new DirectoryCatalog(mydirectory, "*.exe"));
            // The Extensions folder is added only if it exists, because DirectoryCatalog throws
            // for a missing directory.
            if (Directory.Exists(mydlldirectory))
                catalog.Catalogs.Add(new DirectoryCatalog(mydlldirectory));
            
            return catalog;
        }

        /// <summary>
        /// The container uses only the combined catalog, with no extra export providers.
        /// </summary>
        private static CompositionContainer CreateCompositionContainer() =>
            new CompositionContainer(GetCatalog(), new ExportProvider[0]);

        #endregion Methods
    }
}
