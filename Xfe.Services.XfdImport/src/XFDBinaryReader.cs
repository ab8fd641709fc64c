/*
 * Extends BinaryReader with XFD-specific reads: booleans stored as four-byte integers,
 * length-checked arrays of 4-byte values, and fixed-width character fields trimmed at their first
 * NUL.
 */
using System;
using System.IO;

namespace Xfe.Services.XfdImport
{
    public class XFDBinaryReader : BinaryReader
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="str"></param>
        public XFDBinaryReader(Stream str)
            : base(str)
        {
        }

        /// <summary>
        /// A stored value of zero is false, and any other value is true.
        /// </summary>
        public bool ReadBOOL()
        {
            if (ReadInt32() == (int)0) return false; else return true;
        }

        /// <summary>
        /// Rejects negative sizes and, on seekable streams, sizes larger than the remaining bytes
        /// divided by bytesPerItem.
        /// </summary>
        private void CheckCount(long count, long bytesPerItem)
        {
            if (count < 0)
                throw new InvalidDataException("Negative item count in XFD file.");
            var stream = BaseStream;
            if (stream.CanSeek && count > (stream.Length - stream.Position) / bytesPerItem)
                throw new EndOfStreamException("Item count exceeds the remaining XFD file data.");
        }

        /// <summary>
        /// Reads 4-byte integers and widens each to long, so the file still holds 4 bytes per
        /// element.
        /// </summary>
        public long[] ReadLongArray(long size)
        {
            CheckCount(size, 4);
            long[] x = new long[size];
            for (int i = 0; i < size; ++i)
            {
                x[i] = (long)ReadInt32();
            }
            return x;
        }

        public bool[] ReadBOOLArray(long size)
        {
            CheckCount(size, 4);
            bool[] x = new bool[size];
            for (int i = 0; i < size; ++i)
            {
                x[i] = ReadBOOL();
            }
            return x;
        }

        public float[] ReadFloatArray(long size)
        {
            CheckCount(size, 4);
            float[] x = new float[size];
            for (int i = 0; i < size; ++i)
            {
                x[i] = ReadSingle();
            }
            return x;
        }

        /// <summary>
        /// Cuts a fixed-width field at its first NUL. With no NUL the whole array becomes the
        /// string, and a NUL at index 0 gives String.Empty. For example, a, b, NUL, c yields "ab".
        /// </summary>
        public static string NullTrimmed(char[] original)
        {
            var location = -1;
            for (int index = 0; index < original.Length && location == -1; ++index)
            {
                if (original[index] == 0)
                {
                    location = index;
                }
            }
            if (location == -1)
            {
                return new string(original);
            }
            else if (location == 0)
            {
                return String.Empty;
            }
            else
            {
                return new string(original, 0, location);
            }
        }
    }
}
