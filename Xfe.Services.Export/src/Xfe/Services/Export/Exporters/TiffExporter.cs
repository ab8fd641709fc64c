/*
 * Writes a source image to a destination path, either as an unchanged byte copy or re-encoded as
 * BMP, PNG or JPEG. Each path-based method first handles an existing destination: with overwrite
 * set it clears the read-only flag and deletes it, otherwise it returns without writing anything.
 * The path-based JPEG method opens the destination and delegates to the stream overload, which
 * turns the compression code into a quality level.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;

namespace Xfe.Services.Export.Exporters
{
    public class TiffExporter
    {
        public void ExportToTiff(string sourceFile, string destFile, bool overwrite = true)
        {
            if(File.Exists(destFile))
            {
                if (overwrite)
                {
                    FileInfo existing = new FileInfo(destFile);
                    // File.Delete fails on a read-only file, so the flag is cleared first.
                    existing.IsReadOnly = false;
                    File.Delete(destFile);
                }
                else
                    return;
            }

            // The bytes are copied as they are, with no conversion to TIFF, and the copy can carry
            // the source's read-only attribute, which the next lines clear.
            File.Copy(sourceFile, destFile, true);
            FileInfo copied = new FileInfo(destFile);
            copied.IsReadOnly = false;
        }


        public void ExportToBmp(string souceFile, string destFile, bool overwrite = true)
        {
            if (File.Exists(destFile))
            {
                if (overwrite)
                {
                    FileInfo existing = new FileInfo(destFile);
                    existing.IsReadOnly = false;
                    File.Delete(destFile);
                }
                else
                    return;
            }

            // Image.FromFile keeps the source file locked until the bitmap is disposed, so the
            // Dispose after saving releases it.
            Bitmap bmp = (Bitmap)Image.FromFile(souceFile);
            bmp.Save(destFile, ImageFormat.Bmp);
            bmp.Dispose();
            FileInfo written = new FileInfo(destFile);
            written.IsReadOnly = false;
        }

        public void ExportToPng(string souceFile, string destFile, bool overwrite = true)
        {
            if (File.Exists(destFile))
            {
                if (overwrite)
                {
                    FileInfo existing = new FileInfo(destFile);
                    existing.IsReadOnly = false;
                    File.Delete(destFile);
                }
                else
                    return;
            }

            Bitmap bmp = (Bitmap)Image.FromFile(souceFile);
            bmp.Save(destFile, ImageFormat.Png);
            bmp.Dispose();
            FileInfo written = new FileInfo(destFile);
            written.IsReadOnly = false;
        }


        public void ExportToJpeg(string souceFile, string destFile, System.Int32 compression, bool overwrite = true)
        {
            if (File.Exists(destFile))
            {
                if (overwrite)
                {
                    FileInfo existing = new FileInfo(destFile);
                    existing.IsReadOnly = false;
                    File.Delete(destFile);
                }
                else
                    return;
            }

            // FileMode.Create creates or truncates the file, and the using block closes it once
            // the stream overload has written the encoded image.
            using (Stream destStream = File.Open(destFile, FileMode.Create, FileAccess.Write))
            {
                this.ExportToJpeg(souceFile, destStream, compression);
            }
        }

        /// <summary>
        /// The caller owns the stream, which stays open here, so several images could be written to
        /// streams the caller manages.
        /// </summary>
        public void ExportToJpeg(string souceFile, Stream destStream, System.Int32 compression)
        {
            using (Bitmap bmp = (Bitmap)Image.FromFile(souceFile))
            {
                // Code 0 saves with the encoder's default quality and no parameters.
                if (compression == 0)
                {
                    bmp.Save(destStream, ImageFormat.Jpeg);
                    bmp.Dispose();
                }
                else
                {
                    // Create an ImageCodecInfo.
                    System.Drawing.Imaging.ImageCodecInfo
                        jgpEncoder = (from x in System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders()
                                      where x.FormatID == ImageFormat.Jpeg.Guid
                                      select x).First();

                    System.Drawing.Imaging.Encoder
                        encoder = System.Drawing.Imaging.Encoder.Quality;

                    // Create the EncoderParameters.
                    System.Drawing.Imaging.EncoderParameters encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                    long compressionLevel;

                    // Code 2 gives quality 45 and code 1 gives 60; any other nonzero value, such
                    // as 3 or -1, falls to 20, so higher codes do not mean stronger compression.
                    switch(compression)
                    {
                        case 2:
                            compressionLevel = 45;
                            break;
                        case 1:
                            compressionLevel = 60;
                        break;
                        default:
                            compressionLevel = 20;
                        break;
                    }

                    System.Drawing.Imaging.EncoderParameter encoderParameter = new System.Drawing.Imaging.EncoderParameter(encoder, compressionLevel);
                    // The single slot matches the count of one passed to EncoderParameters.
                    encoderParameters.Param[0] = encoderParameter;

                    // Save 
                    bmp.Save(destStream, jgpEncoder, encoderParameters);
                }
            }
        }
    }
}
