/*
 * Holds a configuration file as its bare file name and raw bytes, read whole from disk.
 */
using System.IO;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay
{
    public class ConfigurationFile : IConfigurationFile
    {
        public string FileName { get; set; }

        public byte[] Contents { get; set; }

        public static ConfigurationFile LoadFromDisk(string fileName)
        {
            // FileName drops the directory part of the path, while Contents holds the entire file
            // in memory.
            return new ConfigurationFile
            {
                FileName = Path.GetFileName(fileName),
                Contents = File.ReadAllBytes(fileName)
            };
        }
    }
}
