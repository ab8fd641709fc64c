/*
 * Represents one well by row and column index, optional buffer capacity and factor, a flag, and an
 * optional parent WellGroup. Its role properties (background, locked and each control kind) are
 * not stored but read from the parent group. All of them are false when the well has no group.
 * Dispose and DeepClone also pass through to the group.
 */
using System;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Assay
{
    [Serializable()]
    public class Well : IDisposable
    {
        WellGroup _parentGroup;
        int _rowIndex;
        int _columnIndex;
        double? _bufferCapacity;
        double? _bufferFactor;
        bool _flag;

        public Well()
        {
            this.ParentGroup = null;
        }
        /// <summary>
        /// Disposes the parent group object itself, so any other well holding the same group
        /// reference also sees it disposed. Exceptions go to ExceptionHelper.HandleException.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.ParentGroup != null)
                {
                    this.ParentGroup.Dispose();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
        public WellGroup ParentGroup
        {
            get { return this._parentGroup; }
            set { this._parentGroup = value; }
        }
        public int RowIndex
        {
            get { return this._rowIndex; }
            set { this._rowIndex = value; }
        }
        public int ColumnIndex
        {
            get { return this._columnIndex; }
            set { this._columnIndex = value; }
        }
        public double? BufferCapacity
        {
            get { return this._bufferCapacity; }
            set { this._bufferCapacity = value; }
        }
        public double? BufferFactor
        {
            get { return this._bufferFactor; }
            set { this._bufferFactor = value; }
        }
        public bool Flag
        {
            get { return this._flag; }
            set { this._flag = value; }
        }
        //Flags
        public bool IsBackground
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsBackground; }
        }
        public bool IsLocked
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsLocked; }
        }
        public bool IsPositiveControl
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsPositiveControl; }
        }
        public bool IsNegativeControl
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsNegativeControl; }
        }
        public bool IsVehicleControl
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsVehicleControl; }
        }

        public bool IsRotenoneControl
        {
            get { return this.ParentGroup != null && this.ParentGroup.IsRotenoneControl; }
        }

        /// <summary>
        /// MemberwiseClone copies the indices, buffer values and flag. The copied group reference
        /// is then replaced by whatever the group's own DeepClone returns; an ungrouped well stays
        /// ungrouped.
        /// </summary>
        public object DeepClone()
        {
            Well w = (Well)MemberwiseClone();
            if (this.ParentGroup != null)
            {
                w.ParentGroup = (WellGroup)this.ParentGroup.DeepClone();
            }
            return w;
        }
    }
}
