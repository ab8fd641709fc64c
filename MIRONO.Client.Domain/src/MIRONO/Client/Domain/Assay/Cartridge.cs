/*
 * Holds a cartridge's identity and geometry: type, serial and lot strings, an offset, an analyte
 * count, row and column counts, the raw barcode and a list of port records. The full constructor
 * sets all of these and creates ports A to D. The parameterless one creates only an empty port
 * list, and SetBarcode can then fill type, serial and lot from a barcode.
 */
using System;
using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Assay
{
    [Serializable()]
    public class Cartridge : IDisposable
    {
        string _type;
        string _serial;
        string _lot;
        int _offset;
        int _numAnalytes;

        int _rowCount;
        int _columnCount;
        string _barcode;
        List<PortInfo> _ports;

        /// <summary>
        /// Type, Serial, Lot and Barcode stay null and the counts stay zero; only Ports is created,
        /// and it is empty.
        /// </summary>
        public Cartridge()
        {
            this.Ports = new List<PortInfo>();
        }

        /// <summary>
        /// Lot and Serial start as empty strings rather than null. Exactly four ports are created,
        /// one each for locations A, B, C and D, in that order.
        /// </summary>
        public Cartridge(string type, int offset, int row, int col, int numAnalytes)
        {
            Type = type;
            Offset = offset;
            NumAnalytes = numAnalytes;
            RowCount = row;
            ColumnCount = col;
            Lot = "";
            Serial = "";
            Ports = new List<PortInfo>()
            {
                new PortInfo(){ PortLocation = PortLocations.A },
                new PortInfo(){ PortLocation = PortLocations.B },
                new PortInfo(){ PortLocation = PortLocations.C },
                new PortInfo(){ PortLocation = PortLocations.D }
            };
        }
        /// <summary>
        /// Empties the port list without disposing its entries. A null Ports is skipped, and any
        /// exception goes to ExceptionHelper.HandleException instead of leaving Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.Ports != null)
                {
                    this.Ports.Clear();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
        /// <summary>
        /// Uses fixed positions: character 0 is the type, characters 1 to 5 the serial and 6 to 10
        /// the lot. An empty barcode is stored and the other fields are left as they were. A
        /// non-empty barcode shorter than 11 characters makes Substring throw after Barcode is
        /// already set, and null throws at the Length check.
        /// </summary>
        public void SetBarcode(string barcode)
        {
            Barcode = barcode;
            if (barcode.Length > 0)
            {
                Type = Barcode.Substring(0, 1);
                Serial = Barcode.Substring(1, 5);
                Lot = Barcode.Substring(6, 5);
            }
        }

        public string Type
        {
            get { return this._type; }
            set { this._type = value; }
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
        public int Offset
        {
            get { return this._offset; }
            set { this._offset = value; }
        }
        public int NumAnalytes
        {
            get { return this._numAnalytes; }
            set { this._numAnalytes = value; }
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
        public string Barcode
        {
            get { return this._barcode; }
            set { this._barcode = value; }
        }
        public List<PortInfo> Ports
        {
            get { return this._ports; }
            set { this._ports = value; }
        }
    }
}
