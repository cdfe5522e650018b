using System;
using System.Data;
using System.Globalization;

namespace InovarMais.Core.Extensions.Data
{
    public static class DataRowExtensions
    {
        /// <summary>The column's value as text; null when the column is missing or empty.</summary>
        public static string Try(this DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column)) return null;
            return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }

        /// <summary>The column's value, or the default when it is missing, empty or not a T.</summary>
        public static T Try<T>(this DataRow row, string column, T defaultValue)
        {
            var text = row.Try(column);
            if (string.IsNullOrEmpty(text)) return defaultValue;
            try
            {
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}

namespace InovarMais.Core.Extensions.Data
{
    public static class DataTableExtensions
    {
        /// <summary>The rows as a map from a whole-number column to a text column.</summary>
        public static System.Collections.Generic.Dictionary<int, string> ToDictionary(this DataTable table, string keyColumn, string valueColumn)
        {
            var mapa = new System.Collections.Generic.Dictionary<int, string>();
            foreach (DataRow row in table.Rows)
                mapa[Convert.ToInt32(row[keyColumn])] = row[valueColumn]?.ToString();
            return mapa;
        }
    }
}
