using System;
using System.Xml.Serialization;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>A key and value that the XmlSerializer can write and read (KeyValuePair's are read-only).</summary>
    [Serializable]
    [XmlType(TypeName = "XfeKeyValuePair")]
    public struct XfeKeyValuePair<TKey, TValue>
    {
        public XfeKeyValuePair(TKey key, TValue value) : this()
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
