using System.Linq;

namespace InovarMais.Core.Extensions.Collections
{
    public static class CollectionExtensions
    {
        public static bool IsIn(this int value, params int[] values)
        {
            return values.Contains(value);
        }
    }
}
