using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Renvinex.Utilities.Strings
{
    /// <summary>
    /// Conversions between text and other values.
    /// </summary>
    public static partial class Conversion
    {
        public const string DefaultDateFormat = "yyyyMMddHHmmss";

        public static byte[] ToUtf8(this string text)
        {
            // A null text gives null rather than an empty array.
            return text == null ? null : Encoding.UTF8.GetBytes(text);
        }

        public static string FromUtf8(this byte[] bytes)
        {
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public static string FromUtf8(this byte[] bytes, int offset, int count)
        {
            return Encoding.UTF8.GetString(bytes, offset, count);
        }

        public static string ToBase64(this byte[] bytes, Base64FormattingOptions options = Base64FormattingOptions.None)
        {
            return bytes == null ? null : Convert.ToBase64String(bytes, options);
        }

        public static string ToBase64(byte[] bytes, int offset, int count)
        {
            return Convert.ToBase64String(bytes, offset, count);
        }

        public static byte[] FromBase64(this string text)
        {
            return text == null ? null : Convert.FromBase64String(text);
        }

        public static long ToLong(this string text, long defaultValue = 0)
        {
            // Surrounding whitespace is trimmed first. Null, empty, out-of-range or non-integer
            // text gives defaultValue, so " 42 " gives 42 while "4.2" gives 0.
            return long.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : defaultValue;
        }

        /// <summary>A value as invariant text, through its type converter where it has one.</summary>
        public static string ConvertToString(this object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is string text)
            {
                return text;
            }
            // IFormattable is checked before the converter so numbers and dates format the same
            // under any current culture; 1.5 always gives "1.5", never "1,5".
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(value.GetType());
            return converter.ConvertToInvariantString(value);
        }

        /// <summary>
        /// The contents of a stream as text, UTF-8 unless an encoding is given: all of a stream that can
        /// seek (read from its start), the rest of any other stream (a segment, a network stream).
        /// </summary>
        public static string ContentsAsString(this Stream stream, Encoding encoding = null)
        {
            if (stream is MemoryStream memory)
            {
                // Reads all Length bytes from the start of the underlying buffer, whatever
                // Position is, and leaves Position where it was.
                return (encoding ?? Encoding.UTF8).GetString(memory.GetBuffer(), 0, (int)memory.Length);
            }
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            // A byte order mark is honoured only when no encoding is given. leaveOpen is true, so
            // disposing the reader leaves the caller's stream open.
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, encoding == null, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The lines of a text, without their line ends.</summary>
        public static string[] GetLines(this string text)
        {
            if (text == null)
            {
                return new string[0];
            }
            // CRLF is replaced first so it counts as one break, then each lone CR. "a\r\nb\rc"
            // gives "a", "b", "c", and a trailing line end gives a final empty string.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>Joins lines into one text, one line each.</summary>
        public static string ToSingleLine<T>(this IEnumerable<T> lines)
        {
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Splits "NAME=VALUE" (quotes around the value removed); false
        /// when there is no '='.
        /// </summary>
        public static bool ExtractNameAndValue(this string text, out string name, out string value)
        {
            text = text ?? string.Empty;
            // Splits at the first '=', so the value may itself contain '='.
            int eq = text.IndexOf('=');
            if (eq < 0)
            {
                name = text.Trim();
                value = null;
                return false;
            }
            name = text.Substring(0, eq).Trim();
            value = text.Substring(eq + 1).Trim();
            // Only a quote at both ends is removed: ` key = "a b" ` gives name "key" and value "a
            // b", while a value of just `"x` is kept as it is.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            {
                value = value.Substring(1, value.Length - 2);
            }
            return true;
        }

        /// <summary>A date as the name of its backup folder or file ("yyyyMMddHHmmss").</summary>
        public static string ToFileName(this DateTime date)
        {
            return date.ToString(DefaultDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the text to a file (UTF-8), replacing it.</summary>
        public static void SaveToFile(this string text, string path)
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>A backup date ("yyyyMMddHHmmss") or other invariant date; DateTime.MinValue if it does not parse.</summary>
        public static DateTime ToDateTime(this string text)
        {
            return ToDateTime(text, DefaultDateFormat);
        }

        public static DateTime ToDateTime(this string text, string format)
        {
            // The exact format is tried first, then any date text the invariant culture accepts.
            // Text that fails both, including null, gives DateTime.MinValue.
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return date;
            }
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.MinValue;
        }
    }

    /// <summary>Text comparisons.</summary>
    public static partial class Comparison
    {
        /// <summary>Equal text, ignoring case.</summary>
        public static bool SameText(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the text is a GUID.</summary>
        public static bool IsGuid(this string text)
        {
            return Guid.TryParse(text, out _);
        }
    }

    /// <summary>Comma-separated values.</summary>
    public static class CSV
    {
        public static string ToCSV(this System.Collections.IEnumerable values)
        {
            return string.Join(",", values.Cast<object>().Select(Quote));
        }

        private static string Quote(object value)
        {
            // A null value becomes an empty field.
            string text = value.ConvertToString() ?? string.Empty;
            // The text is quoted only when it holds a comma, quote, CR or LF, and inner quotes are
            // doubled: a"b,c becomes "a""b,c".
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>The comma-separated values of a text as strings.</summary>
        public static List<string> CSVtoList(this string text)
        {
            return CSVtoList<string>(text);
        }

        public static T[] CSVtoArray<T>(this string text)
        {
            return CSVtoList<T>(text).ToArray();
        }

        public static List<T> CSVtoList<T>(this string text)
        {
            return CSVtoList<T>(text, ',');
        }

        public static List<T> CSVtoList<T>(this string text, char separator)
        {
            var result = new List<T>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            var field = new StringBuilder();
            bool quoted = false;
            // The loop runs one step past the end and treats that step as a separator, so the last
            // field is always added. "a,b," gives three fields: "a", "b" and an empty one.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : separator;
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one literal quote and skips its second
                    // half, so "a""b" reads as a"b. A single quote closes the quoted part, and
                    // later characters still join the same field.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote starts quoted mode even in mid-field; its separators are then kept
                    // as text, so x"y,z"w is one field, xy,zw.
                    quoted = true;
                }
                else if (c == separator)
                {
                    // Fields are converted as they stand, untrimmed. A field that T's converter
                    // rejects throws here, and nothing parsed so far is returned.
                    result.Add((T)converter.ConvertFromInvariantString(field.ToString()));
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            return result;
        }
    }
}
