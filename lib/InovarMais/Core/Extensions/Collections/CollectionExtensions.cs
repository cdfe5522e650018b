/*
 * Extension helpers for lookups: whether an int is among given values, and a dictionary read that
 * falls back to a default instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace InovarMais.Core.Extensions.Collections
{
    public static class CollectionExtensions
    {
        public static bool IsIn(this int value, params int[] values)
        {
            // A linear scan of the arguments, so 3.IsIn(1, 3) is true and 3.IsIn() with no values
            // is false.
            return values.Contains(value);
        }

        /// <summary>The key's value, or the default when the key is missing.</summary>
        public static TValue Try<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
