using System;
using System.Globalization;

namespace galnevex.Services.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a date and time written in the given exact format; DateTime.MinValue when it is not.
        /// </summary>
        public static DateTime ToDateAndTime(this string value, string format)
        {
            return value.ToDateAndTimeNullable(format) ?? DateTime.MinValue;
        }

        /// <summary>The text as an int; the default (0 unless given) when it is no number.</summary>
        public static int ToInt(this string value, int valorPorOmissao = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : valorPorOmissao;
        }

        /// <summary>The day written in the given exact format, or null when it is not.</summary>
        public static DateTime? ToDateNullable(this string value, string format)
        {
            return value.ToDateAndTimeNullable(format)?.Date;
        }

        /// <summary>The date and time written in the given exact format, or null when it is not.</summary>
        public static DateTime? ToDateAndTimeNullable(this string value, string format)
        {
            return DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (DateTime?)null;
        }
    }
}
