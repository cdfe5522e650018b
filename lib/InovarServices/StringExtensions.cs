namespace InovarServices
{
    public static class StringExtensions
    {
        /// <summary>Like Substring, but cut to the text's end instead of throwing.</summary>
        public static string SafeSubstring(this string value, int startIndex, int length)
        {
            if (value == null || startIndex >= value.Length)
                return string.Empty;
            return value.Substring(startIndex, System.Math.Min(length, value.Length - startIndex));
        }
    }
}
