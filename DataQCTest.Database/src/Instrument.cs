/*
 * Represents a measuring instrument row, identified by id and matched elsewhere by its serial
 * number.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MIRONO.Infrastructure.Interfaces;

namespace DataQCTest.Database
{
    public class Instrument : IQCInstrument
    {
        [Column("id")]
        public int Id { get; set; }

        [Column("serial_number")]
        public string SerialNumber { get; set; }
    }
}
