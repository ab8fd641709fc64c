/*
 * Wraps a result-type enum value and derives a display Name and a readable Description from it.
 * Result stays settable after construction, so one instance can be switched between types and both
 * texts follow on the next read.
 */
using System.ComponentModel;
using System.Windows;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Infrastructure.Model
{
    public class DataResultType
    {
        public enum ResultType
        {
            Level,
            PPRate,
            Private,
            Rate,
            Unknown
        }

        public DataResultType(ResultType type)
        {
            Result = type;
        }

        public string Name
        {
            get
            {
                // Name is the enum member's identifier, so PPRate gives "PPRate". An integer cast
                // into ResultType that matches no member gives its number as text.
                return Result.ToString();
            }
        }

        public string Description
        {
            get
            {
                string description = string.Empty;
                switch (Result)
                {
                    case ResultType.Unknown:
                        description = "Unknown result type";
                        break;
                    case ResultType.Private:
                        description = "Private result type";
                        break;
                    case ResultType.Level:
                        description = "Level result type";
                        break;
                    case ResultType.Rate:
                        description = "Rate result type";
                        break;
                    case ResultType.PPRate:
                        description = "PPRate result type";
                        break;
                    // Only an integer cast into ResultType that matches no member reaches this
                    // branch, and it gets the same text as Unknown.
                    default:
                        description = "Unknown result type";
                        break;
                }
                return description;

            }
        }

        public ResultType Result { get; set; }
    }
}
