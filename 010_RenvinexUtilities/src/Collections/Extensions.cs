using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renvinex.Utilities.Collections
{
    /// <summary>
    /// Helpers for arrays, lists and dictionaries.
    /// </summary>
    public static class Extensions
    {
        /// <summary>A copy of the bytes from offset to the end.</summary>
        public static byte[] Range(this byte[] bytes, int offset = 0)
        {
            return Range(bytes, offset, bytes.Length - offset);
        }

        /// <summary>A copy of count bytes from offset.</summary>
        public static byte[] Range(this byte[] bytes, int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(bytes, offset, result, 0, count);
            return result;
        }

        /// <summary>A new array holding the bytes of the first array, then those of the second.</summary>
        public static byte[] Append(this byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }

        public static T LastItem<T>(this T[] items)
        {
            return items[items.Length - 1];
        }

        public static T LastItem<T>(this IList<T> items)
        {
            return items[items.Count - 1];
        }

        /// <summary>A new array of the items of the first followed by those of the second.</summary>
        public static T[] Append<T>(this T[] first, T[] second)
        {
            var result = new T[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        public static int SafeLength<T>(this T[] items)
        {
            return items == null ? 0 : items.Length;
        }

        /// <summary>Equal length and equal items; two nulls are equal.</summary>
        public static bool ContentsEquals<T>(this T[] first, T[] second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }
            if (first is byte[] a && second is byte[] b)
            {
                return a.AsSpan().SequenceEqual(b);
            }
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < first.Length; i++)
            {
                if (!comparer.Equals(first[i], second[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when count bytes of both arrays from their offsets are equal.</summary>
        public static bool ContentsEquals(this byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
        {
            if (first == null || second == null || firstOffset + count > first.Length || secondOffset + count > second.Length)
            {
                return false;
            }
            return first.AsSpan(firstOffset, count).SequenceEqual(second.AsSpan(secondOffset, count));
        }

        /// <summary>Byte-wise order of two arrays; a shorter array that is a prefix comes first.</summary>
        public static int CompareTo(this byte[] first, byte[] second)
        {
            if (ReferenceEquals(first, second))
            {
                return 0;
            }
            if (first == null)
            {
                return -1;
            }
            if (second == null)
            {
                return 1;
            }
            return first.AsSpan().SequenceCompareTo(second);
        }

        /// <summary>Byte-wise order of count bytes of both arrays.</summary>
        public static int CompareTo(this byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
        {
            return first.AsSpan(firstOffset, count).SequenceCompareTo(second.AsSpan(secondOffset, count));
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Binary search of a sorted list: compare gives the order of the sought item against an
        /// element. The index of a match, else the bitwise complement of where it would go.
        /// </summary>
        public static int FindInSortedList<T>(this IList<T> list, Func<T, int> compare)
        {
            int low = 0;
            int high = list.Count - 1;
            while (low <= high)
            {
                int middle = low + ((high - low) >> 1);
                int order = compare(list[middle]);
                if (order == 0)
                {
                    return middle;
                }
                if (order > 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return ~low;
        }

        /// <summary>True when the dictionary holds the key with this value (case ignored).</summary>
        public static bool ValueEquals(this IDictionary<string, string> dictionary, string key, string value)
        {
            return dictionary.TryGetValue(key, out string actual) && string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value of a key converted to the type of the default, or the default. The dictionary's own
        /// type is the receiver, so that this is chosen before the framework's method of the same name.
        /// </summary>
        public static T GetValueOrDefault<TDictionary, T>(this TDictionary dictionary, string key, T defaultValue)
            where TDictionary : IDictionary<string, string>
        {
            if (dictionary == null || !dictionary.TryGetValue(key, out string text) || text == null)
            {
                return defaultValue;
            }
            try
            {
                return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>The value of a key, or null.</summary>
        public static string GetValueOrDefault<TDictionary>(this TDictionary dictionary, string key)
            where TDictionary : IDictionary<string, string>
        {
            return GetValueOrDefault(dictionary, key, (string)null);
        }

        /// <summary>"name=value" lines of a dictionary.</summary>
        public static IEnumerable<string> ToNameValueLines<TDictionary>(this TDictionary dictionary)
            where TDictionary : IEnumerable<KeyValuePair<string, string>>
        {
            return dictionary.Select(pair => pair.Key + "=" + pair.Value);
        }

        /// <summary>A dictionary of "name=value" lines; lines without '=' are left out, the last value of a name wins.</summary>
        public static Dictionary<string, string> ToNameValueList(this IEnumerable<string> lines, IEqualityComparer<string> comparer = null)
        {
            var result = new Dictionary<string, string>(comparer ?? StringComparer.Ordinal);
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
            return result;
        }
    }
}
