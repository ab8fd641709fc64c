using System;
using System.Data;

namespace MIRONO.Infrastructure.Data
{
    /// <summary>
    /// Reads of one value of a DataRow.
    /// </summary>
    public static class DataSetHelper
    {
        /// <summary>
        /// The value of column in row, or null when it is empty.
        /// </summary>
        public static object GetValue(this DataRow row, string column)
        {
            object value = row[column];
            return value == DBNull.Value ? null : value;
        }
    }
}
