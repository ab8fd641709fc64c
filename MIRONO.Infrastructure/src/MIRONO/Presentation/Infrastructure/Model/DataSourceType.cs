/*
 * Wraps a source-type enum value (well, group or unknown) and derives a display Name and a
 * Description from it. Source can be reassigned after construction, and both texts are recomputed
 * on each read.
 */
using System.ComponentModel;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Infrastructure.Model
{
    public class DataSourceType
    {
        public enum SourceType
        {
            Well,
            Group,
            Unknown
        }

        public DataSourceType(SourceType type)
        {
            this.Source = type;
        }

        public string Name
        {
            get
            {
                // Name is the enum identifier, so Group gives "Group".
                return this.Source.ToString();
            }
        }

        public string Description
        {
            get
            {
                string description = string.Empty;
                switch (Source)
                {
                    case SourceType.Well:
                        description = "Well Data";
                        break;
                    case SourceType.Group:
                        description = "Group data";
                        break;
                    // Unknown and any cast value that matches no member both fall through to this
                    // default text.
                    default:
                        description = "Unknown result type";
                        break;
                }
                return description;

            }
        }

        public SourceType Source { get; set; }
    }
}
