using System.Collections.Generic;
using System.Linq;

namespace EPNetUtils.Helper
{
    public static class EnumerableExtension
    {
        /// <summary>
        /// The element at index, or the default when the sequence is null or shorter.
        /// </summary>
        public static T SafeElementAt<T>(this IEnumerable<T> source, int index)
        {
            return source == null ? default(T) : source.ElementAtOrDefault(index);
        }
    }
}
