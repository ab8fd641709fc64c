/*
 * Describes a plate reader file and derives its kind and well position from its path and name. The
 * path constructor fills in the name, the file type and the icon source, and records a modified
 * stamp. GetFileType maps an extension to one of the three type constants. GetColumn and GetRow
 * read the well position from the leading characters of Name.
 */
namespace MIRONO.Infrastructure.Model.Cyclone
{
    using System.IO;

    using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

    public class PlateReaderFile : IPlateReaderFile
    {
        public string Name { get; set; }

        public string FilePath { get; set; }

        public string ModifiedDate { get; set; }

        public string FileType { get; set; }

        public string IconSource { get; set; }

        public bool IsFluorescent { get; set; }

        public bool IsClumpy { get; set; }

        public const string Protocol = "Protocol";

        public const string Experiment = "Experiment";

        public const string Image = "Image";

        public PlateReaderFile()
        {
        }

        public PlateReaderFile(string path, bool isfluorescent, bool isclumpy)
        {
            FilePath = path;
            // Path.GetExtension keeps the leading dot, which matches the forms GetFileType
            // compares against. An unrecognized extension leaves FileType empty.
            FileType = GetFileType(Path.GetExtension(path));
            IsFluorescent = isfluorescent;
            IsClumpy = isclumpy;

            this.Name = Path.GetFileName(path);
            this.IconSource = path;
            // This is the time the object was constructed, formatted with the current culture; it
            // is not the file's modification time on disk.
            this.ModifiedDate = System.DateTime.Now.ToString();
        }

        public static string GetFileType(string ext)
        {
            string fileType = string.Empty;
            // The comparison is case-sensitive, so ".TIF" is not recognized.
            if (ext == ".xpt")
                fileType = PlateReaderFile.Experiment;
            else if (ext == ".prt")
                fileType = PlateReaderFile.Protocol;
            else if (ext == ".tif")
                fileType = PlateReaderFile.Image;

            return fileType;
        }

        /// <summary>
        /// Returns one or two characters after the row letter, depending on where the underscore
        /// falls.
        /// </summary>
        public string GetColumn()
        {
            string col = string.Empty;
            if (string.IsNullOrEmpty(this.Name)) return col;
            if (this.Name.Length < 8) return col;
            // For A1_x.tif, index 2 is an underscore, so the column is 1. For A12_x.tif, index 2
            // is a 2, so the column is 12. A name shorter than 8 characters returns empty.
            if (this.Name[2] == '_')
                col = this.Name.Substring(1,1);
            else
                col = this.Name.Substring(1,2);

            return col;
        }

        public string GetRow()
        {
            string row = string.Empty;
            if (string.IsNullOrEmpty(this.Name)) return row;
            if (this.Name.Length < 6) return row;
            // The row is the first character, for example B from B3_x.tif. The minimum length here
            // is 6 rather than the 8 GetColumn uses, so a name of 6 or 7 characters yields a row
            // but no column.
            row = this.Name.Substring(0,1);
            return row;
        }
    }
}
