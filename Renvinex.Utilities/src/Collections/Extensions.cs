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

        /// <summary>The item with the greatest key; the type's default for no items.</summary>
        public static T MaxItem<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
        {
            return items.OrderByDescending(keySelector).FirstOrDefault();
        }

        /// <summary>
        /// Sorts the list and removes the items equal to the one before; returns how many are left.
        /// </summary>
        public static int SortAndRemoveDuplicates<T>(this List<T> list, IComparer<T> comparer)
        {
            list.Sort(comparer);
            int kept = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (kept == 0 || comparer.Compare(list[kept - 1], list[i]) != 0)
                {
                    list[kept++] = list[i];
                }
            }
            list.RemoveRange(kept, list.Count - kept);
            return kept;
        }

        /// <summary>
        /// Calls the action with the first and last value of each run of consecutive values (the
        /// values in ascending order), e.g. (3,3), (5,8), (12,12) for 3, 5, 6, 7, 8, 12. The runs
        /// stop once onRange answers false.
        /// </summary>
        public static void ToRange(this IEnumerable<int> values, Func<int, int, bool> onRange)
        {
            bool any = false;
            int begin = 0, end = 0;
            foreach (int value in values.OrderBy(v => v))
            {
                if (any && value <= end + 1)
                {
                    end = Math.Max(end, value);
                    continue;
                }
                if (any && !onRange(begin, end))
                {
                    return;
                }
                begin = end = value;
                any = true;
            }
            if (any)
            {
                onRange(begin, end);
            }
        }

        /// <summary>
        /// The same sequence, calling the action on each item as it is enumerated.
        /// </summary>
        public static IEnumerable<T> ForEachInline<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
                yield return item;
            }
        }

        /// <summary>Sets each key of the source in the target (replacing values already there).</summary>
        public static void Merge<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (var pair in source)
            {
                target[pair.Key] = pair.Value;
            }
        }

        /// <summary>Adds the "name=value" lines to the dictionary (the last value of a name wins); lines without '=' are left out.</summary>
        public static void AddNameValueList<TDictionary>(this TDictionary dictionary, IEnumerable<string> lines)
            where TDictionary : IDictionary<string, string>
        {
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    dictionary[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
        }

        /// <summary>Adds the "name=value" lines of a text (see the overload for lines).</summary>
        public static void AddNameValueList<TDictionary>(this TDictionary dictionary, string text)
            where TDictionary : IDictionary<string, string>
        {
            AddNameValueList(dictionary, Strings.Conversion.GetLines(text));
        }

        /// <summary>As the overload for a dictionary of strings, for a dictionary of any type.</summary>
        public static void AddNameValueList(this System.Collections.IDictionary dictionary, string text)
        {
            foreach (string line in Strings.Conversion.GetLines(text))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    dictionary[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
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
            return Converted(dictionary, key, defaultValue);
        }

        public static int GetValueOrDefault<TKey>(this IDictionary<TKey, string> dictionary, TKey key, int defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        public static long GetValueOrDefault<TKey>(this IDictionary<TKey, string> dictionary, TKey key, long defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        public static bool GetValueOrDefault<TKey>(this IDictionary<TKey, string> dictionary, TKey key, bool defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        // For a receiver typed as IDictionary<string, string>, where the generic forms above tie.
        public static int GetValueOrDefault(this IDictionary<string, string> dictionary, string key, int defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        public static long GetValueOrDefault(this IDictionary<string, string> dictionary, string key, long defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        public static bool GetValueOrDefault(this IDictionary<string, string> dictionary, string key, bool defaultValue)
        {
            return Converted(dictionary, key, defaultValue);
        }

        /// <summary>The value of a key as a number; null where the key is absent or its value is no number.</summary>
        public static int? GetNullableIntOrDefault<TKey>(this IDictionary<TKey, string> dictionary, TKey key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out string text) &&
                   int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value)
                ? value
                : null;
        }

        private static T Converted<TKey, T>(IDictionary<TKey, string> dictionary, TKey key, T defaultValue)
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
