using System.Collections.Generic;
using System.Linq;

namespace Renvinex.Utilities.Collections
{
    /// <summary>A dictionary that keeps a list of values for each key.</summary>
    public class MultiMap<TKey, TValue>
    {
        private readonly Dictionary<TKey, List<TValue>> lists = new Dictionary<TKey, List<TValue>>();

        /// <summary>Adds a value to the key's list.</summary>
        public void Add(TKey key, TValue value)
        {
            if (!lists.TryGetValue(key, out List<TValue> list))
            {
                lists[key] = list = new List<TValue>();
            }
            list.Add(value);
        }

        /// <summary>The key's list (changes to it change the map); null for a key that has none.</summary>
        public List<TValue> this[TKey key] => key != null && lists.TryGetValue(key, out List<TValue> list) ? list : null;

        /// <summary>The values of every key.</summary>
        public IEnumerable<TValue> Values => lists.Values.SelectMany(list => list);
    }
}
