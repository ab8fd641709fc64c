// Test helper: System.Windows.Media.Color as the domain uses it (a colour of four bytes), for Mono runs only.
using System;

namespace System.Windows.Media
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

        public override bool Equals(object obj) => obj is Color && Equals((Color)obj);

        /// <summary>
        /// Packs the four bytes into one int: A=255, R=1, G=2, B=3 gives 0xFF010203. An alpha of
        /// 128 or more sets the sign bit. Equal colours give equal codes.
        /// </summary>
        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

        /// <summary>
        /// Alpha first: FromRgb(224, 255, 255) prints #FFE0FFFF.
        /// </summary>
        public override string ToString() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
    }
}
