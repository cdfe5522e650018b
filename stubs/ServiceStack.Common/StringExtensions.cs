// Stand-in for the ServiceStack.Common text helpers that the project calls.
using System.Globalization;

namespace ServiceStack.Common
{
    public static class StringExtensions
    {
        /// <summary>The text as an int; 0 when it is no number.</summary>
        public static int ToInt(this string text)
        {
            return text.ToInt(0);
        }

        /// <summary>The text as an int; the default when it is no number.</summary>
        public static int ToInt(this string text, int defaultValue)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
