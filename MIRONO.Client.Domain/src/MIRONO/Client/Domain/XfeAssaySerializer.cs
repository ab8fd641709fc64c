/*
 * Saves and loads assays as zip archives. The assay XML goes into a __ASSAYDATA__ entry, and a
 * non-empty audit trail is AES-encrypted into __AUDITTRAIL__, with its IV in __IV__ and the key
 * taken from the assay's AuditGuid. Serialize writes the XML first and then reopens the same
 * stream to add the audit entries, so the stream must be seekable, readable and writable.
 * Deserialize first checks for an older gzip-compressed XML file and otherwise searches the zip
 * for the data entry. Loading and cloning both rebuild TimeStamps from TimeStampsMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Client.Domain
{
    public class XfeAssaySerializer
    {
        /// <summary>
        /// Built once and shared, because creating an XmlSerializer generates code for the type.
        /// All reading, writing and cloning go through these two instances.
        /// </summary>
        public static readonly XmlSerializer SerializerObj = new XmlSerializer(typeof(XfeAssay));
        public static readonly XmlSerializer AuditSerializerObj = new XmlSerializer(typeof(List<AuditTrailEntry>));
        public const string AssayDataEntryName = "__ASSAYDATA__";
        public const string AuditTrailEntryName = "__AUDITTRAIL__";
        public const string AuditTrailAESIVEntryName = "__IV__";

        /// <summary>
        /// Extensions skipped in the first search for assay data. Entry names are upper-cased with
        /// ToUpperInvariant before the lookup, so photo.jpg matches .JPG.
        /// </summary>
        private static readonly string[] IgnorableExtensions =
        {
            ".JPG",
            ".XML",
            ".PNG",
            ".BMP",
            ".GIF",
            ".JPEG",
            ".TIF",
            ".TIFF"
        };

        /// <summary>
        /// Returns the ProductVersion of the process's entry assembly file, not of this library.
        /// </summary>
        public static string GetVersionStamp()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// Writes the assay into the stream as a zip. It replaces the data entry, and the audit
        /// entries when there is a trail, and keeps any other entries already in the archive. The
        /// XML is built in memory first, so a serializer failure leaves the stream untouched.
        /// </summary>
        public static void Serialize(Stream stream, IXfeAssay assay)
        {
            // serialize the assay object to XML
            byte[] arrXfe;
            using (var ms = new MemoryStream())
            {
                try
                {
                    TraceHelper.WriteInfo("Serialize; ");
                    SerializerObj.Serialize(ms, assay);
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteInfo("Serialize; Exception in Serialize " + ex.Message);
                    throw;
                }
                arrXfe = ms.ToArray();

                // if the file we are saving was opened from a file (is an assay file already), we need to
                // truncate the file - otherwise we end up saving the new file after the old one
                if (IsAssayFile(stream))
                {
                    // IsAssayFile leaves the position at 0, so SetLength(0) drops the whole gzip
                    // file and the zip is built from an empty stream. A stream that is already a
                    // zip is updated in place.
                    stream.SetLength(0);
                    stream.Flush();
                }

                // write out a folder-based assay
                try
                {
                    TraceHelper.WriteInfo("Serialize; Calling WriteAssayFolder");
                    // WriteAssayFolder disposes its archive, which writes the central directory
                    // before the audit step reopens the stream.
                    WriteAssayFolder(stream, arrXfe, assay.FileName);
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteInfo("Serialize; Exception in WriteAssayFolder " + ex.Message);
                    throw;
                }
            }

            var asy = assay as XfeAssay;
            // Runs only for an XfeAssay with audit entries; a plain IXfeAssay gives null here, and
            // null > 0 is false. When skipped, audit entries already in the archive stay as they
            // are.
            if (asy?.AuditTrail.Count > 0)
            {
                using (var aesProv = new AesCryptoServiceProvider())
                {
                    // A fresh random 16-byte IV is made on each save and stored in plain form in
                    // __IV__, so loading can rebuild the decryptor.
                    aesProv.GenerateIV();
                    var arrIv = aesProv.IV;
                    // Guid.ToByteArray gives 16 bytes, so this is a 128-bit AES key. Loading
                    // derives the same key from the deserialized AuditGuid.
                    aesProv.Key = assay.AuditGuid.ToByteArray();
                    aesProv.Padding = PaddingMode.PKCS7;
                    ICryptoTransform transform = aesProv.CreateEncryptor(aesProv.Key, aesProv.IV);
                    // leaveOpen keeps the stream usable for the final Flush. Same-named entries
                    // are deleted before each CreateEntry because a zip can hold two entries with
                    // one name.
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
                    {
                        // Write out the IV in a non xxx.XML file since we don't want the C# deserializer to get confused
                        archive.Entries.FirstOrDefault(x => string.CompareOrdinal(x.Name, AuditTrailAESIVEntryName) == 0)?.Delete();
                        using (Stream x = archive.CreateEntry(AuditTrailAESIVEntryName).Open())
                        {
                            x.Write(arrIv, 0, arrIv.Length);
                            x.Flush();
                        }
                        // Write out the encrypted audit trail
                        archive.Entries.FirstOrDefault(x => string.CompareOrdinal(x.Name, AuditTrailEntryName) == 0)?.Delete();
                        using (Stream x = archive.CreateEntry(AuditTrailEntryName).Open())
                        using (CryptoStream crStream = new CryptoStream(x, transform, CryptoStreamMode.Write))
                        {
                            // The final PKCS7-padded block is written when crStream is disposed at
                            // the end of this using, not by these Flush calls.
                            AuditSerializerObj.Serialize(crStream, asy.AuditTrail);
                            crStream.Flush();
                            x.Flush();
                        }
                    }
                }
            }
            stream.Flush();
        }

        /// <summary>
        /// Deletes the first entry that is named __ASSAYDATA__ or whose content starts like assay
        /// XML, then writes the array as a new __ASSAYDATA__ entry. Only one match is deleted, and
        /// the predicate opens each entry in turn until it finds one.
        /// </summary>
        private static void WriteAssayFolder(Stream stream, byte[] array, string filename)
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                archive.Entries.FirstOrDefault(x => string.CompareOrdinal(x.Name, AssayDataEntryName) == 0 || IsAssayEntry(x))?.Delete();
                using (Stream x = archive.CreateEntry(AssayDataEntryName).Open())
                {
                    x.Write(array, 0, array.Length);
                    x.Flush();
                }
            }
        }

        /// <summary>
        /// Returns the assay, or null if any step throws; the exception goes to
        /// ExceptionHelper.HandleException instead of to the caller. The gzip reader is tried
        /// first, and the zip reader runs when it gives no result.
        /// </summary>
        public static XfeAssay Deserialize(Stream fs)
        {
            XfeAssay assayObj = null;
            try
            {
                if (IsAssayFile(fs))
                {
                    assayObj = ReadAssayFile(fs);
                }

                if (assayObj == null)
                {
                    assayObj = ReadAssayFolder(fs);
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
                return null;
            }
            return assayObj;
        }

        /// <summary>
        /// Finds the data entry in up to three passes: by exact name ignoring case, then among
        /// entries with no extension or a non-ignorable one, then among all entries. A named entry
        /// whose content does not look like assay XML throws XfeFileCorruptException instead of
        /// falling back.
        /// </summary>
        private static XfeAssay ReadAssayFolder(Stream fs)
        {
            XfeAssay assayObj = null;
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry dataEntry = archive.Entries.FirstOrDefault(x => AssayDataEntryName.Equals(x.Name, StringComparison.OrdinalIgnoreCase));

                // The Assay Data entry was not found using its expected name. Search for other entries, but ignore any that are known to not be entries.
                if (dataEntry == null)
                {
                    // The loop does not stop at a match, so when several entries qualify the last
                    // one in archive order wins; the later pass behaves the same way.
                    foreach (ZipArchiveEntry archiveEntry in archive.Entries)
                    {
                        if (!Path.HasExtension(archiveEntry.Name) || 
                            Array.IndexOf(IgnorableExtensions, Path.GetExtension(archiveEntry.Name).ToUpperInvariant()) < 0)
                        {
                            if (IsAssayEntry(archiveEntry))
                            {
                                dataEntry = archiveEntry;
                            }
                        }
                    }
                }
                else
                {
                    // Ensure the Assay Data entry we found is actually an Assay Data entry.
                    if (!IsAssayEntry(dataEntry))
                    {
                        TraceHelper.WriteError("ReadAssayFolder; Found Assay Data entry, but it was not a valid entry.");
                        throw new XfeFileCorruptException();
                    }
                }

                // Reached only when the earlier search found nothing; this pass also admits .XML
                // and image entries.
                if (dataEntry == null)
                {
                    foreach (ZipArchiveEntry archiveEntry in archive.Entries)
                    {
                        if (IsAssayEntry(archiveEntry))
                        {
                            dataEntry = archiveEntry;
                        }
                    }
                }

                // We still can't find the assay data entry.
                if (dataEntry == null)
                {
                    TraceHelper.WriteError("ReadAssayFolder; Could not find Assay Data entry in file.");
                    throw new XfeFileCorruptException();
                }

                using (Stream d = dataEntry.Open())
                {
                    assayObj = null;
                    try
                    {
                        assayObj = (XfeAssay) SerializerObj.Deserialize(d);
                        // Every titration compound is enabled after loading, whatever was stored.
                        foreach (TitrateCompound titrationCompound in assayObj.TitrateCompounds)
                        {
                            titrationCompound.IsEnabled = true;
                        }
                        d.Close();
                    }
                    catch (Exception e)
                    {
                        // An exception during deserialization is rethrown. One thrown after the
                        // object exists, while enabling compounds or closing the entry, is logged
                        // and loading goes on.
                        if (assayObj == null)
                        {
                            throw;
                        }
                        TraceHelper.WriteWarning("ReadAssayFolder; Successfully deserialized assay, but encountered exception " + e.GetType().Name + " while extracting archive: " + e.Message + ". Moving along.");
                    }
                    foreach (PlateTickDataSet dataSet in assayObj.AssayDataSet.PlateTickDataSets)
                    {
                        foreach (var d1 in dataSet.AnalyteDataSetsByAnalyteName)
                        {
                            // Timestamps are rebuilt only when millisecond values exist and the
                            // TimeStamps list is empty, so lists that are already filled stay as
                            // they are.
                            if (d1.Value.TimeStampsMs.Count > 0 && d1.Value.TimeStamps.Count == 0)
                            {
                                d1.Value.FillTimeStamps();
                            }
                        }
                    }
                }

                ZipArchiveEntry auditEntry = archive.Entries.FirstOrDefault(x => AuditTrailEntryName.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                if (auditEntry == null)
                {
                    return assayObj;
                }

                ZipArchiveEntry ivEntry = archive.Entries.FirstOrDefault(x => AuditTrailAESIVEntryName.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                // A missing IV is logged, and the assay is returned without a decrypted audit
                // trail.
                if (ivEntry == null)
                {
                    TraceHelper.WriteError("ReadAssayFolder; Missing Encryption Initialization Vector. Audit Trail is lost.");
                }
                else
                {
                    byte[] arrIv = new byte[16];
                    using (Stream x = ivEntry.Open())
                    {
                        x.Read(arrIv, 0, 16);
                    }

                    using (AesCryptoServiceProvider aesProv = new AesCryptoServiceProvider())
                    {
                        // If AuditGuid differs from the one used when saving, decryption or
                        // parsing throws and Deserialize returns null.
                        aesProv.Key = assayObj.AuditGuid.ToByteArray();
                        aesProv.IV = arrIv;
                        aesProv.Padding = PaddingMode.PKCS7;
                        ICryptoTransform transform = aesProv.CreateDecryptor(aesProv.Key, aesProv.IV);
                        using (Stream x = auditEntry.Open())
                        using (CryptoStream crStream = new CryptoStream(x, transform, CryptoStreamMode.Read))
                        {
                            assayObj.AuditTrail = (List<AuditTrailEntry>) AuditSerializerObj.Deserialize(crStream);
                        }
                    }
                }
            }
            return assayObj;
        }

        /// <summary>
        /// Reads the older format, in which the whole stream is one gzip-compressed assay XML with
        /// no audit entries. The stream stays open afterwards.
        /// </summary>
        private static XfeAssay ReadAssayFile(Stream fs)
        {
            XfeAssay assayObj = null;
            fs.Seek(0, SeekOrigin.Begin);
            using (GZipStream zipStream = new GZipStream(fs, CompressionMode.Decompress, true))
            {
                zipStream.BaseStream.Seek(0, SeekOrigin.Begin);
                var assayXfe = (XfeAssay) SerializerObj.Deserialize(zipStream);

                foreach (PlateTickDataSet dataSet in assayXfe.AssayDataSet.PlateTickDataSets)
                {
                    foreach (var d in dataSet.AnalyteDataSetsByAnalyteName)
                    {
                        if (d.Value.TimeStampsMs.Count > 0 && d.Value.TimeStamps.Count == 0)
                        {
                            d.Value.FillTimeStamps();
                        }
                    }
                }
                assayObj = assayXfe;
            }
            return assayObj;
        }

        /// <summary>
        /// Decodes the first 64 bytes of the entry as UTF-8 and looks for "&lt;XfeAssay". The root
        /// tag must therefore start within those bytes, after any BOM and XML declaration.
        /// </summary>
        public static bool IsAssayEntry(ZipArchiveEntry entry)
        {
            using (Stream x = entry.Open())
            {
                byte[] arrXfeAssayTag = new byte[64];
                x.Read(arrXfeAssayTag, 0, 64);
                return Encoding.UTF8.GetString(arrXfeAssayTag).Contains("<XfeAssay");
            }
        }

        /// <summary>
        /// Reads the first four bytes little-endian; the result must equal 0x8B1F or 0x88B1F, whose
        /// low two bytes are the gzip magic 1F 8B. For example, bytes 1F 8B 08 00 give 0x00088B1F
        /// and pass. The first 64 decompressed bytes must then contain "&lt;XfeAssay". The position
        /// is reset to 0 before returning.
        /// </summary>
        public static bool IsAssayFile(Stream fs)
        {
            var isAssayFile = false;
            var arrHeader = new byte[4];
            // Per http://www.gzip.org/zlib/rfc-gzip.html#file-format
            // The first two bytes are magic for gzip
            fs.Seek(0, SeekOrigin.Begin);
            fs.Read(arrHeader, 0, 4);
            var gzipHeader = BitConverter.ToUInt32(arrHeader, 0);
            if (gzipHeader == 0x8b1f || gzipHeader == 0x88b1f)
            {
                fs.Seek(0, SeekOrigin.Begin);
                using (GZipStream strmGz = new GZipStream(fs, CompressionMode.Decompress, true))
                {
                    var arrXfeAssayTag = new byte[64];
                    strmGz.Read(arrXfeAssayTag, 0, 64);
                    isAssayFile = Encoding.UTF8.GetString(arrXfeAssayTag, 0, 64).Contains("<XfeAssay");
                }
            }
            fs.Seek(0, SeekOrigin.Begin);
            return isAssayFile;
        }

        /// <summary>
        /// Deep-copies the assay by writing it to XML in memory and reading it back, so only what
        /// XmlSerializer round-trips is copied. AuditTrail is then taken from the source when it is
        /// an XfeAssay and set to null otherwise.
        /// </summary>
        public static XfeAssay Clone(IXfeAssay assay)
        {
            XfeAssay clone;
            using (var ms = new MemoryStream())
            {
                SerializerObj.Serialize(ms, assay);
                using (var memStream = new MemoryStream(ms.ToArray()))
                {
                    clone = (XfeAssay) SerializerObj.Deserialize(memStream);
                }
            }
            clone.AuditTrail = (assay as XfeAssay)?.AuditTrail;
            // fill in the timestamps which are generated by the machine
            foreach (PlateTickDataSet dataSet in clone.AssayDataSet.PlateTickDataSets)
            {
                foreach (var d in dataSet.AnalyteDataSetsByAnalyteName)
                {
                    if (d.Value.TimeStampsMs.Count > 0 && d.Value.TimeStamps.Count == 0)
                    {
                        d.Value.FillTimeStamps();
                    }
                }
            }
            return clone;
        }
    }
}
