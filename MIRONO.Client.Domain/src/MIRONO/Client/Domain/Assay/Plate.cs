/*
 * Models a plate as a grid of Well objects plus identifying strings taken from its barcode. The
 * sized constructors build the grid row by row, with every well unassigned to a group. SetBarcode
 * splits the barcode into type, serial and lot and asks BarcodeDecoder for orientation and mold
 * id. Dispose disposes each well and empties the list, and DeepClone copies the plate with freshly
 * cloned wells.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure;
using MIRONO.Client.Domain.Assay;

namespace MIRONO.Client.Domain.Assay
{
    [Serializable()]
    public class Plate : IDisposable
    {
        string _name;
        string _barcode;

        int _rowCount;
        int _columnCount;
        string _serial;
        string _lot;
        string _orientation;
        string _moldID;
        string _type;

        List<Well> _wells;

        /// <summary>
        /// Creates an empty well list with zero rows and columns, so no grid is built.
        /// </summary>
        public Plate()
        {
            this.Wells = new List<Well>();
        }
        /// <summary>
        /// Disposing a well also disposes its parent group, if it has one. Exceptions go to
        /// ExceptionHelper.HandleException, so a failure part-way leaves the remaining wells
        /// undisposed and the list uncleared.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (Well w in this.Wells)
                {
                    w.Dispose();
                }
                this.Wells.Clear();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
        /// <summary>
        /// Wells are added in row-major order, so well (i, j) sits at index i * ColumnCount + j.
        /// For 3 rows and 4 columns that gives 12 wells, with row 1, column 2 at index 6. Zero or
        /// negative counts give an empty list.
        /// </summary>
        public Plate(string name, int row, int col)
        {
            Name = name;
            RowCount = row;
            ColumnCount = col;
            this.Wells = new List<Well>();
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    this.Wells.Add(new Well() { ColumnIndex = j, RowIndex = i, ParentGroup = null });
                }
            }
        }
        /// <summary>
        /// Copies only the name and dimensions. The new plate gets a fresh grid of ungrouped wells,
        /// and its barcode-derived fields stay null.
        /// </summary>
        public Plate(Plate plate)
        {
            Name = plate.Name;
            RowCount = plate.RowCount;
            ColumnCount = plate.ColumnCount;
            this.Wells = new List<Well>();
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColumnCount; j++)
                {
                    this.Wells.Add(new Well() { ColumnIndex = j, RowIndex = i, ParentGroup = null });
                }
            }
        }
        /// <summary>
        /// Uses the same fixed layout as the cartridge barcode: character 0, then 1 to 5, then 6 to
        /// 10. A non-empty barcode therefore needs at least 11 characters or Substring throws.
        /// Orientation and MoldID come from BarcodeDecoder, given the whole barcode. An empty
        /// barcode is stored and nothing else changes.
        /// </summary>
        public void SetBarcode(string barcode)
        {
            Barcode = barcode;
            if (barcode.Length > 0)
            {
                Type = Barcode.Substring(0, 1);
                Serial = Barcode.Substring(1, 5);
                Lot = Barcode.Substring(6, 5);
                Orientation = BarcodeDecoder.GetPlateOrientation(barcode);
                MoldID = BarcodeDecoder.GetPlateMoldID(barcode);
            }
        }
        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }
        public string Barcode
        {
            get { return this._barcode; }
            set { this._barcode = value; }
        }
        public int RowCount
        {
            get { return this._rowCount; }
            set { this._rowCount = value; }
        }
        public int ColumnCount
        {
            get { return this._columnCount; }
            set { this._columnCount = value; }
        }
        public string Serial
        {
            get { return this._serial; }
            set { this._serial = value; }
        }
        public string Lot
        {
            get { return this._lot; }
            set { this._lot = value; }
        }
        public string Orientation
        {
            get { return this._orientation; }
            set { this._orientation = value; }
        }
        public string MoldID
        {
            get { return this._moldID; }
            set { this._moldID = value; }
        }
        public string Type
        {
            get { return this._type; }
            set { this._type = value; }
        }
        public List<Well> Wells
        {
            get { return this._wells; }
            set { this._wells = value; }
        }

        /// <summary>
        /// MemberwiseClone copies the strings and counts but would share the Wells list. The clone
        /// therefore gets a new list holding each well's own DeepClone result, in the same order.
        /// </summary>
        public object DeepClone()
        {
            Plate p = (Plate)this.MemberwiseClone();
            p.Wells = new List<Well>();
            foreach (Well w in this.Wells)
            {
                p.Wells.Add((Well)w.DeepClone());
            }
            return p;
        }
    }
}
