/*
 * Turns the command-line arguments into viewer tiles. ProcessFileList decodes the four arguments,
 * deserializes the JSON image list, and passes each entry to CreateTile in list order. CreateTile
 * resolves the image's real file path and fills in its header, plate name and visibility fields.
 * It then loads the bitmap and appends the image to DisplayImages only if loading succeeded.
 * RootPath, PlateName and ImageTempFileDir are set by ProcessFileList and read by CreateTile, so
 * CreateTile depends on ProcessFileList having run first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.JSON;
using MIRONO.Infrastructure.Diagnostics;

namespace ImageViewer
{
    /// <summary>
    /// Builds the tile list for the viewer from the command-line arguments; DisplayImages holds
    /// only images whose file opened and decoded without an exception.
    /// </summary>
    public class ImageViewModel
    {
        #region Properties

        public ImageViewModel()
        {
            DisplayImages = new ObservableCollection<PlateWellImage>();
        }

        public ObservableCollection<PlateWellImage> DisplayImages { get; set; }

        public String RootPath { get; set; }
        public String ImageTempFileDir { get; set; }

        public String PlateName { get; set; }

        public bool IsTempFile { get; set; }

        #endregion

        #region Methods

        // args[0] - Absolute shared directory at which the root folder of all the images are located, if any
        // args[1] - Name of plate the images are of
        // args[2] - JSON serialized object containing all the well images
        // args[3] - Path of temp directory on local machine
        public void ProcessFileList(String[] args)
        {
            // Each argument arrives with "_^_" in place of spaces, and the JSON also has "^*^" in
            // place of double quotes; for example "My_^_Plate" becomes "My Plate".
            this.RootPath = args[0].Replace("_^_", " ");
            this.PlateName = args[1].Replace("_^_", " ");
            String jsonFileList = args[2].Replace("_^_", " ").Replace("^*^", "\"");
            this.ImageTempFileDir = args[3].Replace("_^_", " ");

            // A null or malformed JSON argument makes this line or the loop below throw before any
            // tile is created.
            List<PlateWellImage> imageFileList = JsonConvert.DeserializeObject<List<PlateWellImage>>(jsonFileList);
            foreach (PlateWellImage image in imageFileList)
            {
                CreateTile(image);
            }
        }

        public void CreateTile(PlateWellImage image)
        {
            
            // IsTempFile is shared instance state, so it is reset for every image; the finally
            // block below reads it to decide whether to delete the file.
            this.IsTempFile = false;

            String imageFile = Path.GetFileName(image.FileName);

            // A RootPath of "crosspath" means FileName is already a full path; the image counts as
            // a temp file only if that path lies under a fixed subfolder of the system temp path.
            if (this.RootPath == "crosspath")
            {
                image.FilePath = image.FileName;

                String os_crosspath_to_temp = Path.Combine(Path.GetTempPath(), "Vortex");
                if (image.FilePath.Contains(os_crosspath_to_temp))
                    this.IsTempFile = true;
            }
            else if (image.FileName.Contains("%_TEMP_%"))
            {
                this.IsTempFile = true;

                // Only the last directory name is kept and moved under ImageTempFileDir;
                // "%_TEMP_%\abc\img1.tif" becomes ImageTempFileDir\abc\img1.tif.
                String[] dirs = Path.GetDirectoryName(image.FileName).Split(Path.DirectorySeparatorChar);
                int j = dirs.Length;
                String tempDir = dirs[j - 1];

                image.FilePath = Path.Combine(this.ImageTempFileDir, tempDir, imageFile);
            }
            else
            {
                image.FilePath = Path.Combine(this.RootPath, image.FileName);
            }
            // FileName is shortened to the bare name only after FilePath has been built from the
            // original value.
            image.FileName = imageFile;
            image.ImageHeader = image.Id + "    " + image.ImageSetName;
            image.PlateName = this.PlateName;

            if (image.Flag == Flag.Flagged)
                image.FlagVisibility = Visibility.Visible;
            else
                image.FlagVisibility = Visibility.Collapsed;

            if (image.IsImported)
            {
                image.ImportedVisibility = Visibility.Visible;
                image.AvailableVisibility = Visibility.Collapsed;
            }
            else
            {
                image.ImportedVisibility = Visibility.Collapsed;
                image.AvailableVisibility = Visibility.Visible;
            }


            BitmapImage bitmapImage = new BitmapImage();
            FileStream fs = null;

            try
            {
                fs = File.OpenRead(image.FilePath);

                bitmapImage.BeginInit();
                // OnLoad, set below, replaces this value; OnLoad makes EndInit read the whole
                // stream, which is why the finally block can dispose it straight away.
                bitmapImage.CacheOption = BitmapCacheOption.None;
                bitmapImage.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                // Decoding to a width of 2000 pixels lowers memory use for large images; the
                // height is scaled to keep the aspect ratio.
                bitmapImage.DecodePixelWidth = 2000;

                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = fs;
                bitmapImage.EndInit();
            }
            catch (Exception e)
            {
                // If opening or decoding fails, the error is reported and the image is dropped
                // from DisplayImages rather than shown blank.
                ExceptionHelper.HandleException(e);
                bitmapImage = null;
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();

                // Temp files are deleted whether or not decoding succeeded, but only when the path
                // contains the local AppData temp folder.
                if (this.IsTempFile)
                {
                    if (image.FilePath.Contains(@"AppData\Local\Temp"))
                        File.Delete(image.FilePath);
                }
            }

            if (bitmapImage != null)
            {
                image.Image = bitmapImage;

                this.DisplayImages.Add(image); 
            }
        }

        #endregion
    }
}
