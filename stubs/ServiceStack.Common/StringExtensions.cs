// Stand-in for the ServiceStack.Common text helpers that the project calls.
using System.Globalization;

namespace ServiceStack.Common
{
    public static class StringExtensions
    {
        /// <summary>The text as an int; 0 when it is no number.</summary>
        public static int ToInt(this string text)
        {
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
            return value;
        }
    }
}
