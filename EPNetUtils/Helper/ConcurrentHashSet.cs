using System.Collections.Concurrent;

namespace EPNetUtils.Helper
{
    public class ConcurrentHashSet<T>
    {
        private readonly ConcurrentDictionary<T, byte> _items = new ConcurrentDictionary<T, byte>();

        /// <summary>
        /// False when the item is in the set already.
        /// </summary>
        public bool TryAdd(T item)
        {
            return _items.TryAdd(item, 0);
        }

        public bool TryRemove(T item)
        {
            byte value;
            return _items.TryRemove(item, out value);
        }
    }
}
