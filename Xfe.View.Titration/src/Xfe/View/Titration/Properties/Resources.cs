namespace Xfe.View.Titration.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The resources of the titration view, looked up by name: the report template (.docx) that
    /// Publish fills.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Xfe.View.Titration.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static byte[] Titration
        {
            get { return (byte[])ResourceManager.GetObject("Titration", Culture); }
        }
    }
}
