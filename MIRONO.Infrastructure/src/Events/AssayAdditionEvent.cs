using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	/// <summary>
	/// Only the group name is sent.
	/// </summary>
	public class AssayGroupChangeEvent : CompositePresentationEvent<string>
	{
	}

    /// <summary>
    /// provides notification to assay specific data caches for RdMicro that certain assay(s) were deleted from the system
    /// </summary>
    public class AssayGroupDeletedEvent : CompositePresentationEvent<AssayGroupDeletedArgs>
    {
    }

    /// <summary>
    /// The name argument is stored in AssayId.
    /// </summary>
    public class AssayGroupDeletedArgs
    {
        public string AssayId { get; private set; }
        public int GroupOrdinal { get; private set; }

        /// <summary>
        /// GroupOrdinal identifies which group of the assay was deleted.
        /// </summary>
        public AssayGroupDeletedArgs(string name, int groupOrdinal)
        {
            AssayId = name;
            GroupOrdinal = groupOrdinal;
        }
    }
}
