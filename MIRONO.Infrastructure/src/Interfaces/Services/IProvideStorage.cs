/*
 * File access abstraction for compliance features, mirroring common System.IO operations over
 * string paths and exposing its own path separator.
 */
using System.IO;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IProvideStorage : IProvideComplianceFeatures
    {
        char PathSeparator { get; }
        Stream Open(string path, FileMode fmd, FileAccess fac, FileShare fsh);
        bool Exists(string path);
        void Copy(string infile, string outfile, bool overwrite);
        string ReadAllText(string path);
        StreamWriter AppendText(string path);
        void WriteAllText(string path, string content);
        void WriteAllBytes(string path, byte[] bytes);
        /// <summary>
        /// The pattern defaults to all files, and the search covers only the top directory unless
        /// another SearchOption is passed.
        /// </summary>
        string[] GetFiles(string path, string pattern = "*.*", SearchOption so = SearchOption.TopDirectoryOnly);
        bool IsReadOnly(string path);
        void Delete(string path);
    }
}
