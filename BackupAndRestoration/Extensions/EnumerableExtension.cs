using System.Collections.Generic;
using System.Linq;

namespace BackupAndRestoration.Extensions
{
    public static class EnumerableExtension
    {
        public static bool SafeAny<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }
    }
}
