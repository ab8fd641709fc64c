// The part's resources: the screening report template (Screening.docx, embedded beside this file) in its plainest form.
namespace Mirono.View.Screening.Properties
{
    using System.IO;

    internal static class Resources
    {
        /// <summary>
        /// The report template: the view's settings as {fields} and the pictures the view draws
        /// (kinetic, bar, group, HeatPlate).
        /// </summary>
        internal static byte[] Screening
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Mirono.View.Screening.Properties.Screening.docx"))
                using (var data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    return data.ToArray();
                }
            }
        }
    }
}
