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

        /// <summary>Removes the key where it is present; a null or absent key is no error.</summary>
        public bool RemoveSafe(TKey key)
        {
            return key != null && Remove(key);
        }

        /// <summary>The value of the key (through the indexer's get), or the type's default where it is absent.</summary>
        public TValue GetValueOrDefault(TKey key)
        {
            return key != null && TryGetValue(key, out TValue value) ? value : default(TValue);
        }

        /// <summary>A copy of the keys.</summary>
        public List<TKey> Keys
        {
            get { lock (dictionary) return new List<TKey>(dictionary.Keys); }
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
