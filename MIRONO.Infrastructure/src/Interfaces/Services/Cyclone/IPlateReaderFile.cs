/*
 * Describes a plate reader file: its name, path, file type, icon source, and fluorescent and
 * clumpy switches. GetColumn and GetRow each return a string.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IPlateReaderFile
    {
        string Name { get; set; }
        string FilePath { get; set; }
        bool IsFluorescent { get; set; }
        bool IsClumpy { get; set; }

        /// <summary>
        /// The modified date is kept as a string, not a DateTime, so any sorting or comparison has
        /// to parse it first.
        /// </summary>
        string ModifiedDate { get; set; }
        string FileType { get; set; }
        string IconSource { get; set; }
        string GetColumn();
        string GetRow();
    }
}
