/*
 * Reads the cell description block of an XFD file. It starts with a header holding size, version
 * and cell count, followed by one fixed-layout record per cell and, for versions above 1, a list
 * of cell layout entries. Fields that older versions stored in other shapes are still read, to
 * keep the stream aligned, and are replaced by default values. Layout entries can point back into
 * the cell records by index, so the cell records must be read first, and that index is
 * range-checked before use.
 */
using System;
using System.IO;

namespace Xfe.Services.XfdImport
{
    public class XFDCellInfo
    {
        /// <summary>
        /// One entry per cell record. Layout entries refer to it by clCellIndex.
        /// </summary>
        public CellInfoData[] m_vCellInfo;
        /// <summary>
        /// Allocated and given defaults by Initialize, then filled field by field from the file.
        /// </summary>
        public CellLayoutInfo[] m_vCellLayout;

        public void Import(XFDBinaryReader Reader)
        {
            // The header is read in the order size, version, then cell count.
            var size = Reader.ReadInt32();
            double version = Reader.ReadDouble();
            var NumWells = Reader.ReadInt32();

            CheckCount(Reader, NumWells, 1);
            m_vCellInfo = new CellInfoData[NumWells];
            for (int i = 0; i < NumWells; ++i)
            {
                // Every text field is a fixed 256-character block cut at its first NUL.
                var cellString = new Char[256];
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciType = XFDBinaryReader.NullTrimmed(cellString);
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciSource = XFDBinaryReader.NullTrimmed(cellString);
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciLot = XFDBinaryReader.NullTrimmed(cellString);
                // Above 1.5, passage and seeding are floats. Above 1.1 up to 1.5, two ints are
                // read and discarded and neither field is set. At or below 1.1, two 256-character
                // strings are skipped and both fields are set to 0.
                if (version > 1.1)
                {
                    if (version > 1.5)
                    {
                        m_vCellInfo[i].m_ciPassage = Reader.ReadSingle();
                        m_vCellInfo[i].m_ciSeeding = Reader.ReadSingle();
                    }
                    else
                    {
                        Reader.ReadInt32();
                        Reader.ReadInt32();
                    }
                }
                else
                {
                    Reader.ReadChars(256);     // Previously m_ciPassage Used To Have A Number Of Char's For The Initial Passage Number.
                    Reader.ReadChars(256);     // Previously m_ciSeeding Used To Have string For The Original Seeding Density Of A Well.
                    m_vCellInfo[i].m_ciPassage = 0;
                    m_vCellInfo[i].m_ciSeeding = 0;
                }
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciCultureTech = XFDBinaryReader.NullTrimmed(cellString);
                // Culture size is an int above 1.1. Older files hold a 256-character string here,
                // which is skipped.
                if (version > 1.1)
                {
                    m_vCellInfo[i].m_ciCultureSize = Reader.ReadInt32();
                }
                else
                {
                    Reader.ReadChars(256);     // Previously m_ciCultureSize Used To Have A String For The ml's Of Cell Culture We Seeded Our Wells With.
                }
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciProtocol = XFDBinaryReader.NullTrimmed(cellString);
                cellString.Initialize();
                cellString = Reader.ReadChars(256);
                m_vCellInfo[i].m_ciProtocolLocation = XFDBinaryReader.NullTrimmed(cellString);
                m_vCellInfo[i].m_ciPurchaseDate = Reader.ReadDouble();
                m_vCellInfo[i].m_ciActivationDate = Reader.ReadDouble();
                // Files at or below 1.4 get -1 as the culture media index.
                if (version > 1.4)
                {
                    m_vCellInfo[i].m_ciCultureMediaIndex = Reader.ReadInt32();
                }
                else
                {
                    m_vCellInfo[i].m_ciCultureMediaIndex = -1;
                }
            }

            // Layout entries exist only above version 1. Each one is at least a 4-byte index,
            // hence the bound of 4 in the count check.
            if (version > 1)
            {
                long numCellLayoutInfo = Reader.ReadInt32();
                CheckCount(Reader, numCellLayoutInfo, 4);
                // Must run before the loop, because it allocates the array the loop writes into.
                Initialize(numCellLayoutInfo);
                for (var i = 0; i < numCellLayoutInfo; ++i)
                {
                    m_vCellLayout[i].clCellIndex = Reader.ReadInt32();
                    // Count format by version. Above 1.1 and below 1.3 there is one int estimate,
                    // copied into the actual count, and seeding comes from the referenced cell.
                    // From 1.3 to 1.6 there are three ints: seeding, estimate, actual. Above 1.6
                    // the same three are floats. At or below 1.1 there are no counts, so both are
                    // 0 and seeding again comes from the cell.
                    if (version > 1.1)
                    {
                        if (version < 1.3)
                        {
                            var estcount = Reader.ReadInt32();
                            m_vCellLayout[i].clCellEstCount = estcount;
                            m_vCellLayout[i].clCellActCount = m_vCellLayout[i].clCellEstCount;
                            // The index is validated first, so a bad value surfaces as
                            // InvalidDataException rather than an index-out-of-range error.
                            CheckCellIndex(m_vCellLayout[i].clCellIndex);
                            m_vCellLayout[i].clCellSeedingCount = m_vCellInfo[m_vCellLayout[i].clCellIndex].m_ciSeeding;
                        }
                        else if (version <= 1.6)
                        {
                            var seedcount = Reader.ReadInt32();
                            m_vCellLayout[i].clCellSeedingCount = seedcount;
                            seedcount = Reader.ReadInt32();
                            m_vCellLayout[i].clCellEstCount = seedcount;
                            seedcount = Reader.ReadInt32();
                            m_vCellLayout[i].clCellActCount = seedcount;
                        }
                        else
                        {
                            m_vCellLayout[i].clCellSeedingCount = Reader.ReadSingle();
                            m_vCellLayout[i].clCellEstCount = Reader.ReadSingle();
                            m_vCellLayout[i].clCellActCount = Reader.ReadSingle();
                        }
                    }
                    else
                    {
                        m_vCellLayout[i].clCellEstCount = 0;
                        m_vCellLayout[i].clCellActCount = 0;
                        CheckCellIndex(m_vCellLayout[i].clCellIndex);
                        m_vCellLayout[i].clCellSeedingCount = m_vCellInfo[m_vCellLayout[i].clCellIndex].m_ciSeeding;
                    }
                }
            }

        }
        /// <summary>
        /// Rejects negative counts and, on seekable streams, counts above the remaining bytes
        /// divided by minBytesPerItem. For example, 40 bytes left with a minimum of 4 allow at most
        /// 10 items.
        /// </summary>
        private static void CheckCount(XFDBinaryReader reader, long count, long minBytesPerItem)
        {
            if (count < 0)
                throw new InvalidDataException("Negative item count in XFD file.");
            var stream = reader.BaseStream;
            if (stream.CanSeek && count > (stream.Length - stream.Position) / minBytesPerItem)
                throw new EndOfStreamException("Item count exceeds the remaining XFD file data.");
        }

        /// <summary>
        /// Valid indices run from 0 to m_vCellInfo.Length - 1. With no cell records, every index is
        /// rejected.
        /// </summary>
        private void CheckCellIndex(long cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= m_vCellInfo.Length)
                throw new InvalidDataException("Cell layout refers to an unknown cell index in XFD file.");
        }

        /// <summary>
        /// Defaults each entry to index -1, seeding -1.0 and both counts 0 before the file values
        /// are read.
        /// </summary>
        private void Initialize(long NumWells)
        {
            m_vCellLayout = new CellLayoutInfo[NumWells];
            for (int i = 0; i < NumWells; ++i)
            {
                m_vCellLayout[i].clCellIndex = -1;
                m_vCellLayout[i].clCellSeedingCount = -1.0f;
                m_vCellLayout[i].clCellEstCount = 0;
                m_vCellLayout[i].clCellActCount = 0;
            }
        }
    }
}
