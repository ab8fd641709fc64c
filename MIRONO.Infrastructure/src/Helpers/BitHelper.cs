using System;

namespace ElvaVio.Util
{
    /// <summary>
    /// Splits and joins the bytes of the instrument's command and reply words. Words go out high byte
    /// first, so callers pass the low byte first when joining (MakeWord(lo, hi)).
    /// </summary>
    public static class BitHelper
    {
        public static byte LoByte(short value)
        {
            return (byte)(value & 0xFF);
        }

        public static byte HiByte(short value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        public static byte LoByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        public static byte HiByte(long value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Third byte (bits 16..23) of a three-byte value.
        /// </summary>
        public static byte HiByte2(long value)
        {
            return (byte)((value >> 16) & 0xFF);
        }

        public static short MakeWord(byte lo, byte hi)
        {
            return (short)((hi << 8) | lo);
        }

        /// <summary>
        /// Unsigned 16-bit value of the two bytes.
        /// </summary>
        public static long MakeLong(byte lo, byte hi)
        {
            return (long)((hi << 8) | lo);
        }

        /// <summary>
        /// Unsigned 24-bit value of the three bytes.
        /// </summary>
        public static long MakeLong(byte lo, byte mid, byte hi)
        {
            return (long)((hi << 16) | (mid << 8) | lo);
        }

        /// <summary>
        /// Signed 24-bit value of the three bytes.
        /// </summary>
        public static long MakeSignedLong(byte lo, byte mid, byte hi)
        {
            int value = (hi << 16) | (mid << 8) | lo;
            if ((value & 0x800000) != 0)
            {
                value -= 0x1000000;
            }
            return value;
        }

        public static bool IsBitSet(byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        public static byte SetBit(byte value, int bit, bool set)
        {
            return set ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
        }
    }
}
