using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace MIRONO.Infrastructure.Data
{
    /// <summary>
    /// Lookups of one row or one value of a DataTable by a filter expression.
    /// </summary>
    public static class DataTableExtensions
    {
        /// <summary>
        /// The first row matching the filter built from format and args, or null when none matches.
        /// </summary>
        public static DataRow GetRow(this DataTable table, string format, params object[] args)
        {
            return table.Select(string.Format(format, args)).FirstOrDefault();
        }

        /// <summary>
        /// The value of column in the first row matching filter, converted to T; default(T) when no
        /// row matches or the value is empty.
        /// </summary>
        public static T GetValue<T>(this DataTable table, string column, string filter)
        {
            var row = table.Select(filter).FirstOrDefault();
            if (row == null || row[column] == DBNull.Value)
                return default(T);

            var value = row[column];
            if (value is T)
                return (T)value;

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text) && type != typeof(string))
                return default(T);
            if (type.IsEnum)
                return (T)Enum.Parse(type, text, true);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
