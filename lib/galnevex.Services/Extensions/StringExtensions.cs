using System;
using System.Globalization;

namespace galnevex.Services.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a date and time written in the given exact format.
        /// </summary>
        public static DateTime ToDateAndTime(this string value, string format)
        {
            return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);
        }
    }
}
