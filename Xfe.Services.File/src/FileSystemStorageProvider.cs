// implementation of the FileSystemStorageProvider.cs class

using System;
using System.ComponentModel.Composition;
using System.IO;

namespace Xfe.Services.File
{
    using MIRONO.Client.Domain;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces.Services;

    /// <summary>
    /// Exported as the file-system compliance provider; being shared, one instance serves every
    /// consumer.
    /// </summary>
    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.FileSystem)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class FileSystemStorageProvider : IProvideStorage, IProvideComplianceFeatures
    {
        #region Indexers

        /// <summary>
        /// Gets a value indicating whether the given file exists.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// True if file exists otherwise false.
        /// </returns>
        public bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Get the PathSeparator.
        /// </summary>
        public char PathSeparator
        {
            get
            {
                return Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Creates or opens a file for read or write operations depending on the given arguments.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="fmd">
        /// The file open mode.
        /// </param>
        /// <param name="fac">
        /// The file access mode.
        /// </param>
        /// <param name="fsh">
        /// The file share mode.
        /// </param>
        /// <returns>
        /// A new FileStream object that represents the opened stream.
        /// </returns>
        public Stream Open(string path, FileMode fmd, FileAccess fac, FileShare fsh)
        {
            // The requested share mode is ignored and ReadWrite is always used, so other handles
            // can keep reading and writing the same file.
            try
            {
                return System.IO.File.Open(path, fmd, fac, FileShare.ReadWrite);
            }
            catch (UnauthorizedAccessException)
            {
                // When the requested access is refused, this falls back to opening read-only for
                // an existing file; if the file does not exist, this call throws.
                return System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
        }

        /// <summary>
        /// Copies an existing file to a new file.
        /// </summary>
        /// <param name="infile">
        /// The infile.
        /// </param>
        /// <param name="outfile">
        /// The outfile.
        /// </param>
        /// <param name="overwrite">
        /// The overwrite.
        /// </param>
        public void Copy(string infile, string outfile, bool overwrite = true)
        {
            // Overwrites an existing target by default.
            System.IO.File.Copy(infile, outfile, overwrite);
        }

        /// <summary>
        /// Opens a text file, reads all the text in the file into a string, and then closes the file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// A string containing all the text in the file.
        /// </returns>
        public string ReadAllText(string path)
        {
            return System.IO.File.ReadAllText(path);
        }

        /// <summary>
        /// Creates a new file, writes the specified string to the file, and then closes the file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="content">
        /// The content.
        /// </param>
        public void WriteAllText(string path, string content)
        {
            System.IO.File.WriteAllText(path, content);
        }

        /// <summary>
        /// Creates a new file, writes the specified bytes to the file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="bytes">
        /// The bytes.
        /// </param>
        public void WriteAllBytes(string path, byte[] bytes)
        {
            System.IO.File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Creates a System.IO.StreamWriter that appends UTF-8 encoded text to an existing file.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// A stream writer that appends UTF-8 encoded text to the specified file or to a new file.
        /// </returns>
        public StreamWriter AppendText(string path)
        {
            return System.IO.File.AppendText(path);
        }

        /// <summary>
        /// Returns the names of files in a specified directory that match the specified
        /// search pattern and option or the names of files in a directory that match.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="pattern">
        /// The pattern.
        /// </param>
        /// <param name="so">
        /// The search option.
        /// </param>
        /// <returns>
        /// The files.
        /// </returns>
        public string[] GetFiles(string path, string pattern = "*.*", SearchOption so = SearchOption.TopDirectoryOnly)
        {
            // With the defaults, e.g. GetFiles("C:\\data") returns every file in that folder but
            // none in subfolders.
            return Directory.GetFiles(path, pattern, so);
        }

        /// <summary>
        /// Gets a value indicating whether the given file is read only.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// True if file is read-only, otherwise false.
        /// </returns>
        public bool IsReadOnly(string path)
        {
            // A missing file is reported as not read-only rather than raising an error.
            if (!System.IO.File.Exists(path))
            {
                return false;
            }

            // Create a new FileInfo object.
            var fInfo = new FileInfo(path);

            return fInfo.IsReadOnly;
        }

        /// <summary>
        /// Deletes the specified file. An exception is not thrown if the specified file does not exist.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        public void Delete(string path)
        {
            System.IO.File.Delete(path);
        }
        #endregion
    }
}
