using System;

namespace InovarMais.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// True for a non-blank text that is well-formed Base64.
        /// </summary>
        public static bool IsBase64(this string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length % 4 != 0)
            {
                return false;
            }

            try
            {
                Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The first <paramref name="length"/> characters, or the whole text when it is shorter.
        /// </summary>
        public static string ToLeft(this string value, int length)
        {
            return value == null || value.Length <= length ? value : value.Substring(0, length);
        }
    }
}
