using System.Collections;
using System.Collections.Generic;

namespace Renvinex.Utilities.Collections
{
    /// <summary>
    /// A dictionary whose members lock it, so several threads may use it at once. The members are
    /// virtual so a subclass can change what is stored.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public virtual TValue this[TKey key]
        {
            get { lock (dictionary) return dictionary[key]; }
            set { lock (dictionary) dictionary[key] = value; }
        }

        public int Count
        {
            get { lock (dictionary) return dictionary.Count; }
        }

        public virtual void Add(TKey key, TValue value)
        {
            lock (dictionary) dictionary.Add(key, value);
        }

        public virtual bool TryGetValue(TKey key, out TValue value)
        {
            lock (dictionary) return dictionary.TryGetValue(key, out value);
        }

        public virtual bool ContainsKey(TKey key)
        {
            lock (dictionary) return dictionary.ContainsKey(key);
        }

        public virtual bool Remove(TKey key)
        {
            lock (dictionary) return dictionary.Remove(key);
        }

        public virtual void Clear()
        {
            lock (dictionary) dictionary.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> copy;
            lock (dictionary) copy = new List<KeyValuePair<TKey, TValue>>(dictionary);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
