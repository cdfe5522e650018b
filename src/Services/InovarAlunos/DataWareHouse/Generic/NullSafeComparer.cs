/*
 * Orders arbitrary values for sorting: null sorts first, numbers and numeric text compare by
 * value, and everything else compares as text ignoring case.
 */
using System;
using System.Collections.Generic;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    internal sealed class NullSafeComparer : IComparer<object>
    {
        public static readonly NullSafeComparer Instance = new NullSafeComparer();

        public int Compare(object x, object y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            if (x is decimal && y is decimal)
                return ((decimal)x).CompareTo((decimal)y);
            // Both values must parse, under the current culture, so "10" sorts after "9" here,
            // though as text it would come first.
            if (decimal.TryParse(x.ToString(), out decimal a) && decimal.TryParse(y.ToString(), out decimal b))
                return a.CompareTo(b);
            return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
