using System;
namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Common interface to the class defining a Well group in an assay layout
    /// </summary>
    public interface IWellGroup
    {
        /// <summary>
        /// GroupColor is stored as raw bytes.
        /// </summary>
        byte[] GroupColor { get; set; }
        bool IsBackground { get; set; }
        bool IsLocked { get; set; }
        bool IsPositiveControl { get; set; }
        bool IsNegativeControl { get; set; }
        bool IsVehicleControl { get; set; }
        bool IsRotenoneControl { get; set; }
        string GroupName { get; set; }
        int Ordinal { get; set; }
        /// <summary>
        /// Tag holds an untyped object attached to the group.
        /// </summary>
        object Tag { get; set; }
        /// <summary>
        /// Id is get-only, so a group keeps its Guid identity even when its name or ordinal is
        /// edited.
        /// </summary>
        Guid Id { get; }
    }
}
