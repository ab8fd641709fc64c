using System;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>A four-part version number that the XmlSerializer can write and read.</summary>
    [Serializable]
    public class SerializableVersion : IComparable<SerializableVersion>
    {
        public SerializableVersion()
        {
        }

        public SerializableVersion(int major, int minor, int build, int revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        public int Major { get; set; }

        public int Minor { get; set; }

        public int Build { get; set; }

        public int Revision { get; set; }

        public Version ToVersion() => new Version(Major, Minor, Math.Max(Build, 0), Math.Max(Revision, 0));

        public int CompareTo(SerializableVersion other) => other == null ? 1 : ToVersion().CompareTo(other.ToVersion());

        public static bool operator <(SerializableVersion left, SerializableVersion right) => Compare(left, right) < 0;

        public static bool operator >(SerializableVersion left, SerializableVersion right) => Compare(left, right) > 0;

        private static int Compare(SerializableVersion left, SerializableVersion right) => left == null ? (right == null ? 0 : -1) : left.CompareTo(right);

        public override string ToString() => string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
    }
}
