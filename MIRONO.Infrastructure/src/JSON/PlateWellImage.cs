/*
 * Two data shapes for a well image. PlateWellImage carries display-ready state: a decoded
 * BitmapSource, a file path, header text, and Visibility values for the flag, import and
 * availability. EncodedWellImage keeps only plain fields: id, file name, image set, timestamp,
 * flag, cell count and import state. Neither class contains logic.
 */
namespace MIRONO.Infrastructure.JSON
{
    using System;
    using System.Windows;
    using System.Windows.Media.Imaging;

    using MIRONO.Client.Domain;

    public class PlateWellImage
    {
        public string Id { get; set; }

        public string FilePath { get; set; }

        public string FileName { get; set; }

        public string ImageSetName { get; set; }

        public DateTime ImageTimestamp { get; set; }

        public Flag Flag { get; set; }

        public Visibility FlagVisibility { get; set; }

        public string PlateName { get; set; }

        /// <summary>
        /// Nullable, so null means no count is present, which is distinct from a count of zero.
        /// </summary>
        public double? CellCount { get; set; }

        public BitmapSource Image { get; set; }

        public string ImageHeader { get; set; }

        public bool IsImported { get; set; }

        public Visibility ImportedVisibility { get; set; }

        public Visibility AvailableVisibility { get; set; }
    }

    public class EncodedWellImage
    {
        public string Id { get; set; }
        
        public string FileName { get; set; }

        public string ImageSetName { get; set; }

        public DateTime ImageTimestamp { get; set; }

        public Flag Flag { get; set; }

        public double? CellCount { get; set; }

        public bool IsImported { get; set; }
    }
}
